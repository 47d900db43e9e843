using System;
using System.Linq;
using UnityEngine;
using Xunit;

// jobs 5, 9-13: level flow, moving the robot, carrying, mounting, shooting, direct control, upgrade/sell/repair
public class LevelTests
{
	// job 5: first START goes to the tutorial's loading screen (title, hint, READY); a win records completion and score, and the map unlocks the next level
	[Fact]
	public void TutorialFromTitleThenWinRecordsAndUnlocksNextLevel()
	{
		using (Run run = new Run())
		{
			Scene.Register("Stage00");
			run.Click("START");
			run.Click("DONE");
			run.Click("SKIP THIS");
			run.WaitFor("READY");
			Assert.Equal("Stage00", Application.loadedLevelName);
			Assert.NotNull(run.Find("Tutorial"));
			Assert.Contains(Engine.drawn, d => d.text == "HINT" || d.text == "McDROID");
			// Before READY the level waits on the loading screen.
			Assert.False(Level.instance.InProgress());
			run.Click("READY");
			Engine.Step(300);
			Assert.True(Level.instance.InProgress());
			Assert.NotNull(run.Find("GOLD 1000"));
			// A known score lets the result text be matched exactly.
			Level.instance.score = 250;
			Level.instance.WinConditionAchieved();
			run.WaitFor("MISSION ACCOMPLISHED\nSCORE 250");
			run.WaitFor("NEW LEVEL UNLOCKED: First Contact", 400);
			Assert.NotNull(run.Find("Tutorial *"));
			Assert.NotNull(run.Find("First Contact"));
			Assert.NotNull(run.Find("Research - LOCKED"));
			run.Click("Tutorial *");
			Assert.NotNull(run.Find("COMPLETED - BEST SCORE: 250"));
			Assert.Empty(Engine.exceptions);
		}
	}

	// job 5: the ways out of a level: cancel the loading screen, restart, back to the map
	[Fact]
	public void RestartBackToMapAndCancel()
	{
		using (Run run = new Run())
		{
			Scene.Register("Stage00");
			run.Click("START");
			run.Click("DONE");
			run.Click("SKIP THIS");
			run.Click("BACK");
			run.WaitFor("CAMPAIGN");
			Assert.Null(run.Find("READY"));
			run.Click("PLAY");
			run.Click("READY");
			Engine.Step(300);
			// The robot is moved off the start so the restart can be seen putting it back near the
			// origin.
			Player.me.transform.position = new Vector3(5, 0, 5);
			run.Click("MENU");
			run.Click("RESTART LEVEL");
			Engine.Step(120);
			Assert.Null(run.Find("READY"));
			Assert.True(Level.instance.InProgress());
			Assert.True(Player.me.transform.position.magnitude < 0.1f);
			run.Click("MENU");
			run.Click("BACK TO MAP");
			run.WaitFor("CAMPAIGN");
			Assert.Empty(Engine.exceptions);
		}
	}

	// job 5: the first completion of the campaign's last level rolls the credits, whose Play Again brings back the map and, from there, the intro
	[Fact]
	public void CompletingTheLastLevelRollsTheCreditsAndPlayAgainBringsTheIntroBack()
	{
		using (Run run = new Run())
		{
			// The four earlier levels are marked completed so the story map lets Corruption be
			// played.
			foreach (string level in new[] { "Stage00", "Stage00a", "Stage00b", "Stage0a" })
				PlayerPrefs.SetInt("level-completed-" + level, 1);
			Scene.Register("Stage0b");
			run.Click("STORY");
			run.Click("Corruption");
			run.Click("PLAY");
			run.Click("READY");
			Engine.Step(300);
			Level.instance.WinConditionAchieved();
			run.Click("Play Again");
			Assert.Equal("Credits", Application.loadedLevelName);
			run.Click("BACK");
			run.WaitFor("STORY");
			Assert.Equal("_intro", Application.loadedLevelName);
			Assert.Empty(Engine.exceptions);
		}
	}

	const int ENEMY = 13;

