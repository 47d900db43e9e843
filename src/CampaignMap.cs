/*
 * A singleton front-end that draws, each OnGUI, exactly one screen picked by flags in a fixed
 * priority: login, register, research, the co-op lobby (room list or the joined room), else the
 * campaign list. Awake hides it; Initialise, called when the map is shown, reports the last
 * level's score, chooses the level to select, saves progress and starts the resource floats.
 * Starting a level, locally or at the co-op master's request, goes through PrepareLoad, which
 * fills the level manager's loading-screen fields and disables this component before
 * LevelManager.LoadLevel. Server work (login, register, token check, save, leaderboards) runs
 * through WebSocial callbacks that clear the authenticating or saving flags and set error strings,
 * which the screens draw on later frames.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using System.Collections.Generic;

//the front end after the title: account screens, the campaign level select, research and the co-op lobby
public class CampaignMap : MonoBehaviour
{
	//this is a singleton
	public static CampaignMap instance;

	//a level on the map
	[System.Serializable]
	public class MapLevel
	{
		/// <summary>
		/// The key for everything about a level: FindLevel, IsLevelCompleted, GetLevelScore, the
		/// leaderboard name and the co-op room's selectLevel property all match on it.
		/// </summary>
		public string name;	//scene name, as in the level list
		public string title;
		public string description;
		public Texture2D picture;
		/// <summary>
		/// Passed to LevelManager.GenerateLoadingHint when the level is loaded.
		/// </summary>
		public LevelSpecifics.LevelType type;
		/// <summary>
		/// Matched by reference in SelectMapButton; levels without one are skipped by
		/// UpdateMapButtons.
		/// </summary>
		public MapButton button;	//optional 3D button on the map
	}

	//the campaign (tutorial first) and the co-op levels
	public MapLevel[] levels;
	public MapLevel[] coopLevels;
	/// <summary>
	/// May hold a MapLevel that is in neither array, built by LoadLevel or RemoteLoadLevel for a
	/// scene name the map doesn't list.
	/// </summary>
	public MapLevel selectedLevel;

	//research bought with resources on the research screen
	[System.Serializable]
	public class ResearchOption
	{
		/// <summary>
		/// Key for IsResearched, AddStaticResearch and LogResearch; another option's requires must
		/// equal it.
		/// </summary>
		public string name;
		public string title;
		/// <summary>
		/// Subtracted from ResearchResourceManager.resource when bought; the button shows only
		/// while resource is at least this.
		/// </summary>
		public int cost;
		public string requires;	//research needed first (optional)
	}
	public ResearchOption[] research;

	public GUISkin skin;
	public Texture2D background;
	public Texture2D multiplayerBackground;
	public Color selectedColour = Color.yellow;
	public Color lockedColour = Color.gray;
	public Color errorColour = Color.red;
	public Color systemChatColour = Color.cyan;

	//layout, in 1024 wide units (scaled by XGUI)
	public Rect titleRect = new Rect(0, 20, 600, 60);
	public Rect backButtonRect = new Rect(20, 20, 128, 64);
	public Rect formRect = new Rect(0, 160, 320, 40);
	public Rect registerSwitchRect = new Rect(20, 680, 160, 64);
	public Rect listRect = new Rect(40, 110, 300, 44);
	public Rect infoRect = new Rect(380, 110, 600, 360);
	public Rect playButtonRect = new Rect(780, 600, 200, 64);
	public Rect backupButtonRect = new Rect(560, 600, 200, 64);
	public Rect researchButtonRect = new Rect(40, 680, 200, 64);
	public Rect inviteButtonRect = new Rect(560, 600, 200, 64);
	public Rect createButtonRect = new Rect(40, 600, 200, 64);
	public Rect joinPlayerRect = new Rect(560, 620, 240, 44);
	public Rect messageRect = new Rect(260, 690, 500, 40);
	public Rect resourceRect = new Rect(780, 30, 220, 40);
	public Rect statusRect = new Rect(200, 80, 624, 30);
	public Rect chatRect = new Rect(40, 430, 440, 26);
	public Rect connectedRect = new Rect(560, 110, 300, 32);
	/// <summary>
	/// Only the newest chatLines messages are drawn, and the chat input row sits chatLines rows
	/// below chatRect.
	/// </summary>
	public int chatLines = 6;
	/// <summary>
	/// Longer typed chat is cut to this many characters each frame.
	/// </summary>
	public int maxChatLength = 120;
	public int maxRoomsShown = 6;
	public int leaderboardLines = 5;
	public int minPasswordLength = 4;

	//resources collected in the last level fly to the counter
	public FloatingText resourceFloatPrefab;
	/// <summary>
	/// The last level's resources are split over at most this many floats, however many were
	/// collected.
	/// </summary>
	public int maxResourceFloats = 10;

	//map button animation
	public AnimationCurve mapButtonPulseCurve;
	public AnimationCurve mapButtonAlphaCurve;
	/// <summary>
	/// Button i starts its pulse i times this late, so with 0.1 the fifth button (i = 4) starts 0.4
	/// s after the first.
	/// </summary>
	public float mapButtonPulseDelay = 0.1f;

	//account state and screens
	public bool authenticationProcessed;
	public bool authenticated;
	public bool loginScreen;
	public bool registerScreen;
	public bool rememberLogin = true;

	//when set, joining the co-op lobby finds or creates a room for the selected level (NetworkManager.OnJoinedLobby)
	public bool callForBackup;

	/// <summary>
	/// While true, the form fields become plain labels and the submit buttons are replaced by
	/// LOADING..., so a second request can't start.
	/// </summary>
	bool authenticating;	//a login, register or token check is with the server
	bool showResearch;
	bool multiplayerLobby;
	/// <summary>
	/// Set by CALL FOR BACKUP: the login title says co-op, and BACK from the lobby returns to the
	/// map instead of the title.
	/// </summary>
	bool backupFromMap;
	/// <summary>
	/// One-shot: the next LoginScreen call focuses the EMAIL field and clears it.
	/// </summary>
	bool focus;
	/// <summary>
	/// Frame in which Return was last accepted, so only the first EnterPressed caller in a frame
	/// sees it.
	/// </summary>
	int enterFrame = -1;

	string loginEmail = string.Empty;
	string loginPassword = string.Empty;
	string registerName = string.Empty;
	string registerConfirm = string.Empty;
	string loginError = string.Empty;
	string registerError = string.Empty;
	string saveError = string.Empty;
	string mapMessage = string.Empty;
	string chatText = string.Empty;
	string joinPlayerName = string.Empty;

	/// <summary>
	/// The board whose scores are loaded or loading; a reply for any other board is dropped.
	/// </summary>
	string scoresLevel;
	IScore[] levelScores;

	/// <summary>
	/// Resources already counted but still flying; DrawResources subtracts them so the counter
	/// rises as floats land.
	/// </summary>
	int pendingResource;
	/// <summary>
	/// Floats still in flight; FloatFinished divides pendingResource among them.
	/// </summary>
	int floatsPending;

	void Awake()
	{
		instance = this;
		// The screens use fixed rects only, so the OnGUI layout pass is skipped.
		useGUILayout = false;

		//hidden until the intro or the level manager shows it
		enabled = false;
	}

	public void Initialise()
	{
		LevelManager lm = LevelManager.instance;
		showResearch = false;
		// Already in a co-op room: the map opens on the room screen.
		multiplayerLobby = InRoom();
		loginScreen = registerScreen = false;
		authenticated = WebSocial.instance.localUser.authenticated;
		GameGUIManager.instance.hideGUI = true;

		//pick the level to show: the next one after a first completion, else the last played
		mapMessage = string.Empty;
		// Null when lastLevel is unset or not on the map, which skips the score report, unlock
		// step and selection below.
		MapLevel last = FindLevel(lm.lastLevel);

		//report the best score of the level just played to its leaderboard (the server keeps each player's best)
		WebSocialLocalUser user = WebSocial.instance.localUser as WebSocialLocalUser;
		// Only a positive best score is reported, and only for an online, logged-in user.
		if (last != null && user.authenticated && !user.offlineMode && LevelManager.GetLevelScore(last.name) > 0)
			WebSocial.instance.ReportScore(LevelManager.GetLevelScore(last.name), last.name, ScoreReported);

		// -1 for a co-op level or none, which rules out both unlock branches.
		int i = levels == null ? -1 : System.Array.IndexOf(levels, last);
		// Example: with five levels, a first completion of index 1 selects index 2 and shows NEW
		// LEVEL UNLOCKED with its title.
		if (last != null && lm.lastLevelFirstTimeCompleted && i >= 0 && i + 1 < levels.Length)
		{
			last = levels[i + 1];
			mapMessage = "NEW LEVEL UNLOCKED: " + Title(last);
		}
		else if (last != null && lm.lastLevelFirstTimeCompleted && i >= 0 && i + 1 == levels.Length)
		{
			//the campaign is done: roll the credits
			Application.LoadLevel(IntroScene.instance.creditsLevelName);
		}
		// Cleared so a later Initialise doesn't unlock or roll the credits again.
		lm.lastLevelFirstTimeCompleted = false;
		// With nothing to select, walk forward while levels are unlocked: if the first two are
		// completed, j runs 0, 1, 2 and stops at 3, leaving levels[2], the furthest playable one.
		if (last == null && selectedLevel == null && levels != null)
		{
			for (int j = 0; j < levels.Length && Unlocked(j); j++)
				last = levels[j];
		}
		if (last != null)
			SelectLevel(last);

		// Pulse only here, when the map opens; SelectLevel refreshes without it.
		UpdateMapButtons(true);
		SaveProgress();
		StartResourceFloats();
	}

	void OnGUI()
	{
		// Falls back to the object manager's skin when none is set.
		GUI.skin = skin ? skin : ObjectManager.instance.skin;
		GUI.color = Color.white;
		if (background)
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), background);

		// Several flags may be set at once; the first in this chain wins.
		if (loginScreen)
		{
			LoginScreen(backupFromMap);
			if (Button(registerSwitchRect, "REGISTER"))
			{
				loginScreen = false;
				registerScreen = true;
			}
		}
		else if (registerScreen)
		{
			DrawRegisterScreen();
			if (Button(registerSwitchRect, "LOGIN"))
				ShowLoginScreen();
		}
		else if (showResearch)
			DrawResearch();
		else if (multiplayerLobby)
			DrawMultiplayerLobby();
		else
			DrawCampaign();
	}

	// ---- account ----

	//check a remembered login token with the server (WebSocial falls back to the last user when offline)
	public void CheckAuthentication()
	{
		ILocalUser user = WebSocial.instance.localUser;
		// A user already logged in needs no server call.
		if (user.authenticated)
		{
			authenticated = true;
			authenticationProcessed = true;
			return;
		}
		authenticationProcessed = false;
		authenticating = true;
		// The outcome arrives in AuthenticationDone.
		WebSocial.instance.Authenticate(user, AuthenticationDone);
	}

	void AuthenticationDone(bool success, string error)
	{
		authenticationProcessed = true;
		authenticating = false;
		// Read back from the local user rather than the success flag.
		authenticated = WebSocial.instance.localUser.authenticated;
		if (!authenticated)
			loginError = error;
	}

	public void ShowLoginScreen()
	{
		loginScreen = true;
		registerScreen = false;
		registerError = string.Empty;
		focus = true;
	}

	public void LoginScreen(bool multiplayer)
	{
		GUI.color = Color.white;
		GUI.Label(Centered(titleRect), multiplayer ? "LOG IN TO PLAY CO-OP" : "LOG IN", GUI.skin.GetStyle("credits title"));

		loginEmail = FormField(0, "EMAIL", loginEmail, false);
		loginPassword = FormField(1, "PASSWORD", loginPassword, true);
		if (focus)
		{
			focus = false;
			// Matches the name FormField gives the field through SetNextControlName(label).
			GUI.FocusControl("EMAIL");
		}

		// While a request is out, no buttons and no error are drawn.
		if (authenticating)
		{
			GUI.Label(FormRow(3), "LOADING...");
			return;
		}

		if (GUI.Button(FormRow(2), rememberLogin ? "REMEMBER ME: YES" : "REMEMBER ME: NO"))
			rememberLogin = !rememberLogin;

		// Return submits too, at most once per frame.
		if (GUI.Button(FormRow(3), "LOGIN") || EnterPressed())
		{
			GameGUIManager.instance.ClickSound();
			loginError = string.Empty;
			// The email is trimmed, the password is used as typed.
			if (loginEmail.Trim() == string.Empty || loginPassword == string.Empty)
				loginError = "ENTER YOUR EMAIL AND PASSWORD";
			else
			{
				authenticating = true;
				WebSocial.instance.AuthenticateLogin(loginEmail.Trim(), loginPassword, rememberLogin, LoginDone);
			}
		}

		DrawError(loginError);

		if (BackButton())
			loginScreen = false;
	}

	void LoginDone(bool success)
	{
		authenticating = false;
		// On failure the email stays filled in for another try; only a success clears the
		// password.
		authenticated = success;
		if (success)
		{
			loginScreen = registerScreen = false;
			loginPassword = string.Empty;
		}
		else
			loginError = "LOGIN FAILED: CHECK YOUR EMAIL AND PASSWORD";
	}

	public void DrawRegisterScreen()
	{
		GUI.color = Color.white;
		GUI.Label(Centered(titleRect), "CREATE AN ACCOUNT", GUI.skin.GetStyle("credits title"));

		// Email and password are shared with the login screen, so switching screens keeps what was
		// typed.
		registerName = FormField(0, "NAME", registerName, false);
		loginEmail = FormField(1, "EMAIL", loginEmail, false);
		loginPassword = FormField(2, "PASSWORD", loginPassword, true);
		registerConfirm = FormField(3, "CONFIRM", registerConfirm, true);

		if (authenticating)
		{
			GUI.Label(FormRow(5), "LOADING...");
			return;
		}

		if (GUI.Button(FormRow(4), rememberLogin ? "REMEMBER ME: YES" : "REMEMBER ME: NO"))
			rememberLogin = !rememberLogin;

		if (GUI.Button(FormRow(5), "REGISTER") || EnterPressed())
		{
			GameGUIManager.instance.ClickSound();
			registerError = string.Empty;
			// Checks run in order and only the first failure is shown: with the default minimum of
			// 4, a matching "abc" fails the length check.
			if (registerName.Trim() == string.Empty)
				registerError = "ENTER A NAME";
			else if (!loginEmail.Contains("@"))
				registerError = "ENTER A VALID EMAIL";
			else if (loginPassword.Length < minPasswordLength)
				registerError = "PASSWORD NEEDS " + minPasswordLength + " CHARACTERS OR MORE";
			else if (loginPassword != registerConfirm)
				registerError = "PASSWORDS DON'T MATCH";
			else
			{
				authenticating = true;
				WebSocial.instance.AuthenticateRegister(registerName.Trim(), loginEmail.Trim(), loginPassword, rememberLogin, RegisterDone);
			}
		}

		DrawError(registerError);

		if (BackButton())
			registerScreen = false;
	}

	void RegisterDone(bool success, string error)
	{
		authenticating = false;
		//registered but the first save failed still counts as logged in
		authenticated = WebSocial.instance.localUser.authenticated;
		if (authenticated)
		{
			loginScreen = registerScreen = false;
			loginPassword = registerConfirm = string.Empty;
		}
		else
			registerError = error != null && error != string.Empty ? error.ToUpper() : "REGISTRATION FAILED";
	}

	//push the logged changes (research, scores, levels...) to the server; level loading waits for it
	void SaveProgress()
	{
		WebSocialLocalUser user = WebSocial.instance.localUser as WebSocialLocalUser;
		// Nothing is sent offline, without a login, or with no unsaved changes; savingStatus then
		// stays as it was.
		if (user == null || !user.authenticated || user.offlineMode || !WebSocial.instance.UnsavedChanges())
			return;
		LevelManager.instance.savingStatus = true;
		saveError = string.Empty;
		WebSocial.instance.SaveUpdatesToServer(SaveDone);
	}

	void SaveDone(bool success, string error)
	{
		LevelManager.instance.savingStatus = false;
		// Empty on success, else the server's error or a default.
		saveError = success ? string.Empty : (error == null || error == string.Empty ? "COULD NOT SAVE PROGRESS" : error);
	}

	// ---- campaign ----

	void DrawCampaign()
	{
		GUI.color = Color.white;
		GUI.Label(Centered(titleRect), "CAMPAIGN", GUI.skin.GetStyle("credits title"));

		// Returns so nothing else is drawn once this component is disabled.
		if (BackButton())
		{
			BackToTitle();
			return;
		}

		Rect r = XGUI.GScale(listRect, true);
		for (int i = 0; levels != null && i < levels.Length; i++)
		{
			MapLevel l = levels[i];
			// Locked levels are labels, so they can't be selected from the list.
			if (!Unlocked(i))
			{
				GUI.color = lockedColour;
				GUI.Label(r, Title(l) + " - LOCKED");
			}
			else
			{
				GUI.color = l == selectedLevel ? selectedColour : Color.white;
				// A trailing * marks completed levels.
				if (GUI.Button(r, LevelManager.IsLevelCompleted(l.name) ? Title(l) + " *" : Title(l)))
				{
					GameGUIManager.instance.ClickSound();
					SelectLevel(l);
				}
			}
			// Each row moves down by its height plus 8 scaled units.
			r.y += r.height + 8 * XGUI.gscale;
		}
		GUI.color = Color.white;

		if (selectedLevel != null)
		{
			DrawLevelInfo(selectedLevel);
			if (Button(playButtonRect, "PLAY"))
			{
				StartLevel(selectedLevel);
				// StartLevel has disabled the map; nothing more is drawn this frame.
				return;
			}

			//co-op on this level: join someone playing it or host it (needs an account)
			if (Button(backupButtonRect, "CALL FOR BACKUP"))
			{
				backupFromMap = true;
				if (!authenticated)
					ShowLoginScreen();
				else
				{
					// Set only when a connection still has to be made; an existing connection
					// leaves it false.
					callForBackup = !NetworkManager.connected;
					NetworkManager.instance.photonView.enabled = true;
					ShowMultiplayerLobby(true);
				}
			}
		}

		if (Button(researchButtonRect, "RESEARCH"))
			ShowResearch();

		// The message line shows, in priority, saving, a save error, then the map message.
		if (LevelManager.instance.savingStatus)
			GUI.Label(XGUI.GScale(messageRect, true), "SAVING...");
		else if (saveError != string.Empty)
			DrawError(saveError);
		else if (mapMessage != string.Empty)
			GUI.Label(XGUI.GScale(messageRect, true), mapMessage);

		DrawResources();
	}

	void DrawLevelInfo(MapLevel l)
	{
		// The info panel: picture in the top half, then name, a two-row description, the score
		// line and the leaderboard rows.
		Rect r = XGUI.GScale(infoRect, true);
		GUI.color = Color.white;
		if (l.picture)
			GUI.DrawTexture(new Rect(r.x, r.y, r.width, r.height / 2), l.picture);

		Rect t = new Rect(r.x, r.y + r.height / 2, r.width, 40 * XGUI.gscale);
		GUI.Label(t, Title(l), GUI.skin.GetStyle("level select name"));
		t.y += t.height;
		GUI.Label(new Rect(t.x, t.y, t.width, t.height * 2), l.description ?? string.Empty, GUI.skin.GetStyle("level select description"));
		t.y += t.height * 2;
		t.height = 26 * XGUI.gscale;
		GUI.Label(t, (LevelManager.IsLevelCompleted(l.name) ? "COMPLETED - " : string.Empty) + "BEST SCORE: " + LevelManager.GetLevelScore(l.name));

		//leaderboard
		for (int i = 0; levelScores != null && scoresLevel == l.name && i < levelScores.Length && i < leaderboardLines; i++)
		{
			WebSocialScore s = levelScores[i] as WebSocialScore;
			t.y += t.height;
			if (s != null)
				GUI.Label(t, s.rank + ". " + (s.userID == WebSocial.instance.localUser.id ? "YOU" : s.userID) + "  " + s.formattedValue);
		}
	}

	void ScoreReported(bool success)
	{
		//show the new standing
		scoresLevel = null;
		if (selectedLevel != null)
			LoadScores(selectedLevel);
	}

	void SelectLevel(MapLevel l)
	{
		selectedLevel = l;
		UpdateMapButtons(false);
		LoadScores(l);
	}

	//fetch the level's leaderboard
	void LoadScores(MapLevel l)
	{
		// Skips a refetch for the board already held, and any fetch when no WebSocialConfig
		// exists.
		if (l.name != scoresLevel && WebSocialConfig.instance)
		{
			string board = l.name;
			scoresLevel = board;
			levelScores = null;
			// The captured board drops a reply that arrives after the selection has moved to
			// another level.
			WebSocial.instance.LoadScores(board, (IScore[] s) => { if (scoresLevel == board) levelScores = s; });
		}
	}

	bool Unlocked(int i)
	{
		// The first level is always open; any other needs the one before it completed. i must be a
		// valid index.
		return i == 0 || LevelManager.IsLevelCompleted(levels[i - 1].name);
	}

	//the map's 3D level buttons show completion and the selection, and pulse in when the map opens
	void UpdateMapButtons(bool pulse)
	{
		for (int i = 0; levels != null && i < levels.Length; i++)
		{
			MapButton b = levels[i].button;
			if (!b)
				continue;
			if (LevelManager.IsLevelCompleted(levels[i].name))
				b.SetComplete();
			else
				b.SetNormal();
			b.highlighted = levels[i] == selectedLevel;
			// Pulses only when both curves are set and the pulse curve has keys.
			if (pulse && mapButtonPulseCurve != null && mapButtonAlphaCurve != null && mapButtonPulseCurve.length > 0)
				b.Pulse(mapButtonPulseCurve, mapButtonAlphaCurve, i * mapButtonPulseDelay);
		}
	}

	//MechanicalButton callback of the map's 3D level buttons
	void SelectMapButton(MechanicalButton button)
	{
		for (int i = 0; levels != null && i < levels.Length; i++)
		{
			// A locked level's button does nothing.
			if (levels[i].button == button && Unlocked(i))
				SelectLevel(levels[i]);
		}
	}

	//0 is the tutorial; in a co-op room the index is into the co-op levels
	public void LoadLevel(int index)
	{
		// In a room the index counts co-op levels, otherwise campaign levels.
		MapLevel[] list = InRoom() ? coopLevels : levels;
		if (list != null && index >= 0 && index < list.Length)
			StartLevel(list[index]);
		else if (index == 0 && !InRoom())
		{
			MapLevel tutorial = new MapLevel();
			tutorial.name = tutorial.title = LevelManager.instance.tutorialLevelName;
			StartLevel(tutorial);
		}
		else
			Debug.LogError("No level " + index + " on the campaign map");
	}

	void StartLevel(MapLevel l)
	{
		selectedLevel = l;

		//the master takes the other players along
		if (InRoom() && NetworkManager.isMaster)
			NetworkManager.instance.LoadRemoteCampaignLevel(l.name, false);

		PrepareLoad(l, true);
		LevelManager.instance.LoadLevel(l.name, true);
	}

	//the master started a level: load it too (background: straight in, without the intro and READY)
	public void RemoteLoadLevel(string name, bool background)
	{
		MapLevel l = FindLevel(name);
		// An unlisted scene still loads, titled by its name.
		if (l == null)
		{
			l = new MapLevel();
			l.name = l.title = name;
		}
		selectedLevel = l;
		PrepareLoad(l, !background);
		LevelManager.instance.LoadLevel(name, !background);
	}

	//set up the loading screen (title, description, hint) and step aside so the level manager loads
	void PrepareLoad(MapLevel l, bool intro)
	{
		LevelManager lm = LevelManager.instance;
		// True shows the level intro and READY; the master's background load passes false.
		lm.loadingLevelIntro = intro;
		lm.loadingLevelTitle = Title(l);
		lm.loadingLevelDescription = l.description ?? string.Empty;
		lm.loadingLevelPicture = l.picture;
		// A hint needs both hints and intro profiles; otherwise no profile shows on the loading
		// screen.
		if (lm.hints != null && lm.hints.Length > 0 && lm.introProfiles != null && lm.introProfiles.Length > 0)
			lm.GenerateLoadingHint(l.type);
		else
			lm.introProfile = null;

		// Every front-end screen is hidden so only the loading screen draws.
		showResearch = multiplayerLobby = false;
		enabled = false;
		GameGUIManager.instance.hideGUI = true;
		if (IntroScene.instance)
			IntroScene.instance.enabled = false;
	}

	//the co-op master chose a level
	public void MasterSelectLevel(string name)
	{
		MapLevel l = FindLevel(name);
		if (l != null)
			SelectLevel(l);
	}

	MapLevel FindLevel(string name)
	{
		// Co-op levels are searched first, so a name in both lists resolves to the co-op entry.
		MapLevel[][] lists = { coopLevels, levels };
		foreach (MapLevel[] list in lists)
		{
			for (int i = 0; list != null && i < list.Length; i++)
			{
				if (list[i].name == name)
					return list[i];
			}
		}
		return null;
	}

	void BackToTitle()
	{
		enabled = false;
		// Returns to the intro scene if it is loaded, else has the level manager load it.
		if (IntroScene.instance)
			IntroScene.instance.enabled = true;
		else
			LevelManager.instance.LoadIntro();
	}

	// ---- research ----

	public void ShowResearch()
	{
		showResearch = true;
		multiplayerLobby = false;
		GameGUIManager.instance.hideGUI = true;
		// Opening research also flies in any resources not yet shown.
		StartResourceFloats();
	}

	void DrawResearch()
	{
		GUI.color = Color.white;
		GUI.Label(Centered(titleRect), "RESEARCH", GUI.skin.GetStyle("credits title"));

		if (BackButton())
		{
			showResearch = false;
			return;
		}

		ResearchResourceManager rm = ResearchResourceManager.instance;
		Rect r = XGUI.GScale(listRect, true);
		for (int i = 0; research != null && i < research.Length; i++)
		{
			ResearchOption o = research[i];
			GUI.color = Color.white;
			GUI.Label(r, o.title + " (" + o.cost + ")");
			Rect b = new Rect(r.x + r.width, r.y, r.width / 2, r.height);
			// The status column shows, in order: done, locked by its requirement, the shortfall,
			// or the buy button.
			if (rm.IsResearched(o.name))
				GUI.Label(b, "DONE");
			else if (o.requires != null && o.requires != string.Empty && !rm.IsResearched(o.requires))
			{
				GUI.color = lockedColour;
				GUI.Label(b, "LOCKED");
			}
			else if (rm.resource < o.cost)
			{
				GUI.color = lockedColour;
				GUI.Label(b, "NEED " + (o.cost - rm.resource));
			}
			else if (GUI.Button(b, "RESEARCH"))
			{
				GameGUIManager.instance.ClickSound();
				// Buying deducts the cost, records and logs the research, then saves at once.
				rm.AddResource(-o.cost);
				ResearchResourceManager.AddStaticResearch(o.name);
				WebSocial.instance.LogResearch(o.name);
				SaveProgress();
			}
			r.y += r.height + 8 * XGUI.gscale;
		}
		GUI.color = Color.white;
		DrawResources();
	}

	void DrawResources()
	{
		GUI.color = Color.white;
		// Example: 40 resources with 23 still flying shows 17.
		GUI.Label(XGUI.GScale(resourceRect, true), "RESOURCES: " + (ResearchResourceManager.instance.resource - pendingResource));
	}

	//the resources of the last level (already counted) fly in to the counter
	void StartResourceFloats()
	{
		LevelManager lm = LevelManager.instance;
		int collected = lm.lastCollected;
		// Cleared so the same resources fly only once.
		lm.lastCollected = 0;
		if (collected <= 0 || !resourceFloatPrefab)
			return;

		int count = Mathf.Min(collected, maxResourceFloats);
		pendingResource += collected;
		floatsPending += count;
		Rect target = XGUI.GScale(resourceRect, true);
		for (int i = 0; i < count; i++)
		{
			FloatingText f = Instantiate(resourceFloatPrefab, Vector3.zero, Quaternion.identity) as FloatingText;
			f.researchFloat = true;
			// Example: 23 collected over 10 floats gives 2 each, and the first 3 get one more: 3 ×
			// 3 + 7 × 2 = 23.
			f.val = collected / count + (i < collected % count ? 1 : 0);	//the remainder rides on the first floats
			f.text = "+" + f.val;
			// Later floats are slower: with 10 floats the first moves at full speed, the last at
			// 0.55 of it.
			f.moveSpeed = resourceFloatPrefab.moveSpeed * (1 - 0.5f * i / count);
			// Each starts at a random x between 30% and 70% of the width, 80% down the screen, and
			// ends at the counter's centre.
			f.Float(new Vector2(Screen.width * (0.3f + 0.4f * Random.value), Screen.height * 0.8f), target.center);
		}
	}

	//a resource float reached the counter
	public void FloatFinished()
	{
		if (floatsPending <= 0)
			return;
		// Each landing removes an equal share of what is left, so the last one clears it: 23 over
		// 10 goes 21, 19, 17, 15, 13, 11, 9, 6, 3, 0.
		pendingResource -= pendingResource / floatsPending;
		floatsPending--;
	}

	// ---- co-op ----

	public void ShowMultiplayerLobby(bool show)
	{
		multiplayerLobby = show;
		showResearch = false;
		if (show)
		{
			// Connects only when neither connected nor connecting.
			if (!NetworkManager.connected && !NetworkManager.connecting)
				NetworkManager.instance.Connect();
		}
		else
		{
			// Leaving the lobby cancels a backup call; the intro undoes its co-op state, or else
			// the network is disconnected.
			callForBackup = false;
			if (IntroScene.instance)
				IntroScene.instance.UnDoMultiplayer();
			else
				NetworkManager.instance.Disconnect();
		}
	}

	void DrawMultiplayerLobby()
	{
		DrawMultiplayerBackground();
		// Inside a room, the room screen replaces the room list.
		if (PhotonNetwork.room != null)
		{
			DrawMultiplayerRoom();
			return;
		}

		GUI.color = Color.white;
		GUI.Label(Centered(titleRect), "CO-OP", GUI.skin.GetStyle("credits title"));

		if (BackButton())
		{
			ShowMultiplayerLobby(false);
			// From CALL FOR BACKUP, BACK lands on the campaign map; otherwise on the title.
			if (!backupFromMap)
				BackToTitle();
			backupFromMap = false;
			return;
		}

		NetworkManager nm = NetworkManager.instance;
		Rect r = XGUI.GScale(listRect, true);
		// While not connected or joining, only the status shows; RETRY appears only when idle.
		if (!NetworkManager.connected || NetworkManager.joining)
		{
			GUI.Label(r, NetworkManager.joining ? "JOINING..." : NetworkManager.connecting ? "CONNECTING..." : "NOT CONNECTED");
			r.y += r.height;
			if (!NetworkManager.connected && !NetworkManager.connecting && GUI.Button(r, "RETRY"))
			{
				GameGUIManager.instance.ClickSound();
				nm.Connect();
			}
			return;
		}

		//the room list
		r.width *= 2;
		if (nm.availableRooms.Count == 0)
			GUI.Label(r, "NO GAMES FOUND");
		for (int i = 0; i < nm.availableRooms.Count && i < maxRoomsShown; i++)
		{
			RoomInfo room = nm.availableRooms[i];
			// Rooms carry owner, selectLevel and progress properties; a non-empty progress marks a
			// game already running.
			string progress = room.customProperties["progress"] as string;
			MapLevel l = FindLevel(room.customProperties["selectLevel"] as string);
			GUI.Label(r, room.customProperties["owner"] + " - " + (l != null ? Title(l) : "?") + "  " + room.playerCount + "/" + room.maxPlayers
				+ (progress != null && progress != string.Empty ? "  IN GAME " + progress : string.Empty));
			Rect b = new Rect(r.x + r.width, r.y, r.width / 4, r.height);
			// JOIN is drawn only for rooms the local player may join.
			if (nm.CanJoinRoom(PhotonNetwork.player, room) && GUI.Button(b, "JOIN"))
			{
				GameGUIManager.instance.ClickSound();
				nm.JoinRoom(room.name);
			}
			r.y += r.height + 8 * XGUI.gscale;
		}

		if (Button(createButtonRect, "CREATE GAME"))
		{
			// A co-op level is chosen for the new room; an empty name is sent when there is none.
			MapLevel l = CoopSelection();
			if (l != null)
				selectedLevel = l;
			nm.CreateGame(l != null ? l.name : string.Empty);
		}

		//join a friend's game by name
		Rect f = XGUI.GScale(joinPlayerRect, true);
		GUI.Label(new Rect(f.x, f.y - f.height, f.width, f.height), "PLAYER NAME");
		joinPlayerName = GUI.TextField(f, joinPlayerName);
		if (GUI.Button(new Rect(f.x + f.width, f.y, f.width / 2, f.height), "JOIN PLAYER") && joinPlayerName.Trim() != string.Empty)
		{
			GameGUIManager.instance.ClickSound();
			// The room list is refreshed before searching it for the player.
			nm.UpdateRooms();
			nm.JoinGameWithPlayer(joinPlayerName.Trim());
		}
	}

	void DrawMultiplayerRoom()
	{
		bool master = NetworkManager.isMaster;
		GUI.color = Color.white;
		GUI.Label(Centered(titleRect), PhotonNetwork.room.customProperties["owner"] + "'S GAME", GUI.skin.GetStyle("credits title"));

		if (BackButton())
		{
			NetworkManager.instance.LeaveRoom();
			return;
		}

		//the master chooses the level
		Rect r = XGUI.GScale(listRect, true);
		for (int i = 0; coopLevels != null && i < coopLevels.Length; i++)
		{
			MapLevel l = coopLevels[i];
			// The selected level is highlighted; others are white for the master and greyed for
			// the rest, who only see labels.
			GUI.color = l == selectedLevel ? selectedColour : master ? Color.white : lockedColour;
			if (!master)
				GUI.Label(r, Title(l));
			else if (GUI.Button(r, Title(l)))
			{
				GameGUIManager.instance.ClickSound();
				SelectLevel(l);
				// The master tells the other players which level was chosen.
				NetworkManager.instance.MasterSelectLevel(l.name);
			}
			r.y += r.height + 8 * XGUI.gscale;
		}
		GUI.color = Color.white;

		if (master)
		{
			// Only the master can start, and only with a level selected.
			if (selectedLevel != null && Button(playButtonRect, "START"))
			{
				StartLevel(selectedLevel);
				return;
			}
			if (Button(inviteButtonRect, NetworkManager.inviteOnly ? "INVITE ONLY: ON" : "INVITE ONLY: OFF"))
				NetworkManager.inviteOnly = !NetworkManager.inviteOnly;
		}
		else
			GUI.Label(XGUI.GScale(playButtonRect, true), "WAITING FOR HOST");

		if (selectedLevel != null)
			GUI.Label(XGUI.GScale(messageRect, true), "LEVEL: " + Title(selectedLevel));

		DrawMultiplayerChat(true);
		DrawMultiplayerConnected(true);
	}

	public void DrawMultiplayerBackground()
	{
		GUI.color = Color.white;
		if (multiplayerBackground)
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), multiplayerBackground);

		// Connecting, then offline, then lobby or the room's player count.
		string status = NetworkManager.connecting ? "CONNECTING..." : !NetworkManager.connected ? "OFFLINE"
			: PhotonNetwork.room == null ? "CO-OP LOBBY" : "CO-OP: " + PhotonNetwork.room.playerCount + " PLAYERS";
		GUI.Label(XGUI.GScale(statusRect, true), status);
	}

	public void DrawMultiplayerChat(bool interactive)
	{
		List<NetworkManager.NetworkChat> chat = NetworkManager.instance.chatMessages;
		Rect r = XGUI.GScale(chatRect, true);
		// From the newest chatLines messages: with 10 messages and 6 lines, indices 4 to 9.
		for (int i = Mathf.Max(0, chat.Count - chatLines); i < chat.Count; i++)
		{
			NetworkManager.NetworkChat c = chat[i];
			// Messages without a sender are drawn in the system colour.
			GUI.color = c.sender == null ? systemChatColour : Color.white;
			GUI.Label(r, c.senderName == null || c.senderName == string.Empty ? c.message : c.senderName + ": " + c.message);
			r.y += r.height;
		}
		GUI.color = Color.white;

		if (interactive)
		{
			r = XGUI.GScale(chatRect, true);
			// The input row sits right under the chatLines message rows, 80% field and 20% SEND.
			r.y += r.height * chatLines;
			Rect b = new Rect(r.x + r.width * 0.8f, r.y, r.width * 0.2f, r.height);
			r.width *= 0.8f;
			chatText = GUI.TextField(r, chatText);
			if (chatText.Length > maxChatLength)
				chatText = chatText.Substring(0, maxChatLength);
			if ((GUI.Button(b, "SEND") || EnterPressed()) && chatText.Trim() != string.Empty)
			{
				GameGUIManager.instance.ClickSound();
				NetworkManager.instance.SendChat(chatText.Trim());
				chatText = string.Empty;
			}
		}
	}

	public void DrawMultiplayerConnected(bool interactive)
	{
		Rect r = XGUI.GScale(connectedRect, true);
		GUI.color = Color.white;
		GUI.Label(r, "PLAYERS");
		PhotonPlayer[] players = PhotonNetwork.playerList;
		for (int i = 0; i < players.Length; i++)
		{
			PhotonPlayer p = players[i];
			r.y += r.height;
			string ping = p.customProperties["ping"] as string;
			// The host is the player whose ID equals the master client's.
			bool host = PhotonNetwork.masterClient != null && p.ID == PhotonNetwork.masterClient.ID;
			GUI.Label(r, p.name + (host ? " (HOST)" : string.Empty) + (ping != null && ping != string.Empty ? "  " + ping + "MS" : string.Empty));

			//the master can kick the others out
			if (interactive && NetworkManager.isMaster && p.ID != PhotonNetwork.player.ID
				&& GUI.Button(new Rect(r.x + r.width, r.y, 80 * XGUI.gscale, r.height), "KICK"))
			{
				GameGUIManager.instance.ClickSound();
				NetworkManager.instance.KickPlayer(p);
			}
		}
	}

	//photon: keep the co-op room list fresh
	void OnReceivedRoomListUpdate()
	{
		NetworkManager.instance.UpdateRooms();
	}

	//photon: a room was joined, the backup call is answered
	void OnJoinedRoom()
	{
		callForBackup = false;
		// The room screen opens only if the map is showing.
		if (enabled)
			multiplayerLobby = true;
	}

	MapLevel CoopSelection()
	{
		if (coopLevels == null || coopLevels.Length == 0)
			return selectedLevel;
		// Keeps a selected co-op level; otherwise the first co-op level. With no co-op levels, the
		// campaign selection is used.
		return System.Array.IndexOf(coopLevels, selectedLevel) >= 0 ? selectedLevel : coopLevels[0];
	}

	bool InRoom()
	{
		return NetworkManager.connected && PhotonNetwork.room != null;
	}

	// ---- drawing helpers ----

	public bool BackButton()
	{
		GUI.color = Color.white;
		if (GUI.Button(XGUI.GScale(backButtonRect, true), "BACK"))
		{
			GameGUIManager.instance.ClickSound();
			return true;
		}
		return false;
	}

	bool Button(Rect r, string text)
	{
		GUI.color = Color.white;
		if (GUI.Button(XGUI.GScale(r, true), text))
		{
			GameGUIManager.instance.ClickSound();
			return true;
		}
		return false;
	}

	Rect Centered(Rect r)
	{
		r = XGUI.GScale(r);
		// Example: a 600-wide rect scaled by 1 on a 1024-wide screen moves right by 212, centring
		// it.
		r.x += Screen.width / 2 - r.width / 2;
		return r;
	}

	Rect FormRow(int row)
	{
		Rect r = Centered(formRect);
		// Rows are spaced by their height plus 8 scaled units.
		r.y += row * (r.height + 8 * XGUI.gscale);
		return r;
	}

	string FormField(int row, string label, string value, bool password)
	{
		Rect r = FormRow(row);
		GUI.color = Color.white;
		// The label sits left of the field, half its width.
		GUI.Label(new Rect(r.x - r.width / 2, r.y, r.width / 2, r.height), label);
		// During a request the value is drawn as a label, masked with * for passwords.
		if (authenticating)
		{
			GUI.Label(r, password ? new string('*', value.Length) : value);
			return value;
		}
		// The label doubles as the control name, which LoginScreen focuses as EMAIL.
		GUI.SetNextControlName(label);
		return password ? GUI.PasswordField(r, value, '*') : GUI.TextField(r, value);
	}

	void DrawError(string error)
	{
		if (error == null || error == string.Empty)
			return;
		GUI.color = errorColour;
		GUI.Label(XGUI.GScale(messageRect, true), error);
		GUI.color = Color.white;
	}

	//return pressed, once per frame
	bool EnterPressed()
	{
		// A second call in the same frame returns false even though the key is down.
		if (enterFrame == Time.frameCount || !Input.GetKeyDown(KeyCode.Return))
			return false;
		enterFrame = Time.frameCount;
		return true;
	}

	static string Title(MapLevel l)
	{
		// Levels without a title show their scene name.
		return l.title != null && l.title != string.Empty ? l.title : l.name;
	}
}
