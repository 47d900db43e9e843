using UnityEngine;
using System.Collections.Generic;

//what the robot carries to set down (mines, defence robots ...), by the names LevelPersistence knows them by: collected from
//pickups and the shop, shown on the robot, deployed at the deploy point. The master keeps the list and sends it to the others
public class DeployableCollector : MonoBehaviour
{
	public Transform deployPoint;
	public int maxCarried = 3;
	public Renderer[] geometry;	//one per carried deployable, shown while carried
	public KeyCode deployKey = KeyCode.Q;
	public Rect deployButtonRect = new Rect(900, 560, 110, 64);	//1024 wide units
	public AudioClip deploySound;

	internal List<string> carried = new List<string>();

	Player player;
	PhotonView photonView;

	void Awake()
	{
		player = GetComponent<Player>();
		photonView = GetComponent<PhotonView>();
		CheckGeometry();
	}

	//collected (on the master); false when the robot can't carry more
	public bool Add(string baseName)
	{
		if (carried.Count >= maxCarried)
			return false;
		carried.Add(baseName);
		Changed();
		return true;
	}

	public void Deploy(Player p)
	{
		Deploy(p, deployPoint.position);
	}

	//sets down the first carried deployable; the master makes it, for everyone
	public void Deploy(Player p, Vector3 pos)
	{
		if (carried.Count == 0)
			return;
		string baseName = carried[0];
		carried.RemoveAt(0);
		if (!NetworkManager.connected || NetworkManager.isMaster)
		{
			GameObject prefab = Deployed(baseName);
			if (prefab)
			{
				Quaternion rot = p.transform.rotation;
				GameObject ob = RecycleManager.instance.InstantiateGameObject(prefab, pos, rot);
				ob.BroadcastMessage("OnDeployBy", p, SendMessageOptions.DontRequireReceiver);
				PhotonView pv = ob.GetComponent<PhotonView>();
				if (NetworkManager.connected && pv)
					NetworkManager.instance.NetworkCompleteDeploy(baseName, pos, rot, pv.viewID);
			}
		}
		if (deploySound)
			AudioSource.PlayClipAtPoint(deploySound, pos);
		Changed();
	}

	GameObject Deployed(string baseName)
	{
		LevelPersistence lp = LevelPersistence.instance;
		for (int i = 0; lp && i < lp.deployables.Length; i++)
		{
			if (lp.deployables[i].baseName == baseName)
				return lp.deployables[i].deployed;
		}
		Debug.LogError("No deployable named " + baseName);
		return null;
	}

	void Changed()
	{
		CheckGeometry();
		if (NetworkManager.connected && NetworkManager.isMaster && photonView)
			photonView.RPC("RPCSetCarried", PhotonTargets.Others, string.Join(";", carried.ToArray()));
	}

	[RPC]
	void RPCSetCarried(string list)
	{
		carried = new List<string>(list.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
		CheckGeometry();
	}

	//shows what is carried
	public void CheckGeometry()
	{
		for (int i = 0; geometry != null && i < geometry.Length; i++)
		{
			if (geometry[i])
				geometry[i].enabled = i < carried.Count;
		}
	}

	void Update()
	{
		if (player && player == Player.me && carried.Count > 0 && !player.dead && Input.GetKeyDown(deployKey))
			player.Deploy();
	}

	void OnGUI()
	{
		if (!player || player != Player.me || carried.Count == 0 || player.dead || (GameGUIManager.instance && GameGUIManager.instance.hideGUI))
			return;
		GUI.skin = ObjectManager.instance.skin;
		if (XGUI.Button(XGUI.GScale(deployButtonRect, true), "DEPLOY " + carried[0] + " (" + carried.Count + ")"))
			player.Deploy();
	}
}