	static TurretAI Mount(TurretBase b, TurretAI prefab)
	{
		// This only sets b.turret and places the turret at the base; it sets no parent.
		b.turret = (TurretAI)UnityEngine.Object.Instantiate(prefab, b.transform.position, Quaternion.identity);
		return b.turret;
	}

	// something to shoot at: an enemy body with a lot of health
	static Stats Enemy(Vector3 at)
	{
		GameObject g = Scene.New("Enemy", at);
		g.layer = ENEMY;
		// With the object inactive, Unity holds back the components' Awake until SetActive(true),
		// so Stats wakes with maxHealth already 1000 and with the body and collider already
		// attached.
		g.SetActive(false);
		Scene.Make<Rigidbody>(g, r => r.isKinematic = true);
		Scene.Make<BoxCollider>(g);
		Stats s = Scene.Make<Stats>(g, x => { x.maxHealth = 1000; x.isEnemy = true; });
		g.SetActive(true);
		return s;
	}

	static void ClickAt(Vector3 world)
	{
		Vector3 s = Camera.main.WorldToScreenPoint(world);
		// WorldToScreenPoint counts y up from the bottom, while Engine.Click takes it down from
		// the top, hence the flip.
		Engine.Click(s.x, Screen.height - s.y);
		Engine.Step(2);
	}

	// job 9: held keys walk the robot on the ground, relative to the camera, facing where it goes; it stops when they are let go
	[Fact]
	public void KeysWalkTheRobot()
	{
		Player p = Scene.Load();
		Engine.Step(30);
		Engine.Key("W", 60);
		Engine.Step(60);
		Vector3 a = p.transform.position;
		Assert.InRange(a.z, 2.5f, 4.5f);
		Assert.InRange(a.y, -0.05f, 0.05f);
		Assert.True(Vector3.Dot(p.transform.forward, Vector3.forward) > 0.9f);
		Engine.Key("RightArrow", 60);
		Engine.Step(90);
		Vector3 b = p.transform.position;
		Assert.InRange(b.x - a.x, 2.5f, 5f);
		Assert.True(Vector3.Dot(p.transform.forward, Vector3.right) > 0.9f);
		Engine.Step(30);
		Assert.True((p.transform.position - b).magnitude < 0.01f);
		Assert.Empty(Engine.exceptions);
	}

	// job 9: the scroll wheel zooms the camera in on the robot and back out
	[Fact]
	public void ScrollWheelZoomsTheCamera()
	{
		Player p = Scene.Load();
		Engine.Step(60);
		float far = (Camera.main.transform.position - p.cameraTarget.position).magnitude;
		Engine.Scroll(0.2f);
		Engine.Step(60);
		float near = (Camera.main.transform.position - p.cameraTarget.position).magnitude;
		Assert.InRange(far - near, 3.5f, 4.5f);
		Engine.Scroll(-0.2f);
		Engine.Step(60);
		Assert.InRange((Camera.main.transform.position - p.cameraTarget.position).magnitude, far - 0.5f, far + 0.5f);
		Assert.Empty(Engine.exceptions);
	}

	// job 9 on a touch screen (the platform Android): a finger held on the ground walks the robot there, lifting it stops the robot
	[Fact]
	public void OnTheTouchPlatformATouchOnTheGroundWalksTheRobotThere()
	{
		// The platform is restored in finally, so a failing assert still leaves the other tests on
		// the desktop platform.
		Engine.platform = RuntimePlatform.Android;
		try
		{
			Player p = Scene.Load();
			Engine.Step(30);
			Vector3 s = Camera.main.WorldToScreenPoint(new Vector3(0, 0, -4));
			Engine.Touch(s.x, Screen.height - s.y, 40);
			Engine.Step(60);
			Vector3 at = p.transform.position;
			Assert.InRange(at.z, -4.6f, -3.4f);
			Assert.InRange(at.x, -0.1f, 0.1f);
			Engine.Step(30);
			Assert.True((p.transform.position - at).magnitude < 0.01f);
			Assert.Empty(Engine.exceptions);
		}
		finally { Engine.platform = RuntimePlatform.WindowsPlayer; }
	}

