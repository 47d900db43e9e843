using UnityEngine;
using System.Collections.Generic;

//the player's research, resources (diamonds) and consumables. They outlive levels (static), WebSocial sets them from the
//web service, and every change made in play goes to WebSocial's change log
public class ResearchResourceManager : MonoBehaviour
{
	//this is a singleton
	public static ResearchResourceManager instance;

	static int resources;
	static List<string> research = new List<string>();
	static Dictionary<string, int> consumables = new Dictionary<string, int>();

	//research every player has from the start
	public string[] startingResearch;

	//the consumables there are
	public Consumable[] consumableTypes;

	Level usedConsumableIn;

	void Awake()
	{
		instance = this;
	}

	void Start()
	{
		UseChosenConsumable();
	}

	void OnLevelWasLoaded(int level)
	{
		UseChosenConsumable();
	}

	public int resource
	{
		get { return resources; }
		set { resources = value; }
	}

	public void AddResource(int amount)
	{
		resources += amount;
		WebSocial.instance.LogResourceChange(amount, (amount >= 0 ? "collected in " : "spent in ") + Application.loadedLevelName);
	}

	public bool IsResearched(string name)
	{
		if (name == null || name == string.Empty)
			return true;
		if (research.Contains(name))
			return true;
		for (int i = 0; startingResearch != null && i < startingResearch.Length; i++)
		{
			if (startingResearch[i] == name)
				return true;
		}
		return false;
	}

	int ConsumableCount(string name)
	{
		int n;
		return consumables.TryGetValue(name, out n) ? n : 0;
	}

	//a level started: the chosen consumable is used up and what it holds is dropped by the robot (the master drops for everyone)
	void UseChosenConsumable()
	{
		if (!Level.instance || usedConsumableIn == Level.instance || !LevelManager.instance)
			return;
		usedConsumableIn = Level.instance;
		string name = LevelManager.instance.chosenConsumable;
		if (name == null || name == string.Empty || ConsumableCount(name) <= 0 || (NetworkManager.connected && !NetworkManager.isMaster))
			return;

		for (int i = 0; consumableTypes != null && i < consumableTypes.Length; i++)
		{
			Consumable c = consumableTypes[i];
			if (c.name == name)
			{
				consumables[name] = ConsumableCount(name) - 1;
				WebSocial.instance.LogConsumableChange(c, -1, "used in " + Application.loadedLevelName);
				if (c.spawn)
				{
					Vector3 pos = Player.me ? Player.me.transform.position : (Shuttle.instance ? Shuttle.instance.transform.position : Vector3.zero);
					RecycleManager.instance.InstantiateGameObject(c.spawn, pos + Vector3.up, Quaternion.identity);
				}
				break;
			}
		}
	}

	// ---- the stored progress, as WebSocial reads it from the web service and its change log ----

	public static void SetStaticResources(int amount)
	{
		resources = amount;
	}

	public static void AddStaticResources(int forest, int desert, int volcano)
	{
		//only the forest resource exists in the game (the log carries "amount,0,0")
		resources += forest;
	}

	public static void SetStaticResearch(List<object> names)
	{
		research.Clear();
		foreach (object o in names)
		{
			AddStaticResearch(o as string);
		}
	}

	public static void AddStaticResearch(string name)
	{
		if (name != null && name != string.Empty && !research.Contains(name))
			research.Add(name);
	}

	public static void SetStaticConsumables(IDictionary<string, object> counts)
	{
		consumables.Clear();
		foreach (KeyValuePair<string, object> pair in counts)
		{
			int n;
			if (pair.Value != null && int.TryParse(pair.Value.ToString(), out n))
				consumables[pair.Key] = n;
		}
	}

	public static void AddStaticConsumable(string name, int change)
	{
		int n;
		consumables.TryGetValue(name, out n);
		consumables[name] = Mathf.Max(0, n + change);
	}
}
