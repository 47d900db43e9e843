/*
 * Runs the shuttle-escape level. Gameplay objects stay hidden until the intro line plays. Opening
 * the last gate highlights the shuttle and starts a takeoff countdown, and when that countdown
 * runs out the level is won. Update drives the countdown display and drops the highlight once the
 * player is near the shuttle. OnKill offers a second win route after the final wave, once no
 * enemies are left.
 */
using UnityEngine;

public class Stage3 : GameEventListener {
	
	public GameObject[] activateWhenIntroOver;
	
	public AudioClip intro;
	
	private bool winTriggered = false;
	
	

	private bool startCountdown = false;
	/// <summary>
	/// Network time at which the last gate first opened; Update measures the countdown from it.
	/// </summary>
	private float countdownStart = 0f;
	public float countDown = 240f;
	public Gate lastGate;

	private bool shuttleHighlight = false;
	public float distanceToShuttleWhereHighlightOFF = 25f;
	public AudioClip uhohTheyFoundMe;
	public AudioClip missionAccomplished;

	private bool won = false;
	
	#region implemented abstract members of GameEventListener
	public override void OnLevelStartScriptFinished ()
	{
		Shuttle.instance.SaySomething (intro);
		foreach(GameObject i in activateWhenIntroOver){
			i.SetActive(true);
		}
	}
	#endregion
	private void Start ()
	{
		// Hidden here so OnLevelStartScriptFinished can reveal them when the intro ends.
		foreach(GameObject i in activateWhenIntroOver){
			i.SetActive(false);
		}
	}
	
	// Update is called once per frame
	private void Update () {
		if(startCountdown && !winTriggered){
			if(NetworkManager.time - countdownStart > this.countDown){
				GameGUIManager.instance.HideCountdown();
				winTriggered = true;
				Level.instance.WinConditionAchieved();
			} else {
				// Shows whole seconds left, rounded down. With start 100, countDown 240 and now
				// 130.4, this gives floor(209.6) = 209.
				GameGUIManager.instance.SetCountdown("Takeoff: "+Mathf.FloorToInt (countdownStart+this.countDown - NetworkManager.time));
			}
		}
		if(shuttleHighlight){
			// Compares squared distances, so the 25-unit default becomes 625 and no square root is
			// needed.
			if((Player.me.transform.position - Shuttle.instance.transform.position).sqrMagnitude < distanceToShuttleWhereHighlightOFF * distanceToShuttleWhereHighlightOFF){
				shuttleHighlight = false;
				GameGUIManager.instance.Highlight(null);
			}
		}
	}
	
	public void OnGateOpen(Gate g){
		Debug.Log ("GATE OPEN: "+g);
		// Gates are matched by layer name rather than by reference, so any gate sharing the last
		// gate's layer counts. The countdown starts only once, but each match re-applies the
		// highlight.
		if(g.layerName == lastGate.layerName){
			shuttleHighlight = true;
			GameGUIManager.instance.Highlight(Shuttle.instance.transform);
			if(!startCountdown){
				countdownStart = NetworkManager.time;
				startCountdown = true;
				Shuttle.instance.SaySomething(uhohTheyFoundMe);
			}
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
		if(!won && allWavesComplete && Level.instance.GetWaveEnemyCount () ==0){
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
	#endregion
	
	#region implemented abstract members of GameEventListener
	public override void OnPlayerChange (Player player)
	{
		
	}
	#endregion
	#region implemented abstract members of GameEventListener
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
	#endregion
	public override void OnChestOpen (Item chest)
	{

	}
}
