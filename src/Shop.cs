using UnityEngine;
using System.Collections;
using System.Collections.Generic;

//the Teleport Shopping Network: near a shop (the shuttle) a shortcut bar slides up from the bottom of the display; its tabs
//open the categories, and what is bought for gold (weapon modules, mini turrets, robot upgrades, deployables) is beamed down
//to the robot. The 3D purchase buttons of the shop module show the same. The master takes the gold and delivers to everyone
public class Shop : MonoBehaviour
{
	//this is a singleton, one per level
	public static Shop instance;

	public enum Kind
	{
		TURRET,	//a weapon module, carried by the robot
		MINI_TURRET,	//a turret for the robot's rail
		RAIL,
		ARMOUR,
		TARGETTING_COMPUTER,
		DEPLOYABLE
	}

	[System.Serializable]
	public class Purchaseable
	{
		public string name = string.Empty;
		public Kind kind;
		public int cost = 100;
		public string researchName = string.Empty;	//research needed first (empty: none)
		public TurretAI turret;	//TURRET, MINI_TURRET
		public int level = 1;	//RAIL, ARMOUR, TARGETTING_COMPUTER
		public string deployable = string.Empty;	//DEPLOYABLE, as LevelPersistence names it
		public Texture2D icon;
		public PurchaseButton button;	//optional 3D button on the shop module
		internal int shownState = -1;
	}

	[System.Serializable]
	public class Category
	{
		public string name = string.Empty;
		public Texture2D icon;
		public Purchaseable[] items;
	}

	public Category[] categories;
	internal Category selectedCategory;

	//off until a level brings it online (e.g. the shop module is collected)
	public bool shopOpen = true;

	//where robots shop; the shuttle if none
	public Transform[] shopLocations;
	public float shopRange = 8;
	internal Transform lastShop;	//the shop the robot last had open

	//the shortcut bar: 0 shown, 1 hidden below the display
	internal float shopShortcutShowOffset = 1;
	public float shortcutSlideSpeed = 3;
	public Vector2 shortcutSize = new Vector2(600, 72);	//1024 wide units
	public Color selectedColour = Color.yellow;
	public Color lockedColour = Color.gray;
	public Color expensiveColour = Color.red;
	public AnimationCurve expensivePulse;

	public float miniTurretCostModifier = 0.5f;
	public GameObject purchaseSpawnEffect;	//where something is beamed in or out
	public float deliveryHeight = 3;
	public Transform sellPoint;	//sold turrets fly here and are beamed away (the shop if none)

	public GameObject collectionBeamPrefab;	//a LineRenderer
	public float beamHeight = 40;
	public float beamTime = 1;
	public AudioClip beamSound;
	public AudioClip purchaseSound;
	public AudioClip failSound;

	List<Purchaseable> all = new List<Purchaseable>();
	PhotonView photonView;

	const int PURCHASED = 0, UNKNOWN = 1, LOCKED = 2, EXPENSIVE = 3, NORMAL = 4;

	void Awake()
	{
		instance = this;
		photonView = GetComponent<PhotonView>();
		for (int i = 0; categories != null && i < categories.Length; i++)
		{
			for (int j = 0; categories[i].items != null && j < categories[i].items.Length; j++)
			{
				Purchaseable p = categories[i].items[j];
				all.Add(p);
				if (p.button)
				{
					p.button.target = gameObject;
					p.button.callback = "PurchaseButtonPressed";
				}
			}
		}
	}

	// ---- near the shop ----

	Transform NearShop()
	{
		if (!Player.me || !Player.me.gameObject.activeInHierarchy)
			return null;
		Transform nearest = null;
		float best = shopRange;
		int count = shopLocations != null ? shopLocations.Length : 0;
		for (int i = 0; i < Mathf.Max(count, 1); i++)
		{
			Transform t = count > 0 ? shopLocations[i] : (Shuttle.instance ? Shuttle.instance.transform : null);
			if (t)
			{
				float d = (t.position - Player.me.transform.position).magnitude;
				if (d <= best)
				{
					best = d;
					nearest = t;
				}
			}
		}
		return nearest;
	}

