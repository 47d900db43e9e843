/*
 * Runs the economy tutorial for a stage: timed info buttons for strawberries, the research chest
 * and the field, a hint to sell collected fruit at the shuttle, and a guided purchase of a laser
 * once gold and research allow it. The purchase guide is a small state machine in highlightShop,
 * highlightTab and returnToShuttle: Update switches between pointing at the shuttle and at the
 * shop shortcut, OnGUI draws a bouncing button that leads to a text bubble, and closing that
 * bubble or buying anything ends it. buyLaserTutorial keeps the guide from starting twice, and
 * each hint is gated by completedBefore.
 */
using UnityEngine;
using System.Collections;

public class Stage00b : GameEventListener
{
	
		public WaveGenerator waveGenerator;
		public AudioClip theyComing;
		bool completedBefore = false;
		public TurretBase emptyMount;
		GameGUIManager.InfoButton infoChest;
		public Plant strawberryField;
		public ResearchItem chest;
		public Texture2D economyHelp;
		public Transform bigStrawberry;
		bool infoShuttleAlreadyPressed;
		bool infoFieldAlreadyPressed;
	
		bool won;
		GameGUIManager.InfoButton infoEmptyMount;
	
		string clickVerb = "click it";
		string shopInfoMessage = "The Teleport Shopping Network will show at the bottom of your display. Open the first tab to buy weapon modules.";
		string shopInfoMessage2 = "Now click the laser module to buy.";
		
		void Start ()
		{
				useGUILayout = false;
				if (XInput.inputType == XInput.InputType.TOUCH) {
						clickVerb = "tap it";
				}
				// Unlike the first stage, completion is honoured in the editor too.
				if (LevelManager.IsLevelCompleted (Application.loadedLevelName)) {
						completedBefore = true;
				}
				if (!completedBefore) {
						GameGUIManager.instance.hideResources = true;
				}
		}
	
		public override void OnLevelStartScriptFinished ()
		{
				base.OnLevelStartScriptFinished ();
			
				if (!completedBefore) {
						StartCoroutine (ShowEconomyHelp ());
				}
		}
	
		/// <summary>
		/// Each button appears three seconds after the last; the chest hint and its extra wait are
		/// skipped when the chest is gone or already researched.
		/// </summary>
		IEnumerator ShowEconomyHelp ()
		{
				yield return new WaitForSeconds (3);
				GameGUIManager.instance.AddInfoButton (bigStrawberry, economyHelp);
				yield return new WaitForSeconds (3);
				if (chest) {
						ResearchItem research = chest.GetComponent <ResearchItem>();
						if (!research.researchDone) {
								infoChest = GameGUIManager.instance.AddInfoButton (chest.transform, "This looks like a discarded GLACeNTO research module. I wonder what's inside.");
								yield return new WaitForSeconds (3);
						}
				}
				GameGUIManager.instance.AddInfoButton (strawberryField.transform, Vector3.up * 0.5f, "Incredibly valuable strawberries are growing in this field.", 10);
		}
		bool returnToShuttle;
	
		/// <summary>
		/// While the shop highlight is active, an offset under 1 means the shop shortcut is out:
		/// the shuttle highlight is dropped and the shop highlight restarts its animation.
		/// Otherwise the shuttle is highlighted once so the player walks back to it.
		/// </summary>
		void Update ()
		{
				if (highlightShop) {
						if (Shop.instance.shopShortcutShowOffset < 1) {
								// it's open...
								if (returnToShuttle) {
										returnToShuttle = false;
										GameGUIManager.instance.Highlight (null);
										ShowShopHighlight ();
								}			
						} else {
								if (!returnToShuttle) {
										GameGUIManager.instance.Highlight (Shuttle.instance.transform);
										returnToShuttle = true;
								}						
						}
				}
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
				// The null check makes the mount hint appear on the first pickup only.
				if (infoEmptyMount == null) {// only once
						infoEmptyMount = GameGUIManager.instance.AddInfoButton (emptyMount.transform, "This thing supplies power to weapon modules, you can " + clickVerb + " to install whatever module you're carrying.", 5);
				}
		}

		public override void OnDrop (Player player, TurretAI turret)
		{
		}

		public override void OnPlayerChange (Player player)
		{
		}
	
		/// <summary>
		/// Gold changes drive both the buy tutorial and the chest reminder; each gold change at 100
		/// or more starts another delayed chest check.
		/// </summary>
		public override void OnGoldChange ()
		{
				CheckBuyTutorial ();
				if (Level.instance.gold >= 100) {
						StartCoroutine (CheckChest ());
				}
		}
	
