/*
 * Implements Unity's ISocialPlatform against an HTTP server whose address comes from
 * WebSocialConfig. It is a lazily created singleton, and because it is not a MonoBehaviour its
 * coroutines run on a persistent container object. Logging in, registering or renewing a stored
 * token copies the server's user record into PlayerPrefs and the game managers, then replays
 * locally logged changes on top. Gameplay events are appended to newline-separated change logs in
 * PlayerPrefs, and SaveUpdatesToServer posts those logs and trims what was sent. Leaderboards are
 * cached by name and filled from JSON responses, while achievements, friends and profiles answer
 * empty or false at once.
 */
#define WEBPLAYER
#define BETA_BUILD

using UnityEngine;
using System.Collections.Generic;
using UnityEngine.SocialPlatforms;
using UnityEngine.SocialPlatforms.Impl;
using System.Collections;
using System;
using System.Text;
using System.Security.Cryptography;

public class WebSocial : ISocialPlatform{

		/// <summary>
		/// Backing field for the singleton; nothing here resets it once created.
		/// </summary>
		private static WebSocial _instance;

		/// <summary>
		/// Creates the instance on first access and returns the same object after that, logging
		/// when a new one is built.
		/// </summary>
		public static WebSocial instance {
			get {
				if(_instance == null){
					_instance = new WebSocial();
					Debug.Log("CREATING NEW WEBSOCIAL INSTANCE");
				}
				return _instance;
			}
		}


		/// <summary>
		/// Set from the "version" value in /version responses and in user records, and compared
		/// with WebSocialConfig's buildNumber in _CheckForUpdates. It stays 0 until one of those
		/// arrives.
		/// </summary>
		internal int serverBuildNumber;

		// the token of this session, kept in PlayerPrefs only when remembered
		private string sessionToken = string.Empty;

		// coroutine host
		private static WebSocialCoroutineContainer container;

		/// <summary>
		/// Every request coroutine in this class runs through here. The static container is reused,
		/// or found in the scene, or else created on a new GameObject marked DontDestroyOnLoad so
		/// pending requests survive scene changes.
		/// </summary>
		public Coroutine StartCoroutine(IEnumerator routine){
		 if(!container){
				container = UnityEngine.Object.FindObjectOfType(typeof(WebSocialCoroutineContainer)) as WebSocialCoroutineContainer;
			 if(!container){
				 GameObject coroutineObj = new GameObject ();
				 coroutineObj.name = "WebSocial Coroutine container";
				 UnityEngine.Object.DontDestroyOnLoad (coroutineObj);
					 container = coroutineObj.AddComponent<WebSocialCoroutineContainer> ();
			 }
		 }
		 return container.StartCoroutine (routine);
		}

		private ILocalUser _localUser;

		/// <summary>
		/// Lazily creates a WebSocialLocalUser; the rest of the class casts localUser back to that
		/// type to set id, userName, authenticated and offlineMode.
		/// </summary>
		public ILocalUser localUser{
			get{ 
				if(_localUser == null){
					_localUser = new WebSocialLocalUser();
				}
				return _localUser;
			}
		}

    // maps names to leaderboards
	private IDictionary<string,WebSocialLeaderboard> boards = new Dictionary<string, WebSocialLeaderboard>();

    // return the existing leaderboard
    private WebSocialLeaderboard GetLeaderboard(string name)
    {
        // The first lookup of a name creates a board whose id is that name, so repeated LoadScores
        // calls by id fill the same cached object.
        if (!boards.ContainsKey(name))
        {
            boards[name] = CreateLeaderboard() as WebSocialLeaderboard;
            boards[name].id = name;
        }
        return boards[name];
    }

	public IAchievement CreateAchievement(){
      return new WebSocialAchievement();
		}

    public ILeaderboard CreateLeaderboard()
    {
        return new WebSocialLeaderboard();
    }

    /// <summary>
    /// Achievements have no server support: this and the next two methods invoke their callbacks
    /// synchronously with an empty array or false.
    /// </summary>
    public void LoadAchievementDescriptions(Action<IAchievementDescription[]> callback){
		callback(new IAchievementDescription[0]);
		}	

	public void ReportProgress(string id, double progress, Action<bool> callback){
		callback(false);
		}				

	public void LoadAchievements(Action<IAchievement[]> callback){
		callback(new IAchievement[0]);
		}					

    // uses http post to save a score
    public void ReportScore(long amount, string boardName, Action<bool> callback)
    {
        Debug.Log("REPORTING A SCORE OF :" + amount);
        // The request runs as a coroutine, so this returns before the score is sent.
        StartCoroutine(_SaveScore(amount, boardName, callback));
    }

