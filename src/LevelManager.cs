using System.Collections.Generic;
using UnityEngine;
using System.Linq;

/// <summary>
/// Persistent singleton that drives level loading, the loading screen and the intro "READY" step.
/// It also holds the score and gold for the current run.
/// </summary>
public class LevelManager : MonoBehaviour {
	//this is a singleton
	public static LevelManager instance;
	
	//stuff related to level progression and gameplay
	public int score;
	public int goldLeft;
	string createdLevel;
	internal bool loadingLevel = false;
	float loadProgress;
	public bool showLoadProgress;
	float levelLoadingStarted;

	internal bool savingStatus = false;

	//stuff we remember about the last level that's important for the campaign map to know about :)
	internal int lastCollected;
	internal string lastLevel;
	internal bool lastLevelFirstTimeCompleted;
	internal List<Research> blueprintsFound;

	//for determining when we're restarting a level rather than starting one for the first time
	internal bool restartingLevel = false;

	//the chosen consumable - level will initialise this to the level specifics type automatically, 
	//but you can set this so that a custom player will instantly choose it at level start
	public string chosenConsumable = string.Empty;

	//the special preloaded level container
	AsyncOperation levelReady = null;

	public Object tutorialLevel;
	public string tutorialLevelName;
	public Object introLevel;

	//loading things
	public Texture2D loadBG;
	public Texture2D loadTexture;
	public Rect loadBarPosition = new Rect(0, 48, 512, 0);
	public Rect loadButtonPosition = new Rect(0, 48, 128, 64);
	public Rect levelPictureRect;
	public Color bgColorOverlap;

	//the name of the level being loaded
	string loadingName = string.Empty;

	//whether we're currently loading a level introduction
	public bool loadingLevelIntro;
	public string loadingLevelTitle;
	public string loadingLevelDescription;
	public Texture2D loadingLevelPicture;
	public Texture2D starField;
	public Texture2D levelInfoBG;
	public Rect levelInfoRect;
	public Rect levelNameRect;
	public Rect levelDescriptionRect;

	//a hint for the player to read before the level starts
	public string hint;

	//animation curve for ready button bounce
	public AnimationCurve loadLevelReadyButtonCurve;
	float levelReadyTime = 0;

	public Rect loadingProfileContainerRect;
	public Rect loadingProfileTitleRect;
	public Rect loadingProfileIconRect;
	public Rect loadingProfileDescriptionRect;

	public Rect loadingCancelRect;

	//the name of the intro level - first level of the game
	public string introLevelName = "_intro";

	internal bool waitForReady = true;

	public string[] hints;
	public Texture2D hintIcon;

	[System.Serializable]
	public class IntroProfile
	{
		public string name;
		public Texture2D icon;
		public string description;
	}

	public IntroProfile[] introProfiles;
	internal IntroProfile introProfile;

