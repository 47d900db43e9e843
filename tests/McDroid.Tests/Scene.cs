// Shared in-level harness: a playable test level as the game's scenes hold it (managers, ground, level singletons, shuttle, scene player), plus turret factories.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public static class Scene
{
	public static int ground = LayerMask.NameToLayer("GROUND");

	// resets the engine, registers a test level ("Test", or a name of the level list) holding the managers, the level and content, loads it
	public static global::Player Load(Action content = null, string name = "Test")
	{
		// every load starts from a reset engine, fresh statics and an empty data folder, so
		// nothing from an earlier test carries in.
		Engine.Reset();
		Run.Fresh();
		Engine.dataFolder = Path.Combine(Path.GetTempPath(), "mcdroid-test-" + Guid.NewGuid().ToString("N"));
		Register(name, content);
		Application.LoadLevel(name);
		Engine.Step(2);
		return global::Player.me;
	}

	// what the level loads: the host's managers, then the level's own objects, then the test's content
	public static void Register(string name, Action content = null)
	{
		Engine.RegisterLevel(name, () => { Game.Managers(); Level(); if (content != null) Make<Content>(New("Content", Vector3.zero), c => c.build = content); });
	}

	// the test's content is made once the level's objects are awake: it sets their scene data through their instances
	public class Content : MonoBehaviour { public Action build; void Awake() { build(); } }

	// adds a component to an inactive object, so its fields are set before Awake (as a scene holds them)
	public static T Make<T>(GameObject g, Action<T> setup = null) where T : Component
	{
		bool active = g.activeSelf;
		g.SetActive(false);
		T c = g.AddComponent<T>();
		Serialized(c);
		if (setup != null) setup(c);
		// the old state is restored, so on an object that was inactive, Awake waits until the
		// caller activates it.
		g.SetActive(active);
		return c;
	}

	// as Unity's serializer leaves a scene object: empty arrays, lists and strings, and serializable classes, never null
	public static void Serialized(object c, int depth = 0)
	{
		foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
		{
			// only fields Unity would serialize that are still null are filled; values from
			// initialisers or an earlier setup are kept.
			if (f.IsNotSerialized || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || f.GetValue(c) != null) continue;
			Type t = f.FieldType;
			if (t.IsArray) f.SetValue(c, Array.CreateInstance(t.GetElementType(), 0));
			else if (t == typeof(string)) f.SetValue(c, "");
			else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(c, Activator.CreateInstance(t));
			else if (t.IsClass && t.IsSerializable && !typeof(UnityEngine.Object).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null && depth < 7)
			{
				// depth stops at 7 so a class holding its own type ends; Unity objects and classes
				// without a parameterless constructor stay null.
				object o = Activator.CreateInstance(t);
				Serialized(o, depth + 1);
				f.SetValue(c, o);
			}
		}
	}

	public static GameObject New(string name, Vector3 position, Transform parent = null)
	{
		GameObject g = new GameObject(name);
		if (parent) g.transform.parent = parent;
		// the position is set after parenting, so it is a world position, not an offset from the
		// parent.
		g.transform.position = position;
		return g;
	}

	public static T Sound<T>(T c) where T : Component
	{
		Make<SoundController>(c.gameObject, s => s.clips = new SoundController.ControlledClip[0]);
		return c;
	}

	// the level's own objects: ground, Level, LevelSpecifics, the event listener, the bliss map, the shuttle and the scene player
	static void Level()
	{
		// the box is 1 high with its centre at -0.5, so its top lies at y = 0, and it is 200 by
		// 200 wide.
		GameObject floor = New("Ground", new Vector3(0, -0.5f, 0));
		floor.layer = ground;
		Make<BoxCollider>(floor, b => b.size = new Vector3(200, 1, 200));
		GameObject level = New("Level", Vector3.zero);
		Make<Level>(level, l => l.startingGold = 1000);
		Make<LevelSpecifics>(level);
		Make<GlobalGameEventListener>(level);
		Make<BlissManager>(level);

		GameObject shuttle = New("Shuttle", new Vector3(0, 0, 10));
		GameObject dummy = New("Dummy spider", new Vector3(0, 1, 10), shuttle.transform);
		GameObject point = New("Fruit collection point", new Vector3(0, 0, 8), shuttle.transform);
		Make<PickupCollectionPoint>(point);
		Make<Shuttle>(shuttle, s => { s.dummySpider = dummy.transform; s.fruitCollectionPoint = point.GetComponent<PickupCollectionPoint>(); });

		Camera.main.GetComponent<MouseOrbitAndZoomCamera>().target = ScenePlayer().cameraTarget;
	}

	// the scene player: PhotonView (scene view), CharacterController, controller, animation queue, sound, collectors
	static global::Player ScenePlayer()
	{
		// with the controller's centre at 0.5 and height 1, the body reaches from 0.05 to 1.05,
		// just clear of the ground.
		GameObject g = New("Player", new Vector3(0, 0.05f, 0));
		g.layer = LayerMask.NameToLayer("PLAYER");
		// built inactive so every component is set before any Awake runs; activated once the
		// player is complete.
		g.SetActive(false);
		Make<PhotonView>(g);
		Make<CharacterController>(g, cc => { cc.height = 1; cc.radius = 0.5f; cc.center = new Vector3(0, 0.5f, 0); });
		Make<Rigidbody>(g, r => r.isKinematic = true);	//monsters, scoops and triggers find the robot by its body
		Parts(g);
		// maxFruitStored is read before this setup changes anything, so it holds the value the
		// component starts with: one socket per fruit.
		Make<PickupCollector>(g, c => c.fruitSockets = Sockets(g, c.maxFruitStored));
		Make<SeedCollector>(g, c => c.seedSockets = Sockets(g, c.maxSeedStored));
		Make<DeployableCollector>(g, c => c.deployPoint = New("Deploy point", new Vector3(0, 0, 1.5f), g.transform).transform);
		Make<ThirdPersonControllerStrafe>(g);
		global::Player player = Make<global::Player>(g, p =>
		{
			p.cameraTarget = New("Camera target", new Vector3(0, 1, 0), g.transform).transform;
			p.turretLocation = New("Turret location", new Vector3(0, 1, 0), g.transform).transform;
			p.armPosition = New("Arm", new Vector3(0, 1, 0.5f), g.transform).transform;
			// the AudioSource and the DeployableCollector come from the Make calls above, so this
			// setup must follow them.
			p.damageWarningKlaxon = g.GetComponent<AudioSource>();
			p.deployables = g.GetComponent<DeployableCollector>();
			p.repairArmPrefab = Arm("Repair arm");
			p.upgradeArmPrefab = Arm("Upgrade arm");
			p.researchArmPrefab = Arm("Research arm");
			p.highlightPrefab = Asset<Highlight>("Highlight", h => h.targetRenderer = Make<MeshRenderer>(New("Ring", Vector3.zero, h.transform)));
			p.turretMask = 1;	//turrets stand on the Default layer
			p.maxHealth = 100;
			p.isEnemy = false;
		});
		g.SetActive(true);
		return player;
	}

	// a prefab asset holding a component of type T, set up before it becomes an asset
	public static T Asset<T>(string name, Action<T> setup = null) where T : Component
	{
		GameObject g = New(name, Vector3.zero);
		g.SetActive(false);
		T c = Make<T>(g, setup);
		// Make restored the inactive state set above, so the object is still inactive when it
		// becomes a prefab.
		Engine.Prefab(g);
		g.SetActive(true);
		return c;
	}

	// the robot's arm: its tip and the cable out to it
	static GameObject Arm(string name)
	{
		return Asset<RepairArm>(name, a =>
		{
			Make<PhotonView>(a.gameObject);
			a.tip = New("Tip", Vector3.zero, a.transform).transform;
			a.cable = Make<LineRenderer>(a.gameObject);
		}).gameObject;
	}

	static Transform[] Sockets(GameObject g, int n)
	{
		Transform[] t = new Transform[n];
		for (int i = 0; i < n; i++) t[i] = New("Socket", g.transform.position + Vector3.up, g.transform).transform;
		return t;
	}

	// what most of the game's objects carry: an animation and its queue, a sound controller and its audio source
	static void Parts(GameObject g)
	{
		Make<AudioSource>(g);
		Make<Animation>(g);
		Make<AnimationQueue>(g);
		Make<SoundController>(g);
	}

	// a turret base on the ground at a position
	public static TurretBase Base(Vector3 position)
	{
		GameObject g = New("Turret base", position);
		g.layer = LayerMask.NameToLayer("TURRET BASE");
		g.SetActive(false);
		// a base placed at y = 0 reaches 0.25 above and 0.25 below the ground's top.
		Make<BoxCollider>(g, b => b.size = new Vector3(1.5f, 0.5f, 1.5f));
		Make<Rigidbody>(g, r => r.isKinematic = true);
		Parts(g);
		TurretBase tb = Make<TurretBase>(g);
		g.SetActive(true);
		return tb;
	}

	// a turret prefab: TurretAI with a gimbal and a weapon of type W (set up by setup), a rigidbody and a collider; enemies is the layer mask it attacks
	public static TurretAI Turret<W>(Action<W> setup = null, int enemies = ~0) where W : Weapon
	{
		GameObject g = New("Turret", Vector3.zero);
		g.SetActive(false);
		Make<Rigidbody>(g);
		Make<BoxCollider>(g, b => b.size = Vector3.one);
		Make<PhotonView>(g);
		Parts(g);
		// the turret sits at the origin, so these world positions equal offsets from it: the
		// barrel end is 0.8 up and 0.5 forward.
		Transform pan = New("Pan", new Vector3(0, 0.5f, 0), g.transform).transform;
		Transform tilt = New("Tilt", new Vector3(0, 0.8f, 0), pan).transform;
		Transform barrel = New("Barrel", new Vector3(0, 0.8f, 0.5f), tilt).transform;
		Make<TurretGimbal>(g, m => { m.turretBase = g.transform; m.panPivot = pan; m.tiltPivot = tilt; m.endOfBarrel = barrel; m.m_PanSpeed = m.m_PitchSpeed = 10; });
		Make<W>(g, w =>
		{
			w.affect = enemies; w.hitDamage = 10; w.attackRange = 10; w.attackDelay = 0.5f;
			w.endOfBarrel = barrel;
			if (setup != null) setup(w);
		});
		TurretAI t = Make<TurretAI>(g, a =>
		{
			// the turret targets the same layers its weapon affects.
			a.enemy = enemies; a.maxHealth = 100; a.isEnemy = false; a.voiceAudio = g.GetComponent<AudioSource>();
			a.eyeTransform = New("Eye", new Vector3(0, 0.8f, 0), g.transform).transform;
		});
		Engine.Prefab(g);
		g.SetActive(true);
		return t;
	}
}
