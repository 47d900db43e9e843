// The start: Unity's part of running McDROID and no more. It builds the objects that the game's scenes
// hold (scene files can't be had here), with blank placeholder art and the plainest scene data, loads the
// intro and runs frames, fed by lines on standard input.
using System;
using System.Globalization;
using UnityEngine;

public static class Game
{
	// the game's web service, from the setting MCDROID_SERVER
	public static string server = Environment.GetEnvironmentVariable("MCDROID_SERVER") ?? "http://127.0.0.1:8090";

	// registers the levels of the level list and loads the intro
	public static void Start()
	{
		Engine.Reset();
		// the level list loop leaves "_intro" out, so this is its only builder.
		Engine.RegisterLevel("_intro", Intro);
		foreach (string level in ProjectSettings.levels)
			if (level != "_intro")
				Engine.RegisterLevel(level, () => { Managers(); LevelObjects(); });
		//the credits: their own scene in place of the bare level
		Engine.RegisterLevel("Credits", () => { Managers(); Make<CreditScene>(New("Credits", Vector3.zero), c => { c.skin = new GUISkin(); c.title = Art("credits title", 256, 64); }); });
		// index 0 is the first scene of the level list.
		Application.LoadLevel(0);
		Engine.Step();
	}

	// a blank placeholder
	static Texture2D Art(string name, int width, int height)
	{
		Texture2D t = new Texture2D(width, height);
		t.name = name;
		return t;
	}

	// adds a component to an inactive object, so the scene data is in place before its Awake
	static T Make<T>(GameObject g, Action<T> setup = null) where T : Component
	{
		// the object's own active state is put back afterwards. An object that was inactive stays
		// inactive, and its new component wakes only when something activates it.
		bool active = g.activeSelf;
		g.SetActive(false);
		T c = g.AddComponent<T>();
		if (setup != null) setup(c);
		g.SetActive(active);
		return c;
	}

	static GameObject New(string name, Vector3 position)
	{
		GameObject g = new GameObject(name);
		g.transform.position = position;
		return g;
	}

