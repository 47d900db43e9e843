/*
 * Turns mouse or touch input into player commands each frame. For touch, Update assigns fingers to
 * a move slot and a fire slot. LateUpdate sets the GUI scale and then runs MouseLateUpdate or
 * TouchLateUpdate, which raycast from the screen, send XOnMouseDown and XOnMouseUp to hit
 * rigidbodies, and tell Player.me to navigate, attack or attack the ground. Receivers of those
 * messages report back through interactLock and interactStats; both are reset before sending and
 * read right after. The mouse path also serves objects that registered during the frame through
 * AddInteractable and AddLockable, choosing the nearest of each.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class Interaction : MonoBehaviour
{
	public Color glowColour;
	public Color nearestGlowColour;
	public Color fieldGlowColour;
	public Color nearestFieldGlowColour;
	public Color enemyGlowColour;
	
	public float UICullDistance = 7;
	public float UIInteractDistance = 4;
	public float repairDistance = 4;
	
	[System.Serializable]
	public class FontReplacement {
		public Font largeFont;
		public Font smallFont;
	}

	public static Interaction _instance;
	public static Interaction instance {
		get {
			if(!_instance){
				_instance = FindObjectOfType(typeof(Interaction)) as Interaction;				
			}		
			return _instance;
		}
	}
	
	
   	public AnimationCurve touchInputCurve;
	
	public bool CullUI(Transform t){
		return CullUI(t, 1);
	}
	/// <summary>
	/// Returns true, meaning hide, when there is no local player or the target is farther than
	/// UICullDistance*size; with the default 7, a size of 2 hides the UI beyond 14 units.
	/// </summary>
	public bool CullUI(Transform t, float size){
		if(!Player.me) return true;
		if(Vector3.Distance(Player.me.transform.position, t.position) > UICullDistance*size) return true;
		return false;
	}

	/// <summary>
	/// Unlike CullUI, the interact range is not scaled by size, and an inactive player can never
	/// interact.
	/// </summary>
	public bool CanInteract(Transform t){
		if(!Player.me) return false;
		if(!Player.me.gameObject.activeInHierarchy) return false;
		if(Vector3.Distance(Player.me.transform.position, t.position) > UIInteractDistance) return false;
		return true;
	}
	
	public float GUIFade(Transform t){
		return GUIFade(t, 1);
	}
	/// <summary>
	/// Size is raised to at least 1, and alpha is size*UICullDistance/(d-3)-0.8 clamped to 0..1,
	/// where d is the camera distance. With defaults and d = 10 this gives 7/7-0.8 = 0.2; it
	/// reaches full opacity at about d = 6.9 and zero at about d = 11.75.
	/// </summary>
	public float GUIFade(Transform t, float size){
		if(!Camera.main) return 0;
		if(size < 1f) size = 1f;

		return Mathf.Clamp((size*UICullDistance/(Vector3.Distance(Camera.main.transform.position, t.position)-3))-0.8f, 0, 1);
	}
	
	
	public enum Mode
	{
		Default,
		Move,
		DragCamera,
		WheelCamera,
		OverUI,
		Sell,
		Shop,
		Action,
		Any,
		Mixer,
		Bag
	}
	
	Mode _mode;
	public Mode oldMode;
	public static bool isInGUI;
	
	/// <summary>
	/// oldMode changes only when the value actually changes, so setting the same mode twice still
	/// leaves the earlier mode available to LastMode.
	/// </summary>
	public Mode mode {
		get { return _mode; }
		set {
			if (_mode != value) {
				oldMode = _mode;
			}
			_mode = value;
		}
	}
	
	/// <summary>
	/// Writes _mode directly so oldMode is kept; calling this twice does not toggle back.
	/// </summary>
	public void LastMode() {
		_mode = oldMode;
	}
	
	public RaycastHit targetHit;
	public RaycastHit controlHit;
	public Rigidbody targetRigidbody;
	public Collider targetCollider;
	public bool targetGround;
	public bool controlTargetGround;
	public bool debug;
	[HideInInspector]
	public TurretAI targetTurret;

	
	// TOUCH CONTROLS
	// Move and fire control
	internal float touchOffsetSize = 20;
	public float touchZoomSpeed = 1;
	public float camRotSpeed = 500;
	internal Rigidbody mouseOverTarget;
	/// <summary>
	/// -1 marks a free slot; otherwise this holds the fingerId that Update tracks for that role.
	/// </summary>
	int moveTouchID = -1;
	int fireTouchID = -1;
	internal bool commandAttackDown = false;
	internal bool touchControls = false;
	internal bool menuOpenTouch = false;
	internal bool attackGroundDown = false;
	internal Touch moveTouch;
	internal Touch fireTouch;
   	internal Touch controlTouch;
	internal bool moveTouchSet;
	internal bool fireTouchSet;
	internal bool controlTouchSet;
	internal bool attackGround;
	internal bool interactLock;
	internal Stats interactStats;
	GameObject turretRange;
	public GameObject turretRangePrefab;
	
	public LayerMask notPlayerMask;
	public LayerMask touchInteractionMask;
	public LayerMask touchMoveMask;
	/// <summary>
	/// Screen-space offsets scaled by touchOffsetSize; each new touch is also raycast from these
	/// points so slightly missed taps still find a target.
	/// </summary>
	public Vector2[] touchOffsetPoints;
	private int groundLayer;

	internal bool forceAttack;
	public Vector3 targetPoint;
	List<Transform> interactableTransforms = new List<Transform>();
	List<Transform> interactableFields = new List<Transform>();
	List<Stats> interactableEnemies = new List<Stats>();
	
	/// <summary>
	/// Set by StartTurretDrag: the turret follows the pointer until the next press begins.
	/// </summary>
	bool targetTillMouseDown;
	LineRenderer targetLine;
	public LineRenderer targetLinePrefab;
	
	Rigidbody lastRigidbody;
	
	public FontReplacement[] fontReplacements;
	
	
	
	void Start ()
	{
		if(!Application.isPlaying) return;
		
		groundLayer = LayerMask.NameToLayer("GROUND");
		// Ties the tap-sampling radius to screen width: 1024 pixels wide gives 20.48 pixels.
		touchOffsetSize = Screen.width/50f;

	   	if (Screen.height < 768) {
			ObjectManager.instance.skin = ObjectManager.instance.skinSmall;
		}

	}
	
	public void CommandAttack(Stats stats){
		CommandAttack (stats, true);
	}
	
   	/// <summary>
   	/// Sets interactStats, targetHit and targetRigidbody before looking for a collider, so these
   	/// stay set even when none is found. The local targetCollider is separate from the field with
   	/// the same name, which this method leaves unchanged.
   	/// </summary>
   	public void CommandAttack (Stats stats, bool hit)
   	{  	
		if (stats.invulnerable) 
			return;

		interactStats = stats;
		
		// Copies controlHit, which the hit paths set before sending XOnMouseDown, so that hit is
		// the click that led here.
		targetHit = controlHit;

		targetRigidbody = stats.rigidbody;
		// Find nearest rigidbody
	   	Collider targetCollider = null;

	   	// Grab first collider
		Collider[] colliders = stats.GetComponentsInChildren<Collider>();
		// Picks the non-trigger collider with an attached rigidbody whose bounds centre is nearest
		// the click point; colliders 1000 or more units away are never picked.
		float dist = 1000f;
		for (int i = 0; i < colliders.Length; i++) {
			if (!colliders[i].isTrigger && colliders[i].attachedRigidbody) {
				float cdist = (colliders[i].bounds.center - controlHit.point).magnitude;
				if (cdist < dist) {
					targetCollider = colliders[i];
					dist = cdist;
				}
			}
		}

	   	if (targetCollider == null)
			return;
		// Command player to attack
		bool didCommand = Player.me.CommandAttack(targetCollider, targetCollider.bounds.center, stats);
		if (didCommand) {
			// The Lock Target path passes false, because controlHit then holds an older hit rather
			// than a point on this target.
			if(hit) Highlight.instance.Attack(controlHit.point);
			commandAttackDown = true;
		}
	}
	
	void LateUpdate ()
	{  
		if(!Application.isPlaying) return;
		
		// SUPPORT OLD-SCHOOL
		float gscale = Screen.width/(float)1024;
		float gscaleY = Screen.height/(float)768;
		XGUI.xoffset = 0;
		float maxscale = 1;
		if(XInput.inputType == XInput.InputType.TOUCH)
			maxscale = 2;
		if (gscaleY < gscale) gscale = gscaleY;
		gscale *= 0.75f;
		if(gscale > maxscale) gscale = maxscale;
		XGUI.xoffset = (Screen.width-(1024*gscale))/2;
		XGUI.gscale = gscale;
		XGUI.targetWidth = 1024;
		
		
	   	// Update input position and other things
	   	if (!Camera.main) 
		{
			// won't have a valid raycast camera on server
			return;
		}
		
		// These flags count only for the current frame; they stay set only if something sets them
		// again after this point.
		commandAttackDown = false;
		targetRigidbody = null;
	   		
		// With no living, active player, ground attack is dropped and registrations are discarded
		// so they do not pile up.
		if (!Player.me || Player.me.dead || !Player.me.gameObject.activeInHierarchy) 
		{
			attackGroundDown = false;
			attackGround = false;
			interactableTransforms.Clear();	//only the mouse reads what registered this frame
			interactableFields.Clear();
			interactableEnemies.Clear();
			return;
		}
		
		if(XInput.inputType == XInput.InputType.MOUSE)
		{
			MouseLateUpdate();
		}
		else
		{
			TouchLateUpdate();
			// The touch path never picks the nearest interactable, so this frame's registrations
			// are simply thrown away.
			interactableTransforms.Clear();	//only the mouse reads what registered this frame
			interactableFields.Clear();
			interactableEnemies.Clear();
		}
	}
	
	
	Vector3 moveStartPos;
	Vector3 moveToPos;
	Vector3 lookStartPos;
	Vector3 lookStartPoint;
	Vector3 lookToPos;
	Vector3 lookInertia;
	
	public void TouchLateUpdate(){
	   	// Interact with the ground/other characters	   			
		menuOpenTouch = false;
		if (!isInGUI) 
		{
			attackGroundDown = false;

		   	// Turret drag: the first stage waits for a new touch to begin. After that, while the
		   	// move finger is tracked, the turret aims at the ground under it. The drag ends on the
		   	// frame that finger lifts (Update has cleared its ID) or when no move finger is
		   	// reported.
		   	if (targetTurret) 
			{
			   	if (targetTillMouseDown)
				{
					if(moveTouch.phase == TouchPhase.Began)
						targetTillMouseDown = false;
				}
				else if(moveTouchSet)
				{
				   	Ray mouseRay = Camera.main.ScreenPointToRay(moveTouch.position);			   		
					RaycastHit checkHit = new RaycastHit();
					if (Physics.Raycast(mouseRay, out checkHit, 1000f, touchMoveMask)) {
							targetTurret.CommandAttack(null, checkHit.point);
						}

					if(moveTouchSet && moveTouchID == -1)
						targetTurret = null;
				}
				else
				{
					targetTurret = null;
				}
				
			}
			else 
			{
				bool switchingFireTouch = false;
				
				XInput.input = Vector2.zero;
				if(moveTouchSet){
					
					// Set with a cleared ID means the finger ended this frame, so movement stops.
					if (moveTouchID == -1) {
						Player.me.StopMoving();
					} else {
						bool moveTouchDown = moveTouch.phase == TouchPhase.Began;
						Ray mouseRay = Camera.main.ScreenPointToRay(moveTouch.position);
					   	RaycastHit checkHit = new RaycastHit();					
						// A held finger steers continuously; moveTouchDown is false here, so the
						// ternary always chooses touchMoveMask.
						if(!moveTouchDown){
							// Hold to navigate
							if (Physics.Raycast(mouseRay, out checkHit, 1000f, moveTouchDown ? touchInteractionMask : touchMoveMask)) {
								Player.me.NavigateTo(checkHit.point, true);
							}
						} else {						   	
							bool hit = false;
							// Check for rigidbodies
							for (int i=0;i<touchOffsetPoints.Length;i++) {
								Vector2 off = touchOffsetSize * touchOffsetPoints[i];
							   	Ray offsetRay = Camera.main.ScreenPointToRay(moveTouch.position + off);
							   	RaycastHit hit2 = new RaycastHit();
								
								if (Physics.Raycast(offsetRay, out hit2, 1000f, moveTouchDown ? touchInteractionMask : touchMoveMask)) {
									Rigidbody r = hit2.collider.rigidbody;
									if (!r)
										r = hit2.collider.attachedRigidbody;								

									if(!hit)
									{
										checkHit = hit2;
										hit = true;
										mouseRay = offsetRay;
									}								
									
									// Every rigidbody hit gets a simulated click; a receiver can
									// claim the tap through interactLock or pick a target through
									// interactStats.
									if(r){
										interactLock = false;
										interactStats = null;
										controlHit = hit2;

										// When mouse went down and comes up at the same place, we do an interact...									
										r.SendMessage("XOnMouseDown",SendMessageOptions.DontRequireReceiver);
										r.SendMessage("XOnMouseUp",SendMessageOptions.DontRequireReceiver);
										
										
										// A claimed tap frees the move slot, so this finger
										// neither navigates nor fires.
										if (interactLock){
											moveTouchID = -1;
											moveTouchSet = false;
											break;
										}
										else if (!fireTouchSet && interactStats != null && Player.me.currentTurret != null && Player.me.currentTurret.weapon != null && (Player.me.currentTurret.weapon.affect & (1<<interactStats.gameObject.layer)) != 0) {
											fireTouchID = moveTouchID;
											moveTouchID = -1;
											fireTouch = moveTouch;
											moveTouchSet = false;
											fireTouchSet = true;
											switchingFireTouch = true;
											targetHit = hit2;
											targetCollider = hit2.collider;
											targetRigidbody = r;
											break;
										}
									}
									
								}
							}
							
							if(hit && moveTouchSet){
								controlHit = checkHit;
								// If the first hit is not ground, the same ray is cast again with
								// touchMoveMask so the player walks to the ground it reaches.
								if(checkHit.collider && checkHit.collider.gameObject.layer != groundLayer){
									if (Physics.Raycast(mouseRay, out checkHit, 1000f, touchMoveMask)) {
										Player.me.NavigateTo(checkHit.point);
									}
								} else {
									Player.me.NavigateTo(checkHit.point);
								}
							}
							
						}
						
					}
				}				
				
				if(fireTouchSet) {					
					// keep last target if switching
					if(!switchingFireTouch){
						
						if (fireTouchID == -1) 
						{						   
							if(attackGround){
								attackGround = false;
								Player.me.StopAttacking();
							}
						} 
						else if(fireTouch.phase != TouchPhase.Began )
						{
						   	// Maintain obj target/att ground
						   	Ray mouseRay = Camera.main.ScreenPointToRay(fireTouch.position);			   			
							RaycastHit checkHit = new RaycastHit();
							if (Physics.Raycast(mouseRay, out checkHit, 1000f, touchInteractionMask|touchMoveMask)) {
								Rigidbody r = checkHit.collider.rigidbody;
								if (!r)
									r = checkHit.collider.attachedRigidbody;						

								// Try to acquire enemy rigidbody target
								if (r && targetCollider != checkHit.collider && Player.me.CanAttack(checkHit.collider.transform)) {
									targetCollider = checkHit.collider;
									Player.me.currentTurret.CommandAttack(targetCollider, checkHit.point);
									targetRigidbody = r;
								}
								
							   	attackGround = true;
								targetHit = checkHit;
								Player.me.UpdateAttackGround(targetHit.point);
							}
						}
						else
						{							
							bool hit = false;
						   	// Check for rigidbodies
						   	RaycastHit hit2 = new RaycastHit();
						   	// Same offset sampling as the move finger; the search stops at the
						   	// first rigidbody that either claims the tap or is on a layer the
						   	// weapon affects.
						   	for (int i=0;i<touchOffsetPoints.Length;i++) {
								Vector2 off = touchOffsetSize * touchOffsetPoints[i];
							   	Ray mouseRay = Camera.main.ScreenPointToRay(fireTouch.position + off);
								   			
								if (Physics.Raycast(mouseRay, out hit2, 1000f, touchInteractionMask)) {
									Rigidbody r = hit2.collider.rigidbody;
									if (!r)
										r = hit2.collider.attachedRigidbody;								
									if(r){
										interactLock = false;
										interactStats = null;

										controlHit = hit2;

										// When mouse went down and comes up at the same place, we do an interact...										
										r.SendMessage("XOnMouseDown",SendMessageOptions.DontRequireReceiver);
										r.SendMessage("XOnMouseUp",SendMessageOptions.DontRequireReceiver);
										
										
										if (interactLock){
											fireTouchID = -1;
											fireTouchSet = false;
											hit = true;
											break;
											
										}
										else if (interactStats != null && Player.me.currentTurret != null && Player.me.currentTurret.weapon != null && (Player.me.currentTurret.weapon.affect & (1<<interactStats.gameObject.layer)) != 0) {
											
											targetCollider = hit2.collider;
											targetRigidbody = r;
											attackGround = true;
											attackGroundDown = true;
											targetHit = hit2;
											Player.me.AttackGround(targetHit.point);

											hit = true;
											break;
										}

										
									}

								}
							}
							
						   	// Maintain ground target
							if (!hit) {
							   	Ray mouseRay = Camera.main.ScreenPointToRay(fireTouch.position);			   			
								if (Physics.Raycast(mouseRay, out hit2, 1000f, touchInteractionMask)) {
									attackGround = true;
									attackGroundDown = true;
									targetHit = hit2;
									Player.me.AttackGround(targetHit.point);								
								   	targetCollider = targetHit.collider;
								}
							}
								
						}
					}
				}
				else if (attackGround) {
					attackGround = false;
					Player.me.StopAttacking();
				}
			}
		}
		
		// Cleared every frame, so it must be set again before LateUpdate to block world input.
		isInGUI = false;		
		
	}
	
	public void MouseLateUpdate(){
	   	// Interact with the ground/other characters	   		
		if (!isInGUI) 
		{
			attackGroundDown = false;
			mouseOverTarget = null;
		   	if (targetTurret) 
			{
				// In the waiting stage the turret follows the cursor, and the press that comes
				// next only ends that stage. After it, holding the button keeps aiming, and
				// letting go clears targetTurret.
				if(targetTillMouseDown && XInput.GetMouseButtonDown(0))
				{
					targetTillMouseDown = false;
				}
				else if (targetTillMouseDown || XInput.GetMouseButton(0)) 
				{
				   	Ray mouseRay = Camera.main.ScreenPointToRay(XInput.mousePosition);			   		
					RaycastHit checkHit = new RaycastHit();
					if (Physics.Raycast(mouseRay, out checkHit, 1000f, touchMoveMask)) {
							targetTurret.CommandAttack(null, checkHit.point);
						}
					
					if(XInput.GetMouseButtonUp(0))
						targetTurret = null;
				}
				else
				{
				   	
					targetTurret = null;
				}
			}
			else 
			{
				
				if (XInput.GetMouseButton(0)) 
				{
				   	Ray mouseRay = Camera.main.ScreenPointToRay(XInput.mousePosition);
				   	RaycastHit checkHit = new RaycastHit();
					if (Physics.Raycast(mouseRay, out checkHit, 1000f, touchInteractionMask|touchMoveMask)) 
					{
						Rigidbody r = checkHit.collider.rigidbody;
						if (!r)
							r = checkHit.collider.attachedRigidbody;						

						mouseOverTarget = r;

					   	// On the press frame a rigidbody gets a simulated click. Unless a receiver
					   	// claims it, the hit point becomes a ground attack.
					   	if (XInput.GetMouseButtonDown(0)) 
						{
							targetCollider = null;

							if(r){
								interactLock = false;
								interactStats = null;
								controlHit = checkHit;
							
								// When mouse went down and comes up at the same place, we do an interact...								
								r.SendMessage("XOnMouseDown",SendMessageOptions.DontRequireReceiver);
								r.SendMessage("XOnMouseUp",SendMessageOptions.DontRequireReceiver);
								
								
								if (interactLock){
									
								}
								else
								{
									if (interactStats != null) {
										targetCollider = targetHit.collider;
										targetRigidbody = r;
									}
									attackGround = true;
									attackGroundDown = true;
									targetHit = checkHit;
									Player.me.AttackGround(targetHit.point);
								}
								
							}
							else
							{
								targetHit = checkHit;
								// bludgeon is considered a weapon, Player.me
								if (Player.me.currentTurret != null || Player.me.multiTurret > 0) {
									attackGround = true;
									attackGroundDown = true;
									Player.me.AttackGround(targetHit.point);									
								}
							}
						} 
						else //get on-going Obj
						{							
						   	// While held, the target is switched to a new collider only if the
						   	// weapon affects that collider's layer; the aim point follows the
						   	// cursor in every case.
						   	if (r && targetCollider != checkHit.collider && Player.me.currentTurret != null && Player.me.currentTurret.weapon != null && (Player.me.currentTurret.weapon.affect & (1<<checkHit.collider.gameObject.layer)) != 0)
							{
								targetCollider = checkHit.collider;
								Player.me.currentTurret.CommandAttack(targetCollider, checkHit.point);
								targetRigidbody = r;
							}

						   	targetHit = checkHit;
							if(attackGround) Player.me.UpdateAttackGround(targetHit.point);
						}
					}
				}
				else 
				{
									
					// On release any attack stops, and a hover raycast still fills
					// mouseOverTarget.
					if(attackGround){
						Player.me.StopAttacking();
						attackGround = false;
					}

					{
						Ray mouseRay = Camera.main.ScreenPointToRay(XInput.mousePosition);
						RaycastHit checkHit = new RaycastHit();
						if (Physics.Raycast(mouseRay, out checkHit, 1000f, touchInteractionMask)) {
							
							Rigidbody r = checkHit.collider.rigidbody;
							if (!r)
								r = checkHit.collider.attachedRigidbody;						
							mouseOverTarget = r;							
						}
					}
				}
			}
		}


		// True only on the frame Lock Target picks an enemy.
		forceAttack = false;
		
		Vector3 playerPos = Player.me.transform.position;
		Transform t = null;
		// The nearest registered object within 100 units is chosen, and destroyed entries are
		// skipped; with objects at 3 and 5 units, the one at 3 is used. Pressing Interact clicks
		// it; otherwise it is only highlighted.
		float closest = 100f;
		if(Input.GetButtonDown("Interact")){
			for(int i = 0; i < interactableTransforms.Count; i++){
				if(!interactableTransforms[i]) continue;
				float dist = (interactableTransforms[i].position-playerPos).magnitude;
				if(dist < closest){
					t = interactableTransforms[i];
					closest = dist;
				}
			}
			if(t) t.SendMessage("XOnMouseUp");
		} else {
			for(int i = 0; i < interactableTransforms.Count; i++){
				if(!interactableTransforms[i]) continue;
				float dist = (interactableTransforms[i].position-playerPos).magnitude;
				if(dist < closest){
					t = interactableTransforms[i];
					closest = dist;
				}
			}
			if(t) t.SendMessage("IncreaseGlow", false);
		}
		// A fresh list each frame means objects have to call AddInteractable every frame before
		// this runs.
		interactableTransforms = new List<Transform>();

		// Fields
		t = null;
		closest = 100f;
		// Fields use the same nearest-within-100 rule but are triggered by the Plant button.
		if(Input.GetButtonDown("Plant")){
			for(int i = 0; i < interactableFields.Count; i++){
				if(!interactableFields[i]) continue;
				float dist = (interactableFields[i].position-playerPos).magnitude;
				if(dist < closest){
					t = interactableFields[i];
					closest = dist;
				}
			}
			if(t) t.SendMessage("XOnMouseUp");
		} else {
			for(int i = 0; i < interactableFields.Count; i++){
				if(!interactableFields[i]) continue;
				float dist = (interactableFields[i].position-playerPos).magnitude;
				if(dist < closest){
					t = interactableFields[i];
					closest = dist;
				}
			}
			if(t) t.SendMessage("IncreaseGlow", false);
		}
		interactableFields = new List<Transform>();
		
		
		// Enemies
		Stats s = null;
		closest = 100f;
		if(Input.GetButtonDown("Lock Target")){
			for(int i = 0; i < interactableEnemies.Count; i++){
				if(!interactableEnemies[i]) continue;
				float dist = (interactableEnemies[i].transform.position-playerPos).magnitude;
				if(dist < closest){
					s = interactableEnemies[i];
					closest = dist;
				}
			}
			if(s){
				// Passes hit false so no attack marker is drawn at the unrelated controlHit.
				CommandAttack(s, false);
				forceAttack = true;
			}
		} else {
			for(int i = 0; i < interactableEnemies.Count; i++){
				if(!interactableEnemies[i]) continue;
				float dist = (interactableEnemies[i].transform.position-playerPos).magnitude;
				if(dist < closest){
					s = interactableEnemies[i];
					closest = dist;
				}
			}
			if(s) s.HighlightLockable();
		}
		interactableEnemies = new List<Stats>();

		isInGUI = false;		
		
	}
	
	/// <summary>
	/// A null turret is ignored, leaving any drag in progress untouched.
	/// </summary>
	public void StartTurretDrag(TurretAI t)
	{
	   	if (t == null) {
			return;
		}
		targetTurret = t;
		targetTillMouseDown = true;		
	}
	
	/// <summary>
	/// Field instances go to their own list so Plant and Interact reach different objects.
	/// </summary>
	public void AddInteractable(MonoBehaviour b){
		if(b is Field)
			interactableFields.Add(b.transform);
		else
			interactableTransforms.Add(b.transform);
	}
	
	public void AddLockable(Stats s){
		interactableEnemies.Add(s);
	}
	
	void Update ()
	{
	   	// Update input position and other things
	   	if (!Camera.main) {
			// won't have a valid raycast camera on server
			return;
		}
		
		// STOP INTERACTING IF LEVEL HAS ENDED
		if(Level.instance && Level.instance.Ended()) return;
		
	   	if (XInput.inputType == XInput.InputType.TOUCH)
		{
			// The flags are rebuilt from this frame's touches. A finger that ended is still
			// delivered once with its slot cleared, so LateUpdate sees its final phase.
			moveTouchSet = false;
			fireTouchSet = false;
			XInput.fireDown = false;
				
			for (int i = 0; i < Input.touchCount; i++) 
			{
				Touch t = Input.touches[i];

			   	// A new finger takes the move slot if it is free, otherwise the fire slot; while
			   	// both are held, extra fingers are ignored.
			   	if (t.phase == TouchPhase.Began) 
				{
				   	// Move touch?
					if (moveTouchID == -1) {
						moveTouchID = t.fingerId;
						moveTouch = t;
						moveTouchSet = true;
						XInput.fireDown = true;
					} else if (fireTouchID == -1) {
						fireTouchID = t.fingerId;
						fireTouch = t;
						fireTouchSet = true;
						XInput.fireDown = true;
					}
				} 
				else if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) 
				{
				   	if (t.fingerId == moveTouchID) {
						moveTouch = t;
						moveTouchSet = true;
						moveTouchID = -1;
					} else if (t.fingerId == fireTouchID){
						fireTouch = t;
						fireTouchSet = true;
						fireTouchID = -1;
					}
				} else {
				   	if (t.fingerId == moveTouchID) {
						moveTouch = t;
						moveTouchSet = true;
					} else if(t.fingerId == fireTouchID){
						fireTouch = t;
						fireTouchSet = true;
					}
				}
				
			}
			
			// A tracked finger that was not reported this frame loses its slot.
			if(!moveTouchSet) moveTouchID = -1;
			if(!fireTouchSet) fireTouchID = -1;
		}
		
	}
	
}