	bool CanShop()
	{
		return shopOpen && all.Count > 0 && Player.me && !Player.me.dead && !(Level.instance && Level.instance.Ended()) && NearShop();
	}

	void Update()
	{
		bool can = CanShop();
		if (can)
			lastShop = NearShop();
		shopShortcutShowOffset = Mathf.MoveTowards(shopShortcutShowOffset, can ? 0 : 1, shortcutSlideSpeed * Time.deltaTime);
		if (shopShortcutShowOffset >= 1)
			selectedCategory = null;
		UpdateButtons();
	}

	public Rect ShopShortcutRect()
	{
		Rect r = XGUI.GScale(new Rect(0, 0, shortcutSize.x, shortcutSize.y));
		r.x = (Screen.width - r.width) / 2;
		r.y = Screen.height - r.height + shopShortcutShowOffset * (r.height + 8);
		return r;
	}

	// ---- what a robot may buy ----

	int Cost(Purchaseable p)
	{
		return p.kind == Kind.MINI_TURRET ? Mathf.FloorToInt(p.cost * miniTurretCostModifier) : p.cost;
	}

	int State(Purchaseable p, Player pl)
	{
		if (ResearchResourceManager.instance && !ResearchResourceManager.instance.IsResearched(p.researchName))
			return UNKNOWN;
		switch (p.kind)
		{
		case Kind.TURRET:
			if (!p.turret || pl.currentTurret)
				return LOCKED;
			break;
		case Kind.MINI_TURRET:
			if (!p.turret || pl.MiniTurretSlots() <= 0)
				return LOCKED;
			break;
		case Kind.RAIL:
			if (pl.multiTurret >= p.level)
				return PURCHASED;
			break;
		case Kind.ARMOUR:
			if (pl.armourLevel >= p.level)
				return PURCHASED;
			break;
		case Kind.TARGETTING_COMPUTER:
			if (pl.targettingComputer >= p.level)
				return PURCHASED;
			break;
		case Kind.DEPLOYABLE:
			if (!pl.deployables || pl.deployables.carried.Count >= pl.deployables.maxCarried)
				return LOCKED;
			break;
		}
		return Level.instance.gold < Cost(p) ? EXPENSIVE : NORMAL;
	}

	//the 3D buttons show what the robot may buy
	void UpdateButtons()
	{
		if (!Player.me || !Level.instance)
			return;
		foreach (Purchaseable p in all)
		{
			if (!p.button)
				continue;
			int s = State(p, Player.me);
			if (s == p.shownState)
				continue;
			p.shownState = s;
			if (s == PURCHASED)
				p.button.SetPurchased();
			else if (s == UNKNOWN || s == LOCKED)
				p.button.SetLocked(s == UNKNOWN);
			else if (s == EXPENSIVE)
			{
				p.button.SetExpensive();
				if (expensivePulse != null && expensivePulse.length > 0)
					p.button.Pulse(expensivePulse);
			}
			else
				p.button.SetNormal();
		}
	}

	//MechanicalButton callback of the purchase buttons (sent on and off)
	void PurchaseButtonPressed(MechanicalButton b)
	{
		if (!b.on)
			return;
		b.ForceOff();
		foreach (Purchaseable p in all)
		{
			if (p.button == b)
			{
				if (CanShop())
					Buy(p);
				break;
			}
		}
	}

	// ---- buying ----