	// the managers that every scene of the game holds
	public static void Managers()
	{
		Make<GameEventManager>(New("GameEventManager", Vector3.zero));
		GameObject network = New("NetworkManager", Vector3.zero);
		// the PhotonView goes on while the object is inactive and ahead of NetworkManager, so both
		// are present when the object first wakes.
		network.SetActive(false);
		network.AddComponent<PhotonView>();
		// Make puts the object back in the inactive state it found it in, so the network object
		// still has to be switched on below. Without that, NetworkManager never wakes.
		Make<NetworkManager>(network);
		network.SetActive(true);
		Make<GameGUIManager>(New("GameGUIManager", Vector3.zero), gui =>
		{
			gui.skin = new GUISkin();
			gui.pauseBlackOutTex = Art("black", 4, 4);
			gui.infoButtonTex = Art("info", 64, 64);
			gui.customiseSwatchTex = Art("swatch", 64, 64);
			gui.playerHealthIconBG = Art("health icon background", 32, 32);
			gui.playerHealthIcon = Art("health icon", 32, 32);
			gui.playerHealthIconHighlight = Art("health icon highlight", 32, 32);
			gui.playerHealthIconSolid = Art("health icon solid", 32, 32);
			gui.spiderColours = new[] {
				new GameGUIManager.SpiderColour { name = "white", color = Color.white },
				new GameGUIManager.SpiderColour { name = "red", color = Color.red },
				new GameGUIManager.SpiderColour { name = "blue", color = Color.blue } };
			gui.spiderDecals = new[] {
				new GameGUIManager.SpiderDecal { name = "none", tex = Art("decal none", 64, 64) },
				new GameGUIManager.SpiderDecal { name = "stripes", tex = Art("decal stripes", 64, 64) } };
		});
		Make<CampaignMap>(New("CampaignMap", Vector3.zero), map =>
		{
			map.skin = new GUISkin();
			map.resourceFloatPrefab = Asset<FloatingText>("Resource float", null);
			map.levels = new[] {
				Level("Stage00", "Tutorial", "Learn to carry, mount and feed turrets."),
				Level("Stage00a", "First Contact", "Grow fruit and sell it at the shuttle."),
				Level("Stage00b", "Research", "Open the research chest and buy a laser."),
				Level("Stage0a", "Strawberry Fields", "Defend the shuttle while the fields grow."),
				Level("Stage0b", "Corruption", "Repair the bliss generator.") };
			map.coopLevels = new[] {
				Level("Stage10", "Co-op Outpost", "Hold the outpost together."),
				Level("Stage101", "Co-op Siege", "Survive every wave together.") };
			//research names as the turrets' researchName
			map.research = new[] {
				new CampaignMap.ResearchOption { name = "laser mk1", title = "Laser", cost = 2, requires = "" },
				new CampaignMap.ResearchOption { name = "laser mk2", title = "Laser Mk2", cost = 4, requires = "laser mk1" } };
		});
		Make<ObjectManager>(New("ObjectManager", Vector3.zero), o =>
		{
			o.skin = new GUISkin(); o.skinSmall = new GUISkin();
			o.healthBar = Art("health bar", 64, 8);
			o.growBar = Art("grow bar", 64, 8);
			o.deadPlayerArrow = Art("dead player arrow", 32, 32);
			o.turretSpeaking = Art("speaking", 32, 32);
			// health bars grow to full scale over the first 0.2 of curve time.
			o.healthBarScaleCurveX = AnimationCurve.Linear(0, 0, 0.2f, 1);
			o.healthBarScaleCurveY = AnimationCurve.Linear(0, 0, 0.2f, 1);
			o.speechIndicatorMovementCurve = AnimationCurve.Linear(-4, 0, 0, 1);
			o.damageFloatText = FloatText();
			o.splatterEffects = Effect("splatter");
			o.upgrading = Art("upgrade available", 32, 32);
			o.blissBoosted = Art("bliss boosted", 32, 32);
			// the upgrade icon's alpha falls from 1 to 0.3 over one unit of time.
			o.turretUpgradeAvailableAlphaCurve = AnimationCurve.Linear(0, 1, 1, 0.3f);
			o.upgradeScaffold = Asset<UpgradeScaffold>("Upgrade scaffold", null);
			o.turretControlHighlight = Asset<TurretControlHighlight>("Turret control highlight", h =>
			{
				GameObject ring = new GameObject("Ring");
				ring.transform.parent = h.transform;
				h.targetRenderer = ring.AddComponent<MeshRenderer>();
			});
			//a pickup that fails to land stays where it is; the seed that plants and monsters drop; a research chest's blueprint
			o.pickupFailCurveX = o.pickupFailCurveY = o.pickupFailCurveZ = AnimationCurve.Linear(0, 0, 0.5f, 0);
			o.seedObject = Asset<Pickup>("Seed", p =>
			{
				p.gameObject.layer = LayerMask.NameToLayer("SEED");
				p.gameObject.AddComponent<Rigidbody>();
				p.gameObject.AddComponent<SphereCollider>().radius = 0.25f;
				p.gameObject.AddComponent<PhotonView>();
				p.pickupType = Pickup.PickupType.SEED;
				p.gfxPrefab = Asset<PickupGFX>("Seed look", g => g.type = Pickup.PickupType.SEED).gameObject;
			}).gameObject;
			o.researchBlueprintPickupPrefab = Asset<PickupResearchBlueprint>("Blueprint", null);
		});
		Make<Interaction>(New("Interaction", Vector3.zero), i =>
		{
			//what a click picks: the ground (a touch walks there, a carried turret fires there), or anything but the robot itself
			int ground = 1 << LayerMask.NameToLayer("GROUND"), player = 1 << LayerMask.NameToLayer("PLAYER");
			i.touchMoveMask = ground;
			// this is every layer except ground, the robot and Ignore Raycast. Shift binds tighter
			// than |, so the last term is that layer's bit.
			i.touchInteractionMask = ~(ground | player | 1 << LayerMask.NameToLayer("Ignore Raycast"));
			i.notPlayerMask = ~player;
			i.touchOffsetPoints = new[] { Vector2.zero };	//a touch picks what is right under the finger
		});
		//3D buttons sit on the layer that the click on the world leaves out
		Make<MechanicalGUIManager>(New("MechanicalGUIManager", Vector3.zero), m => { m.mechanicalGUIMask = 1 << LayerMask.NameToLayer("Ignore Raycast"); });
		Make<RecycleManager>(New("RecycleManager", Vector3.zero));
		//bliss and burn indicators are particles the manager places each frame
		GameObject indicators = New("IndicatorManager", Vector3.zero);
		Make<ParticleSystem>(indicators, p => { p.enableEmission = false; });
		GameObject burns = New("Burn decals", Vector3.zero);
		burns.transform.parent = indicators.transform;
		// the burn system is set inside the setup, so IndicatorManager has it when it wakes.
		Make<IndicatorManager>(indicators, m => { m.burnParticleSystem = Make<ParticleSystem>(burns, p => { p.enableEmission = false; }); });
		Make<ResearchResourceManager>(New("ResearchResourceManager", Vector3.zero), r =>
		{
			//a repair kit: using it at a level's start drops a pickup that heals the robot
			r.consumableTypes = new[] { new Consumable { name = "repair kit", title = "Repair Kit", icon = Art("repair kit", 64, 64),
				spawn = Asset<RobotUpgradePickup>("Repair kit pickup", u => { u.healAmount = 50; u.gameObject.AddComponent<SphereCollider>().isTrigger = true; }).gameObject } };
		});
		Make<SoundManager>(New("SoundManager", Vector3.zero));
		Make<Muzak>(New("Muzak", Vector3.zero));
		Make<ScreenShots>(New("ScreenShots", Vector3.zero));
		Make<CustomCursor>(New("CustomCursor", Vector3.zero), c =>
		{
			c.cursor = Art("cursor", 32, 32);
			c.interact = Art("interact cursor", 32, 32);
			c.interactInactive = Art("interact inactive cursor", 32, 32);
			c.attack = Art("attack cursor", 32, 32);
		});
		GameObject camera = New("Main Camera", new Vector3(0, 10, -10));
		camera.tag = "MainCamera";
		Make<Camera>(camera);
		Make<DepthOfFieldScatter>(camera);
		Make<MouseOrbitAndZoomCamera>(camera);
	}

