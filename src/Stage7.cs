/*
 * Runs a level whose goal is a collectible. Start caches the pickup's base name, hides the pickup,
 * and speaks the intro after eight seconds. Once all waves are complete and a kill leaves no wave
 * enemies, the pickup is activated, highlighted and announced. When the player picks it up the
 * shuttle is highlighted, and the level is won when the shuttle collects an item with that base
 * name. Collected items are matched by base name, not by reference.
 */
using UnityEngine;
using System.Collections;

public class Stage7 : GameEventListener {
	
	public AudioClip intro;
	private string nyanBaseName;
	public AudioClip missionAccomplished;
	public AudioClip uhOhHereComesTheBigWave;
	public Pickup nyanCat;
	public AudioClip nyancataccessible;
	
	
	// Use this for initialization
	private IEnumerator Start () {
		// The name is cached so collect events can be matched by name rather than by reference.
		this.nyanBaseName = nyanCat.baseName;
		// Hiding the pickup here also arms OnKill, which reveals it only while it is inactive.
		this.nyanCat.gameObject.SetActive(false);
		yield return new WaitForSeconds(8f);
		Shuttle.instance.SaySomething (intro);
	}
	
	// Update is called once per frame
	private void Update () {
	
	}
	public override void OnPlayerCollect (Item collected, Transform collector)
	{
		if(collected.baseName == nyanBaseName){
			GameGUIManager.instance.Highlight(Shuttle.instance.transform);
		}
	}
	
	public override void OnShuttleCollect (Item collected, Transform collector)
	{
		if(collected.baseName == nyanBaseName){
			Shuttle.instance.SaySomething(missionAccomplished);
			Level.instance.WinConditionAchieved();
		}
	}
	
	#region implemented abstract members of GameEventListener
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
		// The pickup becomes active once it is revealed, so later kills skip this block for as
		// long as it stays active.
		if(!this.nyanCat.gameObject.activeInHierarchy && this.allWavesComplete &&Level.instance.GetWaveEnemyCount () ==0){
			Debug.Log ("WOO NYAN CAT");
			this.nyanCat.gameObject.SetActive(true);
			
			GameGUIManager.instance.Highlight(this.nyanCat.transform);
			Shuttle.instance.SaySomething(this.nyancataccessible);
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
		// The warning plays as the second-to-last wave begins, for example wave 4 of 5.
		if(current == total-1){
			Shuttle.instance.SaySomething(this.uhOhHereComesTheBigWave);
		}
	}
	private bool allWavesComplete = false;
	public override void OnWaveCompleted (int current, int total)
	{
		// This only records completion; OnKill uses the flag to reveal the pickup.
		if(current == total){
			this.allWavesComplete = true;
		}
	}
	#endregion
	public override void OnChestOpen (Item chest)
	{
	}
}
