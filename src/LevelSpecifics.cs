using UnityEngine;
using System.Collections;

//what is special about this level: its type, and the start script that plays when it begins
public class LevelSpecifics : MonoBehaviour {
	//this is a singleton, one per level
	public static LevelSpecifics instance;

	public enum LevelType
	{
		TUTORIAL,
		DEFEND,
		ESCORT,
		RESEARCH,
		DESTROY
	}
	public LevelType levelType = LevelType.DEFEND;

	//play the start script even when the level is opened on its own (to test it)
	public bool testLevelIntro = false;

	//the start script: the shuttle comes down and says its piece, then the robots may move
	public float introTime = 4f;
	public AudioClip introSound;
	public Animation introAnimation;
	public string introAnimationName = string.Empty;

	//the consumable the level uses up at its start (unless the player chose one already)
	public string consumableType = string.Empty;

	bool started = false;
	bool scriptFinished = false;

	void Awake()
	{
		instance = this;
		if (LevelManager.instance && LevelManager.instance.chosenConsumable == string.Empty)
		{
			LevelManager.instance.chosenConsumable = consumableType;
		}
	}

	void Start()
	{
		//tell the level manager the level is here; it answers with OnLevelReady, OnStartLevel or OnRestartLevel
		if (LevelManager.instance)
		{
			LevelManager.instance.LevelLoaded(Application.loadedLevelName);
		}
		else
		{
			StartLevel(testLevelIntro);
		}
	}

	//loaded behind the loading screen: the players read a hint and press READY
	void OnLevelReady()
	{
		if (Player.me)
		{
			Player.me.Immobilise();
		}
		LevelManager lm = LevelManager.instance;
		if (lm.hints != null && lm.hints.Length > 0 && lm.introProfiles != null && lm.introProfiles.Length > 0)
		{
			lm.GenerateLoadingHint(levelType);
		}
	}

	void OnStartLevel()
	{
		StartLevel(true);
	}

	//a restart goes without the start script
	void OnRestartLevel()
	{
		StartLevel(false);
	}

	void StartLevel(bool playScript)
	{
		if (started)
		{
			return;
		}
		started = true;

		if (Level.instance)
		{
			Level.instance.stageStarted = true;
		}

		if (playScript && !scriptFinished)
		{
			StartCoroutine(StartScript());
		}
		else
		{
			SkipIntro();
		}
	}

	IEnumerator StartScript()
	{
		if (Player.me)
		{
			Player.me.Immobilise();
		}
		if (Shuttle.instance)
		{
			Shuttle.instance.moving = true;
			Shuttle.instance.SaySomething(introSound);
		}
		if (introAnimation && introAnimationName != string.Empty)
		{
			introAnimation.Play(introAnimationName);
		}

		yield return new WaitForSeconds(introTime);

		SkipIntro();
	}

	//ends the start script now (the master tells the others when its script ends)
	void SkipIntro()
	{
		if (scriptFinished)
		{
			return;
		}
		scriptFinished = true;
		StopAllCoroutines();

		if (Shuttle.instance)
		{
			Shuttle.instance.moving = false;
		}
		if (Player.me)
		{
			Player.me.Mobilise();
		}

		if (NetworkManager.connected && NetworkManager.isMaster)
		{
			NetworkManager.instance.SkipIntro();
		}

		GameEventManager.instance.OnLevelStartScriptFinished();
	}
}
