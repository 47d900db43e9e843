/*
 * Runs a Photon multiplayer session for a Unity game: it connects, lists, creates, joins and
 * leaves rooms, relays game events between clients as RPCs, and tracks which players have finished
 * loading a level. One scene instance is reached through a static accessor, while the connection,
 * joining and time flags are static so other code can read them without a reference. Room custom
 * properties (level, selectLevel, playerNames, banned, progress, networkRPCID, owner, inviteOnly)
 * hold shared state that late joiners read in OnJoinedRoom. Many public methods send an RPC to the
 * other clients, and a matching [RPC] method applies the effect when it arrives. The master client
 * also records players who drop out mid-level so it can restore them when they rejoin.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class NetworkManager : MonoBehaviour {
	
	public AudioClip connectedSound;
	public AudioClip disconnectedSound;
	public AudioClip newMasterSound;
	
	public string gameName = "moo";
	/// <summary>
	/// One chat log entry. For system lines built by AddNetworkMessage and OnPhotonPlayerConnected,
	/// sender is null and senderName is empty. time is taken from NetworkManager.time when the
	/// entry is added.
	/// </summary>
	public class NetworkChat
	{
		public string senderName;
		public PhotonPlayer sender;
		public string message;
		public float time;
	}
	/// <summary>
	/// Filled by SendChat, RPCChat, AddNetworkMessage and OnPhotonPlayerConnected. It is replaced
	/// with an empty list on OnJoinedRoom and OnLeftRoom, so each room starts with a fresh log.
	/// </summary>
	internal List<NetworkChat> chatMessages = new List<NetworkChat>();
	public string[] profanities = new string[] {"fuck","shit","cunt","bitch","fag","whore","penis"};
	
	static NetworkManager _instance = null;
	internal PhotonView photonView;
	/// <summary>
	/// Looked up lazily and cached. If no NetworkManager is in the scene it returns null, and the
	/// search runs again on the next call.
	/// </summary>
	public static NetworkManager instance
	{
		get
		{
			if(_instance == null)
			{
				_instance = FindObjectOfType(typeof(NetworkManager)) as NetworkManager;
			}
			return _instance;
		}
	}

	/// <summary>
	/// True when offline (neither connected nor connecting), so single-player code takes the master
	/// path. False while a room join is pending, even for a client that is master. For example,
	/// connecting but not yet connected and not master gives false.
	/// </summary>
	public static bool isMaster
	{
		get
		{
			return !joining && ((!connected && !connecting) || PhotonNetwork.isMasterClient);
		}
	}
	
	
	/// <summary>
	/// Set when the lobby is joined and again when a room is left.
	/// </summary>
	internal float lobbyJoinTime = 0;
	public const bool coopEnabled = true;
	/// <summary>
	/// Used instead of zero as the lowest Time.timeScale when pausing.
	/// </summary>
	private const float ZEROTIME = 1e-06f;
	
	/// <summary>
	/// Also requires networkAwake, which Awake sets. Before any manager has awoken this reports
	/// false even if Photon is connected.
	/// </summary>
	public static bool connected
	{
		get
		{
			return (networkAwake  && PhotonNetwork.connected);
		}
	}
	
	/// <summary>
	/// Runs when this object loads. It turns the message queue back on, because the level-load RPCs
	/// pause it so that messages sent during a load are held until the new scene is ready.
	/// </summary>
	void Awake()
	{
		_timeOffset = 0;
		networkAwake = true;
		photonView = GetComponent<PhotonView>();
		PhotonNetwork.isMessageQueueRunning = true;
		Player.FindScenePlayer();

		if (NetworkManager.connected && LevelManager.instance) {
			masterID = PhotonNetwork.masterClient.ID;
			// Only inside a real level, not the loading scene. The local player is swapped for a
			// networked one, and then the load is reported: clients tell the master, while the
			// master marks itself directly. levelStartTime is stamped afterwards for progress
			// reporting.
			if(Application.loadedLevelName != LevelManager.instance.loadingLevelTitle)
			{
				
				gameInProgress = true;
				CreateNetworkPlayer();
				if(!isMaster)
				{
					photonView.RPC("RPCClientLoadedLevel", PhotonTargets.MasterClient, Application.loadedLevelName, PhotonNetwork.player);
				}
				else
				{
					PlayerLoaded(PhotonNetwork.player);
				}
				levelStartTime = time;
			}
		}
	}

	/// <summary>
	/// Runs on the master. A report for a level other than the one currently loaded is ignored.
	/// </summary>
	[RPC]
	public void RPCClientLoadedLevel(string level, PhotonPlayer player) {
		if(level == Application.loadedLevelName) {
			PlayerLoaded(player);
		}
	}

	/// <summary>
	/// Removes the ID from the list filled by LoadRemoteLevel or LoadRemoteCampaignLevel. An
	/// unknown or repeated ID changes nothing. Once the list is empty, waitingForPlayerLoad is
	/// cleared.
	/// </summary>
	private void PlayerLoaded(PhotonPlayer player) {
		loadingPlayers.Remove(player.ID);
		Debug.Log(player.ID + " loaded: " + loadingPlayers.Count + " remaining");
		if(loadingPlayers.Count == 0) {
			waitingForPlayerLoad = false;
		}
	}

	/// <summary>
	/// Buffered, so a client joining later replays these calls in order and ends on the last value
	/// sent. ScoreChange works the same way.
	/// </summary>
	public void GoldChange(int gold) {
		photonView.RPC("RPCGoldChange", PhotonTargets.OthersBuffered, gold);
	}
	
	[RPC]
	private void RPCGoldChange(int gold)
	{
		Level.instance.NetworkSetGold(gold);
	}
	
	public void ScoreChange(int score) {
		photonView.RPC("RPCScoreChange", PhotonTargets.OthersBuffered, score);
	}
	
	[RPC]
	private void RPCScoreChange(int score)
	{
		Level.instance.NetworkSetScore(score);
	}
	
	/// <summary>
	/// Offline, the value passes through to Unity with ZEROTIME as a floor: setting 0 stores 1e-06.
	/// Online, the value is pinned at 1, so a connected game is never slowed or paused locally.
	/// </summary>
	public static float timeScale {
		get
		{
			if(!NetworkManager.connected)
			{
				return Time.timeScale;
			}
			return 1.0f;
		}
		set
		{
			if(!NetworkManager.connected)
			{
				if(value < ZEROTIME)
				{
					Time.timeScale = ZEROTIME;
				}
				else
				{
					Time.timeScale = value;
				}
			}
			else
			{
				Time.timeScale = 1.0f;
			}
		}
	}
	
	/// <summary>
	/// Writes Time.timeScale directly, skipping the connected check that the timeScale setter
	/// makes.
	/// </summary>
	public static void PauseNetwork()
	{
		Time.timeScale = ZEROTIME;
	}
	
	/// <summary>
	/// Added to Time.time while offline so the clock does not jump back after a disconnect. While
	/// online it only ever grows. Example: network time 500 with Time.time 100 gives an offset of
	/// 400, so after disconnecting, time returns Time.time + 400.
	/// </summary>
	internal static float _timeOffset = 0.0f;
	
	/// <summary>
	/// Offline, this is local time plus _timeOffset. Online, it is normally PhotonNetwork.time
	/// modulo 86400. Once that remainder passes 80000, extraOffset is fixed at n − t and later
	/// values count on past 86400 instead of wrapping. Example: n = 172800 + 80001 gives t = 80001
	/// and extraOffset = 172800. Later, n = 172800 + 86500 gives t = 86500.
	/// </summary>
	public static float time {
		get
		{
			if(!NetworkManager.connected || !instance) {
				return Time.time + _timeOffset;
			}

			float t = 0.0f;
			double n = PhotonNetwork.time;

			// If the network clock reads lower than last time, the offset is set so counting
			// continues from the last value returned. Example: extraOffset 0, lastNetworkTime
			// 1000, n = 5 gives extraOffset −1000 and t = 1005.
			if(lastNetworkTime > n)
			{
				Debug.Log("Time loop: " + n + " lnt: " + lastNetworkTime);
				extraTime = true;
				extraOffset = -(lastNetworkTime - extraOffset);
			}
			if(extraTime)
			{
				t = (float)(n - extraOffset);
			}
			else
			{
				t = (float)(n % 86400.0);
				if(t > 80000)
				{
					extraTime = true;
					extraOffset = n-t;
				}
			}

			lastNetworkTime = PhotonNetwork.time;
			_timeOffset = Mathf.Max(_timeOffset, t - Time.time);
			return t;
		}
	}
	
	/// <summary>
	/// Called on joining a room, so the new room's clock is taken fresh, with no carried offset or
	/// wrap state.
	/// </summary>
	private static void ResetTime()
	{
		_timeOffset = 0;
		extraTime = false;
		extraOffset = 0.0;
	}
	
	/// <summary>
	/// Adds the gap between network time and Time.time to Unity's own time since level load.
	/// </summary>
	public static float timeSinceLevelLoad {
		
		get
		{
			if(instance && NetworkManager.connected)
			{
				float diff = NetworkManager.time - Time.time;
			
				return diff + Time.timeSinceLevelLoad;
			}
			return Time.timeSinceLevelLoad;
		}
	}
	
	/// <summary>
	/// Set in Awake when a networked level starts. UpdateProgress subtracts it from time to get
	/// elapsed play time.
	/// </summary>
	internal static float levelStartTime = 0;
	private static bool extraTime = false;
	private static double extraOffset = 0.0;
	private static double lastNetworkTime = 0.0;
	/// <summary>
	/// Set in Awake and never cleared in this file. It gates the connected property.
	/// </summary>
	public static bool networkAwake = false;
	
	
	/// <summary>
	/// Set when a networked level loads in Awake. Cleared by Disconnect, OnLevelComplete and
	/// OnConnectionFail. It gates the master's progress reporting.
	/// </summary>
	public static bool gameInProgress = false;
	
	
	/// <summary>
	/// The caller spawns its own copy. The other clients spawn theirs in RPCScatterSeed with the
	/// same view ID, so the copies match across the network. On the receiving side the force is
	/// multiplied by 40 before it is applied.
	/// </summary>
	public void NetworkScatterSeed(Vector3 pos, Vector3 force, PhotonViewID viewID)
	{
		photonView.RPC("RPCScatterSeed", PhotonTargets.OthersBuffered, pos, force, viewID);
	}
	
	[RPC]
	public void RPCScatterSeed(Vector3 pos, Vector3 force, PhotonViewID viewID)
	{
		GameObject ob;
		ob = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.seedObject as GameObject, pos, Quaternion.identity, viewID);

		ob.rigidbody.isKinematic = false;
		ob.rigidbody.useGravity = true;
		ob.rigidbody.AddForce(40*force);
	}
	
	/// <summary>
	/// Receivers spawn the pickup with the sender's view ID and raise the resource spawn event for
	/// it.
	/// </summary>
	public void NetworkScatterResource(Vector3 pos, PhotonViewID viewID)
	{
		photonView.RPC("RPCScatterResource", PhotonTargets.OthersBuffered, pos, viewID);
	}

	[RPC]
	private void RPCScatterResource(Vector3 pos, PhotonViewID viewID)
	{
		GameObject ob;
		ob = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.resourcePickup.gameObject, pos, Quaternion.identity, viewID);
		Pickup p = ob.GetComponent<Pickup>();
		GameEventManager.instance.OnSpawnResource(p);
	}
	
	/// <summary>
	/// Only tells the other clients. The local object is left for the caller to handle. An object
	/// without a PhotonView only logs an error.
	/// </summary>
	public void RecycleNetwork(GameObject ob)
	{
		PhotonView pv = ob.GetComponent<PhotonView>();
		if(pv)
		{
			photonView.RPC("RPCRecycleNetwork", PhotonTargets.OthersBuffered, pv.viewID);
		}
		else
		{
			Debug.LogError("Tried to network recycle " + ob + " but it has no photonview");
		}
	}
	
	[RPC]
	public void RPCRecycleNetwork(PhotonViewID viewID)
	{
		
		// The lookup is by numeric view ID. If the object is already gone, an error is logged and
		// nothing else happens.
		PhotonView pv = PhotonView.Find(viewID.ID);
		if(pv)
		{
			RecycleManager.instance.Recycle(pv.gameObject, true);
		}
		else
		{
			Debug.LogError("Remote call to recycle: " + viewID + " but no object found");
		}
	}
	
	
	/// <summary>
	/// Run by the master. It sends RPCKick to the target alone, then adds the name to the room's
	/// banned list so CanJoinRoom refuses them later. During a level the avatar is torn down much
	/// as on a disconnect. The record is not stored in disconnectedPlayers, though, so the player
	/// cannot be restored, and their value is paid into the level's gold instead.
	/// </summary>
	public void KickPlayer(PhotonPlayer photon)
	{
		
		photonView.RPC("RPCKick", photon);
		
		// Names are stored wrapped in bars: "" becomes "|bob|", then "|bob||amy|". The Contains
		// test on "|name|" then matches whole names only.
		string s = (string)PhotonNetwork.room.customProperties["banned"];
		if(!s.Contains("|" + photon.name + "|"))
		{
			s = s + "|" + photon.name + "|";
			PhotonNetwork.room.customProperties["banned"] = s;
			PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.customProperties);
		}
		
		if(Level.instance && Level.instance.InProgress()) {
			for(int i = 0; i < Player.players.Count; i++)
			{
				Player p = Player.players[i];
				if(p && p.photonView != null && p.photonView.owner != null && p.photonView.owner.ID == photon.ID)
				{
					DisconnectedPlayer d = RecordDisconnectedPlayer(p, photon);
					Level.instance.gold += LevelPersistence.instance.GetPlayerValue(d);
					
					if(p.fruit.fruitStored > 0)
					{
						p.fruit.SellFruitImmediately();
					}
					
					if(p.seeds.seedStored > 0)
					{
						p.ScatterSeeds(p.seeds.seedStored);
					}
					
					if(p.currentTurret)
					{
						if(p.currentTurret.upgrading)
						{
							Level.instance.gold += p.currentTurret.upgrade.cost;
						}
						RecycleManager.instance.Recycle(p.currentTurret.gameObject);
					}
					
					// Clears the buffered RPCs on the player's view so clients joining later do
					// not replay them.
					PhotonNetwork.RemoveRPCs(p.photonView);
					Player.players.Remove(p);
					Destroy(p.gameObject);
					
					break;
				}
			
			}
		}
	}
	
	/// <summary>
	/// Takes a snapshot of the avatar for a later reconnect. railturrets puts ";" before each
	/// filled slot: turrets A and B give ";A;B". That leading separator is why ReconnectPlayer
	/// starts its split at index 1. turret stays null when nothing is held.
	/// </summary>
	private DisconnectedPlayer RecordDisconnectedPlayer(Player p, PhotonPlayer gone)
	{
		DisconnectedPlayer d = new DisconnectedPlayer();
		d.name = gone.name;
		d.position = p.transform.position;
		d.armour = p.armourLevel;
		d.health = p.health;
		d.railturrets = String.Empty;
		
		if(p.multiTurret > 0) {
			d.rail = true;
			for(int i = 0; i < p.multiTurrets.Length; i++) {
				if(p.multiTurrets[i])
				{
					d.railturrets = d.railturrets + ";" + p.multiTurrets[i].researchName;
				}
			}
		}
		
		if(p.currentTurret)
		{
			d.turret = p.currentTurret.researchName;
		}
		return d;
	}
	
	/// <summary>
	/// Runs on the kicked client. The master's name is stored for display. The client then leaves
	/// the room, restores the time scale, disconnects and loads scene 0 asynchronously.
	/// </summary>
	[RPC]
	public void RPCKick()
	{
		Debug.Log("KICKED!");
		kickedFromServer = true;
		kickerName = PhotonNetwork.masterClient.name;
		LeaveRoom();
		timeScale = 1.0f;
		instance.Disconnect();
		Application.LoadLevelAsync(0);
	}
	
	/// <summary>
	/// The RPC goes to others only, so the local copy is added here directly.
	/// </summary>
	public void SendChat(string message)
	{
		NetworkChat n = new NetworkChat();
		n.message = message;
		n.sender = PhotonNetwork.player;
		n.senderName = PhotonNetwork.player.name;
		n.time = time;
		chatMessages.Add(n);
		photonView.RPC("RPCChat", PhotonTargets.Others, message);
	}
	
	[RPC]
	public void RPCChat(string chat, PhotonMessageInfo info)
	{
		NetworkChat n = new NetworkChat();
		n.message = SanitiseMessage(chat);
		n.sender = info.sender;
		n.senderName = info.sender.name;
		n.time = time;
		chatMessages.Add(n);
	}
	
	public string SanitiseMessage(string str) {
		
		return str;
	}
	
	/// <summary>
	/// Reloads the named level on all clients with the restarting flag set and progress shown.
	/// </summary>
	public void RestartRemoteLevel(string name)
	{
		LoadRemoteLevel(name, true, true);
	}

	public void LoadRemoteLevel(string name, bool showProgress) {
		LoadRemoteLevel(name, showProgress, false);
	}

	/// <summary>
	/// Run by the master. loadingPlayers gets every ID, including the master's own, and the master
	/// clears its own ID in Awake. The level goes into the room properties before the RPC is sent,
	/// so late joiners load it as well. networkRPCID is cleared so joiners keep the manager's
	/// default view ID.
	/// </summary>
	public void LoadRemoteLevel(string name, bool showProgress, bool restarting) {
		disconnectedPlayers  = new List<DisconnectedPlayer>();
		loadingPlayers = new List<int>();
		for(int i = 0; i < PhotonNetwork.playerList.Length; i++) {
			loadingPlayers.Add(PhotonNetwork.playerList[i].ID);
		}

		Debug.Log("loading remot e- players: " + loadingPlayers.Count);

		waitingForPlayerLoad = true;
		PhotonNetwork.room.customProperties["level"] = name;
		PhotonNetwork.room.customProperties["networkRPCID"] = String.Empty;

		PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.customProperties);

		photonView.RPC("RPCLoadRemoteLevel", PhotonTargets.Others, name, showProgress, restarting);
	}
	
	/// <summary>
	/// The message queue is paused after the load starts. Awake in the new scene turns it back on.
	/// </summary>
	[RPC]
	public void RPCLoadRemoteLevel(string name, bool showProgress, bool restarting) {
		disconnectedPlayers  = new List<DisconnectedPlayer>();
		LevelManager.instance.restartingLevel = restarting;
		LevelManager.instance.LoadLevel(name, showProgress);
		PhotonNetwork.isMessageQueueRunning = false;
	}
	
	/// <summary>
	/// Same load tracking as LoadRemoteLevel, but only "level" is written (networkRPCID is left as
	/// it is), and receivers load through the campaign map.
	/// </summary>
	public void LoadRemoteCampaignLevel(string name, bool background) {
		disconnectedPlayers  = new List<DisconnectedPlayer>();
		loadingPlayers = new List<int>();
		for(int i = 0; i < PhotonNetwork.playerList.Length; i++) {
			loadingPlayers.Add(PhotonNetwork.playerList[i].ID);
		}

		Debug.Log("loading remot e- players: " + loadingPlayers.Count);

		waitingForPlayerLoad = true;
		Hashtable h = new Hashtable();
		h["level"] = name;
		PhotonNetwork.room.SetCustomProperties(h);

		photonView.RPC("RPCLoadRemoteCampaignLevel", PhotonTargets.Others, name, background);
	}
	
	[RPC]
	public void RPCLoadRemoteCampaignLevel(string name, bool background) {
		disconnectedPlayers  = new List<DisconnectedPlayer>();
		PhotonNetwork.isMessageQueueRunning = false;
		CampaignMap.instance.RemoteLoadLevel(name, background);
	}
	
	/// <summary>
	/// connecting runs from Connect until the lobby is joined or the connection fails. joining runs
	/// from a join request until success or failure, and it forces isMaster to false meanwhile.
	/// </summary>
	internal static bool connecting = false;
	internal static bool joining = false;
	/// <summary>
	/// Players who dropped out mid-level, kept so their state can be restored on rejoin. Every
	/// level load replaces the list with an empty one.
	/// </summary>
	public static List<DisconnectedPlayer> disconnectedPlayers = new List<DisconnectedPlayer>();
	
	/// <summary>
	/// The app version passed to ConnectUsingSettings is "v" plus the build number. Photon
	/// separates clients by this version, so different builds do not meet.
	/// </summary>
	public void Connect()
	{
		PhotonNetwork.player.name = WebSocial.instance.localUser.userName;
		PhotonNetwork.ConnectUsingSettings("v"+WebSocialConfig.instance.buildNumber);
		connecting = true;
	}
	
	/// <summary>
	/// Removes the saved last-room keys, so UpdateRooms stops putting that room first.
	/// </summary>
	public void Disconnect()
	{
		PhotonNetwork.Disconnect();
		PlayerPrefs.DeleteKey("network-lastJoinTime");
		PlayerPrefs.DeleteKey("network-lastRoom");
		PlayerPrefs.Save();
		connecting = false;
		joining = false;
		gameInProgress = false;
	}
	
	/// <summary>
	/// Clears both pending flags so the UI no longer treats a connection or join as under way.
	/// </summary>
	public void OnFailedToConnectToPhoton()
	{
		Debug.LogError("Connection Failed");
		connecting = false;
		joining = false;
	}
	
	/// <summary>
	/// Rebuilds availableRooms from rooms that are both visible and open. The room last joined, as
	/// saved by OnJoinedRoom, is moved to the front. Example: rooms A, B, C with last room B give
	/// B, A, C.
	/// </summary>
	public void UpdateRooms()
	{
		string lastRoom = String.Empty;
		if(PlayerPrefs.HasKey("network-lastRoom"))
		{
			lastRoom = PlayerPrefs.GetString("network-lastRoom", String.Empty);
		}
		
		RoomInfo[] rooms = PhotonNetwork.GetRoomList();
		availableRooms = new List<RoomInfo>();
		
		RoomInfo last = null;
		for(int i = 0; i < rooms.Length; i++)
		{
			RoomInfo r = rooms[i];
			if(r.visible && r.open)
			{
				availableRooms.Add(r);
				if(r.name == lastRoom)
				{
					last = r;
				}
			}
			else
			{
				Debug.Log(r.name + " is not visible or open");
			}
		}
		
		if(last != null)
		{
			availableRooms.Remove(last);
			availableRooms.Insert(0, last);
		}
	}
	
	/// <summary>
	/// Publishes colour, decal and ping as player properties, which RPCCreatePlayer reads on other
	/// clients. If the campaign asked for backup, it joins or creates a matching room
	/// automatically. Otherwise it only refreshes the room list.
	/// </summary>
	public void OnJoinedLobby()
	{
		lobbyJoinTime = time;
		
		Hashtable ch = new Hashtable();
		ch["spiderColour"] = PlayerPrefs.GetString("player-spidercolour", String.Empty);
		ch["spiderDecal"] = PlayerPrefs.GetString("player-spiderdecal", String.Empty);
		ch["ping"] = String.Empty + PhotonNetwork.GetPing();
		PhotonNetwork.player.SetCustomProperties(ch);
		connecting = false;
		if(CampaignMap.instance.callForBackup)
		{
			Debug.Log("JOINED LOBBY, CALLING FOR BACKUP");
			StartCoroutine(CallForBackup());
		}
		else
		{
			UpdateRooms();
		}
	}
	
	internal List<RoomInfo> availableRooms = new List<RoomInfo>();
	
	/// <summary>
	/// Room property keys exposed in the lobby listing. RoomInfo.customProperties read by
	/// CanJoinRoom, JoinGameWithPlayer and CallForBackup depends on these.
	/// </summary>
	private string[] lobbyProperties = new string[] {"selectLevel", "inviteOnly", "owner", "level", "progress", "playerNames", "banned"};
	
	public void OnPhotonJoinRoomFailed()
	{
		joining = false;
		Debug.Log("join room failed");
	}
	
	/// <summary>
	/// Looks for joinable rooms whose playerNames list contains "|name|".
	/// </summary>
	public void JoinGameWithPlayer(string name) {
		for(int i = 0; i < availableRooms.Count; i++) {
			RoomInfo r = availableRooms[i];
			if(CanJoinRoom(PhotonNetwork.player, r)) {
				string s = r.customProperties["playerNames"] as string;
				if(s.Contains("|" + name + "|")) {
					JoinRoom(r.name);
				}
			}
		
		}
	}
	
	/// <summary>
	/// Clears the saved room. OnJoinedRoom saves it again if the join succeeds.
	/// </summary>
	public void JoinRoom(string name) {
		joining = true;
		PlayerPrefs.DeleteKey("network-lastJoinTime");
		PlayerPrefs.DeleteKey("network-lastRoom");
		PlayerPrefs.Save();
		
		PhotonNetwork.JoinRoom(name);
	}
	
	public void LeaveRoom()
	{
		PlayerPrefs.DeleteKey("network-lastJoinTime");
		PlayerPrefs.DeleteKey("network-lastRoom");
		PlayerPrefs.Save();
		
		PhotonNetwork.LeaveRoom();
		lobbyJoinTime = time;
	}
	/// <summary>
	/// Waits half a second of real time, which timeScale does not affect, before reading the room
	/// list. It then joins the first joinable room whose selectLevel matches the campaign's
	/// selected level, or creates a new room if none matches. joining is set for the whole attempt.
	/// </summary>
	private IEnumerator CallForBackup()
	{
		joining = true;
		float waitStart = Time.realtimeSinceStartup;
		
		while(Time.realtimeSinceStartup - waitStart < 0.5f) //wait 0.5 seconds
		{
			yield return null;
		}
		
		UpdateRooms();
		
		bool roomFound = false;
		
		for(int i = 0; i < availableRooms.Count; i++)
		{
			RoomInfo r = availableRooms[i];
			
			if(CanJoinRoom(PhotonNetwork.player, r))
			{
				string level = String.Empty;
				if(r.customProperties.ContainsKey("selectLevel"))
				{
					level = r.customProperties["selectLevel"] as string;
				}
				if(level == CampaignMap.instance.selectedLevel.name)
				{
					JoinRoom(r.name);
					roomFound = true;
					break;
				}
			}
		}
		
		if(!roomFound)
		{
			Debug.Log("NO ROOM FOUND");
			CreateGame(CampaignMap.instance.selectedLevel.name);
		}
	}
	
	/// <summary>
	/// autoCleanUpPlayerObjects is false so a leaver's objects are not removed automatically. The
	/// master removes them itself in OnPhotonPlayerDisconnected. The room is created visible and
	/// open with at most 4 players, and its owner is listed as the first name in "|name|" form.
	/// </summary>
	public void CreateGame(string levelName)
	{
		PhotonNetwork.autoCleanUpPlayerObjects = false;
		Hashtable ch = new Hashtable();
		ch["selectLevel"] = levelName;
		ch["inviteOnly"] = "no";
		ch["progress"] = String.Empty;
		ch["banned"] = String.Empty;
		
		ch["owner"] = WebSocial.instance.localUser.userName;
		ch["playerNames"] = "|" + WebSocial.instance.localUser.userName + "|";
		
		string d = DateTime.Now.ToLongTimeString();
		
		string roomName = WebSocial.instance.localUser.userName + " - " + name + " - " + d;
	

		PhotonNetwork.CreateRoom(roomName, true, true, 4, ch, lobbyProperties);
	}
	
	/// <summary>
	/// OnLevelComplete runs first so the master's room properties are reset before the clients are
	/// sent back.
	/// </summary>
	public void NetworkBackToMenu()
	{
		OnLevelComplete();
		photonView.RPC("RPCNetworkBackToMenu", PhotonTargets.Others);
	}
	
	[RPC]
	public void RPCNetworkBackToMenu()
	{
		OnLevelComplete();
		LevelManager.instance.ClientBackToMenu();
	}
	
	/// <summary>
	/// A player can join only if the room has a free slot, inviteOnly is not "yes", and their
	/// "|name|" is not in the banned list.
	/// </summary>
	public bool CanJoinRoom(PhotonPlayer p, RoomInfo room)
	{
		if(room.playerCount < room.maxPlayers)
		{
			string invite = room.customProperties["inviteOnly"] as string;
			if(invite != "yes")
			{
				string banned = room.customProperties["banned"] as string;
				if(!banned.Contains("|" + p.name + "|"))
				{
					return true;
				}
			}
		}
		return false;
	}
	
	public void OnCreatedRoom()
	{
		Debug.Log("Created room");
	}
	
	/// <summary>
	/// Resets the clock and chat, then saves the room name and join time in seconds. A non-master
	/// whose room has a level running loads it with the queue paused. Otherwise it adopts the view
	/// ID the master published in OnLevelComplete so both sides address the same view, then shows
	/// the multiplayer intro and the selected level.
	/// </summary>
	public void OnJoinedRoom()
	{
		joining = false;
		ResetTime();
		chatMessages = new List<NetworkChat>();
		Debug.Log("joined room");
		PlayerPrefs.SetString("network-lastJoinTime", String.Empty + DateTime.Now.Ticks/TimeSpan.TicksPerSecond);
		PlayerPrefs.SetString("network-lastRoom", String.Empty + PhotonNetwork.room.name);
		PlayerPrefs.Save();
		
		AddNetworkMessage("Connected");
		
		masterID = PhotonNetwork.masterClient.ID;
		
		if(!isMaster)
		{
			string level = String.Empty;
			if(PhotonNetwork.room.customProperties.ContainsKey("level"))
			{
				level = PhotonNetwork.room.customProperties["level"] as string;
			}
			if(level != Application.loadedLevelName && level != String.Empty && level != null)
			{
				PhotonNetwork.isMessageQueueRunning = false;
				Debug.Log("Loading level in progress: " + level);
				CampaignMap.instance.RemoteLoadLevel(level, false);
			}
			else
			{
				
				if(PhotonNetwork.room.customProperties.ContainsKey("networkRPCID"))
				{
					string ID_string = PhotonNetwork.room.customProperties["networkRPCID"] as string;
					if(ID_string != String.Empty)
					{
						Debug.Log("CHANGING NETWORK MANAGER ID to " + ID_string);
						photonView.viewID = new PhotonViewID(int.Parse(ID_string), null);
					}
				}
				
				if(IntroScene.instance)
				{
					IntroScene.instance.DoMultiplayer();
				}
			
				if(PhotonNetwork.room.customProperties.ContainsKey("selectLevel"))
				{
					string levelName = PhotonNetwork.room.customProperties["selectLevel"] as string;
					CampaignMap.instance.MasterSelectLevel(levelName);
				}
			}
		}
	}
	
	
	/// <summary>
	/// Receivers look up the deployable by baseName and spawn its deployed prefab with the sender's
	/// view ID. An unknown name does nothing.
	/// </summary>
	public void NetworkCompleteDeploy(string baseName, Vector3 pos, Quaternion rot, PhotonViewID viewID)
	{
		photonView.RPC("RPCNetworkCompleteDeploy", PhotonTargets.OthersBuffered, baseName, pos, rot, viewID);
	}

	[RPC]
	public void RPCNetworkCompleteDeploy(string baseName, Vector3 pos, Quaternion rot, PhotonViewID viewID)
	{
		Debug.Log("Network create deployable: " + baseName + " ID: " + viewID);
		for(int i = 0; i < LevelPersistence.instance.deployables.Length; i++)
		{
			if(LevelPersistence.instance.deployables[i].baseName == baseName)
			{
				RecycleManager.instance.InstantiateGameObject(LevelPersistence.instance.deployables[i].deployed, pos, rot, viewID);
				break;
			}
		}
	}
	
	/// <summary>
	/// Clears RPCs and PhotonViews right away, then pauses the queue ahead of a scene load.
	/// </summary>
	public void ClearNetworkForLoading()
	{
		CleanUpRPCS();
		PhotonNetwork.isMessageQueueRunning = false;
	}
	
	/// <summary>
	/// Example: 125 seconds gives "2m", leaving 5, padded to "2m05s". Exactly 60 seconds stays
	/// "60s" because the test is strictly greater than 60. The player's ping is published on every
	/// call, master or not.
	/// </summary>
	public void UpdateProgress()
	{
		if(isMaster && gameInProgress) {

			int progress = Mathf.FloorToInt(time - levelStartTime);
			string s = String.Empty;
			if(progress > 60)
			{
				s = (progress / 60) + "m";
				progress -= 60*(progress/60);
				if(progress < 10)
				{
					s = s + "0";
				}
			}
			s = s + progress + "s";
			PhotonNetwork.room.customProperties["progress"] = s;
			PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.customProperties);
		}
		Hashtable p = PhotonNetwork.player.customProperties;
		p["ping"] = String.Empty + PhotonNetwork.GetPing();
		PhotonNetwork.player.SetCustomProperties(p);
	}
	
	/// <summary>
	/// The master empties level and progress so joiners do not try to load a finished level. It
	/// publishes this manager's view ID so joiners can adopt it. Cleanup is delayed two seconds.
	/// </summary>
	public void OnLevelComplete() {
		
		gameInProgress = false;

		if(isMaster) {
			PhotonNetwork.room.customProperties["level"] = String.Empty;
			PhotonNetwork.room.customProperties["progress"] = String.Empty;
			PhotonNetwork.room.customProperties["networkRPCID"] = String.Empty + photonView.viewID.ID;
			PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.customProperties);
		}
		
		Invoke("CleanUpRPCS", 2);
	}
	/// <summary>
	/// The master removes buffered RPCs in group 0. Every client then destroys all PhotonView
	/// components except this manager's own. Only the components are destroyed, not their
	/// GameObjects.
	/// </summary>
	private void CleanUpRPCS()
	{
		if(isMaster)
		{
			PhotonNetwork.RemoveRPCsInGroup(0);
		}
		
		PhotonView[] pvs = FindObjectsOfType(typeof(PhotonView)) as PhotonView[];
		for(int i = 0; i < pvs.Length; i++)
		{
			if(pvs[i] != photonView)
			{
				Destroy(pvs[i]);
			}
		}
	}
	
	public void OnLeftRoom()
	{
		chatMessages = new List<NetworkChat>();
	}
	
	public int playerCount { get { return PhotonNetwork.playerList.Length; } }
	
	/// <summary>
	/// The master appends the new name. Because the list already ends in "|", "|amy|" becomes
	/// "|amy|bob|".
	/// </summary>
	public void OnPhotonPlayerConnected(PhotonPlayer otherPlayer)
	{
		if(isMaster)
		{
			Debug.Log("other player connected");
			string s = PhotonNetwork.room.customProperties["playerNames"] as string;
			if(!s.Contains("|" + otherPlayer.name + "|"))
			{
				s = s + otherPlayer.name + "|";
				Debug.Log("adding " + otherPlayer.name + " to the list");
				PhotonNetwork.room.customProperties["playerNames"] = s;
				PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.customProperties);
			}
		}
		AudioSource.PlayClipAtPoint(connectedSound, Vector3.zero);
		
		NetworkChat n = new NetworkChat();
		n.sender = null;
		n.message = otherPlayer.name + " connected";
		n.time = time;
		n.senderName = String.Empty;
		chatMessages.Add(n);
	}
	
	/// <summary>
	/// Buffered, so late joiners also get the start signal. KickStartStage waits one frame before
	/// releasing LevelManager.
	/// </summary>
	public void StartStage()
	{
		photonView.RPC("RPCStartStage", PhotonTargets.OthersBuffered);
	}
	
	[RPC]
	public void RPCStartStage()
	{
		StartCoroutine(KickStartStage());
	}
	
	private IEnumerator KickStartStage()
	{
		yield return null;
		LevelManager.instance.waitForReady = false;
	}


	public Player networkPlayerPrefab;
	
	/// <summary>
	/// Replaces the local scene player with a networked prefab at the same place, or at the
	/// shuttle's dummy if there is one. The view ID is allocated first and sent buffered, so
	/// clients joining later spawn this avatar too. Player.me must exist when this is called.
	/// </summary>
	public void CreateNetworkPlayer()
	{
		PhotonViewID viewID =  PhotonNetwork.AllocateViewID();
		Vector3 pos = Player.me.transform.position;
		Quaternion rot = Player.me.transform.rotation;
		
		if(Shuttle.instance) {
			pos = Shuttle.instance.dummySpider.transform.position;
			rot = Shuttle.instance.dummySpider.transform.rotation;
		}
		
		Player.players.Remove(Player.me);
		Destroy(Player.me.gameObject);
		Player player = Instantiate(networkPlayerPrefab, pos, rot) as Player;
		player.photonView.viewID = viewID;
		Debug.Log("creating my player: " + PhotonNetwork.player.ID + " view: " + viewID);
		Player.me = player;
		player.name += " NETWORK PLAYER - ME (" + player.photonView.owner.ID + " - " + player.photonView.owner.customProperties["name"] + ")";
		Player.players.Add(player);
		GameGUIManager.instance.LoadSpiderColourAndDecal();
		MouseOrbitAndZoomCamera.instance.target = player.cameraTarget;
		photonView.RPC("RPCCreatePlayer", PhotonTargets.OthersBuffered, pos, rot, viewID);
	}
	
	[RPC]
	public void RPCCreatePlayer(Vector3 pos, Quaternion rot, PhotonViewID viewID, PhotonMessageInfo info) {
		if(viewID.owner == null) {
			return;
		}
		Debug.Log("CREATING REMOTE PLAYER: " + viewID.ID + " FOR " + viewID.owner.ID);
		Player player = Instantiate(networkPlayerPrefab, pos, rot) as Player;
		player.photonView.viewID = viewID;
		player.name += " " + viewID.owner.customProperties["name"] + " NETWORK PLAYER (" + viewID.owner.ID + ")";
		Player.players.Add(player);
			
		PhotonPlayer p = viewID.owner;
		string colorName = p.customProperties["spiderColour"] as string;
		if(colorName != String.Empty)
		{
			var sc = GameGUIManager.instance.GetSpiderColour(colorName);
			player.SetSpiderColour(sc.color);
		}
		string decalName = p.customProperties["spiderDecal"] as string;
		if(decalName != String.Empty)
		{
			var sd = GameGUIManager.instance.GetSpiderDecal(decalName);
			player.SetSpiderDecal(sd.tex);
		}

		// The master matches the sender's name against dropped players to restore their state.
		if(isMaster) {
			for(int i = 0; i < disconnectedPlayers.Count; i++) {
				if(disconnectedPlayers[i] != null && disconnectedPlayers[i].name != String.Empty && disconnectedPlayers[i].name == info.sender.name) {
					ReconnectPlayer(info.sender, disconnectedPlayers[i], player);
					break;
				}
			}
		}
		// Before the level starts the avatar is hidden. Once it is running, the shop's collection
		// beam brings it in.
		if(!GlobalGameEventListener.instance.levelStarted) {
			player.gameObject.SetActive(false);
		}
		else if(Shop.instance){
			Shop.instance.CollectionBeam(player.transform);
		}
	}

	/// <summary>
	/// Run by the master. It consumes the record, moves the avatar, reapplies armour, and recreates
	/// the held turret under a new view. Rail mini turrets are rebuilt slot by slot: ";A;B" splits
	/// to "", "A", "B", so A goes to slot 0 and B to slot 1, and each is mirrored with its own
	/// buffered RPC. Defence robots may retether to the new avatar. Last, the six-argument
	/// RPCReconnectPlayer tells everyone.
	/// </summary>
	public void ReconnectPlayer(PhotonPlayer p, DisconnectedPlayer d, Player player) {
		Debug.Log("Player reconnected: " + d.name + " with turret: " + d.turret);
		disconnectedPlayers.Remove(d);
		player.transform.position = d.position;
		Shop.instance.CollectSpiderArmour(d.armour, player);
		PhotonViewID newTurretView = null;
		if(d.turret != String.Empty)
		{
			for(int i = 0; i < LevelPersistence.instance.turrets.Length; i++)
			{
				TurretAI t = LevelPersistence.instance.turrets[i];
				if(t.researchName == d.turret)
				{
					Debug.Log("MASTER CREATING A NEW: " + d.turret);
					GameObject ob = RecycleManager.instance.InstantiateGameObject(t.gameObject, Vector3.zero, Quaternion.identity);
					TurretAI turret = ob.GetComponent<TurretAI>();
					turret.voiceAudio.enabled = false;
					player.Pickup(turret);
					turret.voiceAudio.enabled = true;
					newTurretView = turret.photonView.viewID;
					break;
				}
			}
		}
		Debug.Log("reconnecting rail: " + d.rail + " turrets: " + d.railturrets);
		if(d.rail) {
			Shop.instance.CollectRail(1, player);
			string[] turrets = d.railturrets.Split(';');
			for(int j = 1; j < turrets.Length; j++) {
				if(turrets[j] == String.Empty) {
					continue;
				}
				for(int k = 0; k < LevelPersistence.instance.turrets.Length; k++)
				{
					TurretAI t2 = LevelPersistence.instance.turrets[k];
					if(t2.researchName == turrets[j]) {
						GameObject ob2 = RecycleManager.instance.InstantiateGameObject(t2.gameObject, Vector3.zero, Quaternion.identity);
						TurretAI turret2 = ob2.GetComponent<TurretAI>();
						turret2.voiceAudio.enabled = false;
						player.AddMiniTurret(turret2, j - 1);
						turret2.voiceAudio.enabled = true;
						photonView.RPC("RPCReconnectPlayerMiniTurret", PhotonTargets.OthersBuffered, turrets[j], j - 1, player.photonView.viewID, turret2.photonView.viewID);
						break;
					}
				}
			}
		}
		DeployableDefenceRobot[] rs = FindObjectsOfType(typeof(DeployableDefenceRobot)) as DeployableDefenceRobot[];
		for(int r = 0; r < rs.Length; r++) {
			rs[r].CheckRetether(player);
		}


		photonView.RPC("RPCReconnectPlayer", PhotonTargets.OthersBuffered, d.name, d.position, d.health, d.turret, p.ID, newTurretView);
	}
	
	/// <summary>
	/// Receivers build the mini turret with the master's view ID and attach it at the same slot. If
	/// the player's view is not found, nothing is spawned.
	/// </summary>
	[RPC]
	private void RPCReconnectPlayerMiniTurret(string tname, int pos, PhotonViewID playerID, PhotonViewID turretID) {
		for(int i = 0; i < LevelPersistence.instance.turrets.Length; i++)
		{
			TurretAI t = LevelPersistence.instance.turrets[i];
			if(t.researchName == tname)
			{
				PhotonView p = PhotonView.Find(playerID.ID);
				if(p)
				{
					GameObject ob = RecycleManager.instance.InstantiateGameObject(t.gameObject, Vector3.zero, Quaternion.identity, turretID);
					TurretAI turret = ob.GetComponent<TurretAI>();
					 
					Player player = p.GetComponent<Player>();
					turret.voiceAudio.enabled = false;
					player.AddMiniTurret(turret, pos);
					turret.voiceAudio.enabled = true;
				}
				
				break;
			}
		}
	}
	
	[RPC]
	private void RPCReconnectPlayer(string pname, Vector3 pos, float health, string tname, int playerID) {
		Debug.Log("TNAME: " + tname);
		if(playerID == PhotonNetwork.player.ID) {
			Player.me.transform.position = pos;
			Debug.Log(name + " remote setting health to: " + health);
			Player.me.SetHealth(health);
		}
		for(int i = 0; i < disconnectedPlayers.Count; i++) {
			if(disconnectedPlayers[i].name == pname) {
				disconnectedPlayers.Remove(disconnectedPlayers[i]);
				break;
			}
		}
	}
	
	/// <summary>
	/// On the returning client it reactivates the avatar, which may have been hidden, and restores
	/// position and health. Every client spawns the turret with the master's view ID, but only the
	/// owner picks it up. Each client then drops its own record by name.
	/// </summary>
	[RPC]
	private void RPCReconnectPlayer(string pname, Vector3 pos, float health, string tname, int playerID, PhotonViewID viewID) {
		if(playerID == PhotonNetwork.player.ID) {
			Player.me.reconnected = true;
			Player.me.gameObject.SetActive(true);
			Player.me.transform.position = pos;
			Player.me.thirdPerson.StopMoving();
			Player.me.SetHealth(health);
		}
		if(viewID != null) {
			for(int i = 0; i < LevelPersistence.instance.turrets.Length; i++)
			{
				TurretAI t = LevelPersistence.instance.turrets[i];
				if(t.researchName == tname)
				{
					GameObject ob = RecycleManager.instance.InstantiateGameObject(t.gameObject, Vector3.zero, Quaternion.identity, viewID);
					if(playerID == PhotonNetwork.player.ID)	{
						TurretAI turret = ob.GetComponent<TurretAI>();
						turret.voiceAudio.enabled = false;
						Player.me.Pickup(turret);
						turret.voiceAudio.enabled = true;
						
					}
					break;
				}
			}
		}
		for(int i = 0; i < disconnectedPlayers.Count; i++) {
			if(disconnectedPlayers[i].name == pname) {
				disconnectedPlayers.Remove(disconnectedPlayers[i]);
				break;
			}
		}
	}
	
	/// <summary>
	/// Matched by name on reconnect, so a player's state follows their name and not their Photon
	/// ID.
	/// </summary>
	public class DisconnectedPlayer
	{
		public string name;
		public string turret;
		public Vector3 position;
		public int armour;
		public float health;
		public bool rail;
		public string railturrets;
	}
	
	/// <summary>
	/// masterID is set on joining and in Awake. oldMasterID keeps the previous master when a switch
	/// happens. 0 means no previous master was known, and then the "now the game controller" notice
	/// is not shown.
	/// </summary>
	private int oldMasterID = 0;
	private int masterID = 0;

	internal bool masterChanged = false;

	/// <summary>
	/// The new master recounts enemies, stops waiting for load reports (that list belonged to the
	/// old master), and records itself as the room owner.
	/// </summary>
	public void OnMasterClientSwitched(PhotonPlayer newMaster)
	{
		oldMasterID = masterID;
		if(isMaster)
		{
			if(Level.instance) Level.instance.RecalculateEnemyCount();
			waitingForPlayerLoad = false;
			masterChanged = true;
			Hashtable h = PhotonNetwork.room.customProperties;
			h["owner"] = WebSocial.instance.localUser.userName;
			PhotonNetwork.room.SetCustomProperties(h);
			
			if(oldMasterID != 0)
			{
				AddNetworkMessage("You are now the game controller");
				AudioSource.PlayClipAtPoint(newMasterSound, Vector3.zero);
			}
		}
		masterID = newMaster.ID;
	}
	
	/// <summary>
	/// Finds the first avatar whose view has lost its owner. During a level it is recorded for
	/// reconnect, and the master settles its fruit, seeds and turret before it is removed.
	/// </summary>
	public void OnPhotonPlayerDisconnected(PhotonPlayer gone)
	{
		for(int i = 0; i < Player.players.Count; i++)
		{
			Player p = Player.players[i];
			if(p && p.photonView && p.photonView.owner == null)
			{
				if(Level.instance && Level.instance.InProgress()) {
					DisconnectedPlayer d = RecordDisconnectedPlayer(p, gone);
					
					if(isMaster)
					{
						if(p.fruit.fruitStored > 0)
						{
							p.fruit.SellFruitImmediately();
						}
						if(p.seeds.seedStored > 0)
						{
							p.ScatterSeeds(p.seeds.seedStored);
						}
						if(p.currentTurret)
						{
							if(p.currentTurret.upgrading)
							{
								Level.instance.gold += p.currentTurret.upgrade.cost;
							}
							RecycleManager.instance.Recycle(p.currentTurret.gameObject);
						}
					}
					
					disconnectedPlayers.Add(d);
				}
				
				Player.players.Remove(p);
				Destroy(p.gameObject);
				break;
			}
		}
		
		// Skipped when the leaver is the master recorded by OnMasterClientSwitched. Otherwise the
		// master removes the leaver's objects and buffered RPCs.
		if(gone.ID != oldMasterID)
		{
			if(isMaster)
			{
				PhotonNetwork.DestroyPlayerObjects(gone);
			}
			if(isMaster)
			{
				PhotonNetwork.RemoveRPCs(gone);
			}
		}
		
		if(isMaster)
		{
			Debug.Log("Removing " + gone.name + " from the list");
			string s = PhotonNetwork.room.customProperties["playerNames"] as string;
			if(s.Contains("|" + gone.name + "|"))
			{
				// Replaces "|name|" with a single bar to keep the format: "|amy|bob|" minus bob
				// gives "|amy|".
				s = s.Replace("|" + gone.name + "|", "|");
				PhotonNetwork.room.customProperties["playerNames"] = s;
				PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.customProperties);
			}
		}
		
		AudioSource.PlayClipAtPoint(connectedSound, Vector3.zero);
		AddNetworkMessage(gone.name + " disconnected");
	}
	
	
	public void AddNetworkMessage(string msg) {
		NetworkChat n = new NetworkChat();
		n.sender = null;
		n.message = msg;
		n.time = time;
		n.senderName = String.Empty;
		chatMessages.Add(n);
	}
	
	/// <summary>
	/// Unbuffered, so only clients present now add the amount.
	/// </summary>
	public void RemoteAddResource(int amount)
	{
		photonView.RPC("RPCAddResource", PhotonTargets.Others, amount);
	}
	
	[RPC]
	private void RPCAddResource(int amount) {
		
		ResearchResourceManager.instance.AddResource(amount);
	}
	
	/// <summary>
	/// Also stored in the room so joiners pick it up in OnJoinedRoom and CallForBackup.
	/// </summary>
	public void MasterSelectLevel(string name)
	{
		photonView.RPC("RPCMasterSelectLevel", PhotonTargets.Others, name);
		PhotonNetwork.room.customProperties["selectLevel"] = name;
		PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.customProperties);
	}
	
	[RPC]
	public void RPCMasterSelectLevel(string name)
	{
		CampaignMap.instance.MasterSelectLevel(name);
	}
	
	/// <summary>
	/// Stored as "yes" or "no". Reads false outside a room, and setting it outside a room does
	/// nothing.
	/// </summary>
	internal static bool inviteOnly {
		get
		{
			if(PhotonNetwork.room != null && PhotonNetwork.room.customProperties.ContainsKey("inviteOnly"))
			{
				return (PhotonNetwork.room.customProperties["inviteOnly"] as string) == "yes";
			}
			return false;
		}
		set
		{
			if(PhotonNetwork.room != null)
			{
				PhotonNetwork.room.customProperties["inviteOnly"] = value ? "yes" : "no";
				PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.customProperties);
			}
		}
	}
	
	private float lastProgressUpdateTime = 0.0f;
	
	/// <summary>
	/// Publishes progress and ping every five seconds of network time while in a room.
	/// </summary>
	void Update()
	{
		if(NetworkManager.connected && PhotonNetwork.room != null)
		{
			if(time - lastProgressUpdateTime > 5.0f)
			{
				UpdateProgress();
				lastProgressUpdateTime = time;
			}
		}
	}
	
	public void SkipIntro()
	{
		photonView.RPC("RPCSkipIntro", PhotonTargets.OthersBuffered);
	}
	
	[RPC]
	public void RPCSkipIntro()
	{
		Debug.Log("NETWORK SKIP INTRO");
		LevelSpecifics.instance.SendMessage("SkipIntro");
	}

	internal static bool waitingForPlayerLoad = false;
	private static List<int> loadingPlayers = new List<int>();

	/// <summary>
	/// Set by RPCKick and not cleared in this file.
	/// </summary>
	public static string kickerName = String.Empty;
	public static bool kickedFromServer = false;
	
	public static bool connectionFail = false;
	/// <summary>
	/// Marks the failure, clears session flags and returns to scene 0.
	/// </summary>
	public void OnConnectionFail(DisconnectCause cause)
	{
		connectionFail = true;
		connecting = false;
		gameInProgress = false;
		Application.LoadLevel(0);
	}
}
