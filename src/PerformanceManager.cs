using System.Collections.Generic;
using UnityEngine;

//keeps the game light when there's a lot going on
public class PerformanceManager : MonoBehaviour
{
	public static PerformanceManager _instance;
	public static PerformanceManager instance
	{
		get
		{
			if (!_instance)
			{
				_instance = FindObjectOfType(typeof(PerformanceManager)) as PerformanceManager;
			}
			if (!_instance)
			{
				_instance = new GameObject("PerformanceManager").AddComponent<PerformanceManager>();
			}
			return _instance;
		}
	}

	//per sound priority: how many playing sound controllers before sounds of that priority start being dropped
	public float[] soundPriorityCullLevels = new float[] { 200, 100, 50, 25 };

	void Awake()
	{
		_instance = this;
	}

	//drop what the old level left behind in the static lists, before a new level loads
	public static void ClearCaches()
	{
		if (Stats.allStats != null)
		{
			Stats.allStats.RemoveAll(s => !s);
		}
		Pickup.allGems.RemoveAll(p => !p);

		List<AI> gone = new List<AI>();
		foreach (AI ai in AI.pathPending.Keys)
		{
			if (!ai)
			{
				gone.Add(ai);
			}
		}
		foreach (AI ai in gone)
		{
			AI.pathPending.Remove(ai);
		}

		System.GC.Collect();
	}
}