    // send the score
    private IEnumerator _SaveScore(long amount, string boardName, Action<bool> callback)
    {
        Debug.Log("SAVING SCORE");
        // When the local user has no id, the coroutine ends without ever invoking the callback.
        if (localUser.id != null)
        {
            WWWForm form = new WWWForm();
            form.AddField("amount", string.Empty + amount);
            form.AddField("board", boardName);
            form.AddField("userID", localUser.id);
            WWW www = new WWW(WebSocialConfig.instance.server + "/scores/save", form);
            yield return www;
            Debug.Log("RESPONSE: " + www.text);

            // Reports true once the request finishes, whatever the response text says.
            callback(true);
        }
    }

		public void CheckForUpdates(Action<bool> callback){
			// When manualUpdate is off, nothing is requested and the callback is never called.
			if(WebSocialConfig.instance.manualUpdate){
				StartCoroutine(_CheckForUpdates(callback));
			}
		}

		// ask the server for its build number
		private IEnumerator _CheckForUpdates(Action<bool> callback)
		{
			WWW www = new WWW(WebSocialConfig.instance.server + "/version");
			yield return www; 
			// cool, got the goods. 
			IDictionary<string,object> response = JSON.ParseJSON(www.text);
			// The version arrives as a string and is parsed. Example: "42" against a configured
			// buildNumber of 40 calls back true. Without the key, the previous serverBuildNumber
			// is compared instead.
			if(response.ContainsKey("version")){
				serverBuildNumber = Int32.Parse(response["version"] as string);
			}
			if(serverBuildNumber > WebSocialConfig.instance.buildNumber){
				callback(true);
			}else{
				callback(false);
			}
		}

    // update the leaderboard from the remote server and invoke the callback with score we got
    public void LoadScores(ILeaderboard board, Action<IScore[]> callback)
    {
        DoLoadScores(board, callback, null);
    }

    /// <summary>
    /// Shared by the three LoadScores overloads, which pass one of the two callbacks and null for
    /// the other. The board must be a WebSocialLeaderboard, because its loading flag is set here
    /// and cleared in _LoadScores. If WebSocialConfig.instance is missing, no request is made and
    /// neither callback fires.
    /// </summary>
    private void DoLoadScores(ILeaderboard board, Action<IScore[]> callback, Action<bool> callback2)
    {
        if (WebSocialConfig.instance)
        {
            string url = WebSocialConfig.instance.server;

            // go get the scores
            WWWForm form = new WWWForm();
            form.AddField("board", board.id);
            // The user id goes only with authenticated requests, so the server can include that
            // user's entry as "userScore".
            if (localUser.authenticated)
            {
                form.AddField("userID", localUser.id);
            }

            WWW www = new WWW(url + "/scores/load", form);
            (board as WebSocialLeaderboard).loading = true;

            StartCoroutine(_LoadScores(board, www, callback, callback2));
        }
    }

    // where the loading actually happens
    private IEnumerator _LoadScores(ILeaderboard board, WWW www, Action<IScore[]> callback, Action<bool> callback2)
    {

        // wait for completion
        yield return www;

        // parse the json and create scores
        IDictionary<string, object> response = JSON.ParseJSON(www.text);
        // Each score entry carries its fields as strings; rank and value are parsed into numbers,
        // and the date is left at its default.
        List<IScore> scoreList = new List<IScore>();

        if (response.ContainsKey("scores"))
        {
            List<object> scoreData = response["scores"] as List<object>;
            foreach (object ob in scoreData)
            {
                IDictionary<string, object> data = ob as IDictionary<string, object>;
                WebSocialScore webscore = new WebSocialScore();
                webscore.rank = Int32.Parse(data["rank"] as string);
                webscore.formattedValue = data["formattedValue"] as string;
                webscore.leaderboardID = data["leaderboardID"] as string;
                webscore.userID = data["userID"] as string;
                webscore.value = Int64.Parse(data["value"] as string);
                scoreList.Add(webscore);
            }
        }
        WebSocialLeaderboard webBoard = board as WebSocialLeaderboard;
        // Cleared only after the response arrives, so a board stays marked as loading while its
        // request is pending.
        webBoard.loading = false;

        webBoard.scores = scoreList.ToArray();

        // The user's own entry is parsed the same way and stored separately from the score list.
        if (response.ContainsKey("userScore"))
        {
            // also update the local score
            IDictionary<string, object> localScoreData = response["userScore"] as IDictionary<string, object>;
            WebSocialScore webscore = new WebSocialScore();
            webscore.rank = Int32.Parse(localScoreData["rank"] as string);
            webscore.formattedValue = localScoreData["formattedValue"] as string;
            webscore.leaderboardID = localScoreData["leaderboardID"] as string;
            webscore.userID = localScoreData["userID"] as string;
            webscore.value = Int64.Parse(localScoreData["value"] as string);
            webBoard.localUserScore = webscore;
        }

        if (callback != null)
            callback(webBoard.scores);

        // The bool form of LoadScores only learns that loading finished; the scores themselves are
        // read from the board.
        if (callback2 != null)
            callback2(true);
    }