	// job 9 rules: the robot keeps still during the level's start script and once the level has ended
	[Fact]
	public void RobotKeepsStillDuringStartScriptAndAfterTheEnd()
	{
		// The intro flag is set inside the load so the start script runs. Keys held during its
		// first second must not move the robot.
		Player p = Scene.Load(() => LevelSpecifics.instance.testLevelIntro = true);
		Engine.Key("W", 60);
		Engine.Step(60);
		Assert.True(p.transform.position.magnitude < 0.1f);
		// After these steps the script is over, and the same key moves the robot.
		Engine.Step(240);
		Engine.Key("W", 30);
		Engine.Step(30);
		Assert.True(p.transform.position.z > 1);
		// Once the level has ended, the key below must leave the robot where it is.
		Level.instance.TriggerGameOver(Level.LossReason.SHUTTLE_DESTROYED);
		Vector3 at = p.transform.position;
		Engine.Key("W", 30);
		Engine.Step(30);
		Assert.True((p.transform.position - at).magnitude < 0.01f);
		Assert.Empty(Engine.exceptions);
	}

	// job 10: E next to a turret on the ground picks it up; E next to a base mounts it; clicks on the turret and on the base do the same
	[Fact]
	public void CarryATurretAndMountItOnABase()
	{
		TurretBase b = null;
		TurretAI t = null;
		Player p = Scene.Load(() =>
		{
			b = Scene.Base(new Vector3(6, 0, 0));
			t = (TurretAI)UnityEngine.Object.Instantiate(Scene.Turret<RaycastAttack>(null, 1 << ENEMY), new Vector3(0, 0.5f, 3), Quaternion.identity);
		});
		Engine.Step(30);
		Engine.Key("E");
		Engine.Step(30);
		Assert.Equal(p.turretLocation, t.transform.parent);
		// D walks the robot toward the base at x 6 while it carries the turret.
		Engine.Key("D", 75);
		Engine.Step(100);
		Engine.Key("E");
		Engine.Step(60);
		Assert.Equal(t, b.turret);
		Assert.Equal(b.transform, t.transform.parent);
		// A click on a mounted turret picks it up again, as E does.
		ClickAt(t.transform.position);
		Engine.Step(30);
		Assert.Equal(p.turretLocation, t.transform.parent);
		Assert.Null(b.turret);
		ClickAt(b.transform.position);
		Engine.Step(30);
		Assert.Equal(t, b.turret);
		Assert.Empty(Engine.exceptions);
	}

	// job 10 rules: nothing happens out of reach; picking up a mounted turret while carrying one swaps them on that base
	[Fact]
	public void OutOfReachNothingHappensAndPickingUpAMountedTurretSwaps()
	{
		TurretBase b = null;
		TurretAI near = null, far = null;
		Player p = Scene.Load(() =>
		{
			TurretAI prefab = Scene.Turret<RaycastAttack>(null, 1 << ENEMY);
			near = (TurretAI)UnityEngine.Object.Instantiate(prefab, new Vector3(0, 0.5f, -2), Quaternion.identity);
			b = Scene.Base(new Vector3(0, 0, -9));
			far = Mount(b, prefab);
		});
		Engine.Step(30);
		// The mounted turret lies about 9 m away, out of reach, so the click must leave it on its
		// base.
		ClickAt(far.transform.position);
		Engine.Step(30);
		Assert.Equal(b.transform, far.transform.parent);
		Engine.Key("E");
		Engine.Step(30);
		Assert.Equal(p.turretLocation, near.transform.parent);
		// Walking backwards takes the robot, with the near turret, toward the base at z -9, so the
		// second click is in reach.
		Engine.Key("S", 90);
		Engine.Step(110);
		ClickAt(far.transform.position);
		Engine.Step(60);
		Assert.Equal(p.turretLocation, far.transform.parent);
		Assert.Equal(near, b.turret);
		Assert.Empty(Engine.exceptions);
	}

