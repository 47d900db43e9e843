using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// the game as a player runs it: the web service stand-in, then the start, fed input and read screens
public class Run : IDisposable
{
	public readonly WebService service;

	public Run(string version = "1")
	{
		// port 0 lets the system pick a free port; the listener is stopped so the web service can
		// bind it.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		int port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		service = new WebService(port, version);
		service.Start();
		Game.server = service.address;
		// a new data folder for each run, so no saved file carries over from another test.
		Engine.dataFolder = Path.Combine(Path.GetTempPath(), "mcdroid-test-" + Guid.NewGuid().ToString("N"));
		Restart();
	}

	// starts the game again as a new program would: its front-end statics fresh, PlayerPrefs kept
	public void Restart()
	{
		Fresh();
		Game.Start();
	}

	// the game's statics as a new program has them
	public static void Fresh()
	{
		Static(typeof(WebSocial), "_instance", null);
		foreach (string flag in new[] { "connectionFail", "kickedFromServer", "connecting", "joining", "gameInProgress" })
			Static(typeof(NetworkManager), flag, false);
		Static(typeof(ResearchResourceManager), "resources", 0);
		Static(typeof(ResearchResourceManager), "research", new System.Collections.Generic.List<string>());
		Static(typeof(ResearchResourceManager), "consumables", new System.Collections.Generic.Dictionary<string, int>());
	}

	public void Dispose()
	{
		service.Stop();
		Engine.Reset();
	}

	// runs frames until a control with this text is drawn
	public Engine.Drawn WaitFor(string text, int frames = 600)
	{
		for (int i = 0; i < frames; i++)
		{
			Engine.Drawn d = Find(text);
			if (d != null) return d;
			Engine.Step();
		}
		throw new Exception("never drawn: " + text + "\n" + Screen() + string.Join("\n", Engine.exceptions));
	}

	public Engine.Drawn Find(string text)
	{
		return Engine.drawn.LastOrDefault(d => d.text == text);
	}

	public void Click(string text)
	{
		Engine.Drawn d = WaitFor(text);
		Engine.Click(d.rect.x + d.rect.width / 2, d.rect.y + d.rect.height / 2);
		Engine.Step(2);
	}

	static void Static(Type t, string name, object value)
	{
		t.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, value);
	}

	// clicks the field drawn after the label, clears it and types into it
	public void Fill(string label, string text)
	{
		WaitFor(label);
		// LastIndexOf matches Find, which takes the last control with the label; the field is the
		// control drawn right after it.
		Engine.Drawn f = Engine.drawn[Engine.drawn.LastIndexOf(Find(label)) + 1];
		Engine.Click(f.rect.x + f.rect.width / 2, f.rect.y + f.rect.height / 2);
		Engine.Step();
		// one backspace per character of the field's text clears it; a null text counts as empty.
		Engine.Type(new string('\b', (f.text ?? "").Length) + text);
		Engine.Step(2);
	}

	public string Screen()
	{
		StringWriter w = new StringWriter();
		Game.Command("screen", w);
		return w.ToString();
	}
}
