using UnityEngine;

//the scaffolding around a turret while it upgrades: it follows the turret's scaffolding connection, sized for the turret,
//and when the upgrade is done it plays out around the new turret and goes back to the pool
public class UpgradeScaffold : MonoBehaviour
{
	public GameObject finishEffect;
	public float finishTime = 1;

	TurretAI turret;
	Transform connection;
	AnimationQueue animQueue;
	Vector3 baseScale;
	bool finishing;
	bool working;

	void Awake()
	{
		animQueue = GetComponent<AnimationQueue>();
		baseScale = transform.localScale;
	}

	void OnReviveRecycled()
	{
		finishing = false;
	}

	void OnRecycling()
	{
		turret = null;
		connection = null;
		CancelInvoke();
	}

	public void StartUpgrade(TurretAI t)
	{
		turret = t;
		connection = t.scaffoldingConnection ? t.scaffoldingConnection : t.transform;
		finishing = false;
		working = true;
		transform.localScale = Vector3.Scale(baseScale, t.scaffoldingScale);
		Follow();
		if (animQueue)
			animQueue.Play("build");
	}

	//the upgrade is done: the new turret stands in the scaffold a moment, then it goes
	public void FinishUpgrade(TurretAI t)
	{
		turret = t;
		connection = t.scaffoldingConnection ? t.scaffoldingConnection : t.transform;
		finishing = true;
		Follow();
		if (animQueue)
			animQueue.Play("finish");
		if (finishEffect)
			RecycleManager.instance.InstantiateGameObject(finishEffect, transform.position, transform.rotation);
		Invoke("Done", finishTime);
	}

	void Done()
	{
		working = false;
		RecycleManager.instance.Recycle(gameObject, true);
	}

	void LateUpdate()
	{
		Follow();
		//the turret went away mid-upgrade (sold, destroyed)
		if (working && !finishing && (!turret || !turret.gameObject.activeInHierarchy))
			Done();
	}

	void Follow()
	{
		if (connection)
		{
			transform.position = connection.position;
			transform.rotation = connection.rotation;
		}
	}
}