	bool Buy(Purchaseable p)
	{
		Player pl = Player.me;
		int index = all.IndexOf(p);
		if (!pl || index < 0 || State(p, pl) != NORMAL)
		{
			if (failSound)
				AudioSource.PlayClipAtPoint(failSound, Camera.main ? Camera.main.transform.position : transform.position);
			return false;
		}
		if (!NetworkManager.connected || NetworkManager.isMaster)
			Purchase(index, pl);
		else if (photonView)
			photonView.RPC("RPCRequestPurchase", PhotonTargets.MasterClient, index, pl.photonView.viewID);
		return true;
	}

	[RPC]
	void RPCRequestPurchase(int index, PhotonViewID playerID)
	{
		Player pl = PlayerOf(playerID);
		if (pl && State(all[index], pl) == NORMAL)
			Purchase(index, pl);
	}

	Player PlayerOf(PhotonViewID id)
	{
		PhotonView pv = PhotonView.Find(id.ID);
		return pv ? pv.GetComponent<Player>() : null;
	}

	//on the master: takes the gold and delivers, to everyone
	void Purchase(int index, Player pl)
	{
		Purchaseable p = all[index];
		Level.instance.gold -= Cost(p);
		bool networked = NetworkManager.connected && photonView;
		if (p.kind == Kind.TURRET || p.kind == Kind.MINI_TURRET)
		{
			int slot = FreeSlot(pl);
			GameObject ob = RecycleManager.instance.InstantiateGameObject(p.turret.gameObject, pl.transform.position + Vector3.up * deliveryHeight, pl.transform.rotation);
			TurretAI t = ob.GetComponent<TurretAI>();
			if (networked)
				photonView.RPC("RPCDeliverTurret", PhotonTargets.Others, index, pl.photonView.viewID, t.photonView.viewID, slot);
			DeliverTurret(p, pl, t, slot);
		}
		else
		{
			if (networked)
				photonView.RPC("RPCDeliver", PhotonTargets.Others, index, pl.photonView.viewID);
			Deliver(p, pl);
		}
	}

	int FreeSlot(Player pl)
	{
		for (int i = 0; i < pl.miniTurretLimit; i++)
		{
			if (i >= pl.multiTurrets.Length || !pl.multiTurrets[i])
				return i;
		}
		return 0;
	}

	[RPC]
	void RPCDeliverTurret(int index, PhotonViewID playerID, PhotonViewID turretID, int slot)
	{
		Player pl = PlayerOf(playerID);
		if (!pl)
			return;
		Purchaseable p = all[index];
		GameObject ob = RecycleManager.instance.InstantiateGameObject(p.turret.gameObject, pl.transform.position + Vector3.up * deliveryHeight, pl.transform.rotation, turretID);
		DeliverTurret(p, pl, ob.GetComponent<TurretAI>(), slot);
	}

	void DeliverTurret(Purchaseable p, Player pl, TurretAI t, int slot)
	{
		if (purchaseSpawnEffect)
			RecycleManager.instance.InstantiateGameObject(purchaseSpawnEffect, t.transform.position, Quaternion.identity);
		if (p.kind == Kind.MINI_TURRET)
			pl.AddMiniTurret(t, slot);
		else if (!NetworkManager.connected || pl.photonView.isMine)
		{
			//the robot that bought it carries it (and tells the others)
			pl.Pickup(t);
			//a turret that aims at a place (portal, spawner, minions) is dragged out to it
			if (pl == Player.me && (t.portal || t.spawner || t.monsterController))
				Interaction.instance.StartTurretDrag(t);
		}
		Delivered(p, pl);
	}

	[RPC]
	void RPCDeliver(int index, PhotonViewID playerID)
	{
		Player pl = PlayerOf(playerID);
		if (pl)
			Deliver(all[index], pl);
	}

	void Deliver(Purchaseable p, Player pl)
	{
		switch (p.kind)
		{
		case Kind.RAIL:
			if (p.level > pl.multiTurret)
				pl.EnableMultiTurret(p.level);
			break;
		case Kind.ARMOUR:
			pl.UpgradeArmour(p.level);
			break;
		case Kind.TARGETTING_COMPUTER:
			if (p.level > pl.targettingComputer)
				pl.EnableTargettingComputer(p.level);
			break;
		case Kind.DEPLOYABLE:
			if (pl.deployables && (!NetworkManager.connected || NetworkManager.isMaster))
				pl.deployables.Add(p.deployable);
			break;
		}
		Delivered(p, pl);
	}