    // ignore id ranges, just get the scores
    public void LoadScores(string leaderboardId, Action<IScore[]> callback)
    {
        // Uses the cached board for this id, so callers can later read the same object's scores
        // and localUserScore.
        ILeaderboard board = GetLeaderboard(leaderboardId);
        DoLoadScores(board, callback, null);
    }

    public void LoadScores(ILeaderboard board, Action<bool> callback)
    {
        DoLoadScores(board, null, callback);
    }

    public bool GetLoading(ILeaderboard board)
    {
        // Always false; the loading flag kept on WebSocialLeaderboard is not consulted.
        return false;
    }

    // unimplemented, we don't support usernames, just email and password
    public void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
    {
        callback(new IUserProfile[] { });
    }

    public void Logout()
    {
        if (localUser.authenticated)
        {
            // ClearUserData wipes PlayerPrefs, including the stored login token and any unsent
            // change logs, so a later Authenticate finds no token.
            ClearUserData();
            (localUser as WebSocialLocalUser).authenticated = false;
        }
    }

    public void Authenticate(ILocalUser user, Action<bool> callback)
    {
        // Adapts the bool-only callback by dropping the message string.
        Authenticate(user, (bool b, String s) => { callback(b); });
    }

    public void Authenticate(ILocalUser user, Action<bool,string> callback)
    {
        // initially, we want to get a unique ID, across unauthenticated devices
        // set one if it's not already set
        if (!PlayerPrefs.HasKey("offlineUserID"))
        {
            // Stores a random integer made by scaling Random.value by 10000 and flooring; it is
            // set only once per PlayerPrefs store, until the next DeleteAll.
            PlayerPrefs.SetInt("offlineUserID", Mathf.FloorToInt(UnityEngine.Random.value * 10000));
        }

        // Only the no-token branch uses this cast; the token path updates localUser instead.
        WebSocialLocalUser webUser = user as WebSocialLocalUser;

        // so if we're in here, what are we doing? Checking to see if we have a valid login token...
        if (PlayerPrefs.HasKey("loginToken"))
        {
            // we have got one... check it against the server
            StartCoroutine(AuthenticateToken(callback));
        }
        else
        {
            webUser.authenticated = false;
            // Without a stored token, the caller is told to ask for credentials, with no message.
            callback(false, string.Empty);
        }

    }

		public void AuthenticateLogin(string email, string password, bool remember, Action<bool> callback){
			StartCoroutine(DoAuthenticateLogin(email, password, remember, callback));
		}

		/// <summary>
		/// On success, ClearUserData runs before the user record is applied, so earlier
		/// PlayerPrefs, including change logs made before login, are discarded rather than
		/// replayed. The token is kept in memory for this session and written to PlayerPrefs only
		/// when remember is set. Unlike registration and token renewal, no save to the server
		/// follows.
		/// </summary>
		private IEnumerator DoAuthenticateLogin(string email, string password, bool remember, Action<bool> callback){
			WWWForm form = new WWWForm();
			form.AddField("email", email);
			form.AddField("password", password);
			WWW www = new WWW(WebSocialConfig.instance.server + "/user/login", form);
			Debug.Log("LOGIN AUTHENTICATION");
			yield return www;
			Debug.Log("RESPONSE RECEIVED");
			IDictionary<string,object> response = JSON.ParseJSON(www.text);
			if(response.ContainsKey("success")){
				ClearUserData();
				string token = response["token"] as string;
				sessionToken = token;
				IDictionary<string,object> userData = response["user"] as IDictionary<string,object>;
				UpdateLoggedinUser(userData);
				if(remember){
					PlayerPrefs.SetString("loginToken", token);					
				}
        callback(true);
			}else{ 
				callback(false);
			}
		}


    /// <summary>
    /// Runs the registration request as a coroutine and reports success with any server error text.
    /// </summary>
    public void AuthenticateRegister(string name, string email, string password, bool remember, Action<bool, string> callback)
    {
        StartCoroutine(DoAuthenticateRegister(name, email, password, remember, callback));
    }

