/*
 * Shows two info buttons after the level start script finishes, and declares victory once the
 * final wave has completed and no wave enemies are left.
 */
using UnityEngine;
using System.Collections;

public class Stage01 : GameEventListener
{
		public Transform blissfulGround;
		public Transform plantWithBliss;
		public AudioClip intro;
		bool won;

		bool allWavesComplete;

		public override void OnLevelStartScriptFinished ()
		{
				StartCoroutine (ShowInfo ());
		}
	
		void Start ()
		{
		}
	
		IEnumerator ShowInfo ()
		{
				// The waits add up: the first button appears 3 seconds in, the second 8 seconds
				// in.
				yield return new WaitForSeconds (3);
				GameGUIManager.instance.AddInfoButton (blissfulGround, "In this area, the ground is blissful: weapons will be boosted and the McDROID will repair and upgrade faster.");
				yield return new WaitForSeconds (5);
				GameGUIManager.instance.AddInfoButton (plantWithBliss, "Plants grow twice as fast on blissful ground.");
		}
	
		void Update ()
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
				// The won flag ensures the win is reported once, even if more kills arrive
				// afterwards.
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
				// current equals total only when the last wave completes.
				if (current == total) {						
						allWavesComplete = true;
						OnKill (null);	// the last kill may have come before this
				}
		}

		public override void OnChestOpen (Item chest)
		{
		}
}