	// a projectile prefab: body (kinematic ones stay where they are fired), collider, sound, animation, view
	static T Projectile<T>(Action<T> setup, bool trigger = true, bool kinematic = false) where T : Projectile
	{
		return Scene.Asset<T>(typeof(T).Name, p =>
		{
			GameObject g = p.gameObject;
			Scene.Make<Rigidbody>(g, r => { r.useGravity = false; r.isKinematic = kinematic; });
			Scene.Make<SphereCollider>(g, c => { c.radius = 0.2f; c.isTrigger = trigger; });
			Scene.Make<AudioSource>(g);
			Scene.Make<SoundController>(g);
			Scene.Make<Animation>(g);
			Scene.Make<AnimationQueue>(g);
			Scene.Make<PhotonView>(g);
			setup(p);
		});
	}

	static T Part<T>(Component parent, string name, Vector3 local) where T : Component
	{
		GameObject c = Scene.New(name, Vector3.zero, parent.transform);
		c.transform.localPosition = local;
		return Scene.Make<T>(c);
	}

	// a weapon trigger in front of the turret
	static Collider[] Trigger(Component w, float radius, float z)
	{
		// The trigger is raised 0.5 m and set z ahead of the turret. With z 2 and radius 2 it
		// reaches 4 m out, past an enemy at 3.
		SphereCollider c = Part<SphereCollider>(w, "Trigger", new Vector3(0, 0.5f, z));
		c.radius = radius;
		c.isTrigger = true;
		Scene.Make<WeaponTrigger>(c.gameObject);
		return new Collider[] { c };
	}

	// an animation clip of that length, with a queue of its name
	static void Clip(Component w, string name, float length)
	{
		AnimationClip c = new AnimationClip();
		// The curve stays at 0; it only gives the clip its length.
		c.SetCurve("", typeof(Transform), "x", AnimationCurve.Linear(0, 0, length, 0));
		w.GetComponent<Animation>().AddClip(c, name);
		AnimationQueue q = w.GetComponent<AnimationQueue>();
		// This appends to the existing queues instead of replacing them.
		q.animationQueues = q.animationQueues.Concat(new[] { new AnimationQueue.Queue { name = name, animations = new[] { name } } }).ToArray();
	}

	static ChainBomb Chain()
	{
		return Projectile<ChainBomb>(c =>
		{
			c.radius = 3; c.maxLeaps = 2; c.sparkTime = 0.2f; c.sparkEffects = Game.Effect("spark");
			c.line = Part<LineRenderer>(c, "Line", Vector3.zero);
			c.blissLine = Part<LineRenderer>(c, "Bliss line", Vector3.zero);
		});
	}

	static void Lightning(LightningAttack w) { w.projectilePrefab = Chain(); w.canBeAmplified = true; w.amplifierMask = 1; }

	// a mounted turret with an enemy in front (at the distance given) for five seconds: the damage it did
	static float Shoot(Func<TurretAI> prefab, float distance, Action<Stats> then = null, Action more = null)
	{
		Stats enemy = null;
		Scene.Load(() =>
		{
			// The base sits at z 3 and the enemy at 3 plus the distance, straight in front of it.
			Mount(Scene.Base(new Vector3(0, 0, 3)), prefab());
			enemy = Enemy(new Vector3(0, 0.5f, 3 + distance));
			if (more != null) more();
		});
		// 90 and 210 steps make 300 in all, the five seconds of the summary. The then step runs
		// between them, once the weapon has had time to act.
		Engine.Step(90);
		if (then != null) then(enemy);
		Engine.Step(210);
		Assert.Empty(Engine.exceptions);
		// Damage done is the health lost from the 1000 maximum.
		return enemy.maxHealth - enemy.health;
	}

