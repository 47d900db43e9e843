using UnityEngine;
using System.Collections.Generic;

//what of a level outlives a player or a play: the turrets and deployables that can be rebuilt by name,
//and the defence that won the level, kept with the player's progress
public class LevelPersistence : GameEventListener {
	//this is a singleton, one per level
	public static LevelPersistence instance;

	//every turret of the level, rebuilt by research name when a player comes back
	public TurretAI[] turrets;

	[System.Serializable]
	public class Deployable
	{
		public string baseName;
		public GameObject deployed;
	}
	//what each deployable becomes once deployed
	public Deployable[] deployables;

	public override void AwakeListener()
	{
		instance = this;
	}

	TurretAI FindTurret(string researchName)
	{
		for (int i = 0; i < turrets.Length; i++)
		{
			if (turrets[i] && turrets[i].researchName == researchName)
			{
				return turrets[i];
			}
		}
		return null;
	}

	//the gold the things a player carried were worth (given back to the team when the player is kicked)
	public int GetPlayerValue(NetworkManager.DisconnectedPlayer d)
	{
		int value = 0;
		if (d.turret != null && d.turret != string.Empty)
		{
			TurretAI t = FindTurret(d.turret);
			if (t)
			{
				value += t.cost;
			}
		}
		if (d.rail && d.railturrets != null)
		{
			float modifier = Shop.instance ? Shop.instance.miniTurretCostModifier : 1f;
			string[] names = d.railturrets.Split(';');
			for (int i = 0; i < names.Length; i++)
			{
				TurretAI t = names[i] != string.Empty ? FindTurret(names[i]) : null;
				if (t)
				{
					value += Mathf.FloorToInt(t.cost * modifier);
				}
			}
		}
		return value;
	}

	//the defence that won: which turret stood on which base
	public override void OnLevelWin()
	{
		IDictionary<string, object> defence = new Dictionary<string, object>();
		for (int i = 0; i < TurretBase.allBases.Count; i++)
		{
			TurretBase b = TurretBase.allBases[i];
			if (b && b.turret)
			{
				defence[b.name] = b.turret.researchName;
			}
		}

		string level = Application.loadedLevelName;
		string json = JSON.Encode(defence);
		PlayerPrefs.SetString("challenge-" + level, json);
		WebSocial.instance.LogPersistence(level, json);
		PlayerPrefs.Save();
	}
}
