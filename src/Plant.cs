using System.Collections;
using UnityEngine;

public class Plant : MonoBehaviour {
	
	public float growthDuration = 10f;	// the time it takes our plant to grow to maturity
	public bool upgrading;
	public float upgradeDuration = 10f;	// The time it takes to fully upgrade the plant
	public SoundController sound;
	public Transform baseTransform; 
	public Field field;					// The field this plant is on

	public Texture icon;
	public int seedCost;				// how much bliss seeds cost
	public string plantName;
	public bool sellable = true;
	public Collider grownColliders;
	
	public AnimationCurve growthCurve = AnimationCurve.Linear(0, 0.2f, 1, 1);
	public GameObject upgrade;			//The plant type we upgrade to 
	
	internal int totalFruitProduced;
	public bool corrupted;
	
	private float timer;				// The time our plant spawned at OR the time our plant last grew a produce
	private float upgradeTimer;			// The time we started our upgrade (time + upgradeDuration when we want to finish upgrading)
	public bool mature;					// Is this a mature plant?
	public bool autoUpgrade;

	public bool negativeBoost;
	
	public bool confirmSell;
	public bool confirmUpgrade;
	internal PhotonView photonView;

	public Texture GetIcon() {
		return icon;
	}
	
	public int GetSeedCost() {
		return seedCost;
	}
	
	// the boosted duration for a plant
	
	public float BoostDuration(float d) {
		return d / boostMultiplier;
	}
	
	public Vector3 boostPosition {
		get {
			return field ? field.transform.position : transform.position;	
		}
	}
	
	public float boostMultiplier {
		get {
			return BlissManager.instance.GetBoostMultiplier(boostPosition, negativeBoost);
		}
	}
	
	public int boostAmount {
		get {
			return BlissManager.instance.GetBoost(boostPosition);	
		}
	}
	
	public void Start () {
		Startup();	
	}
	
	public virtual void Startup() {
		sound = GetComponent<SoundController>();

        if (autoUpgrade)
        {
            mature = true;
			transform.localScale = baseScale;
            upgradeTimer = NetworkManager.time;
            upgrading = true;
        }
		
		if (field != null && field.plant == null) {
			field.plant = this;
		}
		timer = NetworkManager.time;
		UpdateLook();
	}

	// For radish under certain circumstances we want to start growing again immediately
	
	public void Grow() {
		StartCoroutine(DoGrow());		
	}
	
	IEnumerator DoGrow() {
		yield return null; // wait until next frame or timer will be wrong
		timer = NetworkManager.time - growthDuration;
	}
	
	void Update () {
		if (!Application.isPlaying) {
			return;
		}
		
		// If we're upgrading, destroy the current plant object and replace with the upgraded version
		if (upgrading) {
			if (NetworkManager.isMaster && NetworkManager.time > upgradeTimer + upgradeDuration) {
				DoUpgrade();	
			}
		} else if (!mature) {
			// If our Radish isn't mature enter the growth phase
			float duration = BoostDuration(growthDuration);
			if (NetworkManager.time > (timer + duration)) {
				mature = true;
				Matured();
				UpdateLook();
				transform.localScale = baseScale;
			} else {
				float progress = (NetworkManager.time - timer) / duration;
				transform.localScale = baseScale * growthCurve.Evaluate(progress);
			}
		}
		
		
		BehaviourUpdate();
	}
	
	public virtual void Matured() {}
	
	public virtual void BehaviourUpdate() {}
	
	public virtual void RegrowPlant() {
		timer = NetworkManager.time;	
	}

	public virtual void UpdateLook() {
		if (growing && grown && grownColliders) {
			growing.SetActive(!mature);
			grown.SetActive(mature);
			grownColliders.gameObject.SetActive(mature);
			if (!mature) {
				sound.Play("grow");
			}
		}
	}
	
	void XOnMouseDown() {
		if (corrupted) {
			Interaction.instance.CommandAttack(GetComponent<Stats>());	
		}
	}
	
	Vector3 baseScale;
	
	public GameObject growing;
	public GameObject grown;
	
	void Awake() {
		useGUILayout = false;
		baseScale = transform.localScale;
		transform.localScale = baseScale * growthCurve.Evaluate(0);
		photonView = GetComponent<PhotonView>();	
		if (IntroScene.instance) {
			Destroy(photonView);	
		}
	}
	
	public virtual void GUIUpdate(Rect r) {}
	
	void DoUpgrade() {
		GameObject g = RecycleManager.instance.InstantiateGameObject(upgrade.gameObject, transform.position, transform.rotation);
		Plant p = g.GetComponent<Plant>();
		if (field) {
			field.plant = p;	
		}
		if (NetworkManager.connected) {
			photonView.RPC("RPCDoUpgrade", PhotonTargets.OthersBuffered, p.photonView.viewID);
		}
		RecycleManager.instance.Recycle(gameObject, true);
	}
	
	[RPC]
	void RPCDoUpgrade(PhotonViewID viewID) {
		GameObject g = RecycleManager.instance.InstantiateGameObject(upgrade.gameObject, transform.position, transform.rotation, viewID);
		Plant p = g.GetComponent<Plant>();
		if (field) {
			field.plant = p;	
		}
		RecycleManager.instance.Recycle(gameObject, true);
	}
	
	void OnDrawGizmos() {
		if (field && !Application.isPlaying) {
			Gizmos.DrawLine(transform.position, field.transform.position);
		}
	}
	
	public void OnReviveRecycled() {
		Startup();	
	}

	public virtual void PlantOnRecycling() {}

	public void OnRecycling() {
		if (field) {
			field.plant = null;
		}
		field = null;
		mature = false;
		upgrading = false;
		PlantOnRecycling();
	}
}
