/*
 * Scripts a defence level through kills. Destroying the wall item cues the big-wave line, killing
 * winWhenKillThis wins, and clearing the final wave tells the player to go break the machine. Each
 * cue has its own flag so it plays once, and the win comes from the target kill, not from the
 * waves.
 */
using UnityEngine;
using System.Collections;

public class Stage5 : GameEventListener {
	
	public AudioClip protectMe;
	public AudioClip missionAccomplished;
	
	
	private bool wall2Down = false;
	public Item wall;
	
	public AudioClip uhOhHereComesTheBigWave;
	
	private bool won = false;
	
	public Item winWhenKillThis;
	public AudioClip goBreakMachine;
	private bool wavesFinished = false;
	private bool allWavesComplete = false;
	
	#region implemented abstract members of GameEventListener

	private IEnumerator Start ()
	{
		// Delays the protect-me line until 8 seconds after the script starts.
		yield return new WaitForSeconds (8f);
		Shuttle.instance.SaySomething (protectMe);
	}
	
	private void Update ()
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
		if(!wall2Down && item == wall){
			wall2Down = true;
			Shuttle.instance.SaySomething (uhOhHereComesTheBigWave);
		}
		
		if(!won && item == winWhenKillThis){
			won = true;
			Level.instance.WinConditionAchieved();
			Shuttle.instance.SaySomething (missionAccomplished);
		}
		
		// Repeated in OnWaveCompleted so the cue plays whichever comes last: the final wave ending
		// with no enemies, or the last enemy dying after it.
		if(!wavesFinished && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0){
			wavesFinished = true;
			Shuttle.instance.SaySomething(goBreakMachine);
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
		// The |= keeps the flag set once the final wave has been reached.
		allWavesComplete |= current == total;
		if(!wavesFinished && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0){
			wavesFinished = true;
			Shuttle.instance.SaySomething(goBreakMachine);
		}
	}
	public override void OnChestOpen (Item chest)
	{
		
	}
	#endregion
}
