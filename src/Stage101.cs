/*
 * Plays the intro ten seconds after the scene starts. It declares the win on the first kill that
 * happens after the final wave has completed, when no wave enemies remain.
 */
using UnityEngine;
using System.Collections;

public class Stage101 : GameEventListener {
	
	public AudioClip intro;
	private bool won = false;
	private bool allWavesComplete = false;
	
	// Use this for initialization
	private IEnumerator Start () {
		// The delay counts from Start, not from the level start script.
		yield return new WaitForSeconds(10f);
		Shuttle.instance.SaySomething (intro);
	}
	
	// Update is called once per frame
	void Update () {
	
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
		// The win needs a kill after OnWaveCompleted marks the last wave; won then keeps later
		// kills from repeating it.
		if(!won && allWavesComplete && Level.instance.GetWaveEnemyCount () ==0){
			Level.instance.WinConditionAchieved();
			won = true;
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
		// Only the last wave has current equal to total.
		if(current == total){
			this.allWavesComplete = true;
		}
	}
	public override void OnChestOpen (Item chest)
	{
	}
}
