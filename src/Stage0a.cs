/*
 * Drives the intro stage through shuttle voice lines and decides when enemy waves begin. The wave
 * generator starts inactive and is woken once by whichever comes first: wakeUpTime seconds after
 * load, six bases holding turrets, or 500 gold after the shop module has been delivered. Mount and
 * unmount events keep a set of occupied bases, and new highs in that count play a monster growl.
 * Each voice line plays once, guarded by its own flag.
 */
using UnityEngine;
using System.Collections;

public class Stage0a : GameEventListener {
	
	public WaveGenerator waveGenerator;	
	public AudioSource monsterGrawlSource;
	public AudioClip intro;
	public AudioClip bringFruits;	
	public AudioClip bringShop;
	public AudioClip shopTilYouDrop;
	public AudioClip theyComing;
	public AudioClip didYouHearThat;
		
	bool doneBitching = false;
	bool waveGeneratorAlreadyActive = false;
	public float timeBeforeIntro = 10;
	public float wakeUpTime = 60;
	int maxTurretsMountedSoFar = 0;
	/// <summary>
	/// Holds the bases that currently have a turret; only the keys are used, and the count drives
	/// the growls and the six-turret wake-up.
	/// </summary>
	System.Collections.Generic.Dictionary<TurretBase, bool> basesWithTurret = new System.Collections.Generic.Dictionary<TurretBase, bool> ();
	bool firstGrowlDetected;
	
	bool won;
	
	#region IMPLEMENTED EVENTS
	
	public AudioClip mutationReaction1;
	public AudioClip mutationReaction2;
	public AudioClip mutationReaction3;
	public AudioClip rotReaction;
	
	bool mutationReacted1;
	bool mutationReacted2;
	bool mutationReacted3;
	bool rotReacted;
	bool sayBeingShop;
	void Start (){
		Shop.instance.shopOpen = false;
		Shuttle.instance.UpdateShopModule ();
		// The generator stays off until WakeUpWave turns it on.
		waveGenerator.gameObject.SetActive(false);
	} 

	void Update(){
		// The intro line plays after timeBeforeIntro seconds only if no turret has ever been
		// mounted.
		if (!doneBitching && maxTurretsMountedSoFar == 0 && NetworkManager.timeSinceLevelLoad > timeBeforeIntro){
			Shuttle.instance.SaySomething(intro);
			doneBitching = true;
		}
		
		if (!waveGeneratorAlreadyActive && NetworkManager.timeSinceLevelLoad > wakeUpTime){
			WakeUpWave();
		}
	}
	
	public override void OnMount(TurretBase tbase, TurretAI turret){
		// Add throws if a base is added again before OnUnmount removes it, so mounts and unmounts
		// must come in pairs.
		basesWithTurret.Add(tbase, true);
		// A growl plays only on a new high: mounting on A (1 > 0) growls; unmounting and
		// remounting A (1, not above 1) does not; then adding B (2 > 1) growls again.
		if (!waveGeneratorAlreadyActive && basesWithTurret.Count > maxTurretsMountedSoFar){
			monsterGrawlSource.Play();
			if (!firstGrowlDetected){
				firstGrowlDetected = true;
				// Waits the growl clip's length so the shuttle reacts after it ends, and only
				// after the first growl.
				StartCoroutine(HeardThat (monsterGrawlSource.clip.length));
			}
		}
		if (!waveGeneratorAlreadyActive && basesWithTurret.Count >= 6){
			WakeUpWave();
			
		}
		maxTurretsMountedSoFar = Mathf.Max (basesWithTurret.Count, maxTurretsMountedSoFar);
	}
	
	void WakeUpWave(){
		Debug.Log ("ACTIVATING WAVE");
		waveGenerator.gameObject.SetActive(true);
		waveGeneratorAlreadyActive = true;
	}
	
	IEnumerator HeardThat (float t){
		yield return new WaitForSeconds (t);
		Shuttle.instance.SaySomething (didYouHearThat);
	}
	
	public override void OnUnmount(TurretBase tbase, TurretAI turret){
		basesWithTurret.Remove(tbase);
	}

	public override void OnUpgrade(Item oldTurret, Item newTurret){
	}

	public override void OnKill(Item item){
		if (!won && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0){			
			Level.instance.WinConditionAchieved();
			won = true;
		}
	}
	
	public override void OnSpawn (Item item){	
	}
	
	public override void OnPlant(Field field, Plant plant){
	}

	public override void OnPlantMutated(Field field, Plant oldPlant, Plant newPlant){
	}

	public override void OnMutate(Item itemFrom, Item itemTo){
		// Pickups that change get the rot line once; other mutations step through three reactions,
		// one per mutation, and say nothing after the third.
		if (itemFrom as Pickup){
			if (!rotReacted){
				Shuttle.instance.SaySomething(rotReaction);
				rotReacted = true;
			}
		} else {			
			if (!mutationReacted1){
				mutationReacted1 = true;
				Shuttle.instance.SaySomething (mutationReaction1);
			} else if (mutationReacted1 && !mutationReacted2){
				mutationReacted2 = true;
				Shuttle.instance.SaySomething (mutationReaction2);
			} else if (mutationReacted2 && !mutationReacted3){
				mutationReacted3 = true;
				Shuttle.instance.SaySomething (mutationReaction3);
			}
		}
	}
	
	public override void OnPickup(Player player, TurretAI turret){
	}

	public override void OnDrop(Player player, TurretAI turret){
	}

	public override void OnPlayerCollect(Item collected, Transform collector){
	}
	
	public override void OnShuttleChange(Shuttle shuttle){
	}

	public override void OnChestOpen(Item chest){
	}

	bool allWavesComplete;
	
	public override void OnWaveStarted(int current, int total){
	}
	
	public override void OnWaveCompleted(int current, int total){
		if (current == total){					
			allWavesComplete = true;
			if (!won && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0){			
				Level.instance.WinConditionAchieved();
				won = true;
			}
		}		
	}
	#endregion
	
	public override void OnPlayerChange(Player p){
		// Gold is checked when the player changes: at 100 or more, with no shop yet, the shuttle
		// asks for the shop module once; once the shop is online, 500 gold wakes the waves.
		if (!sayBeingShop && !shopOnline && Level.instance.gold >= 100){
			Shuttle.instance.SaySomething(bringShop);
			sayBeingShop = true;
		}
		
		if (shopOnline && !waveGeneratorAlreadyActive && Level.instance.gold >= 500){
			WakeUpWave();
		}
	}
	
	bool shopOnline;
	public override void OnShuttleCollect(Item collected, Transform collector){
		// Delivering the shop module opens the shop and marks it online, which enables the
		// 500-gold wake-up above.
		if (collected.baseName == "shop module"){
			Shop.instance.shopOpen = true;
			Shuttle.instance.UpdateShopModule();
			Shuttle.instance.SaySomething(shopTilYouDrop);
			shopOnline = true;
		}		
	}

	bool chatAboutFruit;

	public override void OnSpawnFruit(Item item){
		if (!chatAboutFruit){
			Shuttle.instance.SaySomething(bringFruits);
			chatAboutFruit = true;
		}
	}
}