    void Awake()
    {
        if (Application.isPlaying) //don't wanna do this on OnEnable!
        {
			// A second manager, for example from reloading a scene that contains one, destroys
			// itself so the first instance keeps its state.
			if (instance != null)
			{
				Destroy(gameObject);
			}
			else
			{
				// Remembers the scene the manager was created in. LevelLoaded treats loading that
				// same scene again as a restart.
				createdLevel = Application.loadedLevelName;
				instance = this;

				//detach this object and move it to the root, so it persists between levels
				transform.parent = null;
				DontDestroyOnLoad(gameObject);
			}
        }
    }
	/// <summary>
	/// Only records the request. The scene is actually loaded by Update once levelLoadingStarted
	/// has passed.
	/// </summary>
	public void LoadLevel(string name, bool showProgress)
	{
		// Asking again for the level already loading just updates whether progress is shown; the
		// load is not restarted.
		if (loadingName == name && loadingLevel)
		{
			showLoadProgress = showProgress;
			return;
		}

		//a level that has finished loading no longer blocks a new request
		if (loadingLevel && levelReady != null && levelReady.isDone)
		{
			levelReady = null;
			loadingLevel = false;
		}

		//if there's already a level loading and the level has not loaded, then ignore the request
		if (!loadingLevel && (levelReady == null || levelReady.isDone)) {
			loadProgress = 0;//anything loading now is brand new
			levelReady = null;//no existing level container
			loadingLevel = true;

			//timeout incrementally so that we're quite definitely ready to wait
			float timeout = 0.5f;
			
			//and miss a little for the network to catch up
			if (NetworkManager.isMaster && NetworkManager.connected)
			{
				//clear progress
				PhotonNetwork.room.customProperties["progress"] = string.Empty;
                PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.customProperties);
                // Waits at least two network send intervals. At sendRate 20 that is 0.1s, so the
                // 0.5s default wins; at sendRate 2 it becomes 1s.
                timeout = Mathf.Max(timeout, 2f/PhotonNetwork.sendRate);
			}

			Debug.Log("SETTING LEVEL START TO: " + levelLoadingStarted);

			//handle loading progress
			showLoadProgress = showProgress;
			// With progress hidden, Update starts the stage as soon as the load is done. With
			// progress shown, the stage waits for StartStage, such as the READY button.
			waitForReady = showProgress;
			loadingName = name;
			// A future time. The async load is held back until realtimeSinceStartup passes it.
			levelLoadingStarted = Time.realtimeSinceStartup + timeout;
			Muzak.instance.FadeOutSound();
			
			//clear caches
			PerformanceManager.ClearCaches();
		} else {
			Debug.LogError("Tried to load level " + name + " whilst waiting for another level to load.");
		}