    private IEnumerator DoAuthenticateRegister(string name, string email, string password, bool remember, Action<bool,string> callback)
    {
        WWWForm form = new WWWForm();
        form.AddField("email", email);
        form.AddField("password", password);
        form.AddField("name", name);
        // The new account is seeded with the locally chosen colour, decal and forest resource;
        // desert and volcano are sent as 0.
        form.AddField("colour", PlayerPrefs.GetString("player-spidercolour", string.Empty));
        form.AddField("decal", PlayerPrefs.GetString("player-spiderdecal", string.Empty));
        // also sending the locally stored resource values
        form.AddField("forestResource", ResearchResourceManager.instance.resource);
        form.AddField("desertResource", 0);
        form.AddField("volcanoResource", 0);
        WWW www = new WWW(WebSocialConfig.instance.server + "/user/register", form);
        Debug.Log("REGISTER AUTHENTICATION");
        yield return www;
        Debug.Log("RESPONSE RECEIVED");
        IDictionary<string,object> response = JSON.ParseJSON(www.text);
        if (response.ContainsKey("success"))
        {
            // got a good response
            // store the login token
            string token = response["token"] as string;
            sessionToken = token;
            if (remember)
            {
                PlayerPrefs.SetString("loginToken", token);
            }


            // get the user data
            IDictionary<string, object> userData = response["user"] as IDictionary<string, object>;
            // No ClearUserData here, so change logs made before registering are replayed by
            // UpdateLoggedinUser and then uploaded below.
            UpdateLoggedinUser(userData);

						if(UnsavedChanges()){
							// The save callback becomes the caller's result, so registration
							// reports the outcome of that save as well.
							SaveUpdatesToServer(callback);
						}else{
		        callback(true, string.Empty);
						}
        }
        else
        {
					string error = string.Empty;
					if(response.ContainsKey("errorNice")){
						error = response["errorNice"] as string;
					}
          // The server's errorNice text is passed on when present; otherwise the message is empty.
          callback(false, error);
        }
    }

		/* AUTHENTICATE A SINGLE TOKEN */

    private IEnumerator AuthenticateToken(Action<bool,string> callback)
    {
        // The token is sent as a query parameter. The loop below polls each frame instead of
        // yielding on the request, so it can give up after about 10 seconds of frame time or on
        // the first error.
        string token = PlayerPrefs.GetString("loginToken");
        // got the alleged token
        WWW www = new WWW(WebSocialConfig.instance.server + "/user/renew_token?token=" + token);
				float timeout = 10.0F;
				while(!www.isDone && timeout > 0 && www.error == null){
					timeout -= Time.deltaTime;
					yield return null;
				}

// On timeout or network error the last known user, saved by UpdateLoggedinUser, is restored in
// offlineMode. That lets play continue while SaveUpdatesToServer refuses to upload. With no saved
// user, authentication fails with a fixed message.
if((timeout<0 || (www.error != null && www.error != string.Empty)))
{
	Debug.LogError("WWW error on token authentication - offline? " + www.error);
	// we may be offline here, so check to see if we have a stored auth
	if(PlayerPrefs.HasKey("lastUserName")){
		// we have a stored user - so let them play...
		WebSocialLocalUser webUser = localUser as WebSocialLocalUser;
		webUser.authenticated = true;
		webUser.id = PlayerPrefs.GetString("lastUserID");
		webUser.userName = PlayerPrefs.GetString("lastUserName");
		webUser.offlineMode = true;
		callback(true, string.Empty);
	}else{
		// otherwise - we can't continue
		callback(false, "Could not connect to the server.");
	}

}
else{
        // The server answers a valid token with a renewed one, which replaces the stored token
        // below.
        IDictionary<string,object> response = JSON.ParseJSON(www.text);
        if (response.ContainsKey("success"))
        {
            // verified
            token = response["token"] as string;

            // get the user data
            IDictionary<string, object> userData = response["user"] as IDictionary<string, object>;
            UpdateLoggedinUser(userData);
// also update the token
PlayerPrefs.SetString("loginToken", token);
						if(UnsavedChanges()){
							// Pending change logs are pushed once the user is verified, and the
							// save's result becomes the authentication result.
							SaveUpdatesToServer(callback);
						}else{
			        callback(true, string.Empty);
						}
        }
        else
        {
					string error = string.Empty;
					if(response.ContainsKey("errorNice")){
						error = response["errorNice"] as string;
					}
// bad login, so remove stored info
ClearUserData();
        	// A rejected token is wiped by ClearUserData, so the next Authenticate goes straight
        	// to the no-token branch.
        	callback(false, error);
        }
      }
    }

