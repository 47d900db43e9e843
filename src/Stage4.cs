/*
 * Wins the level only when the final wave is done, no wave enemies remain and every listed spawner
 * is dead. The remaining spawner count is shown on the countdown display after each wave and after
 * kills made before the last wave.
 */
using UnityEngine;
using System.Collections.Generic;

public class Stage4 : GameEventListener {
	private bool won = false;
	public AudioClip missionAccomplished;

	public List<Spawner> spawners;
	
	
	private bool allWavesComplete = false;
	
	private void Start ()
	{
	}
	
	// Update is called once per frame
	private void Update () {
	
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
		int remainingSpawners = NumberOfSpawners();
		if(!won && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0 && remainingSpawners == 0){
			Level.instance.WinConditionAchieved();
			GameGUIManager.instance.HideCountdown();
			Shuttle.instance.SaySomething(missionAccomplished);
			won = true;
		} else if(!allWavesComplete){
			GameGUIManager.instance.SetCountdown("Spawners "+remainingSpawners);
		}
	}
	/// <summary>
	/// Counts live spawners. Entries that are null or destroyed, or that lack a Stats component,
	/// are skipped, so with three listed and one dead it returns 2.
	/// </summary>
	private int NumberOfSpawners(){
		int count = 0;
		foreach(Spawner i in spawners){
			if(i){
				Stats stats = i.GetComponent<Stats>();
				if(stats && !stats.dead){
					count+=1;
				}
			}
		}
		return count;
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
			this.allWavesComplete = true;
		}
		GameGUIManager.instance.SetCountdown("Spawners "+NumberOfSpawners());
	}
	public override void OnChestOpen (Item chest)
	{
	}
}
