// Jobs 17-19, 21-23 in a loaded test level: seeds, fields and fruit, selling, bliss, level scripts, triggers and hazards, research and shop.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class EconomyTests
{
	static void NoErrors() { Assert.True(Engine.exceptions.Count == 0, string.Join("\n", Engine.exceptions)); }

	static int Layer(string name) { return LayerMask.NameToLayer(name); }

	// built inactive, made an asset, then switched on (so copies start active)
	static GameObject Prefab(string name, int layer, Action<GameObject> build)
	{
		GameObject g = Scene.New(name, Vector3.zero);
		g.layer = layer;
		// Unity holds back Awake of components added to an inactive object, so the scripts added
		// in build do not wake while build is still setting their fields.
		g.SetActive(false);
		build(g);
		Engine.Prefab(g);
		g.SetActive(true);
		return g;
	}

	// a pickup (seed or fruit) with the look that flies to the robot's socket or the shuttle
	static Pickup PickupPrefab(string name, Pickup.PickupType type, int gold, Action<Pickup> setup = null)
	{
		// The look is made first because the pickup keeps a reference to it in gfxPrefab.
		GameObject gfx = Prefab(name + " gfx", 0, g => g.AddComponent<PickupGFX>().type = type);
		// Seeds go on the SEED layer and every other pickup type on PICKUP.
		return Prefab(name, Layer(type == Pickup.PickupType.SEED ? "SEED" : "PICKUP"), g =>
		{
			g.AddComponent<Rigidbody>();
			g.AddComponent<SphereCollider>().radius = 0.25f;
			g.AddComponent<PhotonView>();
			Pickup p = g.AddComponent<Pickup>();
			p.pickupType = type; p.goldValue = gold; p.gfxPrefab = gfx;
			if (setup != null) setup(p);
		}).GetComponent<Pickup>();
	}

	// pickups shown in a robot's sockets
	static int Carried(Transform[] sockets) { return sockets.Count(t => t.Cast<Transform>().Any()); }

	// besides Scene's level: the shop, the shuttle's beam origin, the robot's scoops
	static void Economy(params Shop.Category[] categories)
	{
		Scene.Make<Shop>(Scene.New("Shop", Vector3.zero), s => s.categories = categories);
		PickupCollectionPoint point = Shuttle.instance.fruitCollectionPoint;
		// The beam origin hangs 3 above the collection point and is parented to it.
		point.beamOrigin = Scene.New("Beam origin", point.transform.position + Vector3.up * 3, point.transform).transform;
		Transform robot = Player.me.transform;
		foreach (Type scoop in new[] { typeof(SeedScoop), typeof(PickupScoop) })
		{
			// Each scoop is a child of the robot with a trigger sphere of radius 1, so it moves
			// with the robot.
			GameObject g = Scene.New(scoop.Name, robot.position, robot);
			Scene.Make<SphereCollider>(g, c => { c.isTrigger = true; c.radius = 1; });
			g.AddComponent(scoop);
		}
	}

	// a strawberry plant: grows, then drops fruit (the given prefab) every seedGrowTime
	static GameObject PlantPrefab(Pickup fruit)
	{
		return Prefab("Strawberry plant", 0, g =>
		{
			Transform t = g.transform;
			GameObject growing = Scene.New("Growing", Vector3.zero, t), grown = Scene.New("Grown", Vector3.zero, t);
			GameObject mature = Scene.New("Mature", Vector3.zero, t), bad = Scene.New("Bad bliss", Vector3.zero, t);
			GameObject cols = Scene.New("Grown colliders", Vector3.zero, t);
			GameObject frozen = Scene.New("Frozen", Vector3.zero, t);
			Scene.Sound(t);
			PlantSeedMaker p = g.AddComponent<PlantSeedMaker>();
			p.plantName = "strawberry"; p.growthDuration = 2; p.seedGrowTime = 3; p.fruitPrefab = fruit.gameObject;
			p.growing = growing; p.grown = grown; p.matureGeometry = mature; p.badBlissGeometry = bad;
			p.grownColliders = cols.AddComponent<BoxCollider>();
			p.frozenGeom = frozen.AddComponent<MeshRenderer>();
		});
	}

	static Field Field(Vector3 position, GameObject plant)
	{
		GameObject g = Scene.New("Field", position);
		GameObject good = Scene.New("Good", position, g.transform), bad = Scene.New("Bad", position, g.transform);
		return Scene.Make<Field>(g, f => { f.goodBlissGeom = good; f.badBlissGeom = bad; f.plantable = new[] { plant }; });
	}

	// 17: a seed lying on the ground is scooped up, Plant (Q) near a field sows it, the plant grows and drops fruit
	[Fact]
	public void SeedIsScoopedSownAndGrowsIntoAPlantThatDropsFruit()
	{
		Field field = null;
		Pickup fruit = null;
		Player robot = Scene.Load(() =>
		{
			Economy();
			fruit = PickupPrefab("Strawberry", Pickup.PickupType.STRAWBERRY, 20);
			field = Field(new Vector3(10, 0, -10), PlantPrefab(fruit));
		});
		// The seed lies 0.5 from the robot, inside the scoop radius.
		GameObject seed = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.seedObject as GameObject, new Vector3(0, 0.3f, 2), Quaternion.identity);
		robot.transform.position = new Vector3(0, 0.05f, 1.5f);
		Engine.Step(60);
		Assert.False(seed.activeSelf);
		Assert.Equal(1, Carried(robot.GetComponent<SeedCollector>().seedSockets));
		// One unit from the field is close enough for Plant (Q) to sow there.
		robot.transform.position = field.transform.position + new Vector3(1, 0.05f, 0);
		Engine.Step(2);
		Engine.Key("Q");
		Engine.Step(120);
		Assert.Equal(0, Carried(robot.GetComponent<SeedCollector>().seedSockets));
		Assert.NotNull(field.plant);
		// Moving 6 away keeps the robot's scoops (radius 1) clear of the plant, so the dropped
		// fruit stays lying and can be counted.
		robot.transform.position = field.transform.position + new Vector3(6, 0.05f, 0);
		Engine.Step(60 * 6);
		// 360 steps cover growthDuration 2 plus seedGrowTime 3.
		Assert.NotEmpty(Lying(Pickup.PickupType.STRAWBERRY));
		Engine.Step(60 * 12);
		Assert.Equal(3, Lying(Pickup.PickupType.STRAWBERRY).Length);	// a plant keeps at most 3 of its fruit lying
		NoErrors();
	}

	// 18: the robot scoops fruit (and a diamond) lying on the ground into its bag, and at the shuttle they are beamed up:
	// the fruit for its gold and half as much score, the diamond for a research resource and 50 score
	[Fact]
	public void FruitIsScoopedAndSoldAtTheShuttleForGoldAndScore()
	{
		Pickup fruit = null, diamond = null;
		Player robot = Scene.Load(() =>
		{
			Economy();
			fruit = PickupPrefab("Strawberry", Pickup.PickupType.STRAWBERRY, 20);
			diamond = PickupPrefab("Diamond", Pickup.PickupType.RESOURCE, 0);
		});
		int diamonds = ResearchResourceManager.instance.resource;
		Transform[] bag = robot.fruit.fruitSockets;
		RecycleManager.instance.InstantiateGameObject(fruit.gameObject, new Vector3(0, 0.3f, -12), Quaternion.identity);
		RecycleManager.instance.InstantiateGameObject(diamond.gameObject, new Vector3(0.5f, 0.3f, -12), Quaternion.identity);
		robot.transform.position = new Vector3(0, 0.05f, -11.5f);
		Engine.Step(60);
		Assert.Equal(2, Carried(bag));
		// Gold is untouched while the pickups are only carried. It changes only at the sale.
		Assert.Equal(1000, Level.instance.gold);
		robot.transform.position = new Vector3(0, 0.05f, 4);
		Engine.Step(120);
		Assert.Equal(0, Carried(bag));
		Assert.Equal(1020, Level.instance.gold);
		// Score is half the fruit's value (20 / 2 = 10) plus 50 for the diamond.
		Assert.Equal(10 + 50, Level.instance.score);
		Assert.Equal(diamonds + 1, ResearchResourceManager.instance.resource);
		Assert.Contains(Engine.drawn, d => d.text == "GOLD 1020");
		Assert.Contains(Engine.drawn, d => d.text == "DIAMONDS " + (diamonds + 1));
		NoErrors();
	}

	// in Ada's game, a diamond that her side scatters lies here where she says
	[Fact]
	public void ResourceScatteredByTheMasterLiesWhereItSays()
	{
		Scene.Load(() => ObjectManager.instance.resourcePickup = PickupPrefab("Diamond", Pickup.PickupType.RESOURCE, 0));
		PhotonPlayer ada = EnemyTests.JoinAdasGame();
		// The view ID is built as owner ID * 1000 + number, so the scattered diamond belongs to
		// Ada.
		PhotonNetwork.ReceiveRPC(ada, NetworkManager.instance.GetComponent<PhotonView>().viewID.ID, "RPCScatterResource", new Vector3(8, 0.3f, -8), new PhotonViewID(ada.ID * 1000 + 5, ada));
		Engine.Step(2);
		// A range around 8 allows for the diamond moving a little after it lands.
		Assert.InRange(Lying(Pickup.PickupType.RESOURCE).Single().transform.position.x, 7, 9);
		NoErrors();
	}

	// in Ada's game of Stage5, her last wave completes while its last monster still lives here: its death here brings the hint
	[Fact]
	public void Stage5HintsToBreakTheMachineWhenTheLastWavesLastMonsterDies()
	{
		WaveGenerator waves = null;
		// 44100 samples of one channel at 44100 Hz make a one-second clip. The test only checks
		// that this clip is playing.
		AudioClip hint = AudioClip.Create("go break the machine", 44100, 1, 44100, false, false);
		Scene.Load(() =>
		{
			AISoldier grunt = EnemyTests.Monster<AISoldier>("Grunt", 13, null, EnemyTests.Claws(0));
			waves = EnemyTests.Waves(grunt.gameObject);
			Scene.Make<Stage5>(Scene.New("Stage script", Vector3.zero), st => st.goBreakMachine = hint);
		}, "Stage5");
		PhotonPlayer ada = EnemyTests.JoinAdasGame();
		int view = waves.GetComponent<PhotonView>().viewID.ID, grunt1 = ada.ID * 1000 + 5;
		PhotonNetwork.ReceiveRPC(ada, view, "RPCWaveStarted", 1);
		PhotonNetwork.ReceiveRPC(ada, view, "RPCWaveSpawn", 1, 0, -1, new Vector3(5, 0, 5), new PhotonViewID(grunt1, ada));
		Engine.Step(60 * 3);
		// The wave is reported complete while its grunt still lives. Only the later RPCExplode
		// kills it, and that death must bring the hint.
		PhotonNetwork.ReceiveRPC(ada, view, "RPCWaveCompleted", 1);
		Engine.Step(2);
		PhotonNetwork.ReceiveRPC(ada, grunt1, "RPCExplode");
		Engine.Step(120);
		Assert.Contains(UnityEngine.Object.FindObjectsOfType(typeof(AudioSource)).Cast<AudioSource>(), a => a.clip == hint);
		NoErrors();
	}

	// a cocoon's SeedStorage releases health / 100 seeds when it dies; the robot carries 9 and the rest stay lying;
	// a bag of 10 fruit leaves the 11th lying, and a sale at the shuttle takes one fruit per fruitSellDelay
	[Fact]
	public void FullSeedStoreAndFullBagLeaveTheRestLyingAndFruitSellsOneAtATime()
	{
		Pickup fruit = null;
		Player robot = Scene.Load(() => { Economy(); fruit = PickupPrefab("Strawberry", Pickup.PickupType.STRAWBERRY, 20); });
		robot.transform.position = new Vector3(0, 0.05f, -12);
		GameObject cocoon = Scene.New("Cocoon", new Vector3(0, 0.3f, -12));
		// With the health / 100 rule, 1000 health releases 10 seeds: 9 fill the robot's sockets
		// and 1 stays lying.
		Scene.Make<Health>(cocoon, h => h._health = 1000);
		cocoon.AddComponent<SeedStorage>();
		Engine.Step(2);
		cocoon.GetComponent<Health>().health = 0;
		for (int i = 0; i < 11; i++)
			RecycleManager.instance.InstantiateGameObject(fruit.gameObject, new Vector3(0.1f * i, 0.3f, -12), Quaternion.identity);
		Engine.Step(90);
		Assert.Equal(9, Carried(robot.GetComponent<SeedCollector>().seedSockets));
		Assert.Single(Lying(Pickup.PickupType.SEED));
		Assert.Equal(10, Carried(robot.fruit.fruitSockets));
		Assert.Single(Lying(Pickup.PickupType.STRAWBERRY));
		robot.transform.position = new Vector3(0, 0.05f, 4);
		Engine.Step(60);
		// Some fruit are sold in this first stretch but not all of them, because the shuttle takes
		// one fruit per fruitSellDelay.
		Assert.InRange(Carried(robot.fruit.fruitSockets), 7, 9);
		Engine.Step(60 * 5);
		Assert.Equal(0, Carried(robot.fruit.fruitSockets));
		// Ten fruit at 20 gold each are sold: 1000 + 10 * 20 = 1200 gold, and half of 200 is 100
		// score.
		Assert.Equal(1200, Level.instance.gold);
		Assert.Equal(100, Level.instance.score);
		NoErrors();
	}

	static Pickup[] Lying(Pickup.PickupType type)
	{
		// Unity's FindObjectsOfType returns only active objects, so pickups that were scooped,
		// sold or rotted away and switched off are not counted.
		return UnityEngine.Object.FindObjectsOfType(typeof(Pickup)).Cast<Pickup>().Where(p => p.pickupType == type).ToArray();
	}

	// fruit left lying rots (flickering first) into its rotted prefab, half as fast on blissful ground; rotten fruit sells for nothing
	[Fact]
	public void FruitRotsSlowerOnBlissAndRottenFruitSellsForNothing()
	{
		Pickup fruit = null;
		Player robot = Scene.Load(() =>
		{
			Economy();
			Pickup rotten = PickupPrefab("Rotten strawberry", Pickup.PickupType.STRAWBERRY, 0);
			// With rotTime 4 the plain fruit has rotted by the 6-second check, while the fruit on
			// bliss rots half as fast (8 seconds) and is still whole.
			fruit = PickupPrefab("Strawberry", Pickup.PickupType.STRAWBERRY, 20, p => { p.rotTime = 4; p.rottedPrefab = rotten.gameObject; });
			// The generator at x 20 with range 4 covers only the fruit placed at x 20, not the one
			// at x -20.
			Scene.Make<Booster>(Scene.New("Bliss generator", new Vector3(20, 0, 0)), b => b.range = 4);
		});
		Pickup here = RecycleManager.instance.InstantiateGameObject(fruit.gameObject, new Vector3(-20, 0.3f, 0), Quaternion.identity).GetComponent<Pickup>();
		Pickup bliss = RecycleManager.instance.InstantiateGameObject(fruit.gameObject, new Vector3(20, 0.3f, 0), Quaternion.identity).GetComponent<Pickup>();
		Engine.Step(60 * 6);
		Assert.False(here.gameObject.activeSelf);
		Assert.True(bliss.gameObject.activeSelf);
		// The rotted prefab is told apart by its goldValue of 0.
		Pickup rotten = Lying(Pickup.PickupType.STRAWBERRY).Single(p => p.goldValue == 0);
		Assert.InRange(rotten.transform.position.x, -21, -19);
		robot.transform.position = rotten.transform.position + Vector3.up * 0.05f;
		Engine.Step(30);
		Assert.Equal(1, Carried(robot.fruit.fruitSockets));
		robot.transform.position = new Vector3(0, 0.05f, 4);
		Engine.Step(120);
		Assert.Equal(0, Carried(robot.fruit.fruitSockets));
		Assert.Equal(1000, Level.instance.gold);
		Assert.Equal(0, Level.instance.score);
		NoErrors();
	}

	// 19: on corrupted land (a global bliss of -1) fields show their bad-bliss look and plants drop no fruit; a bliss
	// generator (Booster) lifts the corruption in its range, and the plant there grows fruit again
	[Fact]
	public void BlissGeneratorLiftsCorruptionSoThePlantInItsRangeFruits()
	{
		Field near = null, far = null;
		GameObject generator = null;
		Player robot = Scene.Load(() =>
		{
			Economy();
			Scene.Make<BlissGlobalModifier>(Scene.New("Corruption", Vector3.zero), m => m.amount = -1);
			GameObject plant = PlantPrefab(PickupPrefab("Strawberry", Pickup.PickupType.STRAWBERRY, 20));
			near = Field(new Vector3(20, 0, 0), plant);
			far = Field(new Vector3(-20, 0, 0), plant);
			// With range 4, a generator at x 21 reaches the near field at x 20 (1 away) but not
			// the far one at x -20.
			generator = Scene.New("Bliss generator", new Vector3(21, 0, 0));
			// The generator starts switched off so the corruption can be checked first. Enable
			// later lifts it.
			Scene.Make<Booster>(generator, b => { b.range = 4; b.boostEnabled = false; });
		});
		// The robot is parked at z -20, far from both fields, so its scoops cannot pick up any
		// fruit before it is counted.
		robot.transform.position = new Vector3(0, 0.05f, -20);
		near.Plant();
		far.Plant();
		Engine.Step(60 * 6);
		Assert.True(near.badBlissGeom.activeSelf && far.badBlissGeom.activeSelf);
		Assert.Empty(Lying(Pickup.PickupType.STRAWBERRY));
		generator.GetComponent<Booster>().Enable();
		Engine.Step(60 * 2);
		Assert.Empty(Lying(Pickup.PickupType.STRAWBERRY));	// the fruit grows from nothing once the corruption is lifted
		Engine.Step(60 * 6);
		Assert.True(near.goodBlissGeom.activeSelf && !near.badBlissGeom.activeSelf);
		Assert.True(far.badBlissGeom.activeSelf);
		Assert.NotEmpty(Lying(Pickup.PickupType.STRAWBERRY));
		Assert.All(Lying(Pickup.PickupType.STRAWBERRY), p => Assert.InRange(p.transform.position.x, 15, 25));
		NoErrors();
	}

	// the tutorial's content: its stage script, one wave (of these monsters) held back until the script wakes it, a shuttle hull that can die
	static Stats Tutorial(params GameObject[] monsters)
	{
		// The level's own shuttle is switched off and replaced by a hull with Stats, so a test can
		// damage and destroy it.
		Shuttle.instance.gameObject.SetActive(false);
		GameObject hull = Scene.New("Shuttle", new Vector3(0, 0, 10));
		Stats stats = null;
		// noDestroy is set on the hull's Stats, and isEnemy is false so the hull counts as the
		// player's side.
		Scene.Make<Shuttle>(hull, x => stats = Scene.Make<Stats>(hull, st => { st.maxHealth = 100; st.isEnemy = false; st.noDestroy = true; }));
		WaveGenerator waves = Scene.Make<WaveGenerator>(Scene.New("Waves", Vector3.zero), w =>
		{
			w.waves = new[] { new WaveGenerator.Wave { monsters = monsters, delay = 1 } };
			w.spawnPoints = new WaveSpawnPointMonster[0];
		});
		Scene.Make<Stage00>(Scene.New("Stage script", Vector3.zero), st =>
		{
			st.waveGenerator = waves; st.monsterGrawlSource = st.gameObject.AddComponent<AudioSource>(); st.WASD = new Texture2D(256, 128) { name = "WASD" };
			st.tapMove = new Texture2D(256, 128) { name = "Tap to move" };
			st.emptyMount = st.brokenLaser = st.OKlaser = st.mutantBurrowInfo = st.transform;
		});
		return stats;
	}

	// 21: from the start, a new player's tutorial: the shuttle destroyed loses it (back to the map, not completed); played
	// again, the script wakes the waves and the last wave cleared wins it with the last kill's score, which completes it and unlocks the next level
	[Fact]
	public void TutorialIsLostWhenTheShuttleDiesAndWonWhenItsWavesAreCleared()
	{
		using (Run run = new Run())
		{
			Stats hull = null;
			// killScore 40 is the only score in the level, so winning shows "SCORE 40".
			Scene.Register("Stage00", () => hull = Tutorial(EnemyTests.Monster<AISoldier>("Grunt", 13, a => a.killScore = 40, EnemyTests.Claws(0)).gameObject));
			run.Click("START");
			run.Click("DONE");
			run.Click("SKIP THIS");
			run.Click("READY");
			Engine.Step(60 * 6);
			// 200 damage exceeds the hull's maxHealth of 100, so one hit destroys it.
			hull.Damage(null, 200, Damageable.DamageType.PHYSICAL);
			run.WaitFor("THE SHUTTLE WAS DESTROYED\nSCORE 0", 60);
			run.Click("Tutorial");
			Assert.NotNull(run.Find("First Contact - LOCKED"));
			run.Click("PLAY");
			run.Click("READY");
			Engine.Step(60 * 30);
			// Thirty seconds in, the wave's grunt is alive, so the level must not be won yet.
			Assert.Null(run.Find("MISSION ACCOMPLISHED\nSCORE 40"));
			// Single() fails unless exactly one grunt was spawned by the woken wave.
			UnityEngine.Object.FindObjectsOfType(typeof(AISoldier)).Cast<AISoldier>().Single().Damage(Player.me.transform, 1000, Damageable.DamageType.PHYSICAL);
			run.WaitFor("MISSION ACCOMPLISHED\nSCORE 40", 60 * 8);
			Assert.Equal(40, LevelManager.GetLevelScore("Stage00"));
			run.WaitFor("NEW LEVEL UNLOCKED: First Contact");
			Assert.NotNull(run.Find("Tutorial *"));
			Assert.True(LevelManager.IsLevelCompleted("Stage00"));
			NoErrors();
		}
	}

	// the tutorial shows a robot that keeps still how to move it: the keys on a keyboard, a tap on a touch screen
	[Fact]
	public void TutorialShowsTheControlsOfThePlatform()
	{
		foreach (RuntimePlatform platform in new[] { RuntimePlatform.WindowsPlayer, RuntimePlatform.Android })
		{
			Engine.platform = platform;
			try
			{
				Scene.Load(() => Tutorial(), "Stage00");
				GameEventManager.instance.OnLevelStartScriptFinished();
				Engine.Step(2);
				Assert.True(Engine.drawn.Any(d => d.kind == "Texture" && d.text == (platform == RuntimePlatform.Android ? "Tap to move" : "WASD")), platform + ": " + string.Join(" | ", Engine.drawn.Select(x => x.kind + ":" + x.text)));
				NoErrors();
			}
			finally { Engine.platform = RuntimePlatform.WindowsPlayer; }
		}
	}

	// an escort level: the golem brought to the shuttle wins, the golem dead loses; a research level is won once every chest is open;
	// Stage01 is won once its last wave is cleared
	[Fact]
	public void GolemAndResearchWinConditions()
	{
		Stats golem = null;
		Func<Stats> escort = () =>
		{
			GameObject g = Scene.New("Golem", new Vector3(0, 0, -20));
			golem = Scene.Make<Stats>(g, st => { st.maxHealth = 100; st.isEnemy = false; });
			g.AddComponent<Golem>();
			Scene.New("Escort", Vector3.zero).AddComponent<GolemWinCondition>();
			return golem;
		};
		Scene.Load(() => escort());
		Engine.Step(30);
		Assert.False(Level.instance.Ended());
		// z 4 is where the shuttle's collection point sits in these tests, so the golem counts as
		// delivered.
		golem.transform.position = new Vector3(0, 0, 4);
		Engine.Step(2);
		Assert.True(Level.instance.Ended());
		Assert.Contains(Engine.drawn, d => d.text == "MISSION ACCOMPLISHED\nSCORE 0");

		// Reloading runs escort again, so golem now refers to the new level's golem.
		Scene.Load(() => escort());
		golem.Damage(null, 200, Damageable.DamageType.PHYSICAL);
		Engine.Step(30);
		Assert.Contains(Engine.drawn, d => d.text == "THE GOLEM DIED\nSCORE 0");

		ResearchItem[] chests = null;
		Scene.Load(() =>
		{
			chests = new[] { 1, 2 }.Select(i => Scene.New("Chest " + i, new Vector3(5 * i, 0, -5)).AddComponent<ResearchItem>()).ToArray();
			Scene.Make<ResearchWinCondition>(Scene.New("Research", Vector3.zero), r => r.research = chests);
		});
		chests[0].ContinueResearch(10);
		Engine.Step(90);
		Assert.False(Level.instance.Ended());
		chests[1].ContinueResearch(10);
		Engine.Step(90);
		Assert.True(Level.instance.Ended());

		Scene.Load(() =>
		{
			Scene.Make<WaveGenerator>(Scene.New("Waves", Vector3.zero), w =>
			{
				w.waves = new[] { new WaveGenerator.Wave { monsters = new[] { EnemyTests.Monster<AISoldier>("Grunt", 13, null, EnemyTests.Claws(0)).gameObject }, delay = 1 } };
				w.spawnPoints = new WaveSpawnPointMonster[0];
			});
			Scene.Make<Stage01>(Scene.New("Stage script", Vector3.zero), st => st.blissfulGround = st.plantWithBliss = st.transform);
		}, "Stage01");
		Engine.Step(60 * 6);
		UnityEngine.Object.FindObjectsOfType(typeof(AISoldier)).Cast<AISoldier>().Single().Damage(Player.me.transform, 1000, Damageable.DamageType.PHYSICAL);
		Engine.Step(60 * 2);
		Assert.True(Level.instance.Ended());
		NoErrors();
	}

	static BoxCollider Zone(string name, Vector3 position)
	{
		BoxCollider b = Scene.New(name, position).AddComponent<BoxCollider>();
		b.isTrigger = true;
		// The zone spans 4 by 2 by 4 around its centre, that is ±2 on x and z.
		b.size = new Vector3(4, 2, 4);
		return b;
	}

	// 22: the robot walks into a trigger: a moment later its gate opens (the wall goes, the way is walkable for monsters)
	// and a bridge appears; standing in lava (a deadly ground trigger) burns it every second; the gate closed again brings the wall back
	[Fact]
	public void TriggerOpensAGateAndLavaBurnsTheRobot()
	{
		Gate gate = null;
		GameObject wall = null, bridge = null;
		NavMeshAgent monster = null;
		Player robot = Scene.Load(() =>
		{
			Scene.New("Gates", Vector3.zero).AddComponent<GateManager>();
			wall = Scene.New("Wall", new Vector3(0, 0, -20));
			gate = Scene.Make<Gate>(Scene.New("Gate", new Vector3(0, 0, -20)), g => { g.layerName = "gate A"; g.deactivate = new[] { wall }; });
			bridge = Scene.New("Bridge", new Vector3(0, 0, -25));
			Scene.Make<TriggerEvent>(Zone("Trigger", new Vector3(0, 0, -10)).gameObject, t =>
			{
				// The bit mask has only the PLAYER layer, so nothing else fires the trigger.
				t.affectedBy = 1 << Layer("PLAYER"); t.openMe = new[] { gate }; t.activateMe = new[] { bridge }; t.triggerTime = 1;
				t.destroyMe = new GameObject[0]; t.closeMe = new Gate[0];
			});
			Scene.Make<DeadlyGroundTrigger>(Zone("Lava", new Vector3(10, 0, -10)).gameObject, d =>
			{
				d.affect = 1 << Layer("PLAYER"); d.damageEffect = Prefab("Sizzle", 0, g => { });
			});
			monster = Scene.New("Monster", new Vector3(0, 0, -30)).AddComponent<NavMeshAgent>();
		});
		GateManager.instance.RegisterAgent(monster);
		// A NavMesh layer number becomes a mask bit to test walkableMask.
		int gateLayer = 1 << NavMesh.GetNavMeshLayerFromName("gate A");
		Assert.True(wall.activeSelf && !bridge.activeSelf);
		// While the gate is shut the monster may not walk the gate's layer.
		Assert.Equal(0, monster.walkableMask & gateLayer);
		robot.transform.position = new Vector3(0, 0.05f, -10);
		// triggerTime is 1, so half a second in the gate is still shut. It opens within the next
		// 60 steps.
		Engine.Step(30);
		Assert.True(wall.activeSelf);
		Engine.Step(60);
		Assert.True(!wall.activeSelf && bridge.activeSelf);
		Assert.NotEqual(0, monster.walkableMask & gateLayer);
		float health = robot.health;
		robot.transform.position = new Vector3(10, 0.05f, -10);
		// 60 * 3 + 30 steps take in the burns at once and after 1, 2 and 3 seconds, which is 4
		// burns of 5 each.
		Engine.Step(60 * 3 + 30);
		Assert.Equal(health - 4 * 5, robot.health);	// at once, then every second
		gate.Close();
		// Close takes effect at once, with no step needed before the checks.
		Assert.True(wall.activeSelf);
		Assert.Equal(0, monster.walkableMask & gateLayer);
		NoErrors();
	}

	// research known only from this test on (the player's research outlives levels)
	static Research Blueprint(string title)
	{
		// The GUID suffix gives each test its own research name, so an unlock recorded by an
		// earlier test cannot make this blueprint known already.
		return new Research { name = title.ToLower() + " " + Guid.NewGuid().ToString("N"), title = title, description = "Shoots a beam." };
	}

	static Shop.Category Weapons(Research research, int cost)
	{
		Shop.Purchaseable laser = new Shop.Purchaseable { name = "Laser", kind = Shop.Kind.TURRET, cost = cost, researchName = research.name, turret = Scene.Turret<Weapon>(null, 0) };
		return new Shop.Category { name = "WEAPONS", items = new[] { laser } };
	}

	/// <summary>
	/// Returns the most recently drawn item with this text, or null when none was drawn.
	/// </summary>
	static Engine.Drawn Drawn(string text) { return Engine.drawn.LastOrDefault(d => d.text == text); }

	static void Click(string text) { Click(Drawn(text)); }

	static void Click(Engine.Drawn d)
	{
		// On failure the message lists everything drawn, to show what was on screen.
		Assert.True(d != null, "not drawn:\n" + string.Join(" | ", Engine.drawn.Select(x => x.kind + ":" + x.text)));
		Engine.Click(d.rect.center.x, d.rect.center.y);
		// Two steps let the click be handled before the caller checks the result.
		Engine.Step(2);
	}

	// 23: the robot opens a research chest with its research arm (E); the blueprint inside is shown, and the shop at the
	// shuttle then sells what it unlocked: the laser bought for gold is beamed down into the robot's hands
	[Fact]
	public void ResearchedBlueprintUnlocksTheLaserWhichTheShopSellsForGold()
	{
		Research laser = Blueprint("Laser Turret");
		Player robot = Scene.Load(() =>
		{
			Economy(Weapons(laser, 100));
			Player.me.researchArmPrefab = Prefab("Research arm", 0, g => g.AddComponent<RepairArm>());
			ObjectManager.instance.growBar = new Texture2D(8, 8);
			// researchTime 2 ends within the 180 steps after E is pressed.
			Scene.Make<ResearchItem>(Scene.New("Chest", new Vector3(0, 0, -6)), r => { r.research = laser; r.researchTime = 2; });
		});
		robot.transform.position = new Vector3(0, 0.05f, -5);
		Engine.Step(2);
		Engine.Key("E");
		Engine.Step(60 * 3);
		Assert.NotNull(Drawn("NEW BLUEPRINT"));
		Assert.NotNull(Drawn("Laser Turret\nShoots a beam."));
		Click("OK");
		Assert.Null(Drawn("NEW BLUEPRINT"));
		robot.transform.position = new Vector3(0, 0.05f, 4);
		Engine.Step(60);
		Click("WEAPONS");
		Click("Laser\n100");
		Engine.Step(30);
		// 1000 - 100 for the laser.
		Assert.Equal(900, Level.instance.gold);
		Assert.NotNull(Drawn("SELL " + UnityEngine.Object.FindObjectsOfType(typeof(TurretAI)).Cast<TurretAI>().Single().GetSellValue()));
		NoErrors();
	}

	// the shop's bar refuses what is not researched yet ("?") and a second turret to a robot already carrying one, keeping the gold
	[Fact]
	public void ShopRefusesUnknownItemsAndASecondTurretKeepingTheGold()
	{
		Research laser = Blueprint("Laser Turret");
		Scene.Load(() => Economy(Weapons(laser, 100))).transform.position = new Vector3(0, 0.05f, 4);
		Engine.Step(60);
		Click("WEAPONS");
		// "?" is the label of the laser while it is not yet researched. Clicking it buys nothing.
		Click("?");
		Engine.Step(30);
		Assert.Equal(1000, Level.instance.gold);
		Assert.Empty(UnityEngine.Object.FindObjectsOfType(typeof(TurretAI)));
		// Once the research is recorded, the same item shows as "Laser\n100".
		ResearchResourceManager.AddStaticResearch(laser.name);
		Engine.Step(2);
		Click("Laser\n100");
		Engine.Step(30);
		Click("Laser\n100");
		Engine.Step(30);
		// The second purchase is refused because a turret is already carried, so only the first
		// 100 is taken.
		Assert.Equal(900, Level.instance.gold);
		Assert.Single(UnityEngine.Object.FindObjectsOfType(typeof(TurretAI)));
		NoErrors();
	}

	// 23: a player who owns the level's consumable uses one at its start: the count drops by one, its pickup is dropped and the change is logged
	[Fact]
	public void OwnedConsumableIsUsedUpAtTheLevelStart()
	{
		using (Run run = new Run())
		{
			// Two kits are owned before the run starts.
			ResearchResourceManager.AddStaticConsumable("repair kit", 2);
			run.Click("START");
			run.Click("DONE");
			run.Click("SKIP THIS");
			run.WaitFor("READY");
			var owned = (System.Collections.Generic.Dictionary<string, int>)typeof(ResearchResourceManager).GetField("consumables", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
			// The player started with 2 repair kits, and one is used at the level start. The count
			// is read through reflection because consumables is a private static field.
			Assert.Equal(1, owned["repair kit"]);
			Assert.Single(UnityEngine.Object.FindObjectsOfType(typeof(RobotUpgradePickup)));
			// The change is logged as name, change and the level, for example "repair
			// kit:-1:...used in Stage00".
			Assert.StartsWith("repair kit:-1:", PlayerPrefs.GetString("consumable-change"));
			Assert.EndsWith("used in Stage00", PlayerPrefs.GetString("consumable-change"));
			NoErrors();
		}
	}

	// a robot upgrade pickup, touched, heals the robot and fits armour (more health), then is gone
	[Fact]
	public void RobotUpgradePickupHealsAndArmoursTheRobot()
	{
		GameObject pickup = null;
		Player robot = Scene.Load(() =>
		{
			Economy();
			pickup = Scene.New("Armour pickup", new Vector3(0, 0.5f, -10));
			pickup.AddComponent<SphereCollider>().isTrigger = true;
			Scene.Make<RobotUpgradePickup>(pickup, u => { u.healAmount = 30; u.armourLevel = 1; });
		});
		// 50 damage takes the robot from 100 to 50.
		robot.Damage(null, 50, Damageable.DamageType.PHYSICAL);
		Engine.Step(2);
		Assert.Equal(50, robot.health);
		robot.transform.position = new Vector3(0, 0.05f, -10);
		Engine.Step(30);
		Assert.Equal(200, robot.maxHealth);
		// 50 left after the damage, plus 30 healed, plus the 100 that armour level 1 adds to the
		// maximum (100 to 200).
		Assert.Equal(50 + 30 + 100, robot.health);
		Assert.False(pickup.activeSelf);
		NoErrors();
	}

	// a portal pair: what stands on the entrance portal's disc (a portal turret's) is sent to the exit a while after it arrives
	[Fact]
	public void PortalSendsWhatStandsOnItToTheExit()
	{
		GameObject monster = null;
		Func<GameObject, bool, Portal> portal = (g, exit) =>
		{
			GameObject disc = Scene.New("Disc", g.transform.position + Vector3.forward * 2, g.transform);
			Scene.Make<SphereCollider>(disc, c => { c.isTrigger = true; c.radius = 1; });
			if (!exit) disc.AddComponent<PortalTrigger>();
			GameObject effect = Scene.New("Effect", g.transform.position, g.transform);
			return Scene.Make<Portal>(g, p =>
			{
				p.isExit = exit; p.portal = disc; p.activeEffect = effect;
				// The monster is put on the Water layer to match this mask, so the portal acts on
				// it.
				p.affected = p.triggered = 1 << Layer("Water"); p.layerGround = 1 << Scene.ground;
			});
		};
		Scene.Load(() =>
		{
			// The entrance portal is built on a copy of a turret, as the portal turret's disc.
			portal(UnityEngine.Object.Instantiate(Scene.Turret<Weapon>(null, 0).gameObject, new Vector3(-10, 0.5f, 0), Quaternion.identity) as GameObject, false);
			portal(Scene.New("Exit", new Vector3(10, 0, 0)), true);
			monster = Scene.New("Monster", new Vector3(-10, 0.5f, 2));
			monster.layer = Layer("Water");
			monster.AddComponent<Rigidbody>();
			monster.AddComponent<SphereCollider>().radius = 0.4f;
		});
		Engine.Step(60 * 3);
		// After 3 seconds on the disc the monster is still at the entrance, because sending waits
		// a while after arrival.
		Assert.InRange(monster.transform.position.x, -11, -9);
		Engine.Step(60 * 3);
		Assert.InRange(monster.transform.position.x, 9, 11);
		// It arrives at the exit's disc, which sits 2 ahead of the exit at z 2.
		Assert.InRange(monster.transform.position.z, 1, 3);
		NoErrors();
	}

	// a trigger that wants the robot carrying something ignores it empty-handed and fires when it comes back with a turret;
	// LavaDamage burns a robot that fell below the lava line
	[Fact]
	public void TriggerWaitsForACarriedTurretAndLavaBurnsBelowItsLine()
	{
		GameObject door = null;
		Player robot = Scene.Load(() =>
		{
			door = Scene.New("Door", new Vector3(0, 0, -20));
			Scene.Make<TriggerEvent>(Zone("Trigger", new Vector3(0, 0, -10)).gameObject, t =>
			{
				t.affectedBy = 1 << Layer("PLAYER"); t.mustBeCarryingSomething = true;
				t.destroyMe = new[] { door }; t.activateMe = new GameObject[0]; t.openMe = t.closeMe = new Gate[0];
			});
			Scene.Make<LavaDamage>(Scene.New("Lava", Vector3.zero), l => l.damageEffect = Prefab("Sizzle", 0, g => { }));
		});
		robot.transform.position = new Vector3(0, 0.05f, -10);
		Engine.Step(60);
		// The robot is empty-handed here, so the door must survive.
		Assert.True(door.activeSelf);
		// The robot goes back to the origin, outside the zone, before taking a turret, so the
		// trigger sees a fresh entry.
		robot.transform.position = Vector3.zero;
		Engine.Step(10);
		robot.Pickup((TurretAI)UnityEngine.Object.Instantiate(Scene.Turret<Weapon>(null, 0), Vector3.up, Quaternion.identity));
		robot.transform.position = new Vector3(0, 0.05f, -10);
		Engine.Step(10);
		Assert.False(door.activeSelf);
		Assert.Equal(100, robot.health);
		// y -3 lies below the lava line, so LavaDamage burns the robot.
		robot.transform.position = new Vector3(0, -3, 30);
		Engine.Step(70);
		Assert.True(robot.health < 100);
		NoErrors();
	}

	// the shop module's 3D purchase buttons show what the robot may buy: armour it can afford is bought by pressing it
	// (then shown owned), armour too dear shows its expensive look and pressing it keeps the gold
	[Fact]
	public void PurchaseButtonsShowAndBuyArmour()
	{
		Func<string, PurchaseButton> button = name =>
		{
			GameObject g = Scene.New(name, new Vector3(0, 2, 10));
			Func<string, MeshRenderer> part = n => Scene.New(n, g.transform.position, g.transform).AddComponent<MeshRenderer>();
			return Scene.Make<PurchaseButton>(g, b =>
			{
				b.foreground = part("Icon"); b.expensiveGeom = part("Expensive"); b.purchasedGeom = part("Owned"); b.lockedGeom = part("Locked");
				b.geometry = new Renderer[0]; b.costMesh = Scene.New("Cost", g.transform.position, g.transform).AddComponent<TextMesh>();
			});
		};
		PurchaseButton cheap = null, dear = null;
		Player robot = Scene.Load(() =>
		{
			cheap = button("Armour 1"); dear = button("Armour 2");
			Economy(new Shop.Category { name = "ROBOT", items = new[] {
				new Shop.Purchaseable { name = "Armour", kind = Shop.Kind.ARMOUR, level = 1, cost = 300, button = cheap },
				new Shop.Purchaseable { name = "Armour II", kind = Shop.Kind.ARMOUR, level = 2, cost = 5000, button = dear } } });
		});
		robot.transform.position = new Vector3(0, 0.05f, 4);
		Engine.Step(10);
		// With 1000 gold, 300 is affordable and 5000 is not.
		Assert.True(!cheap.expensiveGeom.enabled && dear.expensiveGeom.enabled);
		dear.XOnMouseDown();
		cheap.XOnMouseDown();
		Engine.Step(10);
		// The unaffordable armour is pressed first and refused. Only the 300 one is paid for: 1000
		// - 300 = 700.
		Assert.Equal(700, Level.instance.gold);
		Assert.Equal(200, robot.maxHealth);
		Assert.True(cheap.purchasedGeom.enabled && !cheap.costMesh.renderer.enabled);
		NoErrors();
	}

	// scenery: a power cable between two posts sags, but not into the terrain under it
	[Fact]
	public void PowerCableHangsAboveTheTerrain()
	{
		PowerCable cable = null;
		Scene.Load(() => cable = Scene.Make<PowerCable>(Scene.New("Cable", Vector3.zero), c =>
		{
			c.start = c.transform;
			c.end = Scene.New("Post", new Vector3(20, 0, 0)).transform;
			c.terrain = Scene.Make<Terrain>(Scene.New("Terrain", new Vector3(0, 1, 0)));
			c.lineRenderer = Scene.Make<LineRenderer>(c.gameObject);
		}));
		Engine.Step();
		// points is private, so it is read through reflection.
		var points = (System.Collections.Generic.List<Vector3>)typeof(LineRenderer).GetField("points", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(cable.lineRenderer);
		Assert.Equal(6, points.Count);
		// Every point sits at 1.4, above the terrain placed at y 1, so the sag never dips into the
		// ground.
		Assert.All(points, p => Assert.Equal(1.4f, p.y, 3));
		NoErrors();
	}
}
