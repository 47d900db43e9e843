using UnityEngine;
using Xunit;

public class FrontEndTests
{
	[Fact]
	public void TitleMenuOffersStartCoopLoginQuitAndStartOpensCustomisation()
	{
		using (Run run = new Run())
		{
			run.WaitFor("START");
			Assert.NotNull(run.Find("CO-OP"));
			Assert.NotNull(run.Find("LOGIN"));
			Assert.NotNull(run.Find("QUIT"));
			run.Click("START");
			run.WaitFor("CUSTOMISE YOUR McDROID");
			Assert.Empty(Engine.exceptions);
		}
	}
}
