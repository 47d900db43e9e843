/*
 * Runs the tutorial hints for the first stage and decides when it is won. After the level start
 * script finishes it records the player's position, shows a movement hint if the player stays put,
 * then adds info buttons for the shuttle, the broken laser and the burrow in a timed sequence.
 * Upgrade, pickup and mount events add and clear the turret and mount hints in turn. The win needs
 * both a completed final wave and an empty wave, so whichever of OnWaveCompleted or OnKill sees
 * both first declares it.
 */
using UnityEngine;
using System.Collections;

public class Stage00a : GameEventListener
{
		public AudioClip breathing;
		public AudioClip theyComing;
	
		/// <summary>
		/// Only set outside the editor, so in the editor the tutorial always runs and gold and
		/// resources are hidden.
		/// </summary>
		bool completedBefore = false;
		Vector3 originalPosition;
		public float minDistanceToNotShowControls = 3f;
		public float showControlsDelay;
	
		GameGUIManager.InfoButton infoShuttle;
		GameGUIManager.InfoButton infoBrokenTurret;
		GameGUIManager.InfoButton infoBurrow;
		GameGUIManager.InfoButton infoEmptyMount;
		GameGUIManager.InfoButton infoCanMount;
	
		
		float timerShowControls;
		bool showControls;
		public Transform brokenLaser;
		public Transform mutantBurrowInfo;
		bool infoBrokenTurretAlreadyPressed;
		bool infoBurrowAlreadyPressed;
		
		bool addedInfoTurret;
	
		public Texture2D turretMoveHelp;
		
		string clickVerb = "click it (or press 'e')";
		bool won;
	
		bool allWavesComplete;
		public TurretBase emptyMount;
	
		void Start ()
		{
				useGUILayout = false;
				if (XInput.inputType == XInput.InputType.TOUCH) {
						clickVerb = "tap it";
				}
				if (LevelManager.IsLevelCompleted (Application.loadedLevelName) && !Application.isEditor) {
						completedBefore = true;
				} else {
						// hide ui until bigger tutorial is done...
						GameGUIManager.instance.hideGold = true;
						GameGUIManager.instance.hideResources = true;
				}
		}
	
		public override void OnLevelStartScriptFinished ()
		{
				base.OnLevelStartScriptFinished ();
			
				// MovingEnough measures from this point, so it must be stored before ShowControls
				// starts its delay.
				originalPosition = Player.me.transform.position;
				if (!completedBefore) {
						StartCoroutine (ShowControls ());
				}
		}
	
		/// <summary>
		/// Started only on a first play; each step waits on the one before, and the move hint must
		/// be dismissed before any info button appears.
		/// </summary>
		IEnumerator ShowControls ()
		{
				yield return new WaitForSeconds (showControlsDelay);
				// If the player has already moved far enough, showControls stays false and the
				// loop below exits at once.
				if (!MovingEnough ()) {
						showControls = true;
						GameGUIManager.instance.showMoveHint = true;
				}
				// Update clears showControls once the player moves past the distance limit; until
				// then this polls once per frame.
				while (showControls) {
						yield return null;
				}
				yield return new WaitForSeconds (1);
				// basic setup	
				infoShuttle = GameGUIManager.instance.AddInfoButton (Shuttle.instance.transform, Vector3.up * 3f, "Your shuttle. Mutants like to chew on shuttles, maybe it's the 300 year old radio show it keeps playing. If you stay close you will repair it.", 10f);
				yield return new WaitForSeconds (3);
				
				// The broken laser hint is skipped when that object is unassigned or inactive.
				if (brokenLaser && brokenLaser.gameObject.activeInHierarchy) {
						// broken looking laser
						infoBrokenTurret = GameGUIManager.instance.AddInfoButton (brokenLaser, "This Laser Turret MK1 looks broken. By standing next to it you repair it.", 5);
				}
				
				yield return new WaitForSeconds (3);
				// burrow?
				infoBurrow = GameGUIManager.instance.AddInfoButton (mutantBurrowInfo, "This strange device is corrupting the ground around it - it doesn't look very safe to me.", 5);
		}
	
		/// <summary>
		/// Straight-line distance from the start point, e.g. a player 3.5 units away with the
		/// default limit of 3 counts as moving; exactly 3 does not.
		/// </summary>
		bool MovingEnough ()
		{
				float distance = Vector3.Distance (Player.me.transform.position, originalPosition);
				if (distance > minDistanceToNotShowControls) {
						return true;
				}
				return false;
		}
	
		void Update ()
		{
				if (showControls) {
						if (MovingEnough ()) {
								showControls = false;
								GameGUIManager.instance.showMoveHint = false;
						}
				}
		}
	
		public override void OnMount (TurretBase tbase, TurretAI turret)
		{		
				if (tbase == emptyMount && infoEmptyMount != null) {
						infoEmptyMount.Clear ();
				}
		}

		public override void OnUnmount (TurretBase tbase, TurretAI turret)
		{
		}
	
		public override void OnPickup (Player player, TurretAI turret)
		{
				if (infoCanMount != null) {
						infoCanMount.Clear ();
				}
		}

		public override void OnUpgrade (Item oldTurret, Item newTurret)
		{
				// Only the first upgrade to "Laser Turret Mk1" on a first play adds these hints;
				// addedInfoTurret blocks any repeat.
				if (!addedInfoTurret && !completedBefore) {
						if (newTurret.baseName == "Laser Turret Mk1") {
		
								infoCanMount = GameGUIManager.instance.AddInfoButton (newTurret.transform, turretMoveHelp, 5);
								// Pressing opens the move-help texture right away instead of
								// waiting for the player to tap.
								GameGUIManager.instance.PressInfoButton (infoCanMount);
								infoEmptyMount = GameGUIManager.instance.AddInfoButton (emptyMount.transform, "This thing supplies power to weapon modules, you can " + clickVerb + " to install whatever module you're carrying.", 5);
			
								addedInfoTurret = true;
						}
				}
		}

		public override void OnKill (Item item)
		{
				// If the last wave finished while enemies were still alive, the win is reached
				// here, on a later kill that finds the count at zero; won stops a second call.
				if (!won && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0) {
						Level.instance.WinConditionAchieved ();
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
				// Only the final wave sets the flag; when no enemies remain at that moment the win
				// is declared here instead of in OnKill.
				if (current == total) {
						allWavesComplete = true;
						if (!won && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0) {
								Level.instance.WinConditionAchieved ();
								won = true;
						}
				}
		}
	
		public override void OnChestOpen (Item chest)
		{
		}
		
		public override void OnPlayerCollect (Item collected, Transform collector)
		{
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
	
		public override void OnSpawnResource (Pickup p)
		{
		}
}