		/// <summary>
		/// Removes every PlayerPrefs key with DeleteAll, so the three mute settings are read first
		/// and written back afterwards. Only the ones that existed are restored. The in-memory
		/// forest resource is reset to 0 as well.
		/// </summary>
		public void ClearUserData(){
	
						// we may have some settings to restore that are not server based
						string[] localSettings = new string[]{"turretsmute", "musicmute", "mute"};
				IDictionary<string,int> restoreSettings = new Dictionary<string, int>();
				for(int i = 0;i<localSettings.Length;i++){
					if(PlayerPrefs.HasKey(localSettings[i])){
								restoreSettings[localSettings[i]] = PlayerPrefs.GetInt(localSettings[i]);
					}
				}
						PlayerPrefs.DeleteAll();
				for(int i = 0;i<localSettings.Length;i++){
								if(restoreSettings.ContainsKey(localSettings[i])){
										PlayerPrefs.SetInt(localSettings[i], restoreSettings[localSettings[i]]);
								}
						}

			PlayerPrefs.Save();

			ResearchResourceManager.instance.resource = 0;
		}


		/// <summary>
		/// Reads id, name, colour, decal and forestResource from the record as strings, and saves
		/// name and id as lastUserName and lastUserID for the offline fallback. The research,
		/// consumables, scores, completed and persistence entries are applied only when they have
		/// the expected collection type. Server state is applied first, then ApplyUnsavedChanges
		/// layers the pending local logs on top, and only then is the spider look reloaded.
		/// </summary>
		private void UpdateLoggedinUser(IDictionary<string,object> userData){
			
			WebSocialLocalUser webUser = localUser as WebSocialLocalUser;
			webUser.authenticated = true;
			webUser.id = userData["id"] as string;
			webUser.userName = userData["name"] as string;
			PlayerPrefs.SetString("lastUserName", userData["name"] as string);
			PlayerPrefs.SetString("lastUserID", userData["id"] as string);
			PlayerPrefs.SetString("player-spidercolour", userData["colour"] as string);
			PlayerPrefs.SetString("player-spiderdecal", userData["decal"] as string);
			if(userData.ContainsKey("version")){
					serverBuildNumber = int.Parse(userData["version"] as string);
			}	
			ResearchResourceManager.SetStaticResources(int.Parse(userData["forestResource"] as string));
		
			if(userData["research"] is List<object>){
				ResearchResourceManager.SetStaticResearch(userData["research"] as List<object>);
			}


			if(userData["consumables"] is IDictionary<string,object>){
				ResearchResourceManager.SetStaticConsumables(userData["consumables"] as IDictionary<string,object>);
			}


			if(userData["scores"] is IDictionary<string,object>){
				SetLevelScores(userData["scores"] as IDictionary<string,object>);
			}

			if(userData["completed"] is IDictionary<string,object>){
				SetLevelCompleted(userData["completed"] as IDictionary<string,object>);
			}

			
			if(userData["completed"] is IDictionary<string,object>){
				SetLevelCompleted(userData["completed"] as IDictionary<string,object>);
			}
	
			if(userData["persistence"] is IDictionary<string,object>){
				UpdateLocalPersistence(userData["persistence"] as IDictionary<string,object>);
			}
	
			// Change logs are replayed here but not removed; they stay until DeleteSaved trims
			// them after an upload.
			ApplyUnsavedChanges();

			// need to sort out the spider colours and decals
			GameGUIManager.instance.LoadSpiderColourAndDecal();

	
		}	

		// at this point theoretically the local user should be the most up to date... push anything pending in the stored changes
		private void ApplyUnsavedChanges(){

				// go get all of the strings and handle those changes
				string newResearch = PlayerPrefs.GetString("research-change", string.Empty);
				string newConsumables = PlayerPrefs.GetString("consumable-change", string.Empty);
				string newResources = PlayerPrefs.GetString("resource-change", string.Empty);
				string newScores = PlayerPrefs.GetString("score-change", string.Empty);
				string newLevels = PlayerPrefs.GetString("level-change", string.Empty);
				string newPersistence = PlayerPrefs.GetString("persistence-change", string.Empty);

				string[] split = newResearch.Split("\n"[0]);
				for(int i = 0;i<split.Length;i++){
						if(split[i] != string.Empty){
								ResearchResourceManager.AddStaticResearch(split[i]);
						}
				}

				split = newConsumables.Split("\n"[0]);
				for(int i = 0;i<split.Length;i++){
						if(split[i] != string.Empty){
							string[] subsplit = split[i].Split(":"[0]);
							ResearchResourceManager.AddStaticConsumable(subsplit[0], int.Parse(subsplit[1]));
						}
				}

				split = newResources.Split("\n"[0]);
				for(int i = 0;i<split.Length;i++){
						if(split[i] != string.Empty){
							string[] subsplit = split[i].Split(":"[0]);
							string[] resources = subsplit[0].Split(","[0]);
							ResearchResourceManager.AddStaticResources(int.Parse(resources[0]), int.Parse(resources[1]), int.Parse(resources[2]));
						}
				}

				// scores
				split = newScores.Split("\n"[0]);
				for (int i = 0; i < split.Length; i++)
				{
						if(split[i] != string.Empty){
								string[] subsplit = split[i].Split(":"[0]);
								// Keeps the higher score. Example: a stored 250 and a log line
								// "Level 1:12.5:300" store 300, while a logged 200 would leave
								// 250.
								SetLevelScore(subsplit[0], Mathf.Max(GetLevelScore(subsplit[0]), Int32.Parse(subsplit[2])));
						}
				}

				split = newLevels.Split("\n"[0]);
				for (int i = 0; i < split.Length; i++)
				{
					if(split[i] != string.Empty){
							SetLevelCompleted(split[i]);
					}
				}

				

				// check player colours and decals
				string newSpiderColour = PlayerPrefs.GetString("spidercolour-change", string.Empty);
				string newSpiderDecal = PlayerPrefs.GetString("spiderdecal-change", string.Empty);
				// A pending colour or decal change overrides what the server record just set.
				if(newSpiderColour != string.Empty){
						PlayerPrefs.SetString("player-spidercolour", newSpiderColour);
				}
				if(newSpiderDecal != string.Empty){
						PlayerPrefs.SetString("player-spiderdecal", newSpiderDecal);
				}

				// The persistence log is a single JSON object written by LogPersistence, not a
				// line log.
				UpdateLocalPersistence(JSON.ParseJSON(newPersistence));

		}

