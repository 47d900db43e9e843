/*
 * Scripts the tutorial level. Enemy waves are held off until the level's start script finishes. On
 * a first play, hint buttons appear on the seed and on the first field. Start sets up spawning and
 * the hints, and OnLevelStartScriptFinished turns spawning back on and opens the planting help.
 * OnPlant and OnPlayerCollect clear or move the hints. OnWaveCompleted and OnKill share the
 * allWavesComplete and won flags, so victory fires once, from whichever event comes last.
 */
using UnityEngine;
using System.Collections.Generic;

public class Stage0a1 : GameEventListener {
	
	public AudioSource monsterGrawlSource;
	public AudioClip intro;
	private bool completedBefore = false;
	public AudioClip bringFruits;
	private GameGUIManager.InfoButton seedInfo;
	private GameGUIManager.InfoButton fieldInfo;
	public Texture2D plantingHelp;
	public AudioClip enoughMoneyButNoShop;
	public AudioClip shopModuleAdded;
	public AudioClip goodGoodShopping;
	public AudioClip theyComing;
	public Transform corruptionInfo;
	
	public Transform laserChest;
	public Transform firstMount;
	public Transform firstField;
	public Transform seed;
	
	private bool startedIntro = false;
	private bool doneIntro = false;
	public float timeBeforeIntro = 10f;
	public AudioClip didYouHearThat;
	
	private bool startedCountdown = false;
	private bool doneCountdown = false;
	public float countdownToWave = 60f;
	
	private bool firstGrowlDetected = false;
	private bool reactedToFirstGrowlDetected = false;
	
	private bool additionalTurretPlanted = false;
	/// <summary>
	/// Keyed by turret base. OnUnmount drops a base's entry, and Remove on a key that isn't present
	/// just returns false.
	/// </summary>
	private Dictionary<TurretBase,bool> basesWithTurret = new Dictionary<TurretBase, bool>();
	
	private bool won = false;

	public AudioClip mutationReaction1;
	public AudioClip mutationReaction2;
	public AudioClip mutationReaction3;
	public AudioClip rotReaction;

	private bool mutationReacted1 = false;
	private bool mutationReacted2 = false;
	private bool mutationReacted3 = false;
	private bool rotReacted = false;

	private bool sayBeingShop;
	public Transform chestWithShop;
	
	#region implemented abstract members of GameEventListener
	
	/// <summary>
	/// Verb phrase spliced into the field hint. Start swaps in the touch wording before the hint
	/// text is built, so the swap must come first.
	/// </summary>
	private string clickVerbField = "click this field (or press 'f')";
	
	private void Start ()
	{
		if(XInput.inputType == XInput.InputType.TOUCH){
			clickVerbField = "tap this field";
		}
		
		if(LevelManager.IsLevelCompleted(Application.loadedLevelName)){
			completedBefore = true;
		}

		// Spawning stays off until OnLevelStartScriptFinished turns it back on.
		WaveGenerator.instance.isSpawning = false;
		// Hints are created only on a first play. Otherwise seedInfo and fieldInfo stay null,
		// which OnPlant and OnPlayerCollect guard against.
		if(!completedBefore){
			this.seedInfo = GameGUIManager.instance.AddInfoButton(this.seed, "A seed, plant this to grow strawberries.", 2f);
			this.fieldInfo = GameGUIManager.instance.AddInfoButton(this.firstField, "If you carry a seed, you can "+this.clickVerbField+" to plant strawberries.", 2f);
		}
	}
	public override void OnLevelStartScriptFinished ()
	{
		WaveGenerator.instance.isSpawning = true;

		GameGUIManager.instance.PressInfoButton(GameGUIManager.instance.AddInfoButton(Player.me.transform, this.plantingHelp));
	}
	
	private bool allWavesComplete = false;
	private bool collectedInfo = false;
	public AudioClip bringItBack;
	public override void OnMount (TurretBase tbase, TurretAI turret)
	{
		
	}
	public override void OnUnmount (TurretBase tbase, TurretAI turret)
	{
		this.basesWithTurret.Remove(tbase);
	}
	public override void OnUpgrade (Item oldTurret, Item newTurret)
	{
	}
	public override void OnKill (Item item)
	{
		// Second half of the win check shared with OnWaveCompleted. With 5 waves, completing wave
		// 5 while 2 enemies live sets allWavesComplete but does not win; a later kill that finds
		// the count at zero does.
		if(!this.won && this.allWavesComplete && Level.instance.GetWaveEnemyCount () == 0){
			Level.instance.WinConditionAchieved();
			this.won = true;
		}
	}
	public override void OnSpawn (Item item)
	{
	}
	private bool chatAboutFruit = false;
	public override void OnPlant (Field field, Plant plant)
	{
		if(field && field.transform == this.firstField && this.fieldInfo != null){
			this.fieldInfo.Clear();
		}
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
			if(!this.won && this.allWavesComplete && Level.instance.GetWaveEnemyCount ()==0){
				Level.instance.WinConditionAchieved();
				this.won = true;
			}
		}
	}
	public override void OnChestOpen (Item chest)
	{

	}
	#endregion
	public override void OnPlayerCollect (Item collected, Transform collector)
	{
		// If the original seed's target transform is gone and its hint was never activated, the
		// hint is rebuilt on the collected seed. collectedInfo limits this to a single time.
		if(!this.completedBefore && collected.baseName == "Seed GFX" && !this.seedInfo.transform && !this.seedInfo.activated && !collectedInfo){
			this.collectedInfo = true;
			this.seedInfo = GameGUIManager.instance.AddInfoButton(collected.transform, "A seed, plant this to grow strawberries.", 2f);
		}
	}
	public override void OnShuttleCollect (Item collected, Transform collector)
	{
	}
	public override void OnShuttleChange (Shuttle shuttle)
	{
	}
	public override void OnSpawnFruit (Item item)
	{
	}
}
