/*
 * Scripts a level as a chain of kills. After the start script finishes, the shuttle speaks the
 * intro and the big gate is highlighted once the clip ends. Killing the gate highlights the core
 * corruption device, killing that device wins, and killing the golem loses. Start is a coroutine
 * that polls each frame for the flag OnLevelStartScriptFinished sets. Killed items are told apart
 * by reference against the three assigned fields.
 */
using UnityEngine;
using System.Collections;

public class Stage10 : GameEventListener {
	
	private bool startSceneFinished = false;
	
	public AudioClip intro;
	
	public Item bigGate;
	public Item coreCorruptionDevice;
	public Item golem;
	
	public AudioClip gateDown;
	public AudioClip deviceDestroyed;
	

	#region implemented abstract members of GameEventListener
	public override void OnLevelStartScriptFinished ()
	{
		startSceneFinished = true;
	}
	#endregion
	// Use this for initialization
	private IEnumerator Start () {
		// The golem reference is required; when it is unset, an error is logged and
		// Application.Quit is called.
		if(!golem){
			Debug.LogError("yo I need a golem in there");
			Application.Quit();
		}
		// Waits one frame at a time until OnLevelStartScriptFinished sets the flag.
		while(!startSceneFinished){
			yield return null;
		}
		
		Shuttle.instance.SaySomething (intro);
		
		// Waiting intro.length seconds holds back the gate highlight until the clip has played.
		yield return new WaitForSeconds(intro.length);

		GameGUIManager.instance.Highlight(bigGate.transform);
	}
	
	// Update is called once per frame
	void Update () {
	
	}
	public override void OnPlayerCollect (Item collected, Transform collector)
	{
	}
	public override void OnShuttleCollect (Item collected, Transform collector)
	{
	}
	public override void OnMount (TurretBase tbase, TurretAI turret)
	{
	}
	public override void OnUnmount (TurretBase tbase, TurretAI turret)
	{
	}
	public override void OnUpgrade (Item oldTurret, Item newTurret)
	{
	}
	public override void OnKill (Item item)
	{
		// The three checks are separate ifs comparing by reference, so only the exact assigned
		// objects match.
		if(item == bigGate){
			Shuttle.instance.SaySomething(gateDown);
			GameGUIManager.instance.Highlight(coreCorruptionDevice.transform);
		}

		if(item == coreCorruptionDevice){
			Shuttle.instance.SaySomething(deviceDestroyed);
			Level.instance.WinConditionAchieved();
		}
		
		// Losing the golem ends the game with the GOLEM_DEAD reason.
		if(item == golem){
			Level.instance.TriggerGameOver(Level.LossReason.GOLEM_DEAD);
		}
	}
	public override void OnSpawn (Item item)
	{
	}
	public override void OnPlant (Field field, Plant plant)
	{
	}
	public override void OnPlantMutated (Field field, Plant oldPlant, Plant newPlant)
	{
	}
	public override void OnMutate (Item itemFrom, Item itemTo)
	{
	}
	public override void OnPickup (Player player, TurretAI turret)
	{
	}
	public override void OnDrop (Player player, TurretAI turret)
	{
	}
	public override void OnPlayerChange (Player player)
	{
	}
	public override void OnWaveStarted (int current, int total)
	{
	}
	public override void OnWaveCompleted (int current, int total)
	{
		if(current == total){
		}
	}
	public override void OnChestOpen (Item chest)
	{
	}
}
