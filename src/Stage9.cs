/*
 * Scripts the golem level. Spawning is off and a hidden object waits until the player picks up the
 * golem's chain, which starts the waves and reveals that object. The intro plays once the start
 * scene is done. OnKill tracks enemies and wins after the final wave with none left, and the
 * golem's death ends the game.
 */
using UnityEngine;
using System.Collections;

public class Stage9 : GameEventListener {
	
	private bool startSceneFinished = false;
	
	public AudioClip intro;

	public GameObject shitHittingTheFanOnGolemRelease;
	
	private bool gettingOutOfHere = false;

	public Item golem;
	public TurretAI golemChain;
	
	
	#region implemented abstract members of GameEventListener
	public override void OnLevelStartScriptFinished ()
	{
		startSceneFinished = true;
	}
	public override void AwakeListener ()
	{
		WaveGenerator.instance.isSpawning = false;
		this.shitHittingTheFanOnGolemRelease.SetActive(false);
	}
	#endregion
	// Use this for initialization
	private IEnumerator Start () {
		// Polls once per frame until OnLevelStartScriptFinished sets the flag.
		while(!startSceneFinished){
			yield return null;
		}
		Shuttle.instance.SaySomething (intro);
	}
	
	// Update is called once per frame
	private void Update () {
	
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
		// gettingOutOfHere is set on a win and stops later kills from redrawing the enemy counter.
		if(this.allWavesComplete && Level.instance.GetWaveEnemyCount () == 0){
			Level.instance.WinConditionAchieved();
			this.gettingOutOfHere = true;
			GameGUIManager.instance.HideCountdown();
		} else if(!this.gettingOutOfHere && !this.allWavesComplete){
			GameGUIManager.instance.SetCountdown("Enemies remaining: "+Level.instance.GetWaveEnemyCount ());
		}
		
		// Checked after the win test and independently of it, so the golem's death triggers game
		// over in the same call even when that kill also met the win condition.
		if(item == this.golem){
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
	private bool fecalMatterFanCollision = false;
	public override void OnPickup (Player player, TurretAI turret)
	{
		// The first pickup of the chain turret starts spawning, forces a wave at once and reveals
		// the object. The flag keeps later pickups from repeating this.
		if(!this.fecalMatterFanCollision && turret == this.golemChain){
			this.fecalMatterFanCollision = true;
			WaveGenerator.instance.isSpawning = true;
			WaveGenerator.instance.KickstartWave();
			this.shitHittingTheFanOnGolemRelease.SetActive(true);
		}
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
	private bool allWavesComplete = false;
	public override void OnWaveCompleted (int current, int total)
	{
		if(current == total){
			this.allWavesComplete = true;
		}
	}
	public override void OnChestOpen (Item chest)
	{
	}
}
