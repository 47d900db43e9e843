using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// the game as a player runs it: the web service stand-in, then the start, fed input and read screens
public class Run : IDisposable
{
	public readonly WebService service;

	public Run()
	{
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		int port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		service = new WebService(port);
		service.Start();
		Game.server = service.address;
		Engine.dataFolder = Path.Combine(Path.GetTempPath(), "mcdroid-test-" + Guid.NewGuid().ToString("N"));
		Game.Start();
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
		throw new Exception("never drawn: " + text + "\n" + Screen());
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

	public string Screen()
	{
		StringWriter w = new StringWriter();
		Game.Command("screen", w);
		return w.ToString();
	}
}
