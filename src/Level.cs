using UnityEngine;
using System.Collections;
using System.Collections.Generic;

//the level being played: its gold and score, its enemies, and how it ends
public class Level : MonoBehaviour {
	//this is a singleton, one per level
	public static Level instance;

	public enum LossReason
	{
		SHUTTLE_DESTROYED,
		GOLEM_DEAD
	}

	//what the level starts with
	public int startingGold = 0;

	//fields don't grow while frozen (and all fields freeze when the level ends)
	public bool fieldsFrozen = false;

	//set once the players have pressed READY (or the level started straight away)
	internal bool stageStarted = false;

	//the amounts as they fly up to the HUD counters
	public FloatingText floatingTextPrefab;
	public Vector2 goldFloatTarget = new Vector2(80, 20);
	public Vector2 scoreFloatTarget = new Vector2(80, 50);
	public Vector2 resourceFloatTarget = new Vector2(80, 80);
	public int maxFloats = 10;
	public AudioClip floatArriveSound;
	List<FloatingText> floats = new List<FloatingText>();

	//the end of the level
	public float endDelay = 5f;
	public AudioClip winSound;
	public AudioClip loseSound;
	public string winText = "MISSION ACCOMPLISHED";
	public string shuttleDestroyedText = "THE SHUTTLE WAS DESTROYED";
	public string golemDeadText = "THE GOLEM DIED";
	public Rect resultRect = new Rect(0, 200, 600, 120);

	const int GOLD = 0, SCORE = 1, RESOURCE = 2;

	int _gold;
	int _score;
	bool ended = false;
	bool won = false;
	bool showResult = false;
	LossReason lossReason;
	float startTime;
	internal int resourcesCollected = 0;

	//every enemy in the level, and whether it came with a wave
	Dictionary<Item, bool> enemies = new Dictionary<Item, bool>();

	PhotonView photonView;

	//the master's gold and score are the team's: every change goes to the other players
	public int gold
	{
		get { return _gold; }
		set
		{
			_gold = value;
			if (NetworkManager.connected && NetworkManager.isMaster)
			{
				NetworkManager.instance.GoldChange(_gold);
			}
			GameEventManager.instance.OnGoldChange();
		}
	}

	public int score
	{
		get { return _score; }
		set
		{
			_score = value;
			if (NetworkManager.connected && NetworkManager.isMaster)
			{
				NetworkManager.instance.ScoreChange(_score);
			}
		}
	}

	void Awake()
	{
		instance = this;
		photonView = GetComponent<PhotonView>();
		_gold = startingGold;
	}

	void Start()
	{
		startTime = NetworkManager.time;

		//the blueprints found are counted afresh each level
		if (LevelManager.instance)
		{
			LevelManager.instance.blueprintsFound = new List<Research>();
		}
	}

	//what the master sent
	public void NetworkSetGold(int g)
	{
		_gold = g;
		GameEventManager.instance.OnGoldChange();
	}

	public void NetworkSetScore(int s)
	{
		_score = s;
	}

	public void AddGold(int amount, Vector3 position)
	{
		gold += amount;
		ShowAmount(GOLD, amount, position);
	}

	public void AddScore(int amount, Vector3 position)
	{
		score += amount;
		ShowAmount(SCORE, amount, position);
	}

	//a resource goes to every player's research store
	public void AddResource(Vector3 position)
	{
		ResearchResourceManager.instance.AddResource(1);
		resourcesCollected++;
		if (NetworkManager.connected)
		{
			NetworkManager.instance.RemoteAddResource(1);
		}
		ShowAmount(RESOURCE, 1, position);
	}

	void ShowAmount(int kind, int amount, Vector3 position)
	{
		RPCShowAmount(kind, amount, position);
		if (NetworkManager.connected && photonView)
		{
			photonView.RPC("RPCShowAmount", PhotonTargets.Others, kind, amount, position);
		}
	}

	[RPC]
	void RPCShowAmount(int kind, int amount, Vector3 position)
	{
		if (amount <= 0)
		{
			return;
		}

		//the number where it happened
		if (ObjectManager.instance && ObjectManager.instance.damageFloatText)
		{
			GameObject g = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.damageFloatText.gameObject, position + Vector3.up, Quaternion.identity);
			DamageFloatText text = g.GetComponent<DamageFloatText>();
			if (kind == GOLD) text.SetGold(amount);
			else if (kind == SCORE) text.SetScore(amount);
			else text.SetResource(amount);
		}

