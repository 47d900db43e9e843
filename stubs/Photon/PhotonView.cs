// Stand-in for Photon PUN 1.x's PhotonView (a MonoBehaviour) and PhotonViewID.
using UnityEngine;

public class PhotonViewID
{
	readonly int id;

	public PhotonViewID(int ID, PhotonPlayer owner) { id = ID; }
	public int ID { get { return id; } }
	// as PUN: the owner is the player whose ID is ID / 1000; 0 (and the stand-in's local range) means a scene view
	internal int ownerId { get { return id >= PhotonNetwork.LOCAL_IDS ? 0 : id / PhotonNetwork.MAX_VIEW_IDS; } }
	public PhotonPlayer owner { get { return PhotonNetwork.FindPlayer(ownerId); } }
	public override string ToString() { return "(" + id + ")"; }
}

public class PhotonView : MonoBehaviour
{
	public int group;
	PhotonViewID _viewID;

	public PhotonViewID viewID
	{
		get { return _viewID; }
		set { PhotonNetwork.Unregister(this); _viewID = value; PhotonNetwork.Register(this); }
	}
	public bool isSceneView { get { return _viewID == null || _viewID.ownerId == 0; } }
	public bool isMine { get { return PhotonNetwork.IsMine(_viewID == null ? 0 : _viewID.ownerId); } }
	public PhotonPlayer owner { get { return _viewID == null ? null : _viewID.owner; } }

	void Awake()
	{
		// a view that nobody gave an ID (scene object, plain Instantiate) gets one from the local range, so Find and RPCs reach it
		if (_viewID == null) viewID = new PhotonViewID(PhotonNetwork.NextLocalID(), null);
		else PhotonNetwork.Register(this);
	}

	void OnDestroy() { PhotonNetwork.Unregister(this); }

	public void RPC(string methodName, PhotonTargets target, params object[] parameters) { PhotonNetwork.RPC(this, methodName, target, null, parameters); }
	public void RPC(string methodName, PhotonPlayer targetPlayer, params object[] parameters) { PhotonNetwork.RPC(this, methodName, PhotonTargets.Others, targetPlayer, parameters); }

	public static PhotonView Find(int viewID) { return PhotonNetwork.FindView(viewID); }
	public static PhotonView Find(PhotonViewID viewID) { return viewID == null ? null : Find(viewID.ID); }
}
