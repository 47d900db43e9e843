// Jobs 14, 15, 16, 20: enemy AIs, friendly robots and commanded attacks, spawners and waves, health and damage.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class EnemyTests
{
	/// <summary>
	/// Layer numbers, also shifted into masks as 1 &lt;&lt; ENEMY and 1 &lt;&lt; FRIEND.
	/// </summary>
	const int ENEMY = 13, FRIEND = 14;

	// an animation with clips of these names, each a second long, and a queue of the same name for each
	static AnimationQueue Anim(GameObject g, params string[] names)
	{
		Animation a = g.AddComponent<Animation>();
		foreach (string n in names)
		{
			AnimationClip c = new AnimationClip();
			// Keys at 0 s and 1 s give the clip its one-second length; the value stays 0, so
			// nothing moves.
			c.SetCurve("", typeof(Transform), "x", AnimationCurve.Linear(0, 0, 1, 0));
			a.AddClip(c, n);
		}
		AnimationQueue q = g.AddComponent<AnimationQueue>();
		q.anim = a;
		// Each queue bears its clip's name and holds only that clip.
		q.animationQueues = names.Select(n => new AnimationQueue.Queue { name = n, animations = new[] { n } }).ToArray();
		return q;
	}

	// a monster prefab: kinematic body, collider, agent, view, animations, sound, its parts, then the AI of type T
	internal static T Monster<T>(string name, int layer, Action<T> setup = null, Action<GameObject> parts = null) where T : AI
	{
		return Prefab(name, layer, g =>
		{
			g.AddComponent<Rigidbody>().isKinematic = true;
			g.AddComponent<SphereCollider>().radius = 0.5f;
			g.AddComponent<NavMeshAgent>();
			// One set of clip names serves every kind of AI, so any monster built here finds the
			// clips it asks for.
			Anim(g, "walk", "idle", "attack", "die", "hit", "eat", "bloat", "giving birth", "corrupt", "activate", "toxifying", "transform");
			g.AddComponent<AudioSource>();
			Scene.Sound(g.transform);
			if (parts != null) parts(g);
			// The AI is added after the parts, so a setup can fetch them: the toxifier's setup
			// takes the Booster and the boss's takes both MeleeAttacks from here.
			T ai = g.AddComponent<T>();
			ai.maxHealth = 100; ai.walkSpeed = 2; ai.runSpeed = 3;
			if (setup != null) setup(ai);
		}).GetComponent<T>();
	}

	// a melee weapon with a trigger in front of the monster that hurts what is on the layers of affect
	internal static Action<GameObject> Claws(int affect, int damage = 10)
	{
		return g =>
		{
			// The trigger is half a metre up and 0.8 m ahead, and with radius 1 it reaches 1.8 m
			// ahead, past the 1.5 m attack range.
			GameObject t = Scene.New("Claws", new Vector3(0, 0.5f, 0.8f), g.transform);
			t.AddComponent<SphereCollider>().radius = 1f;
			t.AddComponent<WeaponTrigger>();
			MeleeAttack m = g.AddComponent<MeleeAttack>();
			m.affect = affect; m.hitDamage = damage; m.attackRange = 1.5f; m.attackDelay = 1; m.delayBeforeLethal = 0.2f;
			m.weaponTriggers = new[] { t.GetComponent<Collider>() };
		};
	}


	/// <summary>
	/// Fails with every recorded exception in the message.
	/// </summary>
	static void NoErrors() { Assert.True(Engine.exceptions.Count == 0, string.Join("\n", Engine.exceptions)); }

	/// <summary>
	/// An unknown name gives -1, and in C# 1 &lt;&lt; -1 shifts by 31, which gives int.MinValue.
	/// </summary>
	static int Mask(string layer) { return 1 << LayerMask.NameToLayer(layer); }

	static GameObject Prefab(string name, int layer, Action<GameObject> build)
	{
		GameObject g = Scene.New(name, Vector3.zero);
		g.layer = layer;
		// Kept inactive while it is built, so no component's Awake or OnEnable runs before every
		// part and setting is in place; it is made active only after Engine.Prefab has it.
		g.SetActive(false);
		g.AddComponent<PhotonView>();	// the game's prefabs are all networked
		build(g);
		Engine.Prefab(g);
		g.SetActive(true);
		return g;
	}

	static GameObject Spawn(Component prefab, float x, float z)
	{
		// Every spawn stands at y 0 with no rotation, so it faces +z.
		return RecycleManager.instance.InstantiateGameObject(prefab.gameObject, new Vector3(x, 0, z), Quaternion.identity);
	}

	static T[] All<T>() where T : UnityEngine.Object { return UnityEngine.Object.FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }

	// a strawberry prefab, a fruit to pick up
	static Pickup Strawberry()
	{
		return Prefab("Strawberry", LayerMask.NameToLayer("PICKUP"), g =>
		{
			g.AddComponent<Rigidbody>();
			g.AddComponent<SphereCollider>().radius = 0.25f;
			g.AddComponent<Pickup>().pickupType = Pickup.PickupType.STRAWBERRY;
		}).GetComponent<Pickup>();
	}

	// a mature strawberry plant prefab that grows this fruit
	static GameObject Plant(int layer, Pickup fruit)
	{
		return Prefab("Strawberry plant", layer, g =>
		{
			g.AddComponent<Rigidbody>().isKinematic = true;
			g.AddComponent<BoxCollider>();
			g.AddComponent<AudioSource>();
			Scene.Sound(g.transform);
			PlantSeedMaker p = g.AddComponent<PlantSeedMaker>();
			p.mature = true; p.seedGrowTime = 1000; p.fruitPrefab = fruit.gameObject;
			p.growing = Scene.New("Growing", Vector3.zero, g.transform); p.grown = Scene.New("Grown", Vector3.zero, g.transform);
			p.matureGeometry = Scene.New("Mature", Vector3.zero, g.transform); p.badBlissGeometry = Scene.New("Bad", Vector3.zero, g.transform);
			p.grownColliders = Scene.New("Grown colliders", Vector3.zero, g.transform).AddComponent<BoxCollider>();
			p.frozenGeom = Scene.New("Frozen", Vector3.zero, g.transform).AddComponent<MeshRenderer>();
		});
	}

	// what the game reports: the events a level script would hear
	class Events : GameEventListener
	{
		public List<string> heard = new List<string>();
		/// <summary>
		/// Keeps the part of the name before the first '-', so anything after a dash drops out
		/// while "(Clone)" stays. A null or destroyed object is written as "null".
		/// </summary>
		string N(UnityEngine.Object o) { return o ? o.name.Split('-')[0] : "null"; }
		public override void OnMutate(Item from, Item to) { heard.Add("mutate " + N(from) + " > " + N(to)); }
		public override void OnEat(Item eater, Item food) { heard.Add("eat " + N(eater) + " " + N(food)); }
		public override void OnPlantMutated(Field f, Plant old, Plant now) { heard.Add("corrupt " + N(old) + " > " + N(now)); }
		public override void OnSpawn(Item item) { heard.Add("spawn " + N(item)); }
		public override void OnKill(Item item) { heard.Add("kill " + N(item)); }
		public override void OnWaveStarted(int current, int total) { heard.Add("wave " + current + "/" + total); }
		public override void OnWaveCompleted(int current, int total) { heard.Add("wave done " + current + "/" + total); }
	}

	// 14: each kind of enemy does its own thing in a level: the soldier claws the robot, the thief eats fruit and mutates,
	// the mother lays cocoons that hatch thieves, the corruptor corrupts a field's plant, the toxifier turns toxic and spawns,
	// wormlings merge into a big worm, the boss changes weapons at half health and its spawners come out
	[Fact]
	public void EnemyKindsDoWhatTheyDo()
	{
		// The plants' layer, and 1 << PLANT is the corruptor's mask.
		const int PLANT = 15;
		int player = Mask("PLAYER");
		Events events = null;
		AISoldier soldier = null, mutant = null;
		AIThief thief = null;
		AIMother mother = null;
		AICorruptor corruptor = null;
		AIToxifier toxifier = null;
		AIWormling worm = null;
		AIBoss boss = null;
		Pickup fruit = null;
		Field field = null;
		GameObject plant = null, cocoon = null;
		Player robot = Scene.Load(() =>
		{
			events = Scene.New("Events", Vector3.zero).AddComponent<Events>();
			ObjectManager om = ObjectManager.instance;
			GameObject effect = om.splatterEffects;
			om.pickupFailCurveX = om.pickupFailCurveY = om.pickupFailCurveZ = AnimationCurve.Linear(0, 0, 0.5f, 0);
			// The soldier's claws do 1 a blow, so the robot is still alive and under 100 when its
			// health is checked after ten seconds.
			soldier = Monster<AISoldier>("Soldier", ENEMY, s => s.attackMe = player, Claws(player, 1));
			mutant = Monster<AISoldier>("Mutant", ENEMY, s => s.attackMe = player, Claws(player));
			fruit = Strawberry();
			thief = Monster<AIThief>("Thief", ENEMY, t =>
			{
				t.seed = Mask("PICKUP");
				t.evolutions = new List<AIThief.Evolved> { new AIThief.Evolved { type = Pickup.PickupType.STRAWBERRY, evolvedPrefab = mutant.gameObject } };
			}, g => g.AddComponent<PickupCollector>().fruitSockets = new Transform[10]);
			cocoon = Prefab("Cocoon", ENEMY, g =>
			{
				g.AddComponent<Rigidbody>();
				g.AddComponent<SphereCollider>().radius = 0.3f;
				Anim(g, "hit the ground");
				g.AddComponent<Stats>().maxHealth = 10;
				Cocoon c = g.AddComponent<Cocoon>();
				c.anim = g.GetComponent<Animation>(); c.monster = thief.gameObject; c.hatchTime = 1;
			});
			mother = Monster<AIMother>("Mother", ENEMY, m =>
			{
				// Every kind the mother can lay is the same cocoon, which hatches a thief.
				m.thief = m.soldier = m.scout = cocoon;
				m.delayBetweenSpawns = 0;
				m.birthOrigin = Scene.New("Birth origin", new Vector3(0, 1, 1), m.transform).transform;
				GameObject launcher = Scene.New("Launcher", Vector3.zero, m.transform);
				launcher.SetActive(false);
				m.launcher = launcher.AddComponent<TurretAI>();
			});
			GameObject good = Prefab("Corrupted strawberry", PLANT, g => { g.AddComponent<Plant>().mature = true; });
			plant = Plant(PLANT, fruit);
			GameObject f = Scene.New("Field", new Vector3(24, 0, 20));
			f.AddComponent<PhotonView>();
			// The field sits where the plant clone is spawned, at (24, 0, 20), and the plant is
			// tied to it after spawning.
			field = Scene.Make<Field>(f, x => { x.goodBlissGeom = Scene.New("Good", f.transform.position, f.transform); x.badBlissGeom = Scene.New("Bad", f.transform.position, f.transform); });
			corruptor = Monster<AICorruptor>("Corruptor", ENEMY, c =>
			{
				c.corruptable = 1 << PLANT; c.corruptionEffect = effect;
				c.corruptions = new List<AICorruptor.Corrupted> { new AICorruptor.Corrupted { type = Pickup.PickupType.STRAWBERRY, corruptedPrefab = good, effects = effect } };
			});
			// This runs after the parts, so the Booster is already there. Its range starts at 3,
			// and the test expects 6 once the toxifier has turned toxic.
			toxifier = Monster<AIToxifier>("Toxifier", ENEMY, t => { t.booster = t.GetComponent<Booster>(); t.autoToxifyTime = 1; }, g =>
			{
				Booster b = g.AddComponent<Booster>(); b.boostAmount = -1; b.range = 3;
				Spawner sp = g.AddComponent<Spawner>(); sp.spawns = new[] { mutant.gameObject }; sp.spawnDelay = 1; sp.spawnLimit = 1;
			});
			AISoldier bigWorm = Monster<AISoldier>("Big worm", ENEMY, s => s.attackMe = player, Claws(player));
			// Two wormlings are enough to merge, and the two below are spawned 3 m apart.
			worm = Monster<AIWormling>("Wormling", ENEMY, w => { w.wormlings = 1 << ENEMY; w.evolveInto = bigWorm.gameObject; w.wormlingsNeeded = 2; });
			Spawner bossSpawner = Prefab("Boss spawner", ENEMY, g =>
			{
				g.AddComponent<Stats>().maxHealth = 50;
				Spawner sp = g.AddComponent<Spawner>(); sp.spawns = new[] { mutant.gameObject }; sp.spawnDelay = 1; sp.spawnLimit = 1;
			}).GetComponent<Spawner>();
			boss = Monster<AIBoss>("Boss", ENEMY, b =>
			{
				MeleeAttack[] w = b.GetComponents<MeleeAttack>();
				AnimationQueue[] q = b.GetComponents<AnimationQueue>();
				// w[0] and w[1] come from the two Claws calls in the parts. q[0] is the queue Anim
				// added in Monster, and q[1] is the one added in the parts, which shares q[0]'s
				// list of queues.
				b.weapon1 = w[0]; b.weapon2 = w[1]; b.controller1 = q[0]; b.controller2 = q[1];
				b.autoAttackTriggers1 = b.autoAttackTriggers2 = b.weapon1Colliders = b.weapon2Colliders = new Collider[0];
				b.weapon1Renderers = b.weapon2Renderers = new Renderer[0];
				b.spawnOnDeath = new GameObject[0];
				b.spawnerPrefab = bossSpawner;
				b.spawnerAttachments = new[] { Scene.New("Spawner mount", new Vector3(0, 2, 0), b.transform).transform };
				b.transformEffect = effect; b.transformEffectLocation = b.transform;
			}, g =>
			{
				Claws(player)(g); Claws(player)(g);
				AnimationQueue q = g.AddComponent<AnimationQueue>();
				q.anim = g.GetComponent<Animation>(); q.animationQueues = g.GetComponent<AnimationQueue>().animationQueues;
			});
		});
		// This puts the robot 6 m in front of the soldier spawned at z -36, and 0.05 m above the
		// ground.
		robot.transform.position = new Vector3(0, 0.05f, -30);
		Spawn(soldier, 0, -36);	// the robot in front of it: a soldier spots what is ahead
		GameObject fruit1 = Spawn(fruit, -24, -20);
		Spawn(thief, -20, -20);
		Spawn(mother, 20, -20);
		GameObject plant1 = Spawn(plant.GetComponent<Plant>(), 24, 20);
		plant1.GetComponent<Plant>().field = field;
		Spawn(corruptor, 18, 20);
		GameObject tox = Spawn(toxifier, 40, 40);
		Spawn(worm, -20, 20); Spawn(worm, -17, 20);
		AIBoss boss1 = Spawn(boss, 40, -40).GetComponent<AIBoss>();
		Engine.Step(60 * 10);
		Assert.InRange(robot.health, 1, 99);	// before the wait below, while the monsters go on biting
		// Up to 30 more seconds, stopping as soon as a thief hatches.
		for (int i = 0; i < 30 && !events.heard.Contains("spawn Thief"); i++) Engine.Step(60);	// the mother sometimes wanders first
		Assert.False(fruit1.activeSelf);
		Assert.Contains("eat Thief Strawberry(Clone)", events.heard);
		Assert.Contains("mutate Thief > Mutant", events.heard);
		Assert.Contains("spawn Thief", events.heard);	// a cocoon the mother laid hatched
		Assert.Contains("corrupt Strawberry plant(Clone) > Corrupted strawberry(Clone)", events.heard);
		Assert.Equal("Corrupted strawberry(Clone)", field.plant.name);
		Assert.Contains("mutate Wormling > Big worm", events.heard);
		Assert.Equal(6, tox.GetComponent<Booster>().range);
		// A spawned monster's name ends with its spawner's name in brackets, and the toxifier's
		// must be tethered.
		Assert.Contains(All<AI>(), a => a.name.EndsWith("(" + tox.name + ")") && a.tethered);
		Assert.Contains(All<AI>(), a => a.name.EndsWith("(Boss spawner(Clone))"));
		// 60 of the boss's 100 health takes it below half, where it must swap to weapon2.
		boss1.Damage(robot.transform, 60, Damageable.DamageType.PHYSICAL);
		Engine.Step(120);
		Assert.True(boss1.weapon2.enabled && !boss1.weapon1.enabled);
		NoErrors();
	}

	static int Count(string name) { return All<AI>().Count(a => a.name.Contains(name)); }

	// 14: two wormlings in contact merge and the third crawls into the bigger one: they end as one great worm, whoever
	// touches whom first (a wormling never swallows a bigger one)
	[Fact]
	public void ThreeWormlingsMergeIntoOneGreatWorm()
	{
		// Six fresh scenes with the same three wormlings: there must be one great worm whichever
		// pair meets first.
		for (int run = 0; run < 6; run++)
		{
			AIWormling worm = null;
			Scene.Load(() =>
			{
				AISoldier big = Monster<AISoldier>("Big worm", ENEMY, null, Claws(0));
				worm = Monster<AIWormling>("Wormling", ENEMY, w => { w.wormlings = 1 << ENEMY; w.evolveInto = big.gameObject; });
			});
			// The first two are 0.6 m apart, less than their two 0.5 m radii added together, so
			// they touch at once. The third is 4 m off and has to crawl over.
			Spawn(worm, 0, -20); Spawn(worm, 0.6f, -20); Spawn(worm, 4, -20);
			Engine.Step(60 * 10);
			Assert.Equal(1, Count("Big worm"));
			Assert.DoesNotContain(All<AIWormling>(), w => w.gameObject.activeInHierarchy);
			NoErrors();
		}
	}

	// 16: a wave of wormlings is over only once the worm they merge into is dead
	[Fact]
	public void AWaveOfWormlingsEndsWithTheWormTheyBecome()
	{
		Events events = null;
		Player robot = Scene.Load(() =>
		{
			events = Scene.New("Events", Vector3.zero).AddComponent<Events>();
			AISoldier big = Monster<AISoldier>("Big worm", ENEMY, null, Claws(0));
			AIWormling worm = Monster<AIWormling>("Wormling", ENEMY, w => { w.wormlings = 1 << ENEMY; w.evolveInto = big.gameObject; w.wormlingsNeeded = 2; });
			Scene.Make<WaveGenerator>(Scene.New("Waves", new Vector3(0, 0, -20)), x =>
			{
				x.spawnPoints = new WaveSpawnPointMonster[0];
				x.waves = new[] { new WaveGenerator.Wave { monsters = new[] { worm.gameObject, worm.gameObject }, delay = 1 } };
			});
		});
		Engine.Step(60 * 10);
		Assert.Equal(1, Count("Big worm"));
		// The wormlings are gone, but the big worm they became still counts for the wave.
		Assert.DoesNotContain("wave done 1/1", events.heard);
		All<AI>().Single(a => a.name.StartsWith("Big worm")).Damage(robot.transform, 1000, Damageable.DamageType.PHYSICAL);
		// 90 steps cover the death animation before the worm stops counting for the wave.
		Engine.Step(90);
		Assert.Contains("wave done 1/1", events.heard);
		NoErrors();
	}

	// 16: the waves come out of their spawn point one after another, and a wave is over only when its monsters are dead;
	// a spawner blows spawn bubbles that pop into monsters tethered to it, never more than its limit; a monster tube breaks open and spawns;
	// a nest with no spawn point lays what has no legs where it stands
	[Fact]
	public void SpawnersAndWavesBringMonsters()
	{
		Events events = null;
		WaveGenerator waves = null;
		Spawner spawner = null;
		MonsterTube tube = null;
		Player robot = Scene.Load(() =>
		{
			events = Scene.New("Events", Vector3.zero).AddComponent<Events>();
			AISoldier grunt = Monster<AISoldier>("Grunt", ENEMY, null, Claws(0));
			AISoldier imp = Monster<AISoldier>("Imp", ENEMY, null, Claws(0));
			GameObject bubble = Prefab("Spawn bubble", ENEMY, g =>
			{
				Anim(g, "initiate", "grow", "burst");
				g.AddComponent<SpawnBubble>().anim = g.GetComponent<Animation>();
			});
			GameObject point = Scene.New("Wave spawn point", new Vector3(15, 0, 0));
			// The point stays inactive until its animation is in place, so WaveSpawnPointMonster
			// finds it when it wakes.
			point.SetActive(false);
			Anim(point, "emerge", "open", "close", "spawn", "vanish");
			WaveSpawnPointMonster p = point.AddComponent<WaveSpawnPointMonster>();
			point.SetActive(true);
			waves = Scene.Make<WaveGenerator>(Scene.New("Waves", Vector3.zero), w =>
			{
				w.spawnPoints = new[] { p };
				w.emergeTime = 1;
				// Wave 1 is two grunts half a second apart after 1 s. Wave 2 is one grunt after a
				// 2 s delay.
				w.waves = new[] {
					new WaveGenerator.Wave { monsters = new[] { grunt.gameObject, grunt.gameObject }, delay = 1, spawnInterval = 0.5f },
					new WaveGenerator.Wave { monsters = new[] { grunt.gameObject }, delay = 2 } };
			});
			spawner = Scene.Make<Spawner>(Scene.New("Spawner", new Vector3(-15, 0, 0)), x =>
			{
				x.spawns = new[] { imp.gameObject }; x.spawnLimit = 2; x.spawnDelay = 1; x.spawnBubblePrefab = bubble.GetComponent<SpawnBubble>();
			});
			GameObject t = Scene.New("Monster tube", new Vector3(0, 0, -15));
			t.AddComponent<AudioSource>();
			Scene.Sound(t.transform);
			tube = Scene.Make<MonsterTube>(t, x =>
			{
				x.spawns = new[] { imp.gameObject }; x.spawnLimit = 1; x.spawnDelay = 0.5f;
				x.glass = Scene.New("Glass", t.transform.position, t.transform); x.brokenGlass = Scene.New("Broken glass", t.transform.position, t.transform);
			});
			Scene.Make<MonsterGenerator>(Scene.New("Monster generator", new Vector3(0, 0, 15)), x => { x.monsters = new[] { imp.gameObject }; x.timeBetweenBirth = 1; x.waitForAnimationTilSpawn = 0.5f; });
			GameObject egg = Prefab("Egg", ENEMY, g => { g.AddComponent<SphereCollider>(); g.AddComponent<Stats>().maxHealth = 10; });
			// The egg has no agent to walk with, and with no spawn point the nest lays it at the
			// nest's own position, as asserted below.
			Scene.Make<Spawner>(Scene.New("Nest", new Vector3(15, 0, -15)), x => { x.spawns = new[] { egg }; x.spawnLimit = 1; x.spawnDelay = 1; });
		});
		Engine.Step(60 * 5);
		// Only the wave's two spawns are heard in these five seconds; the spawner, the tube, the
		// generator and the nest add none to the list.
		Assert.Equal(new[] { "wave 1/2", "spawn Grunt", "spawn Grunt" }, events.heard);
		Assert.Equal(2, global::Level.instance.GetWaveEnemyCount());
		Assert.Equal(2, All<AI>().Count(a => a.tethered && a.tether == spawner.transform));	// popped from bubbles, up to the spawner's limit
		// The tube spawns nothing until it is enabled further down.
		Assert.Equal(0, Count("(Monster tube)"));
		// One birth a second, each held back half a second for the animation, gives between 1 and
		// 4 in five seconds.
		Assert.InRange(Count("(Monster generator)"), 1, 4);
		Assert.Equal(new Vector3(15, 0, -15), All<Stats>().Single(x => x.name.StartsWith("Egg")).transform.position);
		Engine.Step(60 * 5);
		Assert.DoesNotContain("wave done 1/2", events.heard);
		foreach (AI a in All<AI>().Where(a => a.name.StartsWith("Grunt"))) a.Damage(robot.transform, 1000, Damageable.DamageType.PHYSICAL);
		Engine.Step(90);	// the dead count until their death animation ends and they go back to the pool
		Assert.Contains("wave done 1/2", events.heard);
		// Wave 2 has a 2 s delay, longer than the 1.5 s just stepped.
		Assert.DoesNotContain("wave 2/2", events.heard);
		AI imp1 = All<AI>().First(a => a.tether == spawner.transform);
		imp1.Damage(robot.transform, 1000, Damageable.DamageType.PHYSICAL);
		tube.enabled = true;
		Engine.Step(60 * 5);
		Assert.Contains("wave 2/2", events.heard);
		// Killing one of the two leaves room under the limit of 2 for another bubble.
		Assert.Equal(2, All<AI>().Count(a => a.tether == spawner.transform));	// a new one in the dead one's place
		Assert.Equal(1, Count("(Monster tube)"));
		AI[] imps = All<AI>().Where(a => a.tether == spawner.transform).ToArray();
		RecycleManager.instance.Recycle(spawner.gameObject);	// its monsters die with it
		Engine.Step(60 * 3);
		Assert.DoesNotContain(imps, a => a.gameObject.activeSelf);
		NoErrors();
	}

	static string[] Numbers() { return All<DamageFloatText>().Select(f => f.foreground.text).ToArray(); }
	static int Bars() { return Engine.drawn.Count(d => d.kind == "Texture" && d.text == "health bar"); }

	// 20: claws hurt the robot: the damage floats up as a number and its health bar shows; the last blow kills it, the monsters
	// leave it be, and in co-op a team mate's repair brings it back; a monster shot down shows its own numbers and bar, dies, goes
	// back to the pool and scores
	[Fact]
	public void DamageShowsNumbersAndBarsKillsAndARepairRevives()
	{
		int player = Mask("PLAYER");
		Events events = null;
		AISoldier soldier = null;
		Player robot = Scene.Load(() =>
		{
			events = Scene.New("Events", Vector3.zero).AddComponent<Events>();
			// Claws of 40 take the robot from 100 to 60, then 20, then 0. noDestroy keeps the dead
			// robot's object active, as asserted below.
			soldier = Monster<AISoldier>("Soldier", ENEMY, s => { s.attackMe = player; s.patrol = false; }, Claws(player, 40));
			Player.me.noDestroy = true;
			Player.me.reviveEffect = ObjectManager.instance.splatterEffects;
		});
		AISoldier s1 = Spawn(soldier, 4, 0).GetComponent<AISoldier>();
		// Steps one frame at a time, for up to ten seconds, until the first blow lands, so exactly
		// one hit has been taken.
		for (int i = 0; i < 600 && robot.health == 100; i++) Engine.Step();
		Assert.Equal(60, robot.health);
		Assert.Equal(new[] { "40" }, Numbers());
		Assert.InRange(Bars(), 2, 3);	// the black border, the bar, the damage just taken
		Engine.Step(60 * 5);
		Assert.Equal(0, robot.health);
		Assert.Contains("kill Player", events.heard);
		Assert.True(robot.gameObject.activeSelf);
		Engine.Step(60 * 3);
		Assert.Empty(Numbers());
		Assert.Equal(0, Bars());	// a dead robot shows none

		s1.Damage(robot.transform, 30, Damageable.DamageType.PHYSICAL);
		Engine.Step();
		Assert.Equal(new[] { "30" }, Numbers());
		Assert.InRange(Bars(), 2, 3);
		// 30 plus 100 is more than the soldier's 100 health, so it dies, and the level then scores
		// 100.
		s1.Damage(robot.transform, 100, Damageable.DamageType.PHYSICAL);
		Engine.Step(120);
		Assert.False(s1.gameObject.activeSelf);
		Assert.Equal(100, global::Level.instance.score);
		Assert.Contains("kill Soldier", events.heard);

		PhotonNetwork.ConnectUsingSettings("v1.0");
		Engine.Step(5);
		PhotonNetwork.CreateRoom("co-op", true, true, 4, new System.Collections.Hashtable { { "playerNames", "|" } }, null);
		Engine.Step(5);
		PhotonPlayer mate = PhotonNetwork.AddRemotePlayer("Bob");
		Engine.Step(5);
		// Six heals of 5 from the team mate while the robot is at 0. The asserts expect 25 health
		// and the robot back on the PLAYER layer.
		for (int i = 0; i < 6; i++) PhotonNetwork.ReceiveRPC(mate, robot.GetComponent<PhotonView>().viewID.ID, "RPCHeal", 5f, false);
		Engine.Step(5);
		Assert.Equal(25, robot.health);
		Assert.Equal(LayerMask.NameToLayer("PLAYER"), robot.gameObject.layer);
		NoErrors();
	}

	// a left click on something in the world, where the camera shows it
	static void ClickOn(Transform t)
	{
		Vector3 p = Camera.main.WorldToScreenPoint(t.position + Vector3.up * 0.5f);
		// WorldToScreenPoint counts y up from the bottom, so it is flipped for Engine.Click, which
		// counts from the top.
		Engine.Click(p.x, Screen.height - p.y);
		Engine.Step(2);
	}

	// 15: the robot sets down (Q) the defence robot it carries; the robot keeps to its owner, waits for orders, and attacks the
	// monster its owner clicks on until it is dead
	[Fact]
	public void DefenceRobotFollowsItsOwnerAndAttacksWhatIsClicked()
	{
		int enemies = 1 << ENEMY;
		AISoldier monster = null;
		Player robot = Scene.Load(() =>
		{
			AISoldier guard = Monster<AISoldier>("Defence robot", FRIEND, s => { s.isEnemy = false; s.tetherRange = 12; s.patrol = false; }, g =>
			{
				Claws(enemies, 50)(g);
				g.AddComponent<DeployableDefenceRobot>();
			});
			Scene.Make<LevelPersistence>(Scene.New("Level persistence", Vector3.zero), l =>
				l.deployables = new[] { new LevelPersistence.Deployable { baseName = "Defence robot", deployed = guard.gameObject } });
			monster = Monster<AISoldier>("Dummy", ENEMY, s => s.patrol = false, Claws(0));
		});
		robot.transform.position = new Vector3(0, 0.05f, -20);	// away from the shuttle's big collection sphere
		AISoldier dummy = Spawn(monster, 5, -15).GetComponent<AISoldier>();
		robot.deployables.Add("Defence robot");
		Engine.Key("Q");
		Engine.Step(60 * 3);
		AISoldier guard1 = All<AISoldier>().Single(a => !a.isEnemy);
		Assert.True(guard1.tethered && guard1.tether == robot.transform);
		Assert.Equal(100, dummy.health);
		ClickOn(dummy.transform);
		Engine.Step(60 * 6);
		Assert.False(dummy.gameObject.activeSelf);
		Assert.Equal(100, global::Level.instance.score);
		// This moves the robot 20 m from where it stood; after 8 s the guard must be back within
		// its tether range of 12.
		robot.transform.position = new Vector3(-20, 0.05f, -20);
		Engine.Step(60 * 8);
		Assert.InRange((guard1.transform.position - robot.transform.position).magnitude, 0, 12);
		NoErrors();
	}

	// 20: a hit of the kind a thing resists does half, of the kind it is weak to double, an invulnerable thing takes none, and
	// repair stops at full health; a thing with a last chance holds at no health for a while: repaired in time it lives, else it blows up,
	// and in co-op the master tells the others so once
	[Fact]
	public void DamageAndRepairRules()
	{
		Stats a = null, b = null, c = null;
		Scene.Load(() =>
		{
			// A resists HEAT and is weak to ELECTRICAL. 10 HEAT costs 5 (95 left), 10 ELECTRICAL
			// costs 20 (75 left), and 10 PHYSICAL costs 10 (65 left).
			a = Scene.Make<Stats>(Scene.New("A", new Vector3(5, 0, 0)), x => { x.maxHealth = 100; x.resistance = Damageable.DamageType.HEAT; x.vulnerability = Damageable.DamageType.ELECTRICAL; });
			b = Scene.Make<Stats>(Scene.New("B", new Vector3(-5, 0, 0)), x => { x.maxHealth = 100; x.lastChanceRepair = true; });
			c = Scene.Make<Stats>(Scene.New("C", new Vector3(0, 0, 5)), x => { x.maxHealth = 100; x.lastChanceRepair = true; });
		});
		a.Damage(null, 10, Damageable.DamageType.HEAT);
		Assert.Equal(95, a.health);
		a.Damage(null, 10, Damageable.DamageType.ELECTRICAL);
		Assert.Equal(75, a.health);
		a.Damage(null, 10, Damageable.DamageType.PHYSICAL);
		Assert.Equal(65, a.health);
		a.invulnerable = true;
		a.Damage(null, 50, Damageable.DamageType.PHYSICAL);
		Assert.Equal(65, a.health);
		// From 65, a heal of 100 stops at the maximum of 100.
		a.Heal(100);
		Assert.Equal(100, a.health);

		// 200 is twice the maximum, so both fall to no health, and the last chance keeps them both
		// active for three seconds.
		b.Damage(null, 200, Damageable.DamageType.PHYSICAL);
		c.Damage(null, 200, Damageable.DamageType.PHYSICAL);
		Engine.Step(60 * 3);
		Assert.True(b.gameObject.activeSelf && c.gameObject.activeSelf);
		// B is repaired within its last chance and lives on with 30. C is left alone and is gone
		// four seconds later.
		b.Heal(30);
		Engine.Step(60 * 4);
		Assert.True(b.gameObject.activeSelf);
		Assert.Equal(30, b.health);
		Assert.False(c.gameObject.activeSelf);

		PhotonNetwork.ConnectUsingSettings("v1.0");
		Engine.Step(5);
		PhotonNetwork.CreateRoom("co-op", true, true, 4, new System.Collections.Hashtable { { "playerNames", "|" } }, null);
		Engine.Step(5);
		GameObject dg = Scene.New("D", new Vector3(0, 0, -5));
		// The PhotonView lets D's explosion go out as an RPC in the room.
		dg.AddComponent<PhotonView>();
		Stats d = Scene.Make<Stats>(dg, x => { x.maxHealth = 100; x.lastChanceRepair = true; });
		Engine.Step();
		d.Damage(null, 200, Damageable.DamageType.PHYSICAL);
		Engine.Step(60 * 7);
		Assert.False(d.gameObject.activeSelf);
		Assert.Single(PhotonNetwork.sentRPCs, r => r.method == "RPCExplode");	// not once a frame while it dies
		NoErrors();
	}

	// 15: carrying a minion guard, a click on the ground sends its minions there, a click on a monster sends them at it
	[Fact]
	public void MinionGuardSendsItsMinionsWhereTheRobotClicks()
	{
		AISoldier[] minions = null;
		TurretAI guard = null;
		AISoldier monster = null;
		Player robot = Scene.Load(() =>
		{
			AISoldier minion = Monster<AISoldier>("Minion", FRIEND, s => { s.isEnemy = false; s.patrol = false; }, Claws(1 << ENEMY, 50));
			monster = Monster<AISoldier>("Dummy", ENEMY, s => s.patrol = false, Claws(0));
			GameObject g = Scene.New("Minion guard", new Vector3(0, 0, -18));
			g.SetActive(false);
			g.AddComponent<Rigidbody>().isKinematic = true;
			g.AddComponent<BoxCollider>();
			g.AddComponent<PhotonView>();
			Anim(g, "idle");
			g.AddComponent<AudioSource>();
			Scene.Sound(g.transform);
			minions = new[] { Spawn(minion, -2, -18), Spawn(minion, 2, -18) }.Select(m => m.GetComponent<AISoldier>()).ToArray();
			foreach (AISoldier m in minions) { m.tethered = true; m.tether = g.transform; }
			g.AddComponent<MonsterController>().minions = minions;
			guard = g.AddComponent<TurretAI>();
			guard.isEnemy = false; guard.maxHealth = 100;
			guard.eyeTransform = g.transform;
			g.SetActive(true);
		});
		robot.transform.position = new Vector3(0, 0.05f, -20);
		Engine.Step(30);
		robot.Pickup(guard);	// (carrying is job 10's)
		Engine.Step(60 * 2);
		Vector3 there = robot.transform.position + new Vector3(-4, 0, 6);
		Vector3 p = Camera.main.WorldToScreenPoint(there);
		Engine.Click(p.x, Screen.height - p.y);
		Engine.Step(60 * 4);
		Assert.All(minions, m => Assert.InRange((m.transform.position - there).magnitude, 0, 2));
		AISoldier dummy = Spawn(monster, 4, -12).GetComponent<AISoldier>();
		Engine.Step(60);
		Assert.Equal(100, dummy.health);
		ClickOn(dummy.transform);
		Engine.Step(60 * 6);
		Assert.False(dummy.gameObject.activeSelf);
		NoErrors();
	}

	// a wave generator whose one wave brings this monster
	public static WaveGenerator Waves(GameObject monster)
	{
		GameObject w = Scene.New("Waves", Vector3.zero);
		w.AddComponent<PhotonView>();
		return Scene.Make<WaveGenerator>(w, x => { x.spawnPoints = new WaveSpawnPointMonster[0]; x.waves = new[] { new WaveGenerator.Wave { monsters = new[] { monster } } }; });
	}

	// joins the room of Ada, who plays this level and is its master
	public static PhotonPlayer JoinAdasGame()
	{
		PhotonNetwork.ConnectUsingSettings("v1.0");
		Engine.Step(5);
		PhotonPlayer ada = PhotonNetwork.AddRemoteRoom("Ada's game", 4, new System.Collections.Hashtable { { "level", Application.loadedLevelName }, { "playerNames", "|Ada|" } }, "Ada");
		PhotonNetwork.JoinRoom("Ada's game");
		Engine.Step(5);
		Assert.False(NetworkManager.isMaster);
		return ada;
	}

	// 16, 20 in co-op on a client: the master's wave, its monster, the hits it takes and its death show here too
	[Fact]
	public void ClientSeesTheMastersWaveHitsAndKill()
	{
		Events events = null;
		WaveGenerator waves = null;
		Scene.Load(() =>
		{
			events = Scene.New("Events", Vector3.zero).AddComponent<Events>();
			AISoldier grunt = Monster<AISoldier>("Grunt", ENEMY, null, Claws(0));
			waves = Waves(grunt.gameObject);
		});
		PhotonPlayer ada = JoinAdasGame();
		// Ada's view ids are her player id times 1000 plus a number, and 5 is the number used for
		// the grunt.
		int view = waves.GetComponent<PhotonView>().viewID.ID, grunt1 = ada.ID * 1000 + 5;
		PhotonNetwork.ReceiveRPC(ada, view, "RPCWaveStarted", 1);
		PhotonNetwork.ReceiveRPC(ada, view, "RPCWaveSpawn", 1, 0, -1, new Vector3(5, 0, 5), new PhotonViewID(grunt1, ada));
		Engine.Step(60 * 3);
		AISoldier g = PhotonView.Find(grunt1).GetComponent<AISoldier>();
		Assert.Equal(new[] { "wave 1/1", "spawn Grunt" }, events.heard);
		Assert.Equal(1, global::Level.instance.GetWaveEnemyCount());
		// The health of 60 and the 40 that floats up both come from the values in this RPC.
		PhotonNetwork.ReceiveRPC(ada, grunt1, "RPCDamaged", g.transform.position, 60f, 40f);
		Engine.Step(2);
		Assert.Equal(60, g.health);
		Assert.Equal(new[] { "40" }, Numbers());
		PhotonNetwork.ReceiveRPC(ada, grunt1, "RPCExplode");
		Engine.Step(120);
		Assert.False(g.gameObject.activeSelf);
		// The client's wave count falls as soon as its one monster dies, but "wave done" waits for
		// the master's RPCWaveCompleted.
		Assert.Equal(0, global::Level.instance.GetWaveEnemyCount());
		Assert.DoesNotContain("wave done 1/1", events.heard);	// the master says when
		PhotonNetwork.ReceiveRPC(ada, view, "RPCWaveCompleted", 1);
		Engine.Step(2);
		Assert.Contains("wave done 1/1", events.heard);
		NoErrors();
	}

	// 14 in co-op on a client: a thief that outlives its mutation spawns a mutant, as on the master, and lives on
	[Fact]
	public void ClientSeesAThiefThatLivesOnSpawnAMutant()
	{
		Events events = null;
		WaveGenerator waves = null;
		Scene.Load(() =>
		{
			events = Scene.New("Events", Vector3.zero).AddComponent<Events>();
			AISoldier mutant = Monster<AISoldier>("Mutant", ENEMY, null, Claws(0));
			AIThief thief = Monster<AIThief>("Thief", ENEMY, t =>
			{
				t.dieOnMutate = false;
				t.evolutions = new List<AIThief.Evolved> { new AIThief.Evolved { type = Pickup.PickupType.STRAWBERRY, evolvedPrefab = mutant.gameObject } };
			}, g => g.AddComponent<PickupCollector>().fruitSockets = new Transform[10]);
			waves = Waves(thief.gameObject);
		});
		PhotonPlayer ada = JoinAdasGame();
		int thief1 = ada.ID * 1000 + 5;
		PhotonNetwork.ReceiveRPC(ada, waves.GetComponent<PhotonView>().viewID.ID, "RPCWaveSpawn", 1, 0, -1, new Vector3(5, 0, 5), new PhotonViewID(thief1, ada));
		Engine.Step(60);
		// The mutant gets the next of Ada's view ids after the thief's.
		PhotonNetwork.ReceiveRPC(ada, thief1, "RPCEvolvingComplete", new PhotonViewID(thief1 + 1, ada));
		Engine.Step(2);
		Assert.Contains("spawn Mutant", events.heard);
		// The thief lives on, so no mutation is reported, only the mutant's spawn.
		Assert.DoesNotContain(events.heard, e => e.StartsWith("mutate"));
		Assert.True(PhotonView.Find(thief1).gameObject.activeSelf);
		NoErrors();
	}

	// 14: a soldier spots what is in front of it, not what is behind; one that keeps to its detection range keeps to it after a
	// chase; an unarmed soldier wanders about
	[Fact]
	public void SoldiersSpotWhatIsInFrontWithinTheirRange()
	{
		AISoldier soldier = null, dummy = null, unarmed = null;
		Scene.Load(() =>
		{
			soldier = Monster<AISoldier>("Soldier", ENEMY, s => { s.attackMe = 1 << FRIEND; s.patrol = false; s.useDetectionRange = true; }, Claws(1 << FRIEND, 50));
			dummy = Monster<AISoldier>("Dummy", FRIEND, s => s.patrol = false, Claws(0));
			unarmed = Monster<AISoldier>("Unarmed", ENEMY);
		});
		Spawn(soldier, 0, -20);	// facing +z, it sees 10 m (its detection range)
		// Behind is 5 m back, ahead is 8 m in front and inside the 10 m range, and far is about 22
		// m off and outside it.
		Stats behind = Spawn(dummy, 0, -25).GetComponent<Stats>(), ahead = Spawn(dummy, 0, -12).GetComponent<Stats>(), far = Spawn(dummy, 3, 2).GetComponent<Stats>();
		Spawn(unarmed, -40, -40);
		Engine.Step(60 * 20);
		Assert.False(ahead.gameObject.activeSelf);
		Assert.Equal(100, behind.health);
		Assert.Equal(100, far.health);	// 15 m on once the one ahead is dead
		NoErrors();
	}

	// 14: a mother under attack without the seeds to lay a soldier or scout goes on wandering; a corruptor sets out for a plant
	// far off (over 95 m)
	[Fact]
	public void ThreatenedMotherWithoutSeedsWandersAndACorruptorSeeksAFarPlant()
	{
		const int PLANT = 15;
		AIMother mother = null;
		AICorruptor corruptor = null;
		GameObject plant = null;
		Player robot = Scene.Load(() =>
		{
			mother = Monster<AIMother>("Mother", ENEMY, m =>
			{
				m.birthOrigin = m.transform;
				GameObject launcher = Scene.New("Launcher", Vector3.zero, m.transform);
				launcher.SetActive(false);
				m.launcher = launcher.AddComponent<TurretAI>();
			}, g => g.AddComponent<SeedCollector>().seedSockets = new Transform[9]);
			plant = Plant(PLANT, Strawberry());
			corruptor = Monster<AICorruptor>("Corruptor", ENEMY, c =>
			{
				c.corruptable = 1 << PLANT;
				c.corruptions = new List<AICorruptor.Corrupted> { new AICorruptor.Corrupted { type = Pickup.PickupType.STRAWBERRY } };
			});
		});
		AIMother mother1 = Spawn(mother, 30, -30).GetComponent<AIMother>();
		GameObject plant1 = Spawn(plant.GetComponent<Plant>(), -90, -90);
		GameObject corruptor1 = Spawn(corruptor, -10, 0);	// by the shuttle, 120 m from the plant
		HashSet<AIMother.Mode> modes = new HashSet<AIMother.Mode>();
		for (int i = 0; i < 60 * 40; i++)
		{
			// A hit of 1 every 180 steps, three seconds, keeps it threatened for all 40 seconds.
			// Only the modes of the last five seconds are kept.
			if (i % 180 == 0) mother1.Damage(robot.transform, 1, Damageable.DamageType.PHYSICAL);	// keeps it threatened
			Engine.Step();
			if (i >= 60 * 35) modes.Add(mother1.mode);
		}
		Assert.Contains(modes, m => m != AIMother.Mode.TO_GIVE_BIRTH);
		// It starts about 120 m from the plant (80 m across by 90 m), so being within 90 m shows
		// it has set out.
		Assert.InRange((corruptor1.transform.position - plant1.transform.position).magnitude, 0, 90);
		NoErrors();
	}

	// 27: a monster thinks in a scene without a Level, as the debug scenes are
	[Fact]
	public void MonsterThinksInASceneWithoutALevel()
	{
		AISoldier soldier = null;
		Scene.Load();
		global::Level.instance = null;	// as a new program has it
		Engine.RegisterLevel("AI test", () => { Game.Managers(); soldier = Monster<AISoldier>("Soldier", ENEMY, null, Claws(0)); });
		Application.LoadLevel("AI test");
		Engine.Step(2);
		Spawn(soldier, 0, 0);
		Engine.Step(60 * 3);
		NoErrors();
	}

	class Volleys : Weapon
	{
		public int fired;
		/// <summary>
		/// Counts each volley; the coroutine itself ends at once.
		/// </summary>
		public override System.Collections.IEnumerator DoMultiAttack(Vector3[] points, Collider[] targets) { fired++; yield break; }
	}

	// 15: a robot in siege mode ordered to move leaves the siege and goes there; one whose weapon hits many at once, sent at a
	// monster, fires one volley at it
	[Fact]
	public void CommandedRobotsLeaveTheirSiegeAndFireOneVolley()
	{
		AISoldier siege = null, volleys = null, monster = null;
		Scene.Load(() =>
		{
			siege = Monster<AISoldier>("Siege robot", FRIEND, s =>
			{
				// A detection range of 6 reaches the dummy 3 m in front of where this robot is
				// spawned.
				s.isEnemy = false; s.patrol = false; s.siegeMode = true; s.attackMe = 1 << ENEMY; s.useDetectionRange = true; s.detectionRange = 6;
			}, Claws(1 << ENEMY, 1));
			volleys = Monster<AISoldier>("Volley robot", FRIEND, s => { s.isEnemy = false; s.patrol = false; }, g =>
			{
				Volleys v = g.AddComponent<Volleys>();
				// An attack delay of 100 allows only one volley in the 8 s stepped. The dummy is 3
				// m away, within the range of 5.
				v.multiAttack = true; v.affect = 1 << ENEMY; v.attackRange = 5; v.attackDelay = 100;
			});
			// Health of 10000 keeps the dummy alive through both the siege and the volley.
			monster = Monster<AISoldier>("Dummy", ENEMY, s => { s.patrol = false; s.maxHealth = 10000; }, Claws(0));
		});
		AISoldier dummy = Spawn(monster, 0, -17).GetComponent<AISoldier>();
		AISoldier siege1 = Spawn(siege, 0, -20).GetComponent<AISoldier>(), volleys1 = Spawn(volleys, -3, -17).GetComponent<AISoldier>();
		Engine.Step(60 * 3);
		Assert.True(dummy.health < 10000);	// under siege
		Vector3 there = new Vector3(10, 0, -20);
		siege1.GotoPosition(there);
		volleys1.CommandAttack(dummy.transform);
		Engine.Step(60 * 8);
		Assert.InRange((siege1.transform.position - there).magnitude, 0, 2);
		Assert.Equal(1, volleys1.GetComponent<Volleys>().fired);
		NoErrors();
	}
}