	// job 11: a turret finds an enemy in range and hurts it, with every kind of weapon; amplifiers add to lightning
	[Fact]
	public void TurretsShootEnemiesWithEveryWeapon()
	{
		int e = 1 << ENEMY;
		GameObject boom = Game.Effect("boom");
		// Each row holds the weapon's name for the failure message, the turret prefab, the enemy's
		// distance in front of the base, and an optional step run after 90 frames. The mine row
		// uses that step to put the enemy where its mine lies.
		var table = new (string weapon, Func<TurretAI> prefab, float distance, Action<Stats> then)[]
		{
			("raycast", () => Scene.Turret<RaycastAttack>(null, e), 5, null),
			("bomb", () => Scene.Turret<ProjectileAttack>(w => w.projectilePrefab = Projectile<Bomb>(b => b.explosionEffects = boom), e), 5, null),
			("missile", () => Scene.Turret<ProjectileAttack>(w => w.projectilePrefab = Projectile<Missile>(m =>
				{ m.explosionEffects = boom; m.model = Scene.New("Model", Vector3.zero, m.transform); m.trail = Part<TrailRenderer>(m, "Trail", Vector3.zero); }, false), e), 5, null),
			//a mine drops below the barrel and goes off when an enemy steps on it
			("mine", () => Scene.Turret<ProjectileAttack>(w => w.projectilePrefab = Projectile<Mine>(m =>
				{ m.explosionEffects = boom; m.layerGround = 1 << Scene.ground; m.radius = 3; }, true, true), e), 2.5f,
				s => s.transform.position = ((Mine)UnityEngine.Object.FindObjectOfType(typeof(Mine))).transform.position),
			("chain bomb", () => Scene.Turret<RaycastAttack>(w => w.projectilePrefab = Chain(), e), 5, null),
			("lightning", () => Scene.Turret<LightningAttack>(Lightning, e), 5, null),
			("laser", () => Scene.Turret<LaserAttack>(w =>
			{
				w.lens = Scene.New("Lens", Vector3.zero, w.transform).transform;
				w.laserBeamLineStart = new[] { w.endOfBarrel };
				w.laserBeamLines = new[] { Part<LineRenderer>(w, "Beam", Vector3.zero) };
				w.laserBeamBlissedLines = new[] { Part<LineRenderer>(w, "Bliss beam", Vector3.zero) };
				w.beamStartEffects = new Renderer[] { Part<MeshRenderer>(w, "Beam start", Vector3.zero) };
				w.beamEndEffects = new Renderer[] { Part<MeshRenderer>(w, "Beam end", Vector3.zero) };
				w.beamMissEffects = new[] { Part<ParticleSystem>(w, "Beam miss", Vector3.zero) };
				w.notSelf = e | 1 << Scene.ground;
			}, e), 5, null),
			("flamethrower", () => Scene.Turret<FlamethrowerAttack>(w => w.weaponTriggers = Trigger(w, 2, 2), e), 3, null),
			("melee", () => Scene.Turret<MeleeAttack>(w => { w.weaponTriggers = Trigger(w, 1.5f, 2.5f); Clip(w, "attack", 1); }, e), 3, null),
			("kamikaze", () => Scene.Turret<KamikazeAttack>(w => { w.explosionEffects = boom; w.attackRange = 2; Scene.Make<NavMeshAgent>(w.gameObject); }, e), 1.5f, null),
		};
		foreach (var row in table)
			Assert.True(Shoot(row.prefab, row.distance, row.then) > 0, row.weapon + " did no harm");

		float plain = Shoot(() => Scene.Turret<LightningAttack>(Lightning, e), 5);
		float amplified = Shoot(() => Scene.Turret<LightningAttack>(Lightning, e), 5, null, () =>
			Mount(Scene.Base(new Vector3(3, 0, 3)), Scene.Turret<LightningAttack>(w =>
			{
				// The amplifier turret gets 0 where the shooters get the enemy mask.
				Lightning(w);
				Scene.Make<Amplifier>(w.gameObject, a => a.amplifyLine = Part<LineRenderer>(w, "Amplify line", Vector3.zero));
			}, 0)));
		Assert.True(amplified > plain, "amplified " + amplified + " plain " + plain);
	}