		IEnumerator CheckChest ()
		{
				yield return new WaitForSeconds (10);
				// Ten seconds later the reminder fires at most once, and only if the chest is
				// still neither researched nor being researched and the laser is unknown.
				if (!researchHintShown && !completedBefore && chest && !chest.researchDone && !chest.researching) {
						researchHintShown = true;
						if (!ResearchResourceManager.instance.IsResearched ("laser mk1")) {
								if (infoChest != null) {
										GameGUIManager.instance.PressInfoButton (infoChest);
								}
						}
				}
		}
	
		void CheckBuyTutorial ()
		{
				// Starts once, on a first play, when gold is at least 100 and the laser is
				// researched. Without a shop nearby the shuttle is highlighted first, and Update
				// switches to the shop highlight when the shortcut opens.
				if (!buyLaserTutorial && !completedBefore && Level.instance.gold >= 100 && ResearchResourceManager.instance.IsResearched ("laser mk1")) {
						buyLaserTutorial = true;
						if (!Shop.instance.lastShop) {
								GameGUIManager.instance.Highlight (Shuttle.instance.transform);
								returnToShuttle = true;
						} else {
								ShowShopHighlight ();
						}
				}
		}
		bool buyLaserTutorial;
	
		bool researchHintShown;
	
		bool needMoreTurrets;
	
		public override void OnWaveStarted (int current, int total)
		{
				// From the second wave on, this runs until at least one turret exists; with none
				// it tries again next wave. Exactly one turret gives the "keep buying" hint.
				if (current > 1 && !needMoreTurrets && !completedBefore) {
						TurretAI[] turrets = FindObjectsOfType (typeof(TurretAI)) as TurretAI[];
						if (turrets.Length > 0) {
								needMoreTurrets = true;
								if (turrets.Length < 2) {
										var s = GameGUIManager.instance.AddInfoButton (emptyMount.transform, "Don't stop buying lasers, you'll need the firepower.", 5);
										GameGUIManager.instance.PressInfoButton (s);
								}
						}
				}
		}

		bool allWavesComplete;

		public override void OnWaveCompleted (int current, int total)
		{
				if (current == total) {					
						allWavesComplete = true;
						// The win needs the last wave finished and no enemies left; if any remain,
						// OnKill declares it later.
						if (!won && allWavesComplete && Level.instance.GetWaveEnemyCount () == 0) {
								Level.instance.WinConditionAchieved ();
								won = true;
						}
				}
		}

		bool chestDone;
	
		public Transform chestWasHere;
		public override void OnChestOpen (Item chest)
		{
				// Runs once per play: the chest hint is cleared and the buy tutorial is retried
				// after the research menu, since research may have just made the laser available.
				if (!completedBefore && !chestDone) {
						chestDone = true;
						if (infoChest != null) {
								infoChest.Clear ();
						}
						StartCoroutine (ShowChestInfoAfter ());
				}
		}
	
		IEnumerator ShowChestInfoAfter ()
		{
				// wait for research menu
				while (Time.timeScale < 1f) {
						yield return null;
				}
				yield return new WaitForSeconds (3);
				CheckBuyTutorial ();
		}
	
		public override void OnPlayerCollect (Item collected, Transform collector)
		{
				// Picking up a strawberry also triggers the fruit hint, which still shows only if
				// none has been shown or delivered.
				if (collected.baseName == "Strawberry GFX") {
						StartCoroutine (ShowFruitInfo (collected));
				}
		}
	
		bool fruitSpawnShown;

		public override void OnShuttleCollect (Item collected, Transform collector)
		{
				if (collected.baseName == "Strawberry GFX") {
						// Once a strawberry reaches the shuttle, pending fruit hints are
						// suppressed.
						fruitSpawnShown = true;
				}
		}
	
		public override void OnShuttleChange (Shuttle shuttle)
		{
		}

		public override void OnSpawnFruit (Item item)
		{
				if (!fruitSpawnShown && !completedBefore) {
						StartCoroutine (ShowFruitInfo (item));
				}
		}
	
		IEnumerator ShowFruitInfo (Item item)
		{
				yield return new WaitForSeconds (2);
				// After two seconds the fruit may have been collected or destroyed, so the hint is
				// added only if it still exists, is active and no hint was shown meanwhile.
				if (item && item.gameObject.activeInHierarchy && !fruitSpawnShown) {
						var strawberrySpawn = GameGUIManager.instance.AddInfoButton (item.transform, "A juicy strawberry, the galaxy's most valuable produce. You can sell this if you take it back to the shuttle.");
						GameGUIManager.instance.PressInfoButton (strawberrySpawn);
						fruitSpawnShown = true;
				}
		}
	
