/*
 * Declares a win with a mission accomplished line on the first kill after the final wave has
 * completed, when no wave enemies remain. When the second-to-last wave completes, the shuttle
 * warns that the big wave is coming. Private helpers play other clips. Helping speaks a line,
 * waits for it to finish, then spawns numberOfHelpers copies of the helper robot two seconds apart
 * at the help spawn point.
 */
using UnityEngine;
using System.Collections;

public class Stage6 : GameEventListener {
	
	public AudioClip intro;
	
	private bool won = false;
	public AudioClip youWon;
	public AudioClip hangOnHelpComing;
	public AudioClip hereSomeHelp;
	public AISoldier helperRobot;
	public Transform helpSpawnPoint;
	public int numberOfHelpers = 3;
	

	public AudioClip outOfBreath;
	public AudioClip missionAccomplished;
	public AudioClip uhOhHereComesTheBigWave;
	private bool wavesFinished = false;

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
		// wavesFinished is set only in OnWaveCompleted, so the win needs a kill after the final
		// wave ends; won keeps it from repeating.
		if(!won && wavesFinished && Level.instance.GetWaveEnemyCount () ==0){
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
	}

	private void HangOnHelpComing(){
		Shuttle.instance.SaySomething(hangOnHelpComing);
	}
	private void WaveHelp(){
		StartCoroutine(Helping());
	}
	/// <summary>
	/// Speaking first and waiting hereSomeHelp.length makes the robots arrive after the line. Each
	/// robot goes through RecycleManager with no rotation, so with numberOfHelpers 3 the spawns
	/// come at the clip length plus 0, 2 and 4 seconds.
	/// </summary>
	private IEnumerator Helping(){
		Shuttle.instance.SaySomething(hereSomeHelp);
		yield return new WaitForSeconds(hereSomeHelp.length);
		for(int i = 0; i < this.numberOfHelpers; i++){
			RecycleManager.instance.InstantiateGameObject(this.helperRobot.gameObject, this.helpSpawnPoint.position, Quaternion.identity);
			yield return new WaitForSeconds(2f);
		}
	}
		
	
	public override void OnWaveCompleted (int current, int total)
	{
		// With total 5, the warning plays when wave 4 completes, just before wave 5.
		if (current == total - 1) {
			Shuttle.instance.SaySomething(uhOhHereComesTheBigWave);
		}
		// This only records that the final wave is done; OnKill declares the win.
		if(!won && current == total){
			wavesFinished = true;
		}
	}
	#endregion
	private void OutOfBreath(){
		Shuttle.instance.SaySomething(outOfBreath);
	}
	public override void OnChestOpen (Item chest)
	{

	}
}