	// job 11 rules: a chain bomb before its first hit, a target without stats and an amplifier without lightning break nothing;
	// bliss around the target does not change what a raycast does to it (the shooter's bliss does)
	[Fact]
	public void WeaponsCopeWithOddTargetsAndParts()
	{
		int e = 1 << ENEMY;
		Scene.Load();
		// A chain bomb with no target and no first hit yet.
		UnityEngine.Object.Instantiate(Chain(), Vector3.zero, Quaternion.identity);
		Engine.Step(10);
		Assert.Empty(Engine.exceptions);

		Scene.Load(() =>
		{
			Mount(Scene.Base(new Vector3(0, 0, 3)), Scene.Turret<RaycastAttack>(null, e));
			// On the enemy layer but with no Stats: a target a raycast can hit with nothing to
			// damage.
			GameObject crate = Scene.New("Crate", new Vector3(0, 0.5f, 8));
			crate.layer = ENEMY;
			Scene.Make<Rigidbody>(crate, r => r.isKinematic = true);
			Scene.Make<BoxCollider>(crate);
		});
		Engine.Step(300);
		Assert.Empty(Engine.exceptions);

		// An amplifier on a raycast turret, with no lightning to add to.
		Shoot(() => Scene.Turret<LightningAttack>(Lightning, e), 5, null, () =>
			Mount(Scene.Base(new Vector3(3, 0, 3)), Scene.Turret<RaycastAttack>(w =>
				Scene.Make<Amplifier>(w.gameObject, a => a.amplifyLine = Part<LineRenderer>(w, "Amplify line", Vector3.zero)), 0)));

		Func<TurretAI> gun = () => Scene.Turret<RaycastAttack>(w => w.attackSpeedBoosted = false, e);	//bliss scales its hits
		float plain = Shoot(gun, 5);
		// The booster stands 1 m from the enemy at z 8 and 6 m from the shooter at z 3. With range
		// 2 only the target is blissed, so the hits must equal the plain run exactly.
		float blissed = Shoot(gun, 5, null, () => Scene.Make<Booster>(Scene.New("Bliss generator", new Vector3(0, 0, 9)), b => b.range = 2));
		Assert.Equal(plain, blissed);
	}

	// job 11 and 26: an exploded missile goes back to the pool with its trail, and comes out of it again
	[Fact]
	public void AnExplodedMissileGoesBackToThePoolWithItsTrail()
	{
		Scene.Load();
		Missile prefab = Projectile<Missile>(m =>
		{
			m.fuseTime = 0.2f; m.explosionEffects = Game.Effect("boom");
			m.model = Scene.New("Model", Vector3.zero, m.transform); m.trail = Part<TrailRenderer>(m, "Trail", Vector3.zero);
		}, false);
		Missile missile = (Missile)RecycleManager.instance.InstantiateProjectile(prefab, new Vector3(0, 3, 0), Quaternion.identity, null);
		// 120 frames is well past the 0.2 s fuse.
		Engine.Step(120);
		Assert.Equal(missile.transform, missile.trail.transform.parent);
		// Getting the same instance back shows the exploded missile went back to the pool and is
		// handed out again.
		Assert.Same(missile, RecycleManager.instance.InstantiateProjectile(prefab, new Vector3(0, 3, 0), Quaternion.identity, null));
		Assert.Empty(Engine.exceptions);
	}

	// job 23: a targetting computer level shows its geometry on the robot and hides the others
	[Fact]
	public void TheTargettingComputerShowsItsLevelsGeometry()
	{
		Player p = Scene.Load();
		p.targettingComputerGeom = new Renderer[] { Part<MeshRenderer>(p, "Computer 1", Vector3.zero), Part<MeshRenderer>(p, "Computer 2", Vector3.zero) };
		// Everything is turned off first, so the check below shows that level 1 enables element 0
		// and leaves element 1 off.
		p.DisableTargettingComputer();
		p.EnableTargettingComputer(1);
		Assert.True(p.targettingComputerGeom[0].enabled);
		Assert.False(p.targettingComputerGeom[1].enabled);
		Assert.Empty(Engine.exceptions);
	}