		//and up to its counter on the HUD
		floats.RemoveAll(f => f == null);
		if (floatingTextPrefab && floats.Count < maxFloats)
		{
			FloatingText f = Instantiate(floatingTextPrefab) as FloatingText;
			f.goldFloat = kind == GOLD;
			f.scoreFloat = kind == SCORE;
			f.resourceFloat = kind == RESOURCE;
			f.val = amount;
			f.text = "+" + amount;
			Vector2 target = kind == GOLD ? goldFloatTarget : kind == SCORE ? scoreFloatTarget : resourceFloatTarget;
			f.Float(position, target * XGUI.gscale + new Vector2(XGUI.xoffset, 0));
			floats.Add(f);
		}
	}

	//a float reached its counter
	public void FloatFinished(FloatingText f)
	{
		floats.Remove(f);
		if (floatArriveSound && Camera.main)
		{
			AudioSource.PlayClipAtPoint(floatArriveSound, Camera.main.transform.position);
		}
	}

	//the enemy ledger: AI, cocoons and spawn bubbles report here
	public void LogSpawn(Item enemy)
	{
		enemies[enemy] = IsWaveSpawn(enemy);
	}

	public void UpdateSpawn(Item enemy)
	{
		if (enemies.ContainsKey(enemy))
		{
			enemies[enemy] = IsWaveSpawn(enemy);
		}
	}

	public void LogDisabled(Item enemy)
	{
		enemies.Remove(enemy);
	}

	public void LogKill(AI ai)
	{
		//the master scores it, the score goes to everyone
		if (NetworkManager.isMaster && ai.killScore > 0)
		{
			AddScore(ai.killScore, ai.transform.position);
		}
	}

	//enemies of the waves still alive
	public int GetWaveEnemyCount()
	{
		int count = 0;
		foreach (KeyValuePair<Item, bool> e in enemies)
		{
			if (e.Value && Alive(e.Key))
			{
				count++;
			}
		}
		return count;
	}

	//rebuilds the ledger from the scene (a new master can't trust what it was told)
	public void RecalculateEnemyCount()
	{
		enemies.Clear();
		foreach (AI ai in FindObjectsOfType(typeof(AI)))
		{
			if (ai.isEnemy && Alive(ai)) LogSpawn(ai);
		}
		foreach (Cocoon c in FindObjectsOfType(typeof(Cocoon)))
		{
			if (c.isEnemy && Alive(c)) LogSpawn(c);
		}
		foreach (SpawnBubble s in FindObjectsOfType(typeof(SpawnBubble)))
		{
			if (s.isEnemy && Alive(s)) LogSpawn(s);
		}
	}

	//a dead enemy counts until it is disabled (the AI scores its kill first)
	static bool Alive(Item i)
	{
		return i && i.gameObject.activeInHierarchy;
	}

	static bool IsWaveSpawn(Item i)
	{
		if (i is AI) return (i as AI).waveSpawn;
		if (i is Cocoon) return (i as Cocoon).waveSpawn;
		if (i is SpawnBubble) return (i as SpawnBubble).waveSpawn;
		return false;
	}

	public bool Ended()
	{
		return ended;
	}

	public bool InProgress()
	{
		return stageStarted && !ended;
	}

	//the master decides how the level ends, and tells the others
	public void WinConditionAchieved()
	{
		if (ended || (NetworkManager.connected && !NetworkManager.isMaster))
		{
			return;
		}
		EndLevel(true, 0);
	}

	public void TriggerGameOver(LossReason reason)
	{
		if (ended || (NetworkManager.connected && !NetworkManager.isMaster))
		{
			return;
		}
		EndLevel(false, (int)reason);
	}

	void EndLevel(bool win, int reason)
	{
		if (NetworkManager.connected && photonView)
		{
			photonView.RPC("RPCEndLevel", PhotonTargets.Others, win, reason);
		}
		RPCEndLevel(win, reason);
	}

	[RPC]
	void RPCEndLevel(bool win, int reason)
	{
		if (ended)
		{
			return;
		}
		ended = true;
		won = win;
		lossReason = (LossReason)reason;
		fieldsFrozen = true;
		showResult = true;

		string levelName = Application.loadedLevelName;
		bool completedBefore = LevelManager.IsLevelCompleted(levelName);

		//record the win the way the campaign map reads it
		if (win)
		{
			WebSocial.instance.LogLevelWin(levelName, NetworkManager.time - startTime, score);
			PlayerPrefs.Save();
		}

		if (LevelManager.instance)
		{
			LevelManager.instance.lastLevel = levelName;
			LevelManager.instance.lastLevelFirstTimeCompleted = win && !completedBefore;
			LevelManager.instance.lastCollected = resourcesCollected;
		}

		Lumos.Event((win ? "level win " : "level lose ") + levelName, NetworkManager.timeSinceLevelLoad);

		AudioClip clip = win ? winSound : loseSound;
		if (clip && Camera.main)
		{
			AudioSource.PlayClipAtPoint(clip, Camera.main.transform.position);
		}

		if (win)
		{
			GameEventManager.instance.OnLevelWin();
		}
		else
		{
			GameEventManager.instance.OnLevelLose();
		}

		//the master (or a lone player) takes everyone back to the campaign map
		if (!NetworkManager.connected || NetworkManager.isMaster)
		{
			StartCoroutine(BackToMap());
		}
	}

	IEnumerator BackToMap()
	{
		yield return new WaitForSeconds(endDelay);
		showResult = false;
		LevelManager.instance.RestartGame();
	}

	//the master went back to the map: this level is over here too
	public void ClientBackToMenu()
	{
		StopAllCoroutines();
		ended = true;
		fieldsFrozen = true;
		showResult = false;
	}

	void OnGUI()
	{
		if (!showResult || (GameGUIManager.instance && GameGUIManager.instance.hideGUI))
		{
			return;
		}
		if (ObjectManager.instance)
		{
			GUI.skin = ObjectManager.instance.skin;
		}
		GUI.color = Color.white;

		string text = won ? winText : lossReason == LossReason.GOLEM_DEAD ? golemDeadText : shuttleDestroyedText;
		Rect r = XGUI.GScale(resultRect);
		r.x = (Screen.width / 2) - (r.width / 2) + r.x;
		GUI.Label(r, text + "\nSCORE " + score);
	}
}