		//hide cursor
		if (showProgress)
		{
			CustomCursor.instance.HideCursor();
		}
	}
	public void LevelLoaded(string l)
	{
		//once the current level is loaded, this tells the level specifics that are in the
		//active scene that it can throw off the "OnLevelReady" method
		if (!loadingLevelIntro)
		{
			//load the level immediately
			if (LevelSpecifics.instance)
			{
				//restart
				if (restartingLevel || (createdLevel == l && !LevelSpecifics.instance.testLevelIntro))
				{		
					LevelSpecifics.instance.SendMessage("OnRestartLevel");

					//start the level on a multiplayer level restart
					if (NetworkManager.connected && NetworkManager.isMaster)
					{
						//make sure stage has started so that master doesn't freeze
						NetworkManager.instance.StartStage();

						//start the level
						NetworkManager.instance.SkipIntro();
                    }
				}

				//start
				else
				{
					LevelSpecifics.instance.SendMessage("OnStartLevel");
				}
			}

			// These flags are cleared only on this branch. The intro branch leaves loadingLevel
			// set, so OnGUI keeps the ready screen up until StartStage.
			loadingLevel = false;
			restartingLevel = false;
			showLoadProgress = false;
		}
		else
		{
			//pre-load a level for the menu
			GameGUIManager.instance.hideGUI = true;

			Debug.Log("FREEZE TIME");
            NetworkManager.PauseNetwork();
            
			// Time zero for the READY button bounce curve.
			levelReadyTime = Time.realtimeSinceStartup;

            LevelSpecifics.instance.SendMessage("OnLevelReady");
		}
	}
	void Update()
	{
		//nothing happens in editor mode
		if (!Application.isPlaying)
		{
			return;
		}
		
		//loading is happening
		if (loadingLevel && !savingStatus)
		{
			// Updated every frame while loading, so the level start time ends up as the moment
			// loading stops.
			NetworkManager.levelStartTime = NetworkManager.time;
			
			//manage async level loading
			if (levelReady == null)
			{
				if(Application.CanStreamedLevelBeLoaded(loadingName) )
				{
					// The async load does not begin while the campaign map is showing.
					if (Time.realtimeSinceStartup > levelLoadingStarted && !CampaignMap.instance.enabled)
					{
						//once we have the level file loaded, we can clear the network message queue
						//to make master level load faster
						if (NetworkManager.connected)
						{
							NetworkManager.instance.ClearNetworkForLoading();
						}

						//all clients will now hit this point and start the loading of the level
						levelReady = Application.LoadLevelAsync(loadingName);
					}
				}
				else
				{
                    // Streaming fills the first half of the bar and the async load the second. For
                    // example, stream 0.6 gives 0.3, and async progress 0.4 gives 0.7.
                    loadProgress = (Application.GetStreamProgressForLevel(loadingName) / 2f);
				}
			}
			else
			{
				loadProgress = 0.5f + levelReady.progress / 2f;
				
				//restart activities
				if ((levelReady.isDone) && !waitForReady){

					StartStage();
				}
			}
		}
	}
	public static bool IsLevelCompleted(string name)
	{
		if(name == null){
			return false;
		}
		// Keys drop spaces, so "Level One" is stored as "level-completed-LevelOne". Only the key's
		// presence counts.
		return PlayerPrefs.HasKey("level-completed-" + name.Replace(" ", string.Empty));
	}
	public static int GetLevelScore(string name)
	{
		string k = "level-score-" + name.Replace(" ", string.Empty);
		// A level with no saved score reports 0.
		return PlayerPrefs.HasKey(k) ? PlayerPrefs.GetInt(k) : 0;
	}
	public void CancelLoading()
	{
		//clear out any level loading process
		levelReady = null;
		loadingLevel = false;
        loadingLevelIntro = false;
		restartingLevel = false;
		showLoadProgress = false;

		//return back to menu
		GameGUIManager.instance.hideGUI = false;
        // Unwinds any load first, then returns to the campaign map. A connected client disconnects
        // instead.
        RestartGame();
	}
	public void RestartLevel()
	{
		restartingLevel = true;

		//inform the server we're restarting the level if we're hosting
		if (NetworkManager.connected)
		{
			NetworkManager.instance.RestartRemoteLevel(Application.loadedLevelName);
		}

		LoadLevel(Application.loadedLevelName, true);
	}
	public void RestartGame()
	{
		// A non-master client leaves the room and loads the intro scene instead of opening the
		// campaign map.
		if (NetworkManager.connected && !NetworkManager.isMaster)
		{
			Debug.Log("DISCONNECT AND LOAD INTRO");
			NetworkManager.instance.Disconnect();
			Application.LoadLevel(instance.introLevelName);
			return;
		}

		if (Player.me)
		{
			Player.me.Immobilise();
		}

		//inform network it is back to the menu
		if(NetworkManager.connected)
		{
			NetworkManager.instance.NetworkBackToMenu();
		}

		restartingLevel = false;
		score = 0;
		goldLeft = 0;

		instance.lastLevel = Application.loadedLevelName;

		GameGUIManager.instance.hideGUI = true;
		CampaignMap.instance.enabled = true;
		CampaignMap.instance.Initialise();
	}

	//used by a client to go back to the campaign map without rejoining a level
	public void ClientBackToMenu()
	{
		//clear out any level loading process
		levelReady = null;
		loadingLevel = false;
        loadingLevelIntro = false;
		restartingLevel = false;
		showLoadProgress = false;

		//send client back to campaign map
		Level.instance.ClientBackToMenu();

		restartingLevel = false;
		score = 0;
		goldLeft = 0;

		instance.lastLevel = Application.loadedLevelName;

		GameGUIManager.instance.hideGUI = true;
		CampaignMap.instance.enabled = true;
		CampaignMap.instance.Initialise();

		if (Player.me)
		{
			Player.me.Immobilise();
		}
	}

	public void ShowResearch()
	{
		GameGUIManager.instance.hideGUI = true;
		CampaignMap.instance.enabled = true;
		CampaignMap.instance.ShowResearch();
	}

	public bool CompletedTutorial()
	{
		return (PlayerPrefs.HasKey("level-completed-" + tutorialLevelName.Replace(" ", string.Empty)));
	}

	public void LoadTutorial()
	{
		CampaignMap.instance.LoadLevel(0);
	}
	
	public void LoadIntro()
	{
		LoadLevel(introLevelName, false);
	}

	public void OnGUI()
	{		
		GUI.depth = 0;

		//something is being loaded
		if ((showLoadProgress && loadingLevel) || (loadingLevelIntro && !Application.isPlaying))
		{
			//draw loading screen if the campaign map isn't shown
			if (!CampaignMap.instance.enabled)
			{
				GUI.skin = ObjectManager.instance.skin;

				//load intro - title and background
				if (loadingLevelIntro)
				{
					GUI.color = Color.white;

					//level info for intro
					if (loadingLevelTitle != string.Empty)
					{
						Rect levelInfoPosition = XGUI.GScale(levelInfoRect, true);
						// The info background is stretched across the whole screen width.
						levelInfoPosition.x = 0;
						levelInfoPosition.width = Screen.width;
						GUI.DrawTexture(levelInfoPosition, levelInfoBG);

						//title
						Rect pos = XGUI.GScale(levelNameRect);
						// Title and description rects are offsets inside the info panel.
						pos.x += levelInfoPosition.x;
						pos.y += levelInfoPosition.y;
						GUI.Label(pos, loadingLevelTitle, GUI.skin.GetStyle("level select name"));

						//description
						pos = XGUI.GScale(levelDescriptionRect);
						pos.x += levelInfoPosition.x;
						pos.y += levelInfoPosition.y;
						GUI.Label(pos, loadingLevelDescription, GUI.skin.GetStyle("level select description"));
					}
				}

				//draw a multiplayer background
				if (NetworkManager.connected)
				{
					CampaignMap.instance.DrawMultiplayerBackground();
					CampaignMap.instance.DrawMultiplayerChat(false);
					CampaignMap.instance.DrawMultiplayerConnected(false);
				}

				//load bar
				if (!Application.isPlaying)
				{
					// Fixed half-full bar for the preview.
					loadProgress = 0.5f;
				}
				if (levelReady == null || !levelReady.isDone)
				{
					//background of bar box
					Rect levelBarPosition = XGUI.GScale(loadBarPosition);
					// loadBarPosition.x is an offset from centre. With a 1920 screen and a 512
					// bar, x = 960 - 256 + 0 = 704.
					levelBarPosition.x = (Screen.width / 2) - (levelBarPosition.width / 2) + levelBarPosition.x;

					GUI.color = Color.white;
					GUI.DrawTexture(levelBarPosition, loadBG);

					if (levelReady != null)
					{
						loadProgress = levelReady.progress;
					}

					//the load itself
					GUI.color = Color.white;
					Rect p = new Rect(0,0,loadProgress,1);
					// Width and texture coordinates both scale by progress, so the texture is
					// cropped rather than squashed.
					levelBarPosition.width = levelBarPosition.width * loadProgress;
					GUI.DrawTextureWithTexCoords(levelBarPosition, loadTexture, p);
				}

				//the ready button
				else if (loadingLevelIntro)
				{
					//ready button goes here
					Rect b = XGUI.GScale(loadButtonPosition);
					b.x = (Screen.width / 2) - (b.width / 2) + b.x;
					b = XGUI.FlipY(b);

					GUI.color = Color.white;

					//back (cancel) button
					if (loadingLevelTitle != string.Empty && CampaignMap.instance.BackButton())
					{
						CancelLoading();
					}

					//disable for other players in network level setup (except master, who controls when it actually gets going)
					if (NetworkManager.connected && (!NetworkManager.isMaster || NetworkManager.waitingForPlayerLoad) )
					{
						GUI.color = Color.black;
						Rect bb = b;
						bb.height *= 2;
						bb.x -= bb.width/2;
						bb.width *= 2;
						GUI.Label(bb, "WAITING\nFOR PLAYERS" , GUI.skin.GetStyle("level select play button locked") );

						//reset the levelReadyTime so it bounces nicely when the master's ready
						levelReadyTime = Time.realtimeSinceStartup;
					}
					else
					{
						Matrix4x4 savedMatrix = GUI.matrix;

						//animate size using an animation curve
						float scale = loadLevelReadyButtonCurve.Evaluate(Time.realtimeSinceStartup - levelReadyTime);
						// At zero or negative scale the button is neither drawn nor clickable.
						if (scale > 0)
						{
							GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), b.center);
							if(GUI.Button(b, "READY"))
							{
								GameGUIManager.instance.ClickSound();

								StartStage();
							}

							//restore the matrix
							GUI.matrix = savedMatrix;
						}
					}
				}

				//load profile for intro
				GUI.color = Color.white;
				if (loadingLevelTitle != string.Empty && introProfile != null && introProfile.icon)
				{
					GUI.color = Color.white;
					
					Rect profileContainer = XGUI.GScale(loadingProfileContainerRect, true);
					GUI.Label(profileContainer, string.Empty, GUI.skin.GetStyle("level loading profile container"));

					//title
					Rect pos = XGUI.GScale(loadingProfileTitleRect);
					pos.x += profileContainer.x;
					pos.y += profileContainer.y;
					GUI.Label(pos, introProfile.name, GUI.skin.GetStyle("level loading profile title"));

					//icon
					pos = XGUI.GScale(loadingProfileIconRect);
					pos.x += profileContainer.x;
					pos.y += profileContainer.y;
					GUI.Label(pos, introProfile.icon, GUI.skin.GetStyle("level loading profile icon"));

					//description
					pos = XGUI.GScale(loadingProfileDescriptionRect);
					pos.x += profileContainer.x;
					pos.y += profileContainer.y;
					GUI.Label(pos, introProfile.description, GUI.skin.GetStyle("level loading profile description"));
				}
			}
		}
	}
	
	public void StartStage()
	{
		// Play speed returns to normal before the stage starts.
		NetworkManager.timeScale = 1f;

		if (NetworkManager.connected && NetworkManager.isMaster)
		{
			NetworkManager.instance.StartStage();
		}

		AudioListener.volume = PlayerPrefs.GetFloat("masterVolume", 1f);

		// Read before the flag is cleared below, to choose which message the level gets.
		bool restarting = restartingLevel;
		
		//clear out any level loading process
		levelReady = null;
		loadingLevel = false;
		loadingLevelIntro = false;
		restartingLevel = false;
		showLoadProgress = false;

		//start level normally
		GameGUIManager.instance.hideGUI = false;
		
		if (Level.instance) Level.instance.stageStarted = true;
		
		//MAke sure the level knows we're restarting if so
		if (restarting)
		{
			LevelSpecifics.instance.SendMessage("OnRestartLevel");
		}
		else
		{
			LevelSpecifics.instance.SendMessage("OnStartLevel");
		}
	}

	public void GenerateLoadingHint(LevelSpecifics.LevelType type)
	{
		// Even chance of a random hint or a random intro profile.
		if (Random.value < 0.5f)
		{
			// hints must be non-empty. The int Random.Range excludes its upper bound, so an empty
			// array gives index 0 and throws.
			string text = hints[Random.Range(0, hints.Length)];
			introProfile = new IntroProfile();
			introProfile.description = text;
			introProfile.name = "HINT";
			introProfile.icon = hintIcon;
		}
		else
		{
			IntroProfile f = introProfiles[Random.Range(0, introProfiles.Length)];
			// A fresh copy, so changing introProfile never alters the entry in introProfiles.
			introProfile = new IntroProfile();
			introProfile.icon = f.icon;
			introProfile.name = f.name;
			introProfile.description = f.description;
		}
	}
	public void OnApplicationQuit()
	{
		Lumos.Event("quit", NetworkManager.timeSinceLevelLoad);
		LumosEvents.Send();
	}
}