	// job 12: holding the mouse on an enemy takes the turrets within 5 m under direct control: they fire where the pointer is,
	// even a turret that would not pick that enemy itself; letting go gives them back to their own AI; farther turrets stay out
	[Fact]
	public void HoldingTheMouseOnAnEnemyTakesDirectControlOfNearbyTurrets()
	{
		TurretAI near = null, far = null;
		Stats enemy = null;
		Player p = Scene.Load(() =>
		{
			TurretAI prefab = Scene.Turret<RaycastAttack>(null, 1 << ENEMY);
			// With enemy 0 the turrets pick nothing themselves, so any harm to the enemy can only
			// come from direct control.
			prefab.enemy = 0;
			// From the robot at the origin the near base is about 2.8 m away and the far one about
			// 7.3 m, one on each side of the 5 m reach.
			near = Mount(Scene.Base(new Vector3(2, 0, -2)), prefab);
			far = Mount(Scene.Base(new Vector3(-7, 0, -2)), prefab);
			enemy = Enemy(new Vector3(0, 0.5f, -7));
		});
		Engine.Step(120);
		Assert.Equal(enemy.maxHealth, enemy.health);
		Vector3 s = Camera.main.WorldToScreenPoint(enemy.transform.position);
		// This is the same y flip as in ClickAt. The click lands on the enemy, and Mouse0 is then
		// held for 60 frames.
		Engine.Click(s.x, Screen.height - s.y);
		Engine.Key("Mouse0", 60);
		Engine.Step(30);
		Assert.Equal(p, near.playerDirectControl);
		Assert.Null(far.playerDirectControl);
		Engine.Step(90);
		Assert.Null(near.playerDirectControl);
		Assert.True(enemy.health < enemy.maxHealth);
		float after = enemy.health;
		Engine.Step(120);
		// Once control is given back the turrets still pick nothing, so health must stay where
		// direct control left it.
		Assert.Equal(after, enemy.health);
		Assert.Empty(Engine.exceptions);
	}

	// the level with a shop at the shuttle that sells one turret
	static Player ShopLevel(Action content)
	{
		return Scene.Load(() =>
		{
			Scene.Make<Shop>(Shuttle.instance.gameObject, s => s.categories = new[] { new Shop.Category { name = "WEAPONS",
				items = new[] { new Shop.Purchaseable { name = "GUN", turret = Scene.Turret<RaycastAttack>(null, 1 << ENEMY) } } } });
			content();
		});
	}

	static Engine.Drawn Drawn(string start)
	{
		// This matches by the start of the text, because the bar shows the price after the word.
		// It gives null when nothing of that kind is drawn.
		return Engine.drawn.FirstOrDefault(d => d.text != null && d.text.StartsWith(start));
	}

	// job 13: standing by a damaged turret, the robot's arm repairs it; carried to the shuttle, the shop's bar sells it for gold
	[Fact]
	public void RepairATurretThenSellItAtTheShuttle()
	{
		TurretAI t = null;
		Player p = ShopLevel(() => t = Mount(Scene.Base(new Vector3(0, 0, -8)), Scene.Turret<RaycastAttack>(null, 1 << ENEMY)));
		Engine.Step(30);
		// Half of the 100 health is lost. The robot then walks to the turret so its arm can
		// restore it.
		t.Damage(null, 50, t.transform.position, Damageable.DamageType.HEAT, null);
		Engine.Step(60);
		Assert.Equal(50, t.health);
		Engine.Key("S", 70);
		Engine.Step(240);
		Assert.Equal(100, t.health);
		Engine.Key("E");
		Engine.Step(30);
		Assert.Equal(p.turretLocation, t.transform.parent);
		Assert.Null(Drawn("SELL"));
		// The robot walks back to the shuttle, where the shop's SELL entry appears.
		Engine.Key("W", 110);
		Engine.Step(130);
		Engine.Drawn sell = Drawn("SELL");
		Assert.Equal("SELL 100", sell.text);
		Engine.Click(sell.rect.center.x, sell.rect.center.y);
		Engine.Step(120);
		// 1000 starting gold plus 100 for the whole turret.
		Assert.Equal(1100, Level.instance.gold);
		Assert.False(t.gameObject.activeInHierarchy);
		Assert.Empty(Engine.exceptions);
	}

