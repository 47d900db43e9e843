using UnityEngine;

//the robot's arm: reaches out from the robot to a turret being upgraded, something being repaired or a chest being researched,
//works on it while extended and in reach, then pulls back and recycles itself. Other players' copies only show it (targetPosition)
public class RepairArm : MonoBehaviour
{
	//what the arm works on (only the robot that made the arm sets these)
	internal TurretAI turret;	//upgrading: the turret counts the upgrade itself while the arm is extended
	internal Stats stats;	//repairing
	internal UpgradeItem item;	//repairing or upgrading an item
	internal ResearchItem research;	//researching a chest

	internal float repairRange = 4;
	internal Vector3 targetPosition;
	internal bool retracted;
	internal float extendedTime;	//when the arm reaches its target
	internal PhotonView photonView;

	public float extendDuration = 0.5f;
	public float retractDuration = 0.5f;
	public float repairAmount = 10;	//health per repair tick
	public float repairInterval = 0.5f;

	public Transform tip;	//the end of the arm, moved out to the target
	public LineRenderer cable;	//drawn from the robot to the tip

	float startTime;
	float retractTime;
	float lastRepairTime;
	bool working;	//this robot's own arm (not a copy)

	void Awake()
	{
		photonView = GetComponent<PhotonView>();
		if (cable)
			cable.SetVertexCount(2);
		Begin();
	}

	void OnReviveRecycled()
	{
		Begin();
	}

	void Begin()
	{
		turret = null;
		stats = null;
		item = null;
		research = null;
		retracted = false;
		working = false;
		startTime = NetworkManager.time;
		extendedTime = startTime + extendDuration;
		lastRepairTime = extendedTime;
		targetPosition = transform.position;
	}

	Transform Target()
	{
		if (turret)
			return turret.transform;
		if (stats)
			return stats.transform;
		if (item)
			return item.transform;
		if (research)
			return research.transform;
		return null;
	}

	bool Owned()
	{
		return turret || stats || item || research;
	}

	void Update()
	{
		working |= Owned();
		if (retracted)
		{
			if (NetworkManager.time - retractTime > retractDuration && working)
				DestroyMe();
			return;
		}

		//the copy of another player's arm just shows it
		if (!working)
			return;

		Transform target = Target();
		if (!target || !target.gameObject.activeInHierarchy)
		{
			Retract();
			return;
		}
		targetPosition = target.position;
		if ((transform.position - targetPosition).magnitude > repairRange)
		{
			Retract();
			return;
		}

		if (NetworkManager.time < extendedTime)
			return;

		float boost = BlissManager.instance ? BlissManager.instance.GetBoostMultiplier(transform.position, false) : 1;
		if (turret)
		{
			if (!turret.upgrading)
				Retract();
		}
		else if (stats)
		{
			if (stats.health >= stats.maxHealth)
			{
				stats.FinishedRepair();
				Retract();
			}
			else if (NetworkManager.time - lastRepairTime >= repairInterval)
			{
				lastRepairTime = NetworkManager.time;
				stats.Heal(repairAmount * boost, boost > 1);
			}
		}
		else if (item)
		{
			if (item.ContinueUpgrade(Time.deltaTime * boost))
				Retract();
		}
		else if (research)
		{
			if (research.ContinueResearch(Time.deltaTime * boost))
				Retract();
		}
	}

	void Retract()
	{
		if (!retracted)
		{
			retracted = true;
			retractTime = NetworkManager.time;
		}
	}

	void LateUpdate()
	{
		//how far out the arm is, 0 to 1
		float t;
		if (retracted)
			t = 1 - Mathf.Clamp01((NetworkManager.time - retractTime) / retractDuration);
		else
			t = Mathf.Clamp01((NetworkManager.time - startTime) / extendDuration);
		Vector3 end = Vector3.Lerp(transform.position, targetPosition, t);
		if (tip)
		{
			tip.position = end;
			if (end != transform.position)
				tip.rotation = Quaternion.LookRotation(end - transform.position);
		}
		if (cable)
		{
			cable.SetPosition(0, transform.position);
			cable.SetPosition(1, end);
		}
	}

	//the arm is done (or its robot died): back to the pool, the other players' copies too
	public void DestroyMe()
	{
		RecycleManager.instance.Recycle(gameObject);
	}

	//a progress bar under something an arm works on
	internal static void DrawProgress(Vector3 position, float fraction)
	{
		if (GameGUIManager.instance && GameGUIManager.instance.HideObjectGUI())
			return;
		Rect r = Tools.WorldToGUIRect(position, 64 * XGUI.gscale, 12 * XGUI.gscale, AnchorPosition.Below);
		GUI.color = Color.black;
		GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), ObjectManager.instance.growBar);
		GUI.color = Color.cyan;
		r.width *= Mathf.Clamp01(fraction);
		GUI.DrawTexture(r, ObjectManager.instance.growBar);
		GUI.color = Color.white;
	}
}
