/*
 * Scripts a level by reacting to game events from its GameEventListener base. On a first
 * playthrough it adds info buttons to the witness field and the broken bliss item, pops one up on
 * the first mounted Bliss Turret Mk1, and pops one up on the spawner target five seconds after it
 * becomes active. Start reads the completion record once, and every hint checks that flag. The win
 * is declared from either OnWaveCompleted or OnKill, whichever sees all waves done and zero wave
 * enemies first, and the won flag keeps it from firing twice.
 */
using UnityEngine;
using System.Collections;

public class Stage0b : GameEventListener {
	
	public AudioClip missionBrief;
	private bool missionBriefSpoken = false;
	
	public ResearchItem chest;
	
	public Field witnessField;
	
	public UpgradeItem brokenBliss;
	
	private bool won = false;

	private bool allWavesComplete = false;
	
	private bool completedBefore = false;
	
	private void Start ()
	{
		if(LevelManager.IsLevelCompleted(Application.loadedLevelName)){
			completedBefore = true;
		}
	}
	public override void OnLevelStartScriptFinished ()
	{
		if(!completedBefore){

			GameGUIManager.instance.AddInfoButton(witnessField.transform, "Strawberries are unable to grow when the land is corrupted.");

			GameGUIManager.instance.AddInfoButton(brokenBliss.transform, "This looks like a broken bliss generator, repairing it might counteract some of the corruption.");
		}
	}

	public Texture2D blissGraphic;
	private bool blissInfo = false;
	public override void OnUpgrade (Item oldTurret, Item newTurret)
	{
	}
	public override void OnKill (Item item)
	{
		// Both conditions are needed because the last wave can finish while enemies are still
		// alive; in that case the kill that empties the field triggers the win, and won stops
		// later kills from calling it again.
		if(!won && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0){
			Level.instance.WinConditionAchieved();
			won = true;
		}
	}
	public override void OnMount (TurretBase tbase, TurretAI turret)
	{
		// The turret is matched by its base name string, and blissInfo limits the popup to the
		// first such mount.
		if(!completedBefore && turret.baseName == "Bliss Turret Mk1" && !blissInfo){
			blissInfo = true;
			GameGUIManager.instance.PressInfoButton(GameGUIManager.instance.AddInfoButton(turret.transform, blissGraphic));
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

	private bool spawnerHint = false;
	public GameObject spawnerInfoTarget;

	private void Update(){
		// spawnerHint is set before the coroutine starts, so later frames do not queue a second
		// hint while the five-second wait runs.
		if(!completedBefore && !spawnerHint && spawnerInfoTarget && spawnerInfoTarget.activeInHierarchy){
			spawnerHint= true;
			StartCoroutine(ShowSpawnerHint());
		}
	}

	private IEnumerator ShowSpawnerHint(){
		yield return new WaitForSeconds(5f);
		// The target is checked again after the delay, so no hint appears if it was destroyed or
		// deactivated during those five seconds.
		if(spawnerInfoTarget && spawnerInfoTarget.activeInHierarchy){
			GameGUIManager.instance.PressInfoButton(GameGUIManager.instance.AddInfoButton(spawnerInfoTarget.transform, "This thing will keep on spawning enemies until you kill it."));
		}
	}

	public override void OnWaveStarted (int current, int total)
	{
	}
	public override void OnWaveCompleted (int current, int total)
	{
		// Only the last wave has current equal to total; if no enemies remain at that moment the
		// win is declared here, because no later kill may come to trigger it.
		if(current == total){
			this.allWavesComplete = true;
			if(!this.won && this.allWavesComplete && Level.instance.GetWaveEnemyCount () ==0){
				Level.instance.WinConditionAchieved();
				this.won = true;
			}
		}
	}
	public void WarnSpawner(){

	}
}