	// a gun whose upgrade (hitting harder) costs 300 and takes 2 s
	static TurretAI Upgradeable()
	{
		TurretAI prefab = Scene.Turret<RaycastAttack>(null, 1 << ENEMY);
		prefab.upgrade = Scene.Turret<RaycastAttack>(w => w.hitDamage = 30, 1 << ENEMY);
		prefab.upgrade.cost = 300;
		prefab.timeToUpgrade = 2;
		return prefab;
	}

	// job 13 rules: a damaged turret sells for less; an upgrade takes its cost, the arm works on it, and its base gets the upgrade
	[Fact]
	public void DamagedTurretsSellForLessAndAnUpgradeReplacesTheTurretOnItsBase()
	{
		TurretAI carried = null, t = null;
		TurretBase b = null;
		ShopLevel(() =>
		{
			TurretAI prefab = Upgradeable();
			// Moving the robot to z 3 puts the loose turret 1.5 m in front of it and the base 3 m
			// to its side.
			Player.me.transform.position = new Vector3(0, 0, 3);
			carried = (TurretAI)UnityEngine.Object.Instantiate(prefab, new Vector3(0, 0.5f, 4.5f), Quaternion.identity);
			b = Scene.Base(new Vector3(3, 0, 3));
			t = Mount(b, prefab);
		});
		Engine.Step(30);
		carried.Damage(null, 50, carried.transform.position, Damageable.DamageType.HEAT, null);
		Engine.Key("E");
		Engine.Step(40);
		// The carried turret is at 50 of its 100 health and sells for 75, where a whole one sells
		// for 100.
		Assert.Equal("SELL 75", Drawn("SELL").text);
		Assert.True(t.CanUpgrade());
		t.StartUpgrade();
		// 1000 starting gold less the 300 upgrade cost.
		Assert.Equal(700, Level.instance.gold);
		Engine.Step(60);
		// After 1 s of the 2 s upgrade the old turret still stands. 3 s later more than
		// timeToUpgrade has passed, and the base holds the new one.
		Assert.Equal(t, b.turret);
		Engine.Step(180);
		Assert.NotEqual(t, b.turret);
		Assert.Equal(30, b.turret.GetComponent<Weapon>().hitDamage);
		Assert.Empty(Engine.exceptions);
	}

	// job 13: the shop's bar offers UPGRADE for the robot's researched turret only while the gold covers it; it takes the cost and the robot carries the upgrade
	[Fact]
	public void TheShopBarUpgradesTheRobotsTurretWhenTheGoldCoversIt()
	{
		ShopLevel(() =>
		{
			TurretAI prefab = Upgradeable();
			Player.me.transform.position = new Vector3(0, 0, 3);
			UnityEngine.Object.Instantiate(prefab, new Vector3(0, 0.5f, 4.5f), Quaternion.identity);
		});
		Engine.Step(30);
		// One short of the 300 cost, so UPGRADE must stay hidden.
		Level.instance.gold = 299;
		Engine.Key("E");
		Engine.Step(40);
		Assert.NotNull(Drawn("SELL"));
		Assert.Null(Drawn("UPGRADE"));
		Level.instance.gold = 1000;
		// One step lets the bar redraw with the new gold.
		Engine.Step();
		Engine.Drawn up = Drawn("UPGRADE");
		Assert.Equal("UPGRADE 300", up.text);
		Engine.Click(up.rect.center.x, up.rect.center.y);
		Engine.Step(2);
		Assert.Equal(700, Level.instance.gold);
		Engine.Step(240);
		Assert.Equal(30, Player.me.turretLocation.GetComponentInChildren<Weapon>().hitDamage);
		Assert.Empty(Engine.exceptions);
	}
}