		/// <summary>
		/// Each entry is stored under "challenge-" plus its key, with the value read as a string.
		/// </summary>
		public void UpdateLocalPersistence(IDictionary<string,object> persistence){
				foreach(KeyValuePair<string,object> pair in persistence){
						PlayerPrefs.SetString("challenge-" + pair.Key, pair.Value as string);
				}
		}

    /// <summary>
    /// Uploads only for a user authenticated online; signed-out and offline users get false with an
    /// empty message and nothing is sent.
    /// </summary>
    public void SaveUpdatesToServer(Action<bool,string> callback)
    {
        if (!localUser.authenticated)
        {
            callback(false, string.Empty);
        }
        else if ((localUser as WebSocialLocalUser).offlineMode)
        {
            callback(false, string.Empty);
        }
        else
        {
            StartCoroutine(DoSaveUpdatesToServer(callback));
        }
    }

		/* SAVE A USER'S logged changes to the server - unless they are not logged in */
		private IEnumerator DoSaveUpdatesToServer(Action<bool,string> callback){

			// A remembered token is preferred; otherwise the in-memory token from this session's
			// login or registration is used.
			string token = PlayerPrefs.GetString("loginToken", sessionToken);
			// recode all of the changes and send them up
			string researchChange = PlayerPrefs.GetString("research-change", string.Empty);
			string consumableChange = PlayerPrefs.GetString("consumable-change", string.Empty);
			string resourceChange = PlayerPrefs.GetString("resource-change", string.Empty);
			string scoreChange = PlayerPrefs.GetString("score-change", string.Empty);
			string levelChange = PlayerPrefs.GetString("level-change", string.Empty);
			string persistenceChange = PlayerPrefs.GetString("persistence-change", string.Empty);
			string colourChange = PlayerPrefs.GetString("spidercolour-change", string.Empty);
			string decalChange = PlayerPrefs.GetString("spiderdecal-change", string.Empty);
			// The colour is always sent: the pending change, which is also made current, or else
			// the current colour. The decal follows the same rule.
			if(colourChange == string.Empty){
				colourChange = PlayerPrefs.GetString("player-spidercolour", string.Empty);
			}else{
				PlayerPrefs.SetString("player-spidercolour", colourChange);
			}
			if(decalChange == string.Empty){
				decalChange = PlayerPrefs.GetString("player-spiderdecal", string.Empty);
			}else{
				PlayerPrefs.SetString("player-spiderdecal", decalChange);
			}


			WWWForm form = new WWWForm();

			form.AddField("token", token);
			// include the resource value
			form.AddField("forestResource", ResearchResourceManager.instance.resource);
			form.AddField("desertResource", 0);
			form.AddField("volcanoResource", 0);
			form.AddField("colour", colourChange);
			form.AddField("decal", decalChange);

			// add the record of change
			form.AddField("researchChange", researchChange);
			form.AddField("consumableChange", consumableChange);
			form.AddField("resourceChange", resourceChange);
			form.AddField("scoreChange", scoreChange);
			form.AddField("levelChange", levelChange);
			form.AddField("persistenceChange", persistenceChange);

			WWW www = new WWW(WebSocialConfig.instance.server + "/user/save", form);
			yield return www;
			Debug.Log("save response: " + www.text);
			IDictionary<string,object> response = JSON.ParseJSON(www.text);
			if(response.ContainsKey("success")){

				// Each log is trimmed by exactly what was sent, so lines appended while the
				// request was in flight remain for the next save.
				DeleteSaved("research-change", researchChange);
				DeleteSaved("consumable-change", consumableChange);
				DeleteSaved("resource-change", resourceChange);
				DeleteSaved("score-change", scoreChange);
				DeleteSaved("level-change", levelChange);
				DeleteSaved("persistence-change", persistenceChange);
				DeleteSaved("spidercolour-change", colourChange);
				DeleteSaved("spiderdecal-change", decalChange);
				PlayerPrefs.Save();

				// got a good response
				callback(true, string.Empty);

			}else{
				
				string error = string.Empty;
				if(response.ContainsKey("errorNice")){
					error = response["errorNice"] as string;
				}
				callback(false, error);
			}
		}		

