// Stand-in for Photon PUN 1.x's small types: PhotonPlayer, RoomInfo, Room, PhotonStream, PhotonMessageInfo, PhotonTargets, DisconnectCause.
using System.Collections;
using System.Collections.Generic;

public enum PhotonTargets { All, Others, MasterClient, AllBuffered, OthersBuffered }

public enum DisconnectCause { ExceptionOnConnect, TimeoutDisconnect, DisconnectByServer, Exception }

public class PhotonPlayer
{
	public string name;
	internal int id;
	public readonly bool isLocal;
	public Hashtable customProperties = new Hashtable();

	public PhotonPlayer(bool isLocal, int id, string name) { this.isLocal = isLocal; this.id = id; this.name = name; }
	public int ID { get { return id; } }
	public void SetCustomProperties(Hashtable props) { PhotonNetwork.Merge(customProperties, props); }
	public override string ToString() { return "#" + id + " '" + name + "'"; }
}

// a room as the lobby lists it (a copy, custom properties cut to the lobby-listed keys)
public class RoomInfo
{
	internal string _name;
	internal int _maxPlayers, _playerCount;
	internal bool _open = true, _visible = true;
	internal Hashtable _props = new Hashtable();

	public string name { get { return _name; } }
	public virtual int playerCount { get { return _playerCount; } }
	public int maxPlayers { get { return _maxPlayers; } }
	public bool open { get { return _open; } }
	public bool visible { get { return _visible; } }
	public Hashtable customProperties { get { return _props; } }
}

// a room of the in-process cloud; PhotonNetwork.room is the one this client is in
public class Room : RoomInfo
{
	internal List<PhotonPlayer> players = new List<PhotonPlayer>();
	internal PhotonPlayer master;
	internal string[] lobbyKeys;
	internal int nextActor = 1;
	internal List<PhotonNetwork.SentRPC> buffered = new List<PhotonNetwork.SentRPC>();

	public override int playerCount { get { return players.Count; } }

	public void SetCustomProperties(Hashtable props)
	{
		PhotonNetwork.Merge(_props, props);
		PhotonNetwork.RoomListChanged();
	}

	internal RoomInfo ListEntry()
	{
		RoomInfo r = new RoomInfo { _name = _name, _maxPlayers = _maxPlayers, _playerCount = players.Count, _open = _open, _visible = _visible };
		if (lobbyKeys != null)
			foreach (string k in lobbyKeys)
				if (_props.ContainsKey(k)) r._props[k] = _props[k];
		return r;
	}

	internal PhotonPlayer FirstPlayer()
	{
		PhotonPlayer m = null;
		foreach (PhotonPlayer p in players) if (m == null || p.id < m.id) m = p;
		return m;
	}
}

public class PhotonStream
{
	readonly bool write;
	readonly List<object> data;
	int next;

	public PhotonStream(bool write, object[] incomingData)
	{
		this.write = write;
		data = incomingData == null ? new List<object>() : new List<object>(incomingData);
	}
	public bool isWriting { get { return write; } }
	public bool isReading { get { return !write; } }
	/// <summary>
	/// SendNext appends even when the stream is reading, and ReceiveNext reads even when it is
	/// writing. PUN instead logs an error in the wrong mode: SendNext then adds nothing and
	/// ReceiveNext returns null.
	/// </summary>
	public void SendNext(object obj) { data.Add(obj); }
	public object ReceiveNext() { return data[next++]; }
}

public class PhotonMessageInfo
{
	public readonly PhotonPlayer sender;
	public readonly double timestamp;
	public readonly PhotonView photonView;

	public PhotonMessageInfo(PhotonPlayer sender, double timestamp, PhotonView view) { this.sender = sender; this.timestamp = timestamp; photonView = view; }
}