	void Delivered(Purchaseable p, Player pl)
	{
		CollectionBeam(pl.transform);
		if (purchaseSound && pl == Player.me)
			AudioSource.PlayClipAtPoint(purchaseSound, pl.transform.position);
		GameEventManager.instance.OnPurchase(p);
	}

	// ---- selling ----

	//the robot's turret (or the last on its rail) goes back for what it is worth
	void SellTurret(TurretAI t)
	{
		Player pl = Player.me;
		int value = t.GetSellValue();
		if (pl.currentTurret == t)
			pl.Drop(null);
		if (NetworkManager.connected && photonView)
			photonView.RPC("RPCSell", PhotonTargets.Others, t.photonView.viewID, pl.photonView.viewID, value);
		Sold(t, pl, value);
	}

	[RPC]
	void RPCSell(PhotonViewID turretID, PhotonViewID playerID, int value)
	{
		PhotonView pv = PhotonView.Find(turretID.ID);
		if (pv)
			Sold(pv.GetComponent<TurretAI>(), PlayerOf(playerID), value);
	}

	void Sold(TurretAI t, Player pl, int value)
	{
		if (pl)
			pl.SellMiniTurret(t);
		if (!NetworkManager.connected || NetworkManager.isMaster)
			Level.instance.gold += value;
		t.transform.parent = null;
		t.selling = true;
		Transform to = sellPoint ? sellPoint : (lastShop ? lastShop : transform);
		if ((to.position - t.transform.position).magnitude > 0.1f)
			t.PickupTurret(to);
		else
		{
			if (purchaseSpawnEffect)
				RecycleManager.instance.InstantiateGameObject(purchaseSpawnEffect, t.transform.position, Quaternion.identity);
			RecycleManager.instance.Recycle(t.gameObject, true);
		}
		CollectionBeam(t.transform);
	}

	TurretAI SellableTurret()
	{
		Player pl = Player.me;
		if (pl.currentTurret && !pl.currentTurret.pickingUp && !pl.currentTurret.upgrading)
			return pl.currentTurret;
		for (int i = pl.multiTurrets.Length - 1; i >= 0; i--)
		{
			if (pl.multiTurrets[i] && !pl.multiTurrets[i].upgrading)
				return pl.multiTurrets[i];
		}
		return null;
	}

	// ---- the shortcut bar ----

