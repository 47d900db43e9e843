/*
 * Runs the opening stage. On a first play it attaches tutorial info buttons to the shuttle,
 * turrets, mount and burrow. It then plays the breathing clip, records where the player stands,
 * and keeps the wave generator idle until WakeUpWave fires 20 seconds later. A coroutine and OnGUI
 * together show a centred movement-controls picture only if the player has not moved far enough
 * within showControlsDelay. Victory is declared once, when the final wave has completed and no
 * wave enemies remain, checked from both OnKill and OnWaveCompleted.
 */
using UnityEngine;
using System.Collections;

public class Stage00 : GameEventListener
{
		public WaveGenerator waveGenerator;
		public AudioSource monsterGrawlSource;
		public AudioClip breathing;
	
		public AudioClip theyComing;
		/// <summary>
		/// Set in Start from LevelManager; when true, the tutorial info buttons and the resource
		/// hint are skipped.
		/// </summary>
		bool completedBefore = false;
	
		public Transform OKlaser;
		public bool okLaserClicked;
		Vector3 originalPosition;
		/// <summary>
		/// World distance from originalPosition beyond which the player counts as moving; with 3,
		/// standing 3.5 units away hides the controls picture.
		/// </summary>
		public float minDistanceToNotShowControls = 3f;
		public float showControlsDelay;
	
		public Texture2D WASD;
		public Texture2D tapMove;
		float timerShowControls;
		bool showControls;
		
	
		/// <summary>
		/// Mouse wording by default, swapped in Start for touch input, and spliced into the mount
		/// and turret info texts.
		/// </summary>
		string clickVerb = "click it (or press 'e')";
		public Transform emptyMount;
		public Transform brokenLaser;
		
		public Transform mutantBurrowInfo;
	
		bool won;
		
		public AudioClip missionAccomplished;
	
		bool allWavesComplete;
	
		bool resourceDone;
	
		void Start ()
		{
				useGUILayout = false;
				if (XInput.inputType == XInput.InputType.TOUCH) {
						clickVerb = "tap it";
				}
				if (LevelManager.IsLevelCompleted (Application.loadedLevelName)) {
						completedBefore = true;
				}
				// Spawning starts off so the first wave waits for WakeUpWave.
				waveGenerator.isSpawning = false;
		}
	
		public override void OnLevelStartScriptFinished ()
		{
				base.OnLevelStartScriptFinished ();
			
				if (!completedBefore) {
						// basic setup
						GameGUIManager.instance.AddInfoButton (Shuttle.instance.transform, Vector3.up * 3f, "This is your shuttle. For some reason the mutants really like to chew on shuttles. If you stay close you will repair it.", 10f);
						GameGUIManager.instance.AddInfoButton (brokenLaser, "This Laser Turret MK1 looks broken. By standing next to it you repair it.", 5f);
						GameGUIManager.instance.AddInfoButton (emptyMount, "A turret mount, you can " + clickVerb + " to install whatever turret you're carrying.", 5f);
						GameGUIManager.instance.AddInfoButton (OKlaser, "A Laser Turret MK2. You can " + clickVerb + " to mount it on your robot. Once on your robot, you can upgrade it or sell it... and off course shoot at stuff", 5f);
						GameGUIManager.instance.AddInfoButton (mutantBurrowInfo, "This mutant burrow is corrupting the ground around it. Who knows what will crawl out of here.", 5f);
						
				}
				Shuttle.instance.SaySomething (breathing);
				
				originalPosition = Player.me.transform.position;
				
				// Invoke looks the method up by its string name, so renaming WakeUpWave stops the
				// wave from ever starting.
				Invoke ("WakeUpWave", 20);
				StartCoroutine (ShowControls ());
		}
	
		IEnumerator ShowControls ()
		{
				// Timed on NetworkManager.time; if the player moves before the deadline the
				// coroutine ends without ever setting showControls.
				timerShowControls = NetworkManager.time + showControlsDelay;
				while (NetworkManager.time < timerShowControls) {
						if (MovingEnough ()) {
								yield break;
						}
						yield return null;
				}
				showControls = true;
		}
	
		bool MovingEnough ()
		{
				if (Vector3.Distance (Player.me.transform.position, originalPosition) > minDistanceToNotShowControls) {
						return true;
				}
				return false;
		}
	
		void OnGUI ()
		{
				// With scale 0.5 on screens of 90 dpi or less, a 256-pixel texture becomes 128
				// before XGUI.GScale adjusts it.
				Texture2D tex = XInput.inputType == XInput.InputType.TOUCH ? tapMove : WASD;
				float scale = 1f;
			
				if (Screen.dpi > 90) {
						scale = 1f;
				} else {
						scale = 0.5f;
				}
			
				Rect rect = XGUI.GScale (new Rect (0, 0, tex.width * scale, tex.height * scale));
				// Centres the scaled rectangle on the screen.
				rect.x = Screen.width * 0.5f - rect.width * 0.5f;
				rect.y = Screen.height * 0.5f - rect.height * 0.5f;
			
				// Only the coroutine sets showControls, and only once, so clearing it here hides
				// the picture for good once the player moves.
				if (MovingEnough ()) {
						showControls = false;
				}
			
				if (showControls) {
						GUI.DrawTexture (rect, tex);
				}
		}
	
		void Update ()
		{
		}
	
		public override void OnMount (TurretBase tbase, TurretAI turret)
		{
		}
	
		void WakeUpWave ()
		{
				monsterGrawlSource.enabled = true;
		
				Debug.Log ("ACTIVATING WAVE");
				waveGenerator.isSpawning = true;
				Shuttle.instance.SaySomething (theyComing);
		}
	
		public override void OnUnmount (TurretBase tbase, TurretAI turret)
		{
		}

		public override void OnUpgrade (Item oldTurret, Item newTurret)
		{
		}

		public override void OnKill (Item item)
		{
				// The won flag stops WinConditionAchieved and the announcement from firing twice.
				if (!won && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0) {
						Level.instance.WinConditionAchieved ();
						Shuttle.instance.SaySomething (missionAccomplished);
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
				// Only the final wave has current equal to total; the win is checked here as well
				// because the last kill may land before the wave reports completion.
				if (current == total) {					
						allWavesComplete = true;
						if (!won && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0) {
								Level.instance.WinConditionAchieved ();
								Shuttle.instance.SaySomething (missionAccomplished);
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
				// resourceDone limits the hint to the first resource spawned, and only on a first
				// play.
				if (!resourceDone && !completedBefore) {
						// what are these things?
						var info = GameGUIManager.instance.AddInfoButton (p.transform, "If you collect these diamonds you can use them to research new weapons between levels or buy powerful items.", 5f);
						// Opens the new info button straight away instead of waiting for the
						// player to press it.
						GameGUIManager.instance.PressInfoButton (info);
						
						resourceDone = true;
				}	
		}
}
