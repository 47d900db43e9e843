// Stand-in for the Lumos analytics plug-in (bought, not available here).
// Events are kept in memory; Send hands them on (to the log) and empties the list.
using System.Collections.Generic;
using UnityEngine;

public static class Lumos
{
	public class Record { public string name; public object value; public float time; }

	public static readonly List<Record> events = new List<Record>();

	public static void Event(string name, object value)
	{
		events.Add(new Record { name = name, value = value, time = Time.realtimeSinceStartup });
	}
}

public static class LumosEvents
{
	public static void Send()
	{
		foreach (Lumos.Record e in Lumos.events)
			Debug.Log("Lumos event: " + e.name + " = " + e.value);
		Lumos.events.Clear();
	}
}