	// the damage, heal, gold and score numbers that float up where they happen: a front and a back text
	static DamageFloatText FloatText()
	{
		GameObject g = new GameObject("Damage float text");
		// the object stays inactive until the texts and curves are set, so DamageFloatText wakes
		// with them in place.
		g.SetActive(false);
		DamageFloatText f = g.AddComponent<DamageFloatText>();
		foreach (string side in new[] { "Foreground", "Background" })
		{
			GameObject t = new GameObject(side);
			t.transform.parent = g.transform;
			t.AddComponent<MeshRenderer>();
			if (side == "Foreground") f.foreground = t.AddComponent<TextMesh>(); else f.background = t.AddComponent<TextMesh>();
		}
		// the curves run over one unit of time: the y change falls from 2 to 0 and the alpha from
		// 1 to 0.
		f.yChange = AnimationCurve.Linear(0, 2, 1, 0);
		f.xChange = AnimationCurve.Linear(0, 1, 1, 0);
		f.alphaChange = AnimationCurve.Linear(0, 1, 1, 0);
		Engine.Prefab(g).SetActive(true);
		return f;
	}

	// a prefab asset holding a component of type T, set up before it becomes an asset
	static T Asset<T>(string name, Action<T> setup) where T : Component
	{
		GameObject g = new GameObject(name);
		g.SetActive(false);
		T c = g.AddComponent<T>();
		if (setup != null) setup(c);
		Engine.Prefab(g).SetActive(true);
		return c;
	}

	// a one-off effect that goes back to the pool after a second
	public static GameObject Effect(string name)
	{
		GameObject g = new GameObject(name);
		g.SetActive(false);
		g.AddComponent<AutoDestroy>().timeToLive = 1;
		Engine.Prefab(g).SetActive(true);
		return g;
	}

	// a level's own singletons in their plainest form (its content, the terrain, shuttle and stage script, is not written)
	static void LevelObjects()
	{
		GameObject ground = New("Ground", new Vector3(0, -0.5f, 0));
		// the GROUND layer is what touchMoveMask hits, so a touch walks on this box.
		ground.layer = LayerMask.NameToLayer("GROUND");
		// the box is 1 high around y -0.5, so its top is at y 0. Being 200 wide, it spans -100 to
		// 100 on x and z.
		Make<BoxCollider>(ground, b => b.size = new Vector3(200, 1, 200));
		GameObject level = New("Level", Vector3.zero);
		Make<Level>(level);
		// this name has to match a consumable's name in ResearchResourceManager.consumableTypes.
		Make<LevelSpecifics>(level, s => s.consumableType = "repair kit");
	}

	static CampaignMap.MapLevel Level(string name, string title, string description)
	{
		return new CampaignMap.MapLevel { name = name, title = title, description = description, picture = Art(name, 256, 128) };
	}