	void OnGUI()
	{
		if (shopShortcutShowOffset >= 1 || !Player.me || !Level.instance || categories == null || (GameGUIManager.instance && GameGUIManager.instance.hideGUI))
			return;
		GUI.skin = ObjectManager.instance.skin;
		Rect bar = ShopShortcutRect();

		//the tabs, and sell and upgrade buttons at the end
		TurretAI sellable = SellableTurret();
		float upgradeModifier = sellable && sellable.spiderMountTurret ? miniTurretCostModifier : 1f;
		int upgradeCost = sellable && sellable.CanUpgrade() ? Mathf.FloorToInt(sellable.upgrade.cost * upgradeModifier) : 0;
		bool upgradeable = sellable && sellable.CanUpgrade() && Level.instance.gold >= upgradeCost;
		int tabs = categories.Length + (sellable ? 1 : 0) + (upgradeable ? 1 : 0);
		Rect tab = bar;
		tab.width = bar.width / tabs;
		for (int i = 0; i < categories.Length; i++)
		{
			Category c = categories[i];
			GUI.color = c == selectedCategory ? selectedColour : Color.white;
			if (c.icon ? XGUI.Button(tab, c.icon) : XGUI.Button(tab, c.name))
			{
				selectedCategory = selectedCategory == c ? null : c;
				ClickSound();
			}
			tab.x += tab.width;
		}
		GUI.color = Color.white;
		if (sellable && XGUI.Button(tab, "SELL " + sellable.GetSellValue()))
		{
			ClickSound();
			SellTurret(sellable);
		}
		tab.x += tab.width;
		if (upgradeable && XGUI.Button(tab, "UPGRADE " + upgradeCost))
		{
			ClickSound();
			sellable.StartUpgrade(upgradeModifier);
		}

		//the open category's items, above the tabs
		if (selectedCategory != null && selectedCategory.items != null && selectedCategory.items.Length > 0)
		{
			Purchaseable[] items = selectedCategory.items;
			Rect r = bar;
			r.y -= bar.height;
			r.width = bar.width / items.Length;
			for (int i = 0; i < items.Length; i++)
			{
				Purchaseable p = items[i];
				int s = State(p, Player.me);
				GUI.color = s == NORMAL ? Color.white : (s == EXPENSIVE ? expensiveColour : lockedColour);
				string text = s == UNKNOWN ? "?" : (s == PURCHASED ? p.name + "\nOWNED" : p.name + "\n" + Cost(p));
				bool pressed = p.icon && s != UNKNOWN ? XGUI.Button(r, p.icon) : XGUI.Button(r, text);
				if (pressed && s != PURCHASED)
					Buy(p);
				r.x += r.width;
			}
			GUI.color = Color.white;
		}
	}

	void ClickSound()
	{
		if (GameGUIManager.instance)
			GameGUIManager.instance.ClickSound();
	}

	// ---- collecting: beams, and robot upgrades from pickups ----

	//a beam from something up to the sky (a teleport)
	public void CollectionBeam(Transform from)
	{
		Beam(from.position, from.position + Vector3.up * beamHeight);
	}

	public void CollectionBeam(Transform from, Transform to)
	{
		Beam(from.position, to.position);
	}

	void Beam(Vector3 a, Vector3 b)
	{
		if (beamSound)
			AudioSource.PlayClipAtPoint(beamSound, a);
		if (!collectionBeamPrefab)
			return;
		GameObject ob = RecycleManager.instance.InstantiateGameObject(collectionBeamPrefab, a, Quaternion.identity);
		LineRenderer line = ob.GetComponent<LineRenderer>();
		if (line)
		{
			line.SetVertexCount(2);
			line.SetPosition(0, a);
			line.SetPosition(1, b);
		}
		StartCoroutine(RecycleAfter(ob, beamTime));
	}

	IEnumerator RecycleAfter(GameObject ob, float time)
	{
		yield return new WaitForSeconds(time);
		RecycleManager.instance.Recycle(ob, true);
	}

	//a mini-turret rail (on the master: the others are told)
	public void CollectRail(int level, Player p)
	{
		if (level > p.multiTurret)
			p.EnableMultiTurret(level);
		CollectionBeam(p.transform);
		if (NetworkManager.connected && NetworkManager.isMaster && photonView)
			photonView.RPC("RPCCollectRail", PhotonTargets.Others, level, p.photonView.viewID);
	}

	[RPC]
	void RPCCollectRail(int level, PhotonViewID playerID)
	{
		Player p = PlayerOf(playerID);
		if (p && level > p.multiTurret)
			p.EnableMultiTurret(level);
	}

	//armour (the robot tells the others itself)
	public void CollectSpiderArmour(int level, Player p)
	{
		if (level <= 0)
			return;
		p.UpgradeArmour(level);
		CollectionBeam(p.transform);
	}

	//a deployable, beamed from where it was found to the robot
	public void CollectDeployable(string deployable, Transform from, Player p)
	{
		if (p.deployables && p.deployables.Add(deployable))
			CollectionBeam(from, p.transform);
	}
}