		// deletes a saved change log; what was logged while the save was under way stays for the next save
		private void DeleteSaved(string key, string saved){
			string now = PlayerPrefs.GetString(key, string.Empty);
			if(now == saved){
				PlayerPrefs.DeleteKey(key);
			}else if(saved != string.Empty && now.StartsWith(saved + "\n")){
				PlayerPrefs.SetString(key, now.Substring(saved.Length + 1));
			}
		}

		/// <summary>
		/// Tests only whether keys exist; fully sent logs have their keys deleted by DeleteSaved,
		/// so they stop counting.
		/// </summary>
		public bool UnsavedChanges(){			
			return PlayerPrefs.HasKey("research-change") || PlayerPrefs.HasKey("consumable-change") || PlayerPrefs.HasKey("resource-change") || PlayerPrefs.HasKey("score-change") || PlayerPrefs.HasKey("level-change") || PlayerPrefs.HasKey("persistence-change") || PlayerPrefs.HasKey("spidercolour-change") || PlayerPrefs.HasKey("spiderdecal-change");
		}

    // Friends not supported
    public void LoadFriends(ILocalUser user, Action<bool> callback)
        {
		// Friends are not supported, so the callback gets false immediately.
		callback(false);
		}				
    // not implemented, as this requires a more advanced UI
    public void ShowAchievementsUI()
        {
		}			
    // not implemented, as this requires a more advanced UI
    public void ShowLeaderboardUI()
        {
		}	

    /// <summary>
    /// Overwrites each level's stored score with the server value, parsed from a string;
    /// ApplyUnsavedChanges later restores any higher logged score.
    /// </summary>
    private void SetLevelScores(IDictionary<string, object> scoreData)
    {
        foreach (KeyValuePair<string, object> pair in scoreData)
        {
            SetLevelScore(pair.Key, Int32.Parse(pair.Value as string));
        }
    }

    private void SetLevelCompleted(IDictionary<string, object> completedData)
    {
        foreach (KeyValuePair<string, object> pair in completedData)
        {
            SetLevelCompleted(pair.Key);
        }
    }

    /// <summary>
    /// Spaces are stripped from the level name, so "Level 1" and "Level1" share a key; every
    /// level-score and level-completed key is built this way.
    /// </summary>
    private void SetLevelScore(string level, int score)
    {
        PlayerPrefs.SetInt("level-score-" + level.Replace(" ", string.Empty), score);
    }

    private void SetLevelCompleted(string level)
    {
        PlayerPrefs.SetInt("level-completed-" + level.Replace(" ", string.Empty), 1);
    }

    public int GetLevelScore(string level)
    {
        // Levels with no stored score read as 0.
        return PlayerPrefs.GetInt("level-score-" + level.Replace(" ", string.Empty), 0);
    }


		/// <summary>
		/// Keeps one JSON object, so a second entry for the same key replaces the first instead of
		/// appending.
		/// </summary>
		public void LogPersistence(string key, string json){
				// append the persistence log
				IDictionary<string, object> persistence = new Dictionary<string, object>();
				if(PlayerPrefs.HasKey("persistence-change")){
						persistence = JSON.ParseJSON(PlayerPrefs.GetString("persistence-change"));
				}
				persistence[key] = json;
				PlayerPrefs.SetString("persistence-change", JSON.Encode(persistence));
		}

    public void LogLevelWin(string name, float timeTaken, int score)
    {
        // also log level completition, if it's not in there...
        string key = "level-completed-" + name.Replace(" ", string.Empty);
        // Completion is logged only the first time it is set locally; levels already marked, for
        // example from the server record, add no log line.
        if (!PlayerPrefs.HasKey(key))
        {
            // it's not there
            PlayerPrefs.SetInt(key, 1);

            string record = string.Empty;
            // The newline goes in only when a log already exists, so the log never starts with an
            // empty line. The other Log methods append the same way.
            if (PlayerPrefs.HasKey("level-change"))
            {
                record = PlayerPrefs.GetString("level-change");
                record += "\n";
            }
            record += name;
            PlayerPrefs.SetString("level-change", record);
        }

        // The score is handled separately and is logged only when it beats the stored one.
        LogLevelScore(name, timeTaken, score);
    }