	// the intro: the persistent level manager and web service settings, the managers, then the title scene
	static void Intro()
	{
		Make<LevelManager>(New("LevelManager", Vector3.zero), l =>
		{
			// this matches the first campaign level, Stage00.
			l.tutorialLevelName = "Stage00";
			l.loadBG = Art("load background", 1024, 768);
			l.loadTexture = Art("load bar", 512, 32);
			l.hints = new[] { "Fruit sells for gold at the shuttle.", "Mount turrets on bases to defend the shuttle." };
			l.hintIcon = Art("hint", 64, 64);
			l.introProfiles = new[] { new LevelManager.IntroProfile { name = "McDROID", icon = Art("McDROID icon", 64, 64), description = "A robot spider that carries turrets and farms fruit." } };
			l.loadLevelReadyButtonCurve = AnimationCurve.Linear(0, 0, 0.3f, 1);
			//the loading screen: the level's name and description at the top, the hint or profile below, the bar under them
			l.levelInfoBG = Art("level info background", 1024, 160);
			l.levelInfoRect = new Rect(0, 40, 1024, 160);
			l.levelNameRect = new Rect(60, 20, 700, 48);
			l.levelDescriptionRect = new Rect(60, 72, 700, 72);
			l.loadBarPosition = new Rect(0, 560, 512, 24);
			l.loadingProfileContainerRect = new Rect(60, 260, 600, 220);
			l.loadingProfileTitleRect = new Rect(20, 10, 560, 40);
			l.loadingProfileIconRect = new Rect(20, 60, 64, 64);
			l.loadingProfileDescriptionRect = new Rect(100, 60, 480, 140);
		});
		// the server is set while the config object is inactive, before its Awake.
		Make<WebSocialConfig>(New("WebSocialConfig", Vector3.zero), w => { w.server = server; });
		Managers();
		GameObject container = New("Intro scene", Vector3.zero);
		GameObject normal = New("Camera target", new Vector3(0, 1, 0));
		// the customise target sits 2 units right of the normal one. Both are parented to the
		// container and move with it.
		GameObject customise = New("Customise camera target", new Vector3(2, 1, 0));
		normal.transform.parent = container.transform;
		customise.transform.parent = container.transform;
		Make<IntroScene>(New("IntroScene", Vector3.zero), intro =>
		{
			intro.title = Art("McDROID", 512, 256);
			intro.whiteoutPNG = Art("whiteout", 4, 4);
			intro.skin = new GUISkin();
			intro.gameVersion = "v1.0";
			intro.normalCameraTarget = normal.transform;
			intro.customiseCameraTarget = customise.transform;
			intro.sceneObjectContainer = container;
			// this has to match the name Start registers for the credits scene.
			intro.creditsLevelName = "Credits";
			intro.loginButtonRect = new Rect(250, 0, 128, 64);
			intro.logoutButtonRect = new Rect(0, -80, 128, 64);
			intro.loggedInMessageRect = new Rect(0, -152, 300, 32);
			intro.linkRect = new Rect(0, -196, 260, 28);
			intro.registerButtonRect = new Rect(20, 600, 160, 64);
			intro.skipRegisterButtonRect = new Rect(200, 600, 160, 64);
		});
	}

	// one input line: click X Y, move X Y, touch X Y [FRAMES HELD], scroll N, key NAME [FRAMES HELD], type TEXT, frames N, screen; false on quit
	public static bool Command(string line, System.IO.TextWriter output)
	{
		// the line splits into at most two parts, the command word and the rest. Trimming first
		// keeps a leading space from giving an empty command.
		string[] part = line.Trim().Split(new[] { ' ' }, 2);
		string rest = part.Length > 1 ? part[1] : "";
		switch (part[0])
		{
			case "click":
			case "move":
			case "touch":
				// this splits on single spaces, so two spaces in a row give an empty part and a
				// FormatException.
				string[] xy = rest.Split(' ');
				// invariant culture means a decimal point is always '.' whatever the machine's
				// locale. A missing Y throws IndexOutOfRangeException, which Main reports.
				float x = float.Parse(xy[0], CultureInfo.InvariantCulture), y = float.Parse(xy[1], CultureInfo.InvariantCulture);
				if (part[0] == "click") Engine.Click(x, y);
				else if (part[0] == "move") Engine.Move(x, y);
				else Engine.Touch(x, y, xy.Length > 2 ? int.Parse(xy[2]) : 1);
				break;
			case "scroll": Engine.Scroll(float.Parse(rest, CultureInfo.InvariantCulture)); break;
			case "key":
				string[] key = rest.Split(' ');
				if (key.Length > 1) Engine.Key(key[0], int.Parse(key[1])); else Engine.Key(rest);
				break;
			case "type": Engine.Type(rest); break;
			case "frames": Engine.Step(int.Parse(rest)); break;
			case "screen":
				foreach (Engine.Drawn d in Engine.drawn)
					output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0},{2:0} {3:0}x{4:0}) {5}",
						d.kind, d.rect.x, d.rect.y, d.rect.width, d.rect.height, d.text));
				break;
			case "quit": return false;
			case "": break;
			default: output.WriteLine("unknown command: " + line); break;
		}
		// a quit that the game itself asks for also ends the session.
		return !Engine.quitRequested;
	}

	public static void Main()
	{
		// Start runs one frame before the first input line is read.
		Start();
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			//a mistyped line is reported, and the session goes on
			try { if (!Command(line, Console.Out)) break; }
			catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException) { Console.WriteLine("bad line: " + line); }
		}
	}
}