		public override void OnSpawnResource (Pickup p)
		{
		}
	
		#region HIGHLIGHT SHOP
	
		bool highlightShop;
		bool highlightTab;
	
		public void ShowShopHighlight ()
		{
				highlightShop = true;
				// The start time is the zero point for the bounce and expand curves in OnGUI;
				// resetting it replays the animation.
				shopHighlightStart = NetworkManager.time;
		}
	
		public void ShowTabHighlight ()
		{
				highlightTab = true;
				tabHighlightStart = Time.realtimeSinceStartup;
		}
		float shopHighlightStart;
		float tabHighlightStart;
	
		public void OnGUI ()
		{
				
				if (highlightShop) {
						// The button is drawn only while a shop is present to anchor it.
						if (Shop.instance.lastShop) {
								Matrix4x4 gui_matrix = GUI.matrix;
								Rect buttonRect = Shop.instance.ShopShortcutRect ();
				
								// position above shop button
								buttonRect.y -= 3 * buttonRect.height / 4;
								GUI.skin = ObjectManager.instance.skin;
				
								// The bounce curve gives a fraction of the button height, moving
								// it further up over time.
								buttonRect.y -= GameGUIManager.instance.bounceForAttention.Evaluate (NetworkManager.time - shopHighlightStart) * buttonRect.height;
				
								float scale = GameGUIManager.instance.infoButtonExpandCurve.Evaluate (NetworkManager.time - shopHighlightStart);
								GUIUtility.ScaleAroundPivot (new Vector2 (scale, scale), buttonRect.center);
								
								if (GUI.Button (buttonRect, GameGUIManager.instance.infoButtonTex, GUI.skin.GetStyle ("zoom info button"))) {
										// accept
										highlightShop = false;
										ShowTabHighlight ();
								}
				
								// Restores the matrix so the scaling does not affect later GUI
								// drawing.
								GUI.matrix = gui_matrix;
						}
				}
		
				if (highlightTab) {
						GUI.depth = 0;
						Rect buttonRect = Shop.instance.ShopShortcutRect ();
						string txt = shopInfoMessage;
						// With a category open the bubble moves up one button height and gives the
						// second instruction.
						if (Shop.instance.selectedCategory != null) {
								// already open, words are different...
								buttonRect.y -= buttonRect.height;
								txt = shopInfoMessage2;
						}
		
						Rect rect = XGUI.GScale (GameGUIManager.instance.zoomInfoBox);
						rect.x = buttonRect.x + (buttonRect.width / 2) - (rect.width / 2);
						// Puts the bubble's bottom above the button's centre, leaving room for the
						// tail scaled by the GUI scale.
						rect.y = buttonRect.y + (buttonRect.height / 2) - (rect.height) - (GameGUIManager.instance.zoomInfoTailRect.height * XGUI.gscale);
						// Only the left edge is clamped to the screen.
						if (rect.x < 0) {
								rect.x = 0;
						}
						GUI.skin = ObjectManager.instance.skin;
						GUIStyle style = GUI.skin.GetStyle ("zoom info text");
						GUI.Label (rect, txt, style);
		
						float bottom = rect.height - style.border.bottom + style.border.top - 4;
		
						Rect tailRect = XGUI.GScale (GameGUIManager.instance.zoomInfoTailRect);
						tailRect.x = buttonRect.x + (buttonRect.width / 2) - (tailRect.width / 2) + GameGUIManager.instance.zoomInfoTailRect.x;
						tailRect.y = rect.y + bottom + GameGUIManager.instance.zoomInfoTailRect.y;
						GUI.DrawTexture (tailRect, GameGUIManager.instance.zoomInfoBoxTail);
		
						Rect closeRect = XGUI.GScale (GameGUIManager.instance.infoZoomCloseRect);
						closeRect.x += rect.x;
						closeRect.y += rect.y;
						// Closing the bubble ends the whole guide; setting buyLaserTutorial stops
						// CheckBuyTutorial from starting it again.
						if (XGUI.Button (closeRect, string.Empty, GUI.skin.GetStyle ("zoom close button"))) {
								// accept
								highlightTab = false;
								highlightShop = false;
								GameGUIManager.instance.Highlight (null);
								buyLaserTutorial = true;
						}
				}
		}
	
		public override void OnPurchase (Shop.Purchaseable p)
		{
				// Any purchase ends the guide the same way as closing the bubble.
				highlightTab = false;
				highlightShop = false;
				GameGUIManager.instance.Highlight (null);
				buyLaserTutorial = true;
		}
	
		#endregion
}
