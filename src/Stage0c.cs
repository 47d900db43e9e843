/*
 * Drives a level's voice lines and win condition. One second after the start script ends, the
 * shuttle speaks the intro. A warning line plays once as one of the final waves starts. The win
 * fires on the first kill after the final wave has completed with no wave enemies left, together
 * with a mission accomplished line.
 */
using UnityEngine;
using System.Collections;

public class Stage0c : GameEventListener {
	
	public AudioClip intro;
	
	private bool won = false;
	public AudioClip missionAccomplished;
	public AudioClip seriousCleaning;
	private bool seriousCleaningSpoken = false;

	private bool allWavesComplete = false;
	
	private void Start ()
	{
	}
	public override void OnLevelStartScriptFinished ()
	{
		StartCoroutine(SpeakIntro());
	}
	private IEnumerator SpeakIntro(){
		yield return new WaitForSeconds(1f);
		Shuttle.instance.SaySomething(this.intro);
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
		// The win is checked only here, so it needs a kill after the last wave is marked complete;
		// won keeps the mission accomplished clip from playing again.
		if(!won && allWavesComplete && Level.instance.GetWaveEnemyCount () ==0){
			Level.instance.WinConditionAchieved();
			Shuttle.instance.SaySomething(missionAccomplished);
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
	#region implemented abstract members of GameEventListener
	public override void OnPlayerChange (Player player)
	{
		
	}
	#endregion
	#region implemented abstract members of GameEventListener
	public override void OnWaveStarted (int current, int total)
	{
		// With total 10, waves 8, 9 and 10 pass the test, and the flag makes the line play only at
		// the first of them.
		if(!this.seriousCleaningSpoken && current > total-3){
			Shuttle.instance.SaySomething(this.seriousCleaning);
			this.seriousCleaningSpoken = true;
		}
	}
	public override void OnWaveCompleted (int current, int total)
	{
		// This only records completion; OnKill declares the win.
		if(current == total){
			this.allWavesComplete = true;
		}
	}
	#endregion
	public override void OnChestOpen (Item chest)
	{

	}
}
