/*
 * Draws the level's immediate-mode GUI and holds the HUD options. Awake sets the static instance
 * and loads the saved damage-number and turret-voice settings. Update tracks whether the shop is
 * open and toggles the pause menu on Escape. Each OnGUI pass draws either the world GUI (Stats
 * bars, plant GUI, info buttons, highlight arrow) and the HUD counters with a pause button, or the
 * pause menu. The robot's colour and decal are looked up by name, applied to Player.me and the
 * menu model, and saved to PlayerPrefs; for an authenticated user they are also sent to WebSocial.
 * Opening the menu sets NetworkManager.timeScale to 0, and closing it restores the previous value.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameGUIManager : MonoBehaviour {
	//this is a singleton
	public static GameGUIManager instance;

	//what the HUD shows
	public bool hideGUI;
	public bool showCredits;
	public bool shopping;
	public bool hideGold;
	public bool hideResources;
	public bool showMoveHint;
	public bool damageNumbers = true;
	public bool turretsmuted;
	/// <summary>
	/// set only by ShowHealthBars and HideHealthBars; it hides the Stats health bars while the rest
	/// of the object GUI keeps drawing.
	/// </summary>
	bool hideHealthBars;
	bool showMenu;
	/// <summary>
	/// restored by HideMenu; ShowMenu is only reached while the menu is closed, so this never holds
	/// the 0 that ShowMenu sets.
	/// </summary>
	float timeScaleBeforeMenu = 1;

	public GUISkin skin;
	public AudioClip clickSound;

	//health bars and icons
	public Color healthGoodColour = Color.green;
	public Color healthMediumColour = Color.yellow;
	public Color healthBadColour = Color.red;
	public Color enemyHealthBarColour = Color.red;
	public Color friendlyHealthBarColour = Color.green;
	public Color enemyHealthBarDamageColour = Color.white;
	public Color enemyHealthBarHealColour = Color.green;
	public Color friendlyHealthBarDamageColour = Color.red;
	public Color friendlyHealthBarHealColour = Color.white;
	public Texture2D playerHealthIconBG;
	public Texture2D playerHealthIcon;
	public Texture2D playerHealthIconHighlight;
	public Texture2D playerHealthIconSolid;
	public Material additiveMaterial;

	//health bar <-> off screen icon transitions
	public float icon2BarLength = 0.3f;
	public float bar2IconLength = 0.3f;
	public AnimationCurve icon2BarBarScale = AnimationCurve.Linear(0, 0, 0.3f, 1);
	public AnimationCurve icon2BarIconScale = AnimationCurve.Linear(0, 1, 0.3f, 0);
	public AnimationCurve bar2IconBarScale = AnimationCurve.Linear(0, 1, 0.3f, 0);
	public AnimationCurve bar2IconIconScale = AnimationCurve.Linear(0, 0, 0.3f, 1);
	public AnimationCurve healthIconDamageScale = AnimationCurve.Linear(0, 1.3f, 0.3f, 1);

	//things that want attention bounce by this (looping) curve
	public AnimationCurve bounceForAttention = Bounce();

	//info buttons and their zoomed text box
	public Texture2D infoButtonTex;
	public float infoButtonSize = 40;
	public AnimationCurve infoButtonExpandCurve = AnimationCurve.Linear(0, 0, 0.3f, 1);
	public Rect zoomInfoBox = new Rect(0, 0, 320, 128);
	public Texture2D zoomInfoBoxTail;
	public Rect zoomInfoTailRect = new Rect(0, -4, 32, 32);
	public Rect infoZoomCloseRect = new Rect(264, 92, 48, 28);

	//pointing out one thing in the world (null for nothing)
	public Texture2D highlightArrowTex;
	public float highlightArrowSize = 48;
	Transform highlightTarget;
	float highlightStart;

	//the pause menu
	public Texture2D pauseBlackOutTex;
	public Rect pauseButtonRect = new Rect(8, 8, 96, 40);
	public Rect menuButtonRect = new Rect(0, 0, 300, 44);
	public string[] credits = new string[0];

	//the HUD counters, countdown and hints
	public Rect goldRect = new Rect(8, 8, 200, 32);
	public Rect scoreRect = new Rect(8, 44, 200, 32);
	public Rect resourceRect = new Rect(8, 80, 200, 32);
	public Texture2D goldIcon;
	public Texture2D resourceIcon;
	public Rect countdownRect = new Rect(0, 8, 400, 40);
	public Rect moveHintRect = new Rect(0, 120, 480, 48);
	public string moveHintText = "USE W A S D OR THE ARROW KEYS TO MOVE";
	public string moveHintTouchText = "TAP THE GROUND TO MOVE";
	/// <summary>
	/// null or empty hides the countdown.
	/// </summary>
	string countdownText;

	//robot customisation
	[System.Serializable]
	public class SpiderColour
	{
		public string name;
		public Color color = Color.white;
	}

	[System.Serializable]
	public class SpiderDecal
	{
		public string name;
		public Texture2D tex;
	}

	public SpiderColour[] spiderColours = new SpiderColour[0];
	public SpiderDecal[] spiderDecals = new SpiderDecal[0];

	//the robot model shown in menus (the intro's spider), besides the player's own robot
	public Renderer[] spiderRenderers = new Renderer[0];
	public Rect customisePanelRect = new Rect(24, 24, 360, 560);
	public float customiseSwatchSize = 64;
	public Texture2D customiseSwatchTex;
	bool customising;
	/// <summary>
	/// names picked in the customise panel; they are applied live but only stored to PlayerPrefs
	/// when DONE is pressed.
	/// </summary>
	string previewColour;
	string previewDecal;

	//a tutorial note attached to something in the world
	public class InfoButton
	{
		public Transform transform;
		public Vector3 offset;
		public string text;
		public Texture2D image;
		public float size = 1;

		//the player has opened it
		public bool activated;
		/// <summary>
		/// open draws the text box in place of the button; cleared drops the button from the list
		/// on the next DrawInfoButtons.
		/// </summary>
		internal bool open;
		internal bool cleared;
		/// <summary>
		/// age origin for the bounce and grow-in curves, so each button starts both curves from
		/// zero.
		/// </summary>
		internal float addedTime;

		public void Clear()
		{
			cleared = true;
			open = false;
		}
	}

	List<InfoButton> infoButtons = new List<InfoButton>();

	//a hop every second until a scene sets its own curve
	static AnimationCurve Bounce()
	{
		// rises to 0.3 at 0.2 seconds, is back at 0.4 and rests until 1; callers multiply it by a
		// rect height, so a 48 pixel hint peaks 14.4 pixels up.
		AnimationCurve c = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.2f, 0.3f), new Keyframe(0.4f, 0), new Keyframe(1, 0));
		c.postWrapMode = WrapMode.Loop;
		return c;
	}

	void Awake()
	{
		instance = this;
		// every control here uses an explicit Rect, so the layout pass is skipped.
		useGUILayout = false;

		//options the player chose before
		damageNumbers = PlayerPrefs.GetInt("damageNumbers", damageNumbers ? 1 : 0) == 1;
		turretsmuted = PlayerPrefs.GetInt("turretsmuted", turretsmuted ? 1 : 0) == 1;
	}

	void Start()
	{
		//the saved colour and decal go on the level's robot
		LoadSpiderColourAndDecal();
	}

	void Update()
	{
		//the player is browsing the shop
		shopping = Shop.instance != null && Shop.instance.selectedCategory != null;

		//escape opens and closes the pause menu in a level (the intro has its own)
		if (!hideGUI && !IntroScene.instance && Input.GetKeyDown(KeyCode.Escape))
		{
			if (!showMenu)
			{
				ShowMenu();
			}
			else if (showCredits)
			{
				showCredits = false;
			}
			else
			{
				HideMenu();
			}
		}
	}

	void ShowMenu()
	{
		showMenu = true;

		//single player pauses
		timeScaleBeforeMenu = NetworkManager.timeScale;
		NetworkManager.timeScale = 0;
	}

	void HideMenu()
	{
		showMenu = false;
		showCredits = false;
		NetworkManager.timeScale = timeScaleBeforeMenu;
		// writes out the options toggled in the menu.
		PlayerPrefs.Save();
	}

	//object GUI (health bars, turret bars, floating text) is hidden behind menus and the shop
	public bool HideObjectGUI()
	{
		// it also reports hidden while this component is disabled, because other scripts call this
		// method.
		return hideGUI || shopping || showMenu || !enabled;
	}

	public void ShowHealthBars()
	{
		hideHealthBars = false;
	}

	public void HideHealthBars()
	{
		hideHealthBars = true;
	}

	public void ClickSound()
	{
		if (clickSound)
		{
			// falls back to this object's position when there is no main camera.
			AudioSource.PlayClipAtPoint(clickSound, Camera.main ? Camera.main.transform.position : transform.position);
		}
	}

	//the custom cursor (true) or the plain system one (false)
	public void SetHardwareCursor(bool on)
	{
		if (CustomCursor.instance)
		{
			CustomCursor.instance.enabled = on;
		}
		if (!on)
		{
			// a null texture restores the system cursor.
			Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
		}
	}

	public void SetCountdown(string text)
	{
		countdownText = text;
	}

	public void HideCountdown()
	{
		countdownText = null;
	}

	public void Highlight(Transform t)
	{
		highlightTarget = t;
		// the arrow's bounce is timed from this moment, so every new highlight starts at the
		// bottom of the curve.
		highlightStart = NetworkManager.time;
	}

	public InfoButton AddInfoButton(Transform t, string text)
	{
		return NewInfoButton(t, Vector3.zero, text, null, 1);
	}

	public InfoButton AddInfoButton(Transform t, string text, float size)
	{
		return NewInfoButton(t, Vector3.zero, text, null, size);
	}

	public InfoButton AddInfoButton(Transform t, Vector3 offset, string text, float size)
	{
		return NewInfoButton(t, offset, text, null, size);
	}

	public InfoButton AddInfoButton(Transform t, Texture2D image)
	{
		return NewInfoButton(t, Vector3.zero, string.Empty, image, 1);
	}

	public InfoButton AddInfoButton(Transform t, Texture2D image, float size)
	{
		return NewInfoButton(t, Vector3.zero, string.Empty, image, size);
	}

	//size scales the distance from the robot at which the button still shows (Interaction.CullUI)
	InfoButton NewInfoButton(Transform t, Vector3 offset, string text, Texture2D image, float size)
	{
		InfoButton b = new InfoButton();
		b.transform = t;
		b.offset = offset;
		b.text = text;
		b.image = image;
		b.size = size;
		b.addedTime = NetworkManager.time;
		infoButtons.Add(b);
		return b;
	}

	//open an info button's text as if the player had clicked it
	public void PressInfoButton(InfoButton b)
	{
		if (b == null || b.cleared)
		{
			return;
		}
		// only one info box is open at a time.
		for (int i = 0; i < infoButtons.Count; i++)
		{
			infoButtons[i].open = false;
		}
		b.open = true;
		b.activated = true;
	}

	public SpiderColour GetSpiderColour(string name)
	{
		for (int i = 0; i < spiderColours.Length; i++)
		{
			if (spiderColours[i].name == name)
			{
				return spiderColours[i];
			}
		}

		//unknown or unset: the first one is the robot's own colour
		if (spiderColours.Length > 0)
		{
			return spiderColours[0];
		}
		// with no colours configured, a new white colour with the asked name is returned, so
		// callers never get null.
		SpiderColour c = new SpiderColour();
		c.name = name;
		return c;
	}

	public SpiderDecal GetSpiderDecal(string name)
	{
		for (int i = 0; i < spiderDecals.Length; i++)
		{
			if (spiderDecals[i].name == name)
			{
				return spiderDecals[i];
			}
		}
		// same fallback as colours; with no decals the returned decal has no texture.
		if (spiderDecals.Length > 0)
		{
			return spiderDecals[0];
		}
		SpiderDecal d = new SpiderDecal();
		d.name = name;
		return d;
	}

	//put the saved colour and decal on the player's robot
	public void LoadSpiderColourAndDecal()
	{
		ApplySpiderColourAndDecal(PlayerPrefs.GetString("player-spidercolour", string.Empty), PlayerPrefs.GetString("player-spiderdecal", string.Empty));
	}

	void ApplySpiderColourAndDecal(string colourName, string decalName)
	{
		SpiderColour c = GetSpiderColour(colourName);
		SpiderDecal d = GetSpiderDecal(decalName);

		if (Player.me)
		{
			Player.me.SetSpiderColour(c.color);
			Player.me.SetSpiderDecal(d.tex);
		}

		for (int i = 0; i < spiderRenderers.Length; i++)
		{
			if (spiderRenderers[i])
			{
				// renderer.material gives each renderer its own material instance, so the shared
				// asset is left unchanged.
				spiderRenderers[i].material.SetColor("_Color", c.color);
				spiderRenderers[i].material.SetTexture("_DecalTex", d.tex);
			}
		}
	}

	void SaveSpiderColourAndDecal(string colourName, string decalName)
	{
		PlayerPrefs.SetString("player-spidercolour", colourName);
		PlayerPrefs.SetString("player-spiderdecal", decalName);

		//a logged in player's change goes into the change log and up to the server
		if (WebSocial.instance.localUser != null && WebSocial.instance.localUser.authenticated)
		{
			PlayerPrefs.SetString("spidercolour-change", colourName);
			PlayerPrefs.SetString("spiderdecal-change", decalName);
			// CustomisationSaved only logs the result; the local PlayerPrefs are set either way.
			WebSocial.instance.SaveUpdatesToServer(CustomisationSaved);
		}
		PlayerPrefs.Save();

		// applying after saving puts the stored choice on the robot and on the menu model.
		ApplySpiderColourAndDecal(colourName, decalName);
	}

	void CustomisationSaved(bool success, string error)
	{
		Debug.Log("robot customisation saved: " + success + " " + error);
	}

	void OnGUI()
	{
		if (hideGUI)
		{
			return;
		}

		// this manager's own skin wins; otherwise the ObjectManager skin is used.
		if (skin)
		{
			GUI.skin = skin;
		}
		else if (ObjectManager.instance)
		{
			GUI.skin = ObjectManager.instance.skin;
		}
		// GUI from scripts with a lower depth draws on top of this; DrawMenu lowers it to 0 while
		// the menu is open.
		GUI.depth = 1;

		if (!showMenu)
		{
			// while the menu is open, neither the world GUI nor the HUD draws.
			DrawObjectGUI();
			DrawHUD();
		}

		GUI.color = Color.white;
		if (showMenu)
		{
			DrawMenu(HideMenu);
		}
		else
		{
			DrawPauseButton(ShowMenu);
		}
	}

	//what the things in the world draw over themselves
	void DrawObjectGUI()
	{
		bool hideObjects = HideObjectGUI();

		if (Stats.allStats != null)
		{
			// a copy, so Stats added or removed while drawing do not disturb the loop.
			Stats[] all = Stats.allStats.ToArray();
			for (int i = 0; i < all.Length; i++)
			{
				Stats s = all[i];
				if (!s || !s.gameObject.activeInHierarchy)
				{
					continue;
				}
				// AlwaysGUIStuff runs even while object GUI is hidden; everything after it in the
				// loop is skipped then.
				s.AlwaysGUIStuff();
				if (hideObjects)
				{
					continue;
				}
				if (!hideHealthBars)
				{
					s.DrawHealthBar();
				}
				// culling drops only GUIStuff; the health bar above still draws.
				if (!Interaction.instance || !Interaction.instance.CullUI(s.transform, s.monsterSize))
				{
					s.GUIStuff();
				}
			}
		}

		if (hideObjects)
		{
			return;
		}

		//growing plants
		for (int i = 0; i < Field.allFields.Count; i++)
		{
			Field f = Field.allFields[i];
			if (f && f.plant && f.plant.gameObject.activeInHierarchy)
			{
				Rect r = Tools.WorldToGUIRect(f.plant.transform.position, 64 * XGUI.gscale, 16 * XGUI.gscale, AnchorPosition.Above);
				f.plant.GUIUpdate(r);
			}
		}

		DrawInfoButtons();
		DrawHighlight();
	}

	void DrawHUD()
	{
		GUI.color = Color.white;
		GUIStyle counter = GUI.skin.GetStyle("hud counter");

		//gold, score and diamonds
		if (Level.instance)
		{
			if (!hideGold)
			{
				DrawCounter(goldRect, goldIcon, "GOLD " + Level.instance.gold, counter);
			}
			DrawCounter(scoreRect, null, "SCORE " + Level.instance.score, counter);
		}
		if (!hideResources && ResearchResourceManager.instance != null)
		{
			DrawCounter(resourceRect, resourceIcon, "DIAMONDS " + ResearchResourceManager.instance.resource, counter);
		}

		//the stage's countdown
		if (!string.IsNullOrEmpty(countdownText))
		{
			Rect r = XGUI.GScale(countdownRect);
			// centred, so the rect's own x is ignored: on a 1024 wide screen a 400 wide countdown
			// starts at 312.
			r.x = Screen.width / 2 - r.width / 2;
			GUI.Label(r, countdownText, GUI.skin.GetStyle("countdown"));
		}

		//how to move
		if (showMoveHint)
		{
			Rect r = XGUI.GScale(moveHintRect);
			r.x = Screen.width / 2 - r.width / 2;
			// the hint's rect rises by the bounce curve times its own height.
			r.y -= bounceForAttention.Evaluate(NetworkManager.time) * r.height;
			GUI.Label(r, XInput.inputType == XInput.InputType.TOUCH ? moveHintTouchText : moveHintText, GUI.skin.GetStyle("move hint"));
		}
	}

	void DrawCounter(Rect rect, Texture2D icon, string text, GUIStyle style)
	{
		Rect r = XGUI.GScale(rect, true);
		if (icon)
		{
			// a square icon as tall as the row; the text then starts height plus 4 scaled pixels
			// further right. At scale 1 a 200 by 32 rect leaves 164 pixels for the text.
			Rect ir = new Rect(r.x, r.y, r.height, r.height);
			GUI.DrawTexture(ir, icon);
			r.x += r.height + 4 * XGUI.gscale;
			r.width -= r.height + 4 * XGUI.gscale;
		}
		GUI.Label(r, text, style);
	}

	void DrawInfoButtons()
	{
		// drops cleared buttons and buttons whose transform has been destroyed.
		infoButtons.RemoveAll(b => b.cleared || !b.transform);

		// a copy, so buttons added while drawing do not disturb the loop.
		InfoButton[] all = infoButtons.ToArray();
		for (int i = 0; i < all.Length; i++)
		{
			InfoButton b = all[i];
			if (!b.transform.gameObject.activeInHierarchy)
			{
				continue;
			}

			Vector3 p = Tools.WorldToGUIPos(b.transform.position + b.offset);
			// a point with negative z from WorldToGUIPos is skipped; p is used only for this test.
			if (p.z < 0)
			{
				continue;
			}
			float size = infoButtonSize * XGUI.gscale;
			Rect r = Tools.WorldToGUIRect(b.transform.position + b.offset, size, size, AnchorPosition.Above);

			// an open box draws regardless of culling and fade, so it stays readable.
			if (b.open)
			{
				DrawInfoBox(b, r);
				continue;
			}

			//only near the robot, fading with the camera's distance
			float fade = 1;
			if (Interaction.instance)
			{
				if (Interaction.instance.CullUI(b.transform, b.size))
				{
					continue;
				}
				// the floor keeps the button at least 30% opaque however far the camera is.
				fade = Mathf.Max(0.3f, Interaction.instance.GUIFade(b.transform, b.size));
			}

			Matrix4x4 matrix = GUI.matrix;
			if (!b.activated)
			{
				// a button bounces until it has been opened once.
				r.y -= bounceForAttention.Evaluate(NetworkManager.time - b.addedTime) * r.height;
			}
			float scale = infoButtonExpandCurve.Evaluate(NetworkManager.time - b.addedTime);
			// ScaleAroundPivot changes GUI.matrix; it is saved above and restored below, so later
			// GUI is drawn unscaled.
			GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), r.center);

			GUI.color = new Color(1, 1, 1, fade);
			if (infoButtonTex)
			{
				GUI.DrawTexture(r, infoButtonTex);
			}
			// a button that has not started to grow cannot be clicked.
			if (scale > 0 && XGUI.Button(r, "?", GUI.skin.GetStyle("zoom info button")))
			{
				ClickSound();
				PressInfoButton(b);
			}
			GUI.matrix = matrix;
			GUI.color = Color.white;
		}
	}

	void DrawInfoBox(InfoButton b, Rect buttonRect)
	{
		GUI.color = Color.white;
		Rect rect = XGUI.GScale(zoomInfoBox);
		// centred over the button and kept on screen; Max(0, ...) keeps the range valid when the
		// box is wider than the screen. A box 320 wide over a button centred at x 50 gives -110,
		// which is clamped to 0.
		rect.x = Mathf.Clamp(buttonRect.center.x - rect.width / 2, 0, Mathf.Max(0, Screen.width - rect.width));
		// placed above the button, with room left for the tail.
		rect.y = Mathf.Clamp(buttonRect.center.y - rect.height - zoomInfoTailRect.height * XGUI.gscale, 0, Mathf.Max(0, Screen.height - rect.height));

		GUIStyle style = GUI.skin.GetStyle("zoom info text");
		if (b.image)
		{
			GUI.Label(rect, string.Empty, style);
			Rect ir = rect;
			ir.height = rect.height - 16 * XGUI.gscale;
			// keeps the image's aspect ratio: a 128 high box gives a 112 high image, so a 200 by
			// 100 texture is drawn 224 wide.
			ir.width = ir.height * b.image.width / b.image.height;
			ir.x = rect.center.x - ir.width / 2;
			ir.y = rect.y + 8 * XGUI.gscale;
			GUI.DrawTexture(ir, b.image);
		}
		else
		{
			GUI.Label(rect, b.text, style);
		}

		//the tail points down at the thing
		if (zoomInfoBoxTail)
		{
			Rect tailRect = XGUI.GScale(zoomInfoTailRect);
			// the tail follows the button, not the clamped box, so it still points at the object
			// when the box is pushed aside.
			tailRect.x = buttonRect.center.x - tailRect.width / 2 + zoomInfoTailRect.x;
			tailRect.y = rect.yMax + zoomInfoTailRect.y;
			GUI.DrawTexture(tailRect, zoomInfoBoxTail);
		}

		Rect closeRect = XGUI.GScale(infoZoomCloseRect);
		// the close button's rect is relative to the box.
		closeRect.x += rect.x;
		closeRect.y += rect.y;
		if (XGUI.Button(closeRect, "OK", GUI.skin.GetStyle("zoom close button")))
		{
			ClickSound();
			b.open = false;
		}
	}

	//a bouncing arrow over the highlighted thing, kept on screen
	void DrawHighlight()
	{
		if (!highlightTarget || !highlightTarget.gameObject.activeInHierarchy)
		{
			return;
		}
		float size = highlightArrowSize * XGUI.gscale;
		Rect r = Tools.WorldToGUIRectAnchored(highlightTarget.position, size, size, AnchorPosition.Above);
		r.y -= bounceForAttention.Evaluate(NetworkManager.time - highlightStart) * r.height;
		GUI.color = Color.white;
		if (highlightArrowTex)
		{
			GUI.DrawTexture(r, highlightArrowTex);
		}
		else
		{
			// without a texture, a text arrow in the "highlight arrow" style is drawn.
			GUI.Label(r, "\u25BC", GUI.skin.GetStyle("highlight arrow"));
		}
	}

	public void DrawPauseButton(System.Action open)
	{
		GUI.color = Color.white;
		Rect r = XGUI.GScale(pauseButtonRect);
		// x is measured from the right edge, so the button sits top right.
		r.x = Screen.width - r.width - r.x;
		if (XGUI.Button(r, "MENU", GUI.skin.GetStyle("pause button")))
		{
			ClickSound();
			open();
		}
	}

	bool MenuButton(ref Rect r, float step, string text)
	{
		bool pressed = XGUI.Button(r, text);
		// the step is added whether or not the button is pressed, so later rows keep their places.
		r.y += step;
		if (pressed)
		{
			ClickSound();
		}
		return pressed;
	}

	//the pause menu: close is what RESUME does
	public void DrawMenu(System.Action close)
	{
		// depth 0 puts the menu above the GUI drawn at depth 1.
		GUI.depth = 0;
		GUI.color = Color.white;
		if (pauseBlackOutTex)
		{
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), pauseBlackOutTex);
		}

		Rect r = XGUI.GScale(menuButtonRect);
		r.x = Screen.width / 2 - r.width / 2;
		// a row's height plus a 12 pixel scaled gap.
		float step = r.height + 12 * XGUI.gscale;

		if (showCredits)
		{
			Rect line = new Rect(Screen.width / 2 - 300 * XGUI.gscale, 40 * XGUI.gscale, 600 * XGUI.gscale, 48 * XGUI.gscale);
			GUI.Label(line, "CREDITS", GUI.skin.GetStyle("credits title"));
			line.y += line.height;
			line.height = 28 * XGUI.gscale;
			for (int i = 0; i < credits.Length; i++)
			{
				GUI.Label(line, credits[i], GUI.skin.GetStyle("credits text"));
				line.y += line.height;
			}
			// BACK goes under the credits but never below the last row that fits on screen.
			r.y = Mathf.Min(line.y + 16 * XGUI.gscale, Screen.height - step);
			if (MenuButton(ref r, step, "BACK"))
			{
				showCredits = false;
			}
			return;
		}

		bool inLevel = Level.instance && !IntroScene.instance;
		bool canRestart = !NetworkManager.connected || NetworkManager.isMaster;
		// six rows always show (resume, three options, credits, quit); a level adds back to map
		// and title screen, plus restart when allowed. At scale 1 with a 56 step and 9 rows on a
		// 768 high screen, the first row is at 132.
		int rows = 6 + (inLevel ? (canRestart ? 3 : 2) : 0);
		r.y = Screen.height / 2 - rows * step / 2;

		if (MenuButton(ref r, step, "RESUME"))
		{
			close();
		}

		if (MenuButton(ref r, step, damageNumbers ? "DAMAGE NUMBERS: ON" : "DAMAGE NUMBERS: OFF"))
		{
			damageNumbers = !damageNumbers;
			PlayerPrefs.SetInt("damageNumbers", damageNumbers ? 1 : 0);
		}

		if (MenuButton(ref r, step, turretsmuted ? "TURRET VOICES: OFF" : "TURRET VOICES: ON"))
		{
			turretsmuted = !turretsmuted;
			PlayerPrefs.SetInt("turretsmuted", turretsmuted ? 1 : 0);
		}

		//volume steps down by a quarter, from silent back to full
		float volume = PlayerPrefs.GetFloat("masterVolume", 1f);
		if (MenuButton(ref r, step, "VOLUME: " + Mathf.RoundToInt(volume * 100) + "%"))
		{
			// each press lowers the volume a quarter, snapped to quarters: 1, 0.75, 0.5, 0.25, 0,
			// then back to 1. An odd value such as 0.6 becomes round(1.4)/4 = 0.25.
			volume = volume < 0.125f ? 1f : Mathf.Max(0, Mathf.Round(volume * 4 - 1) / 4f);
			PlayerPrefs.SetFloat("masterVolume", volume);
			AudioListener.volume = volume;
		}

		if (inLevel)
		{
			// the && skips MenuButton, and with it the row step, when restarting is not allowed,
			// matching the row count above.
			if (canRestart && MenuButton(ref r, step, "RESTART LEVEL"))
			{
				close();
				LevelManager.instance.RestartLevel();
			}

			if (MenuButton(ref r, step, "BACK TO MAP"))
			{
				close();
				// a connected client goes back on its own; the master or an offline game restarts
				// the whole game.
				if (NetworkManager.connected && !NetworkManager.isMaster)
				{
					LevelManager.instance.ClientBackToMenu();
				}
				else
				{
					LevelManager.instance.RestartGame();
				}
			}

			if (MenuButton(ref r, step, "TITLE SCREEN"))
			{
				close();
				if (NetworkManager.connected)
				{
					// the network session ends before the intro loads.
					NetworkManager.instance.Disconnect();
				}
				LevelManager.instance.LoadIntro();
			}
		}

		if (MenuButton(ref r, step, "CREDITS"))
		{
			showCredits = true;
		}

		if (MenuButton(ref r, step, "QUIT"))
		{
			// flushes the options before the application exits.
			PlayerPrefs.Save();
			Application.Quit();
		}
	}

	//choose the robot's colour and decal; done keeps the choice, cancel puts the saved one back
	public void DrawCustomiseDroid(System.Action done, System.Action cancel)
	{
		// the first frame of the panel reads the saved names into the preview; DONE and CANCEL
		// clear the flag, so the next opening reads them again.
		if (!customising)
		{
			customising = true;
			// taking the names from the Get lookups means a missing or unknown saved name previews
			// as the first entry.
			previewColour = GetSpiderColour(PlayerPrefs.GetString("player-spidercolour", string.Empty)).name;
			previewDecal = GetSpiderDecal(PlayerPrefs.GetString("player-spiderdecal", string.Empty)).name;
		}

		GUI.color = Color.white;
		Rect panel = XGUI.GScale(customisePanelRect, true);
		GUI.Label(panel, string.Empty, GUI.skin.GetStyle("customise panel"));

		Rect row = new Rect(panel.x + 12 * XGUI.gscale, panel.y + 8 * XGUI.gscale, panel.width - 24 * XGUI.gscale, 36 * XGUI.gscale);
		GUI.Label(row, "CUSTOMISE YOUR McDROID", GUI.skin.GetStyle("customise title"));
		row.y += row.height + 8 * XGUI.gscale;

		float size = customiseSwatchSize * XGUI.gscale;
		float gap = 8 * XGUI.gscale;
		// how many swatches with gaps fit in a row: at scale 1 the row is 336 wide, so (336 + 8) /
		// 72 = 4.77 gives 4 columns.
		int columns = Mathf.Max(1, Mathf.FloorToInt((row.width + gap) / (size + gap)));

		//colours
		GUI.Label(row, "COLOUR", GUI.skin.GetStyle("customise heading"));
		row.y += row.height;
		for (int i = 0; i < spiderColours.Length; i++)
		{
			SpiderColour c = spiderColours[i];
			// swatch i goes to column i % columns and row i / columns.
			Rect sr = new Rect(row.x + (i % columns) * (size + gap), row.y + (i / columns) * (size + gap), size, size);
			GUI.color = c.color;
			if (customiseSwatchTex)
			{
				GUI.DrawTexture(sr, customiseSwatchTex);
			}
			GUI.color = Color.white;
			if (c.name == previewColour)
			{
				GUI.Label(new Rect(sr.x - 3, sr.y - 3, sr.width + 6, sr.height + 6), string.Empty, GUI.skin.GetStyle("customise selected"));
			}
			if (XGUI.Button(sr, c.name, GUI.skin.GetStyle("customise swatch")))
			{
				ClickSound();
				previewColour = c.name;
				// the preview is applied live without saving; CANCEL undoes it.
				ApplySpiderColourAndDecal(previewColour, previewDecal);
			}
		}
		// rounds the row count up: 6 colours in 4 columns take 2 rows.
		row.y += ((spiderColours.Length + columns - 1) / columns) * (size + gap) + gap;

		//decals
		GUI.Label(row, "DECAL", GUI.skin.GetStyle("customise heading"));
		row.y += row.height;
		for (int i = 0; i < spiderDecals.Length; i++)
		{
			SpiderDecal d = spiderDecals[i];
			Rect sr = new Rect(row.x + (i % columns) * (size + gap), row.y + (i / columns) * (size + gap), size, size);
			if (d.tex)
			{
				GUI.DrawTexture(sr, d.tex);
			}
			if (d.name == previewDecal)
			{
				GUI.Label(new Rect(sr.x - 3, sr.y - 3, sr.width + 6, sr.height + 6), string.Empty, GUI.skin.GetStyle("customise selected"));
			}
			if (XGUI.Button(sr, d.name, GUI.skin.GetStyle("customise swatch")))
			{
				ClickSound();
				previewDecal = d.name;
				ApplySpiderColourAndDecal(previewColour, previewDecal);
			}
		}

		//done and cancel along the bottom of the panel
		Rect b = new Rect(panel.x + 12 * XGUI.gscale, panel.yMax - 56 * XGUI.gscale, (panel.width - 36 * XGUI.gscale) / 2, 44 * XGUI.gscale);
		if (XGUI.Button(b, "DONE"))
		{
			ClickSound();
			customising = false;
			SaveSpiderColourAndDecal(previewColour, previewDecal);
			done();
		}
		b.x += b.width + 12 * XGUI.gscale;
		if (XGUI.Button(b, "CANCEL"))
		{
			ClickSound();
			customising = false;
			// reloads the saved choice, undoing the live preview.
			LoadSpiderColourAndDecal();
			cancel();
		}
	}
}
