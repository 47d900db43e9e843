/*
 * Drives the title screen, where OnGUI draws exactly one state per frame in priority order:
 * connection-lost or kicked notices, the update prompt, the menu, droid customisation, the login
 * or register screens, or otherwise the main title layout. Awake and Start set up shared
 * singletons and ask the web service about updates, whose callback can raise the update prompt.
 * The customiseToStart and loginToMultiplayer flags carry the player's START or CO-OP choice
 * through customisation and login, so the title layout can route to multiplayer, the campaign map
 * or the tutorial once authentication completes. Leaving the scene enables CampaignMap or loads
 * the tutorial, then disables this component.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;

/// <summary>
/// Awake, Start and OnGUI also run in the editor, so Awake and Start wrap play-only work in
/// Application.isPlaying; OnGUI has no such guard.
/// </summary>
[ExecuteInEditMode]
public class IntroScene : MonoBehaviour
{
	/// <summary>
	/// Static handle assigned in Awake, so the most recently woken instance is the one reached.
	/// </summary>
	public static IntroScene instance;

	public Texture whiteoutPNG;

	bool loading;

	public Texture title;
	public GUISkin skin;
	public string gameVersion;
	public Transform customiseCameraTarget;
	public Transform normalCameraTarget;
	public GameObject sceneObjectContainer;

	/// <summary>
	/// Set by the update callback or by pressing CO-OP when the server build is newer; while true,
	/// OnGUI shows only the update prompt below the two network notices.
	/// </summary>
	bool newGameVersion;

	public string creditsLevelName;
	public Object creditsLevel;

	public bool requireLogin;

	public string linkMsg = "More from Selnevan";
	public string linkURL = "www.selnevan.com";

	public Rect registerButtonRect;
	public Rect skipRegisterButtonRect;
	public Rect loginButtonRect = new Rect(0, 0, 128, 64);
	public Rect logoutButtonRect = new Rect(0, 32, 128, 64);
	public Rect startButtonRect = new Rect(0, 0, 140, 60);
	public Rect loggedInMessageRect = new Rect(0, 0, 300, 32);
	public Rect quitButtonRect = new Rect(0, 0, 128, 64);
	public Rect linkRect = new Rect(0, 0, 0, 0);

	/// <summary>
	/// Can be null when the main camera lacks the component, so each use is checked first.
	/// </summary>
	DepthOfFieldScatter dofScatter;

	bool showMenu;

	/// <summary>
	/// Records whether the pending login was started from CO-OP; it selects multiplayer over story
	/// after login and hides SKIP THIS on the register screen.
	/// </summary>
	internal bool loginToMultiplayer;

	/// <summary>
	/// True while a START or CO-OP press is waiting on customisation and login; HideCustomisation
	/// then opens the register screen, and the title layout consumes it once the user is
	/// authenticated.
	/// </summary>
	bool customiseToStart;

	bool showCustomisation;

	Camera mainCamera;

	void Awake()
	{
		instance = this;
		Social.Active = WebSocial.instance; //use our own version of Unity social with web authentication

		// Kept disabled until ShowCampaignMap or DoMultiplayer enables it again.
		CampaignMap.instance.enabled = false;

		GameGUIManager.instance.hideGUI = true;
		NetworkManager.timeScale = 1;

		if(Application.isPlaying)
		{
			//load spider colour and decal
			GameGUIManager.instance.LoadSpiderColourAndDecal();

			// Only the PhotonView components are destroyed; their game objects stay in the scene.
			PhotonView[] pvs = sceneObjectContainer.GetComponentsInChildren<PhotonView>();
			for(int i = 0; i < pvs.Length; i++)
			{
				//destroy all echo of the photon view that may have been created in the scene
				Destroy(pvs[i]);
			}

			GameGUIManager.instance.SetHardwareCursor(false);

			//check for game version updates
			WebSocial.instance.CheckForUpdates(CheckUpdate);		
		}
	}

	void CheckUpdate(bool avail)
	{
		newGameVersion = avail;
	}

	void Start()
	{
		if(Application.isPlaying)
		{
			CampaignMap.instance.CheckAuthentication();

			GameGUIManager.instance.enabled = false;

			dofScatter = Camera.main.GetComponent<DepthOfFieldScatter>();
			if(dofScatter)
				dofScatter.focalTransform = normalCameraTarget;
		}
	}

	void Update()
	{
		// Escape is handled only in mouse input mode. The first press opens the menu; later
		// presses close the credits if they are showing, otherwise close the menu.
		if(XInput.inputType == XInput.InputType.MOUSE)
		{
			if(Input.GetKeyDown(KeyCode.Escape))
			{
				if(!showMenu)
					showMenu = true;
				else
				if(GameGUIManager.instance.showCredits)
					GameGUIManager.instance.showCredits = false;
				else
					HideMenu();
			}
		}
	}

	public void ShowMenu()
	{
		showMenu = true;
	}

	public void HideMenu()
	{
		showMenu = false;
		// Saving here persists any preferences changed while the menu was open.
		PlayerPrefs.Save();
	}

	void ShowCustomisation()
	{
		showCustomisation = true;
		// The orbit camera and the depth-of-field focus both move to the customise target and are
		// moved back on hide or cancel.
		MouseOrbitAndZoomCamera.instance.target = customiseCameraTarget;
		if(dofScatter)
			dofScatter.focalTransform = customiseCameraTarget;
	}

	void HideCustomisation()
	{
		showCustomisation = false;
		MouseOrbitAndZoomCamera.instance.target = normalCameraTarget;
		if(dofScatter)
			dofScatter.focalTransform = normalCameraTarget;

		//if the login screen was requested before customise then open it up now
		if(customiseToStart)
		{
			// The login screen is opened and then switched straight to registration, so a player
			// arriving from START or CO-OP sees the register form first.
			CampaignMap.instance.ShowLoginScreen();
			CampaignMap.instance.loginScreen = false;
			CampaignMap.instance.registerScreen = true;
		}
	}

	void CancelCustomisation()
	{
		showCustomisation = false;
		// Unlike HideCustomisation, cancelling clears customiseToStart so no login, tutorial or
		// lobby follows.
		customiseToStart = false;
		MouseOrbitAndZoomCamera.instance.target = normalCameraTarget;
		if(dofScatter)
			dofScatter.focalTransform = normalCameraTarget;
	}

	void OnGUI()
	{
		GUI.skin = skin;

		//big BETA
		{
			GUI.color = new Color(0, 0, 0, 0.1f);
			// Faint watermark rows, each a quarter of the screen height minus 20. On a 740 px
			// screen h is 180, rows sit at y = 90, 270, 450, 630, and the remaining six of the ten
			// rows fall below the screen.
			float h = (Screen.height - 20) / 4f;

			string beta = string.Empty;
			for(int b = 0; b < 12; b++)
			{
				beta += " BETA   ";
			}

			for(int i = 0; i < 10; i++)
			{
				GUI.Label(new Rect(10, h * i + h / 2, Screen.width, h), beta);
			}

			GUI.color = Color.white;
		}

		// The if/else chain means only the first matching state draws: connection lost, kicked,
		// new version, menu, customisation, login, register, then the title layout.
		if(NetworkManager.connectionFail)
		{
			//screen blackout as a side effect of not backing into the game
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), GameGUIManager.instance.pauseBlackOutTex);

			//send off to main lobby
			if(GUI.Button(new Rect(Screen.width / 2f - 200 * XGUI.gscale, Screen.height / 2f - 32 * XGUI.gscale, 400 * XGUI.gscale, 64 * XGUI.gscale), "CONNECTION LOST"))
			{
				GameGUIManager.instance.ClickSound();
				// Clearing the flag lets the chain fall through to the next state on the following
				// frame.
				NetworkManager.connectionFail = false;
				NetworkManager.instance.Disconnect();
			}
		}
		else
		if(NetworkManager.kickedFromServer)
		{
			//screen blackout as a side effect of not backing into the game
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), GameGUIManager.instance.pauseBlackOutTex);

			//ouchies
			GUI.Label(new Rect(Screen.width / 2f - 300 * XGUI.gscale, Screen.height / 2f - 64 * XGUI.gscale, 600 * XGUI.gscale, 64 * XGUI.gscale), NetworkManager.kickerName + " kicked you from the game", GUI.skin.GetStyle("credits title"));
			if(GUI.Button(new Rect(Screen.width / 2f - 100 * XGUI.gscale, Screen.height / 2f, 200 * XGUI.gscale, 64 * XGUI.gscale), "OUCH!"))
			{
				GameGUIManager.instance.ClickSound();
				NetworkManager.kickedFromServer = false;
				NetworkManager.instance.Disconnect();
			}				
		}
		else
		if(newGameVersion)
		{
			//screen blackout as a side effect of not backing into the game
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), GameGUIManager.instance.pauseBlackOutTex);

			//new version available
			GUI.Label(new Rect(Screen.width / 2f - 300 * XGUI.gscale, Screen.height / 2f - 64 * XGUI.gscale, 600 * XGUI.gscale, 64 * XGUI.gscale), "New McDROID version available", GUI.skin.GetStyle("credits title"));
			if(GUI.Button(new Rect(Screen.width / 2f - 100 * XGUI.gscale, Screen.height / 2f, 200 * XGUI.gscale, 64 * XGUI.gscale), "DOWNLOAD"))
			{
				GameGUIManager.instance.ClickSound();
				// Opens the download page on the configured server, then quits.
				Application.OpenURL(WebSocialConfig.instance.server + "/download");
				Application.Quit();
			}

			//maybe try later
			if(GUI.Button(new Rect(Screen.width / 2f - 100 * XGUI.gscale, Screen.height / 2f + 200 * XGUI.gscale, 200 * XGUI.gscale, 64 * XGUI.gscale), "LATER"))
			{
				GameGUIManager.instance.ClickSound();
				// Dismisses the prompt only until CO-OP is pressed again while the server build is
				// newer.
				newGameVersion = false;
			}
		}
		else
		if(showMenu)
		{
			GameGUIManager.instance.DrawMenu(HideMenu);
		}
		else
		if(showCustomisation)
		{
			GameGUIManager.instance.DrawCustomiseDroid(HideCustomisation, CancelCustomisation);

			GameGUIManager.instance.DrawPauseButton(ShowMenu);
		}
		else 
		if(CampaignMap.instance.loginScreen)
		{
			CampaignMap.instance.LoginScreen(loginToMultiplayer);
			GUI.color = new Color(1, 1, 1, 0.9f);
			// REGISTER here and LOGIN on the register screen share registerButtonRect, so the
			// toggle stays in one spot.
			if(GUI.Button(XGUI.GScale(registerButtonRect, true), "REGISTER"))
			{
				GameGUIManager.instance.ClickSound();
				CampaignMap.instance.loginScreen = false;
				CampaignMap.instance.registerScreen = true;
			}
		}
		else if(CampaignMap.instance.registerScreen)
		{
			CampaignMap.instance.DrawRegisterScreen();
			GUI.color = new Color(1, 1, 1, 0.9f);

			if(GUI.Button(XGUI.GScale(registerButtonRect, true), "LOGIN"))
			{
				GameGUIManager.instance.ClickSound();
				CampaignMap.instance.loginScreen = true;
				CampaignMap.instance.registerScreen = false;
			}

			// SKIP THIS appears only for a story start (customiseToStart without
			// loginToMultiplayer) and goes straight to the tutorial without an account.
			if(customiseToStart && !loginToMultiplayer && GUI.Button(XGUI.GScale(skipRegisterButtonRect, true), "SKIP THIS"))
			{
				GameGUIManager.instance.ClickSound();
				customiseToStart = false;
				// Disabling the component stops OnGUI from drawing the title screen over the
				// loaded level.
				enabled = false;
				LevelManager.instance.LoadTutorial();
			}
		}
		else
		if(!loading)
		{
			// Runs once: the flag is cleared before routing so later frames do not repeat it.
			if(customiseToStart && CampaignMap.instance.authenticationProcessed && Social.localUser.authenticated)
			{
				customiseToStart = false;
				if(loginToMultiplayer)
				{					
					DoMultiplayer();
				}
				else
				{					
					if(LevelManager.instance.CompletedTutorial())
					{
						ShowCampaignMap();
					}
					else
					{ 
						enabled = false;
						LevelManager.instance.LoadTutorial();
					}
				}
			}

			GUI.color = Color.white;

			//The top
			Rect linkRectScaled = XGUI.GScale(linkRect);
			// Scaled rects are centred horizontally and pushed to the bottom edge; a scaled width
			// of 200 on a 1280 px screen adds 540 to x.
			linkRectScaled.x += Screen.width / 2 - linkRectScaled.width / 2;
			linkRectScaled.y += Screen.height - linkRectScaled.height;
			if(GUI.Button(linkRectScaled, linkURL, GUI.skin.GetStyle("intro website link")))
			{
				GameGUIManager.instance.ClickSound();
				Application.OpenURL("http://" + linkURL);
			}

			GUI.color = Color.black;
			// Width is 19 px per character, anchored to the bottom-right corner; a five-character
			// version gets a 95 px label at Screen.width - 95.
			GUI.Label(new Rect(Screen.width - gameVersion.Length * 19, Screen.height - 36, gameVersion.Length * 19, 36), gameVersion, GUI.skin.GetStyle("intro version number"));

			//logo
			float w = title.width;
			// Fits the logo within 80% of the screen on each axis while keeping its aspect. A
			// 2000x500 logo on 1280x720 becomes 1024x256, and the height check then leaves it
			// unchanged.
			float h = title.height;
			if(w > Screen.width * 0.8f)
			{
				h = h * Screen.width * 0.8f / w;
				w = Screen.width * 0.8f;
			}

			if(h > Screen.height * 0.8f)
			{
				w = w * Screen.height * 0.8f / h;
				h = Screen.height * 0.8f;
			}

			GUI.color = Color.white;
			Rect logoRect = new Rect(Screen.width / 2 - w / 2, 10, w, h);
			GUI.DrawTexture(logoRect, title);

			//the bottom
			if(CampaignMap.instance.authenticationProcessed && NetworkManager.timeSinceLevelLoad > 0.3f)
			{
				// Login and logout controls wait until authentication is processed and 0.3 s have
				// passed since level load.
				if(CampaignMap.instance.authenticated)
				{
					Rect loggedInMessageRectScaled = XGUI.GScale(loggedInMessageRect);
					loggedInMessageRectScaled.x += Screen.width / 2 - loggedInMessageRectScaled.width / 2;
					loggedInMessageRectScaled.y += Screen.height - loggedInMessageRectScaled.height;
					GUI.Label(loggedInMessageRectScaled, ("Logged in as " + Social.localUser.userName).ToUpper(), GUI.skin.GetStyle("intro loggedin text"));

					loggedInMessageRectScaled = XGUI.GScale(logoutButtonRect);
					loggedInMessageRectScaled.x += Screen.width / 2 - loggedInMessageRectScaled.width / 2;
					loggedInMessageRectScaled.y += Screen.height - loggedInMessageRectScaled.height;
					if(GUI.Button(loggedInMessageRectScaled, "LOG OUT"))
					{
						GameGUIManager.instance.ClickSound();
						WebSocial.instance.Logout();
						// The local flag is cleared along with the web logout so the LOGIN button
						// shows on the next frame.
						CampaignMap.instance.authenticated = false;
					}
				}
				else
				{
					Rect loginButtonRectScaled = XGUI.GScale(loginButtonRect);
					loginButtonRectScaled.x += Screen.width / 2 - loginButtonRectScaled.width / 2;
					loginButtonRectScaled.y += Screen.height / 2 - loginButtonRectScaled.height / 2;
					if(GUI.Button(loginButtonRectScaled, "LOGIN"))
					{
						GameGUIManager.instance.ClickSound();

						CampaignMap.instance.ShowLoginScreen();
					}
				}
			}

			//quit button
			Rect quitButtonRectScaled = XGUI.GScale(quitButtonRect);
			quitButtonRectScaled.x += Screen.width / 2 - quitButtonRectScaled.width / 2;
			quitButtonRectScaled.y += Screen.height - quitButtonRectScaled.height;
			if(GUI.Button(quitButtonRectScaled, "QUIT"))
			{
				PlayerPrefs.Save();
				Application.Quit();
			}

			if(h < Screen.height / 2 - 20)
				h = Screen.height / 2 - 20;

			float pulseAmount = 0.1f;
			float pulseFrequency = 2;
			// The sine's negative half is clamped to 0, so the scale rests at 1.0 for half of each
			// cycle and peaks at 1.1, with a period of pi seconds.
			float pulse = 1 + Mathf.Clamp(Mathf.Sin((NetworkManager.timeSinceLevelLoad - 2) * pulseFrequency), 0, 1) * pulseAmount;

			if(CampaignMap.instance.authenticationProcessed && NetworkManager.timeSinceLevelLoad > 0.3f)
			{
				// Play buttons appear only when login is not required or the user is
				// authenticated.
				if(!requireLogin || Social.localUser.authenticated)
				{
					//single player campaign
					{
						// ScaleAroundPivot changes GUI.matrix, so it is restored afterwards to
						// keep the pulse on this button alone.
						Matrix4x4 matrixBackup = GUI.matrix;

						Rect r = XGUI.GScale(startButtonRect);
						r.x += Screen.width / 2 - r.width / 2;
						r.y += Screen.height / 2 - r.height / 2;
						GUIUtility.ScaleAroundPivot(new Vector2(pulse, pulse), r.center);

						// First-time means the tutorial is not completed and the user is not
						// logged in; START then sends the player through customisation and login,
						// while STORY opens the map directly.
						bool firstTime = !LevelManager.instance.CompletedTutorial() && !WebSocial.instance.localUser.authenticated;

						if(GUI.Button(r, firstTime ? "START" : "STORY"))
						{
							GameGUIManager.instance.ClickSound();

							if(firstTime)
							{
								ShowCustomisation();
								customiseToStart = true;
								loginToMultiplayer = false;
							}
							else
								ShowCampaignMap();
						}

						GUI.matrix = matrixBackup;
					}

					//multiplayer
					{
						Rect r = XGUI.GScale(startButtonRect);
						r.x += Screen.width / 2 - r.width / 2;
						r.y += Screen.height / 2 - r.height / 2;

						// CO-OP sits one button height plus 32 scaled pixels below the story
						// button.
						r.y += r.height + 32 * XGUI.gscale;

						// When the server reports a newer build, CO-OP only raises the update
						// prompt instead of starting multiplayer.
						if(WebSocial.instance.serverBuildNumber > WebSocialConfig.instance.buildNumber)
						{
							if(GUI.Button(r, "CO-OP"))
							{
								GameGUIManager.instance.ClickSound();
								newGameVersion = true;
							}
						}
						else
						if(GUI.Button(r, "CO-OP", GUI.skin.GetStyle("button")))
						{
							GameGUIManager.instance.ClickSound();

							if(WebSocial.instance.localUser != null && WebSocial.instance.localUser.authenticated)
							{
								DoMultiplayer();
							}
							else
							{
								ShowCustomisation();

								customiseToStart = true;
								loginToMultiplayer = true;
							}
						}
					}

					// The negation of the first-time test, so CUSTOMISE is hidden until START has
					// been used; it sits two button heights plus 64 scaled pixels below the story
					// button.
					if(!(!LevelManager.instance.CompletedTutorial() && !WebSocial.instance.localUser.authenticated))
					{
						Rect r = XGUI.GScale(startButtonRect);
						r.x += Screen.width / 2 - r.width / 2;
						r.y += Screen.height / 2 - r.height / 2;

						r.y += r.height * 2 + 64 * XGUI.gscale;

						if(GUI.Button(r, "CUSTOMISE"))
						{
							GameGUIManager.instance.ClickSound();

							ShowCustomisation();

							// Both flags are cleared so finishing customisation returns to the
							// title without opening registration.
							customiseToStart = false;
							loginToMultiplayer = false;
						}
					}
				}
			}

			//pause for menu
			GameGUIManager.instance.DrawPauseButton(ShowMenu);
		}
	}

	void ShowCampaignMap()
	{
		// An open network connection is dropped before entering single-player.
		if(NetworkManager.connected)
			NetworkManager.instance.Disconnect();

		CampaignMap.instance.enabled = true;
		CampaignMap.instance.Initialise();

		enabled = false;
	}

	public void DoMultiplayer()
	{
		CampaignMap.instance.enabled = true;
		// The NetworkManager photon view is enabled before the lobby opens.
		NetworkManager.instance.photonView.enabled = true;
		CampaignMap.instance.Initialise();
		CampaignMap.instance.ShowMultiplayerLobby(true);
		enabled = false;
	}

	public void UnDoMultiplayer()
	{
		// Resets Time.timeScale, separate from the NetworkManager.timeScale set in Awake.
		NetworkManager.instance.Disconnect();
		Time.timeScale = 1;
	}
}
