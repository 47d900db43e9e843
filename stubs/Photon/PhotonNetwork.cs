// Stand-in for Photon PUN 1.x's PhotonNetwork, with Photon's cloud replaced by an in-process one.
// Operations and incoming events are queued and take effect, with their callbacks, at the start of the next frame
// (Engine.OnFrame) while isMessageQueueRunning; callbacks go by SendMessage to every object with a MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class PhotonNetwork
{
	internal const int MAX_VIEW_IDS = 1000;
	// stand-in's own ID range for views nobody gave an ID (PUN's editor numbered scene views); counts as scene
	internal const int LOCAL_IDS = 1000000;

	public class SentRPC { public int viewID, group; public string method; public PhotonTargets target; public PhotonPlayer targetPlayer, sender; public object[] args; }

	public static PhotonPlayer player { get; private set; }
	public static Room room { get; private set; }
	public static bool connected { get; private set; }
	public static int sendRate, sendRateOnSerialize;
	public static bool autoCleanUpPlayerObjects, isMessageQueueRunning;

	// stand-in only: every RPC this client sent, in order (remote players run no code, so Others only land here)
	public static List<SentRPC> sentRPCs = new List<SentRPC>();
	// stand-in only: false makes ConnectUsingSettings fail with OnFailedToConnectToPhoton
	public static bool cloudReachable;

	static List<Room> rooms = new List<Room>();
	static List<KeyValuePair<int, Action>> pending = new List<KeyValuePair<int, Action>>();
	static Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
	static bool connecting, listUpdateQueued;
	static int flushNo, lastSceneID, lastLocalID, lastPlayerID;

	static PhotonNetwork()
	{
		Clear();
		Engine.OnFrame += Flush;
		Engine.OnReset += Clear;
	}

	static void Clear()
	{
		player = new PhotonPlayer(true, -1, "");
		room = null;
		connected = connecting = listUpdateQueued = false;
		rooms.Clear(); pending.Clear(); views.Clear(); sentRPCs.Clear();
		sendRate = 20; sendRateOnSerialize = 10;
		autoCleanUpPlayerObjects = isMessageQueueRunning = cloudReachable = true;
		lastSceneID = lastLocalID = lastPlayerID = 0;
	}

	static void Later(Action a) { pending.Add(new KeyValuePair<int, Action>(flushNo, a)); }

	static void Flush()
	{
		int now = ++flushNo;
		while (pending.Count > 0 && pending[0].Key < now && isMessageQueueRunning)
		{
			Action a = pending[0].Value;
			pending.RemoveAt(0);
			try { a(); } catch (Exception e) { Engine.exceptions.Add(e); Debug.LogException(e); }
		}
	}

	static void Send(string msg, params object[] arg)
	{
		HashSet<GameObject> seen = new HashSet<GameObject>();
		foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(MonoBehaviour)))
		{
			GameObject go = ((MonoBehaviour)o).gameObject;
			if (go == null || !seen.Add(go)) continue;
			if (arg.Length == 0) go.SendMessage(msg, SendMessageOptions.DontRequireReceiver);
			else go.SendMessage(msg, arg[0], SendMessageOptions.DontRequireReceiver);
		}
	}

	public static PhotonPlayer[] playerList { get { return room == null ? new PhotonPlayer[] { player } : room.players.ToArray(); } }
	public static PhotonPlayer masterClient { get { return room != null ? room.master : connected ? null : player; } }
	// out of a room and offline this client is its own master, as in PUN's offline mode
	public static bool isMasterClient { get { return room != null ? room.master == player : !connected; } }
	/// <summary>
	/// Unlike PUN, where PhotonNetwork.time is the server's clock and is shared by every client in
	/// a room, this stub gives this machine's real time since startup.
	/// </summary>
	public static double time { get { return Time.realtimeSinceStartup; } }
	public static int GetPing() { return 0; } // the cloud is in-process

	public static void ConnectUsingSettings(string gameVersion)
	{
		if (connected || connecting) return;
		connecting = true;
		Later(() => {
			connecting = false;
			if (!cloudReachable) { Send("OnFailedToConnectToPhoton"); return; }
			connected = true;
			Send("OnConnectedToPhoton");
			JoinLobby();
		});
	}

	// PUN 1.x joined the lobby by itself after connecting and after leaving a room
	static void JoinLobby() { Send("OnJoinedLobby"); Send("OnReceivedRoomListUpdate"); }

	public static void Disconnect()
	{
		if (!connected && !connecting) return;
		Close();
		Later(() => Send("OnDisconnectedFromPhoton"));
	}

	static void Close()
	{
		pending.Clear();
		if (room != null) LeaveCurrent();
		connected = connecting = listUpdateQueued = false;
	}

	public static RoomInfo[] GetRoomList()
	{
		List<RoomInfo> l = new List<RoomInfo>();
		if (connected)
			foreach (Room r in rooms)
				if (r._open && r._visible) l.Add(r.ListEntry());
		return l.ToArray();
	}

	internal static void RoomListChanged()
	{
		if (!connected || room != null || listUpdateQueued) return;
		listUpdateQueued = true;
		Later(() => { listUpdateQueued = false; if (connected && room == null) Send("OnReceivedRoomListUpdate"); });
	}

	static Room FindRoom(string name) { return rooms.Find(r => r._name == name); }

	public static void CreateRoom(string roomName, bool isVisible, bool isOpen, int maxPlayers, Hashtable customRoomProperties, string[] propsToListInLobby)
	{
		if (!connected || room != null) { Debug.LogError("CreateRoom: not in the lobby"); return; }
		Later(() => {
			string n = string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName;
			if (!connected || room != null || FindRoom(n) != null) { Send("OnPhotonCreateRoomFailed"); return; }
			Room r = new Room { _name = n, _visible = isVisible, _open = isOpen, _maxPlayers = maxPlayers, lobbyKeys = propsToListInLobby };
			Merge(r._props, customRoomProperties);
			rooms.Add(r);
			Enter(r);
			Send("OnCreatedRoom");
			Send("OnJoinedRoom");
		});
	}

	public static void JoinRoom(string roomName)
	{
		if (!connected || room != null) { Debug.LogError("JoinRoom: not in the lobby"); return; }
		Later(() => {
			Room r = FindRoom(roomName);
			if (!connected || room != null || r == null || !r._open || (r._maxPlayers > 0 && r.players.Count >= r._maxPlayers)) { Send("OnPhotonJoinRoomFailed"); return; }
			Enter(r);
			Send("OnJoinedRoom");
		});
	}

	static void Enter(Room r)
	{
		player.id = r.nextActor++;
		r.players.Add(player);
		if (r.master == null) r.master = player;
		room = r;
	}

	public static void LeaveRoom()
	{
		if (room == null) { Debug.LogWarning("LeaveRoom: not in a room"); return; }
		Later(() => {
			if (room == null) return;
			LeaveCurrent();
			Send("OnLeftRoom");
			if (connected) JoinLobby();
		});
	}

	static void LeaveCurrent()
	{
		Room r = room;
		room = null;
		r.players.Remove(player);
		player.id = -1;
		if (r.players.Count == 0) rooms.Remove(r);
		else if (r.master == player) r.master = r.FirstPlayer();
	}

	internal static void Merge(Hashtable into, Hashtable props)
	{
		if (props == null) return;
		foreach (DictionaryEntry e in new Hashtable(props))
		{
			if (e.Value == null) into.Remove(e.Key);
			else into[e.Key] = e.Value;
		}
	}

	// --- views and their IDs ---

	internal static void Register(PhotonView v) { if (v.viewID != null) views[v.viewID.ID] = v; }

	internal static void Unregister(PhotonView v)
	{
		PhotonView o;
		if (v.viewID != null && views.TryGetValue(v.viewID.ID, out o) && ReferenceEquals(o, v)) views.Remove(v.viewID.ID);
	}

	internal static PhotonView FindView(int id)
	{
		PhotonView v;
		if (!views.TryGetValue(id, out v)) return null;
		if (v == null) { views.Remove(id); return null; }
		return v;
	}

	internal static PhotonPlayer FindPlayer(int id)
	{
		if (id <= 0) return null;
		if (room != null) return room.players.Find(p => p.id == id);
		return player.id == id ? player : null;
	}

	internal static bool IsMine(int ownerId) { return ownerId == 0 ? isMasterClient : ownerId == player.id; }

	internal static int NextLocalID() { return LOCAL_IDS + ++lastLocalID; }

	// PUN: player ID * 1000 + n for the player's views, 1..999 for scene views
	public static PhotonViewID AllocateViewID() { return player.id < 1 ? AllocateSceneViewID() : new PhotonViewID(Allocate(player.id), player); }
	public static PhotonViewID AllocateSceneViewID() { return new PhotonViewID(Allocate(0), null); }

	static int Allocate(int owner)
	{
		for (int tries = 0; ; tries++)
		{
			int id;
			if (owner > 0 && tries < MAX_VIEW_IDS) { lastPlayerID = lastPlayerID % (MAX_VIEW_IDS - 1) + 1; id = owner * MAX_VIEW_IDS + lastPlayerID; }
			else id = lastSceneID < MAX_VIEW_IDS - 1 ? ++lastSceneID : NextLocalID(); // all 999 of a player's IDs in use: a scene ID
			if (FindView(id) == null) return id;
		}
	}

	// --- RPCs ---

	internal static void RPC(PhotonView view, string method, PhotonTargets target, PhotonPlayer to, object[] args)
	{
		if (args == null) args = new object[0];
		SentRPC s = new SentRPC { viewID = view.viewID == null ? 0 : view.viewID.ID, group = view.group, method = method, target = target, targetPlayer = to, sender = player, args = args };
		sentRPCs.Add(s);
		bool toSelf = to != null ? to == player
			: target == PhotonTargets.All || target == PhotonTargets.AllBuffered || (target == PhotonTargets.MasterClient && isMasterClient);
		if (room != null && (target == PhotonTargets.AllBuffered || target == PhotonTargets.OthersBuffered)) room.buffered.Add(s);
		if (toSelf) Execute(view, method, args, player);
	}

	static void Execute(PhotonView view, string method, object[] args, PhotonPlayer sender)
	{
		PhotonMessageInfo info = new PhotonMessageInfo(sender, time, view);
		bool found = false;
		foreach (MonoBehaviour mb in view.GetComponents<MonoBehaviour>())
		{
			MethodInfo m = FindRPC(mb.GetType(), method, args);
			if (m == null) continue;
			found = true;
			object[] a = args;
			if (m.GetParameters().Length > args.Length) { a = new object[args.Length + 1]; args.CopyTo(a, 0); a[args.Length] = info; }
			object r = null;
			try { r = m.Invoke(mb, a); }
			catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
			IEnumerator co = r as IEnumerator;
			if (co != null) mb.StartCoroutine(co);
		}
		if (!found) Debug.LogError("PhotonView " + view.viewID + " has no [RPC] " + method + " taking " + args.Length + " argument(s)");
	}

	static MethodInfo FindRPC(Type t, string name, object[] args)
	{
		for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (m.Name != name || !m.IsDefined(typeof(UnityEngine.RPC), true)) continue;
				ParameterInfo[] ps = m.GetParameters();
				int n = ps.Length;
				if (n == args.Length + 1 && ps[n - 1].ParameterType == typeof(PhotonMessageInfo)) n--;
				if (n != args.Length) continue;
				bool ok = true;
				for (int i = 0; i < n && ok; i++)
					ok = args[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(args[i]);
				if (ok) return m;
			}
		return null;
	}

	public static void RemoveRPCs(PhotonView view) { if (room != null && view != null && view.viewID != null) room.buffered.RemoveAll(s => s.viewID == view.viewID.ID); }
	public static void RemoveRPCs(PhotonPlayer p) { if (room != null) room.buffered.RemoveAll(s => s.sender == p); }
	public static void RemoveRPCsInGroup(int group) { if (room != null) room.buffered.RemoveAll(s => s.group == group); }

	public static void DestroyPlayerObjects(PhotonPlayer p)
	{
		foreach (PhotonView v in new List<PhotonView>(views.Values))
			if (v != null && v.viewID.ownerId == p.ID) UnityEngine.Object.Destroy(v.gameObject);
		RemoveRPCs(p);
	}

	// --- stand-in only (tests and the host): the rest of the in-process cloud ---

	// the room's buffered RPCs (what a joining client would get)

	// a remote player (whose client runs no code here) joins the current room: OnPhotonPlayerConnected a frame later
	public static PhotonPlayer AddRemotePlayer(string name, Hashtable props = null)
	{
		Room r = room;
		if (r == null || (r._maxPlayers > 0 && r.players.Count >= r._maxPlayers)) return null;
		PhotonPlayer p = new PhotonPlayer(false, r.nextActor++, name);
		Merge(p.customProperties, props);
		Later(() => {
			if (room != r) return;
			r.players.Add(p);
			Send("OnPhotonPlayerConnected", p);
		});
		return p;
	}

	// a remote player leaves its room: if it was master the master switches (OnMasterClientSwitched), then OnPhotonPlayerDisconnected
	public static void RemoveRemotePlayer(PhotonPlayer p)
	{
		Later(() => {
			Room r = rooms.Find(x => x.players.Contains(p));
			if (r == null || p.isLocal) return;
			r.players.Remove(p);
			if (r.players.Count == 0) rooms.Remove(r);
			else if (r.master == p)
			{
				r.master = r.FirstPlayer();
				if (r == room) Send("OnMasterClientSwitched", r.master);
			}
			if (r == room) Send("OnPhotonPlayerDisconnected", p);
			RoomListChanged();
		});
	}

	// a room in the cloud whose master is a remote player (all its properties listed in the lobby); returns that player
	public static PhotonPlayer AddRemoteRoom(string name, int maxPlayers, Hashtable props, string ownerName = null)
	{
		Room r = new Room { _name = name, _maxPlayers = maxPlayers };
		Merge(r._props, props);
		r.lobbyKeys = new string[r._props.Count];
		r._props.Keys.CopyTo(r.lobbyKeys, 0);
		PhotonPlayer p = new PhotonPlayer(false, r.nextActor++, ownerName ?? (r._props["owner"] as string) ?? "remote");
		r.players.Add(p);
		r.master = p;
		rooms.Add(r);
		RoomListChanged();
		return p;
	}

	// an RPC from a remote player arrives for the view with that ID (a frame later)
	public static void ReceiveRPC(PhotonPlayer sender, int viewID, string method, params object[] args)
	{
		Later(() => {
			PhotonView v = FindView(viewID);
			if (v != null) Execute(v, method, args ?? new object[0], sender);
			else Debug.LogError("ReceiveRPC: no PhotonView " + viewID);
		});
	}

	// the connection drops: OnConnectionFail(cause), then OnDisconnectedFromPhoton
	public static void DropConnection(DisconnectCause cause)
	{
		Later(() => {
			if (!connected) return;
			Close();
			Send("OnConnectionFail", cause);
			Send("OnDisconnectedFromPhoton");
		});
	}
}
