using UnityEngine;

//something on a turret base that the robot's arm repairs or upgrades (e.g. a broken bliss generator): clicking it pays the
//cost, the arm works on it for a while, then it becomes what it upgrades to
public class UpgradeItem : Item
{
	public TurretBase turretBase;	//the base it stands on
	public bool noTurretStand;	//the base stays closed under it
	public bool isRepairUpgrade;	//worked by the repair arm (else the upgrade arm)
	public int cost;
	public float timeToUpgrade = 10;
	public GameObject upgradeTo;

	internal bool upgrading;
	internal float progress;

	RepairArm arm;
	GlowHighlight glowHighlight;
	PhotonView photonView;

	void Awake()
	{
		photonView = GetComponent<PhotonView>();
		glowHighlight = GetComponent<GlowHighlight>();
		if (!glowHighlight)
			glowHighlight = gameObject.AddComponent<GlowHighlight>();
	}

	void Start()
	{
		if (turretBase && turretBase.upgrade != this)
			turretBase.SendMessage("Place", this);
	}

	void Update()
	{
		if (!Player.me)
			return;
		bool inRange = Interaction.instance.CanInteract(transform);
		bool over = rigidbody && Interaction.instance.mouseOverTarget == rigidbody;
		glowHighlight.SetGlow(inRange && !upgrading, over);
		if (over)
			CustomCursor.instance.Interact(inRange);
		if (inRange && !upgrading)
			Interaction.instance.AddInteractable(this);

		//the arm comes back out when the robot comes back
		if (upgrading && !Player.me.dead && (!arm || !arm.gameObject.activeInHierarchy))
		{
			float reach = isRepairUpgrade ? Interaction.instance.repairDistance : Interaction.instance.UIInteractDistance;
			if ((Player.me.armPosition.position - transform.position).magnitude <= reach)
				arm = Player.me.Repairing(this);
		}
	}

	void IncreaseGlow(bool loop)
	{
		glowHighlight.IncreaseGlow();
	}

	void XOnMouseUp()
	{
		if (!enabled || upgrading || !Player.me || !Interaction.instance.CanInteract(transform))
			return;
		Interaction.instance.interactLock = true;
		if (Level.instance.gold < cost)
			return;
		StartUpgrade();
		if (NetworkManager.connected && photonView)
			photonView.RPC("RPCStartUpgrade", PhotonTargets.Others);
		arm = Player.me.Repairing(this);
	}

	[RPC]
	void RPCStartUpgrade()
	{
		StartUpgrade();
	}

	//the master takes the gold
	void StartUpgrade()
	{
		if (upgrading)
			return;
		upgrading = true;
		progress = 0;
		if (!NetworkManager.connected || NetworkManager.isMaster)
			Level.instance.gold -= cost;
	}

	//an arm worked on it; true when there's nothing more to do
	public bool ContinueUpgrade(float amount)
	{
		if (!upgrading)
			return true;
		progress += amount;
		if (progress < timeToUpgrade)
			return false;
		if (!NetworkManager.connected || NetworkManager.isMaster || !photonView)
			Finish();
		else
			photonView.RPC("RPCFinish", PhotonTargets.MasterClient);
		return true;
	}

	//the master makes what it upgrades to, for everyone
	[RPC]
	void RPCFinish()
	{
		Finish();
	}

	void Finish()
	{
		if (!upgrading)
			return;
		GameObject ob = null;
		if (upgradeTo)
		{
			ob = RecycleManager.instance.InstantiateGameObject(upgradeTo, transform.position, transform.rotation);
			PhotonView pv = ob.GetComponent<PhotonView>();
			if (NetworkManager.connected && photonView && pv)
				photonView.RPC("RPCBecome", PhotonTargets.Others, pv.viewID);
		}
		else if (NetworkManager.connected && photonView)
			photonView.RPC("RPCBecomeNothing", PhotonTargets.Others);
		Become(ob);
	}

	[RPC]
	void RPCBecome(PhotonViewID viewID)
	{
		Become(RecycleManager.instance.InstantiateGameObject(upgradeTo, transform.position, transform.rotation, viewID));
	}

	[RPC]
	void RPCBecomeNothing()
	{
		Become(null);
	}

	void Become(GameObject ob)
	{
		upgrading = false;
		TurretBase tbase = turretBase;
		Item newItem = ob ? ob.GetComponent<Item>() : null;
		if (tbase && tbase.upgrade == this)
			tbase.upgrade = null;
		if (ob && tbase)
		{
			TurretAI t = ob.GetComponent<TurretAI>();
			UpgradeItem u = ob.GetComponent<UpgradeItem>();
			if (t)
				tbase.turret = t;
			else if (u)
				tbase.upgrade = u;
		}
		GameEventManager.instance.OnUpgrade(this, newItem);
		RecycleManager.instance.Recycle(gameObject, true);
	}

	void OnGUI()
	{
		if (upgrading && progress > 0)
			RepairArm.DrawProgress(transform.position, progress / timeToUpgrade);
	}
}