    // scores are storedseparately to levels - a user can get a sore on a level, the level time could have come from someone else
    public void LogLevelScore(string name, float timeTaken, int score)
    {
        string key = "level-score-" + name.Replace(" ", string.Empty);
        int previousScore = 0;
        if (PlayerPrefs.HasKey(key))
        {
            previousScore = PlayerPrefs.GetInt(key);
        }
        // A missing stored score counts as 0, so scores of 0 or less are never stored or logged.
        // Example: stored 250, new 300 stores 300 and logs "name:time:300".
        if (score > previousScore)
        {
					Debug.Log("SAVING SCORE: " + score);
            // well done, mate, you set a new pb
            PlayerPrefs.SetInt(key, score);

            string record = string.Empty;
            if (PlayerPrefs.HasKey("score-change"))
            {
                record = PlayerPrefs.GetString("score-change");
                record += "\n";
            }
            record += name + ":" + timeTaken + ":" + score;
            PlayerPrefs.SetString("score-change", record);
        }
    }

    // to/from....
    public void LogResourceChange(int amount, string explanation)
    {
        string record = string.Empty;
        if (PlayerPrefs.HasKey("resource-change"))
        {
            record = PlayerPrefs.GetString("resource-change");
            record += "\n";
        }
        // Produces lines like "25,0,0:<current time>:explanation"; only the forest amount is
        // logged, and the other two are fixed at 0.
        record += amount + ",0,0:" + System.DateTime.Now + ":" + explanation;
        PlayerPrefs.SetString("resource-change", record);
    }


    // to/from....
    public void LogConsumableChange(Consumable c, int change, string explanation)
    {
        string record = string.Empty;
        if (PlayerPrefs.HasKey("consumable-change"))
        {
            record = PlayerPrefs.GetString("consumable-change");
            record += "\n";
        }
        // The consumable's name and change come first, because ApplyUnsavedChanges reads only
        // those two parts.
        record += c.name + ":" + change + ":" + System.DateTime.Now + ":" + explanation;
        PlayerPrefs.SetString("consumable-change", record);
    }

    public void LogResearch(string name)
    {
        string record = string.Empty;
        if (PlayerPrefs.HasKey("research-change"))
        {
            record = PlayerPrefs.GetString("research-change");
            record += "\n";
        }
        // One research name per line; ApplyUnsavedChanges adds each one again on the next login.
        record += name;
        PlayerPrefs.SetString("research-change", record);
    }

	}

/// <summary>
/// Plain score holder filled by _LoadScores; ReportScore does not contact the server and reports
/// true.
/// </summary>
public class WebSocialScore: IScore
{

    public string _leaderboardID;
    public long _value;
    public DateTime _date;
    public string _formattedValue;
    public string _userID;
    public int _rank;

    public string leaderboardID
    {
        get
        {
            return _leaderboardID;
        }
        set
        {
            _leaderboardID = value;
        }
    }

    public long value
    {
        get
        {
            return _value;
        }
        set
        {
            _value = value;
        }
    }

    public DateTime date
    {
        get
        {
            return _date;
        }
        set
        {
            _date = value;
        }
    }

    public string formattedValue
    {
        get
        {
            return _formattedValue;
        }
        set
        {
            _formattedValue = value;
        }
    }

    public string userID
    {
        get
        {
            return _userID;
        }
        set
        {
            _userID = value;
        }
    }

    public int rank
    {
        get
        {
            return _rank;
        }
        set
        {
            _rank = value;
        }
    }

    public void ReportScore(Action<bool> callback)
    {
        callback(true);
    }
}

/// <summary>
/// Plain achievement holder; ReportProgress always reports false without contacting the server.
/// </summary>
public class WebSocialAchievement : IAchievement
{
    private string _id;
    private double _percentCompleted;
    private bool _completed;
    private bool _hidden;
    private DateTime _lastReportedDate;

    public string id
    {
        get
        {
            return _id;
        }
        set
        {
            _id = value;
        }
    }

    public double percentCompleted
    {
        get
        {
            return _percentCompleted;
        }
        set
        {
            _percentCompleted = value;
        }
    }

    public bool completed
    {
        get
        {
            return _completed;
        }
        set
        {
            _completed = value;
        }
    }

    public bool hidden
    {
        get
        {
            return _hidden;
        }
        set
        {
            _hidden = value;
        }
    }

    public DateTime lastReportedDate
    {
        get
        {
            return _lastReportedDate;
        }
        set
        {
            _lastReportedDate = value;
        }
    }

    public void ReportProgress(Action<bool> callback)
    {
        callback(false);
    }
}
