/*
 * Tests that drive the game through the Engine test harness: Scene.Load or a Run builds the game,
 * Engine.Step advances frames, Engine.Click, Move, Key and Touch feed input, and the assertions
 * read Engine.drawn (the GUI text and textures drawn) and the game objects' state. The Drawn,
 * Click, Press, Turret and Button3D helpers below are shared by the tests. Every test ends by
 * asserting that Engine.exceptions is empty, so a script that throws fails the test even when the
 * other assertions hold.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

// jobs 24-27: the HUD, mechanical 3D buttons, pooled effects and sound, debug tools
public class HudTests
{
	/// <summary>
	/// takes the last entry in Engine.drawn whose text matches exactly, so a label drawn more than
	/// once resolves to its latest copy; null means nothing with that text is there, which tests
	/// use to check that something has gone.
	/// </summary>
	static Engine.Drawn Drawn(string text) { return Engine.drawn.LastOrDefault(d => d.text == text); }

	static void Click(string text)
	{
		Engine.Drawn d = Drawn(text);
		// checking first makes a missing button fail with its label instead of a null reference.
		Assert.True(d != null, "not drawn: " + text);
		// the click lands on the centre of the drawn rect, in GUI coordinates.
		Engine.Click(d.rect.center.x, d.rect.center.y);
		// two frames pass before returning, so callers see the state after the click has been
		// handled.
		Engine.Step(2);
	}

	// ---- job 24: the HUD ----

	[Fact]
	public void InfoButtonOpensItsNoteOkClosesItAndTheHighlightArrowPointsAtTheShuttle()
	{
		Scene.Load();
		// the info button sits 3 units above the shuttle; its note text is what the checks below
		// look for.
		GameGUIManager.instance.AddInfoButton(Shuttle.instance.transform, Vector3.up * 3f, "This is your shuttle.", 10f);
		GameGUIManager.instance.Highlight(Shuttle.instance.transform);
		Engine.Step(30);
		// the down-pointing triangle glyph is the highlight arrow.
		Assert.NotNull(Drawn("\u25BC"));
		Click("?");
		Assert.NotNull(Drawn("This is your shuttle."));
		Click("OK");
		Assert.Null(Drawn("This is your shuttle."));
		// closing the note with OK leaves the "?" button in place.
		Assert.NotNull(Drawn("?"));
		GameGUIManager.instance.Highlight(null);
		Engine.Step();
		// Highlight(null) removes the arrow.
		Assert.Null(Drawn("\u25BC"));
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void PauseMenuFreezesTimeAndResumeRestoresIt()
	{
		Scene.Load();
		GameGUIManager.instance.SetCountdown("Takeoff: 10");
		Engine.Step();
		Assert.NotNull(Drawn("Takeoff: 10"));
		Engine.Key("Escape");
		Engine.Step(2);
		// Escape opens the pause menu; from here ten more frames must move Time.time by less than
		// a millisecond.
		float t = Time.time;
		Engine.Step(10);
		Assert.True(Time.time - t < 0.001f);
		// while the menu is up, the object GUI reports itself hidden and the countdown label is
		// not drawn.
		Assert.True(GameGUIManager.instance.HideObjectGUI());
		Assert.Null(Drawn("Takeoff: 10"));
		Click("CREDITS");
		Assert.NotNull(Drawn("CREDITS"));
		// Escape from the credits page goes back to the pause menu, not to the game, so RESUME is
		// drawn again.
		Engine.Key("Escape");
		Engine.Step(2);
		Assert.NotNull(Drawn("RESUME"));
		Click("DAMAGE NUMBERS: ON");
		// each click lowers the volume by 25 and relabels the button: clicking 100% gives 75%,
		// then 50%, 25%, and clicking 25% gives 0.
		for (int i = 0; i < 4; i++) Click("VOLUME: " + (100 - 25 * i) + "%");
		Assert.Equal(0f, AudioListener.volume);
		// one more click at 0% wraps the volume back to full.
		Click("VOLUME: 0%");
		Assert.Equal(1f, AudioListener.volume);
		Click("RESUME");
		Assert.Equal(1f, Time.timeScale);
		Assert.NotNull(Drawn("Takeoff: 10"));
		GameGUIManager.instance.HideCountdown();
		Engine.Step();
		Assert.Null(Drawn("Takeoff: 10"));
		// the damage numbers toggle is stored in PlayerPrefs as 0 as well as in the manager's
		// field.
		Assert.Equal(0, PlayerPrefs.GetInt("damageNumbers"));
		Assert.False(GameGUIManager.instance.damageNumbers);
		Click("MENU");
		Click("QUIT");
		Assert.True(Engine.quitRequested);
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void GoldFloatsUpToItsCounterAndAtMostTenFlyAtOnce()
	{
		// the floating text prefab is set in the load callback, before the level starts.
		Scene.Load(() => global::Level.instance.floatingTextPrefab = Engine.NewPrefab("Float", typeof(FloatingText)).GetComponent<FloatingText>());
		global::Level.instance.AddGold(50, Vector3.zero);
		Engine.Step();
		Assert.NotNull(Drawn("+50"));
		Engine.Step(70);
		Assert.Null(Drawn("+50"));
		// once the "+50" has flown, no FloatingText object is left.
		Assert.Empty(UnityEngine.Object.FindObjectsOfType(typeof(FloatingText)));
		for (int i = 0; i < 12; i++) global::Level.instance.AddGold(1, Vector3.zero);
		Engine.Step();
		// twelve gains in one frame leave only ten floating texts.
		Assert.Equal(10, UnityEngine.Object.FindObjectsOfType(typeof(FloatingText)).Length);
		// the starting 1000 plus 50 plus 12 ones gives 1062, so every gain is counted, even the
		// two that show no text.
		Assert.Equal(1062, global::Level.instance.gold);
		Assert.Empty(Engine.exceptions);
	}

	/// <summary>
	/// the harness's Cursor keeps the last texture set in a private static field; reflection reads
	/// it so the tests can compare textures by reference.
	/// </summary>
	static Texture2D CursorShown() { return (Texture2D)typeof(Cursor).GetField("texture", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null); }

	[Fact]
	public void CursorShowsAttackWhenThePointerMovesOverWhatTheCarriedTurretCanShootThenTurnsBack()
	{
		// turrets and what they shoot on one layer: the pointer picks them
		Scene.Load(() => Interaction.instance.touchInteractionMask = 1 << 4);
		CustomCursor c = CustomCursor.instance;
		// the layer mask 1 << 4 passed here matches the layer the enemy is put on below, so this
		// turret can shoot it.
		TurretAI t = (TurretAI)UnityEngine.Object.Instantiate(Scene.Turret<Weapon>(null, 1 << 4), new Vector3(2, 0.5f, -2), Quaternion.identity);
		t.gameObject.layer = 4;
		TurretAI enemy = (TurretAI)UnityEngine.Object.Instantiate(Scene.Turret<Weapon>(), new Vector3(-2, 0.5f, -2), Quaternion.identity);
		enemy.gameObject.layer = 4;
		enemy.isEnemy = true;
		Engine.Step(30);
		Vector3 g = Tools.WorldToGUIPos(t.transform.position);
		// clicking the robot's own turret has the robot go and carry it; 120 frames give it time,
		// and the cursor must still not show attack.
		Engine.Click(g.x, g.y);
		Engine.Step(120);
		Assert.NotSame(c.attack, CursorShown());
		g = Tools.WorldToGUIPos(enemy.transform.position);
		Engine.Move(g.x, g.y);
		Engine.Step(3);
		// with the carried turret able to shoot the enemy, hovering over the enemy shows the
		// attack cursor.
		Assert.Same(c.attack, CursorShown());
		Engine.Move(100, 700);
		Engine.Step(3);
		// moving to a spot with nothing under it restores the plain cursor.
		Assert.Same(c.cursor, CursorShown());
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void DiamondsOfTheLastLevelFlyInToTheMapsCounterWhichCountsThemAsTheyLand()
	{
		using (Run run = new Run())
		{
			PlayerPrefs.SetInt("level-completed-Stage00", 1);
			ResearchResourceManager.instance.AddResource(3);
			// the private lastCollected field is set to 3 by reflection, so the map treats three
			// diamonds as just won.
			typeof(LevelManager).GetField("lastCollected", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(LevelManager.instance, 3);
			run.Click("STORY");
			// three "+1" diamonds are in flight as soon as the map opens.
			Assert.Equal(3, Engine.drawn.Count(d => d.text == "+1"));
			// the counter starts at 0 although all three resources are already added; it counts up
			// as the diamonds land.
			Assert.NotNull(Drawn("RESOURCES: 0"));
			run.WaitFor("RESOURCES: 3", 150);
			Engine.Step();
			Assert.Null(Drawn("+1"));
			Assert.Empty(Engine.exceptions);
		}
	}

	// a turret with a bliss indicator anchor, as turret prefabs carry it
	static TurretAI Turret(Vector3 position)
	{
		TurretAI t = (TurretAI)UnityEngine.Object.Instantiate(Scene.Turret<Weapon>(), position, Quaternion.identity);
		// the indicator's anchor is the turret's own transform.
		Scene.Make<IndicatorAttachment>(t.gameObject, a => a.blissIndicationAnchor = t.transform);
		return t;
	}

	[Fact]
	public void OnlyATurretOnBlissfulGroundShowsABlissIndicator()
	{
		Scene.Load(() =>
		{
			Scene.Make<BlissManager>(Scene.New("BlissManager", Vector3.zero));
			// one bliss generator with range 3: the turret at (-6, 0.5, 5) is about 1.1 from it,
			// the one at (6, 0.5, 5) about 12.
			Scene.Make<Booster>(Scene.New("Bliss generator", new Vector3(-6, 0, 4)), b => b.range = 3);
		});
		Turret(new Vector3(-6, 0.5f, 5));
		Turret(new Vector3(6, 0.5f, 5));
		Engine.Step(120);
		// a single particle in the indicator manager's system means one indicator, for the turret
		// inside the range.
		Assert.Equal(1, IndicatorManager.instance.GetComponent<ParticleSystem>().particleCount);
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void ATurretDyingOffScreenLeavesAWarningWithItsIconBlinkingAtTheScreenEdge()
	{
		Scene.Load();
		TurretAI prefab = Scene.Turret<Weapon>();
		prefab.healthIcon = new Texture2D(64, 32);
		// the wreck spawned on death carries the warning and lives for 5.
		prefab.explosion = Engine.NewPrefab("Turret wreck", typeof(DeadTurretWarning), typeof(AutoDestroy));
		prefab.explosion.GetComponent<AutoDestroy>().timeToLive = 5;
		// at x = 40 the turret is off the right side of the screen.
		TurretAI t = (TurretAI)UnityEngine.Object.Instantiate(prefab, new Vector3(40, 0.5f, 5), Quaternion.identity);
		Engine.Step(10);
		t.Damage(null, 1000, t.transform.position, Damageable.DamageType.HEAT, null);
		Engine.Step(60);
		int shownFrames = 0;
		for (int i = 0; i < 60; i++)
		{
			Engine.Step();
			// the warning icon is the only texture drawn 24 high.
			Engine.Drawn d = Engine.drawn.FirstOrDefault(x => x.kind == "Texture" && x.rect.height == 24);
			if (d == null) continue;
			shownFrames++;
			// the icon's right edge stays within 24 pixels of x = 1024, the right screen edge, on
			// the side of the turret.
			Assert.True(d.rect.xMax <= 1024 && d.rect.xMax > 1000, d.rect.ToString());
		}
		// shown in about half of 60 frames, so the icon blinks rather than staying on.
		Assert.InRange(shownFrames, 25, 35);
		Engine.Step(300);
		// after 300 more frames no warning texture is drawn any more.
		Assert.DoesNotContain(Engine.drawn, x => x.kind == "Texture" && x.rect.height == 24);
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void CameraEffectsStartWithoutARobot()
	{
		Scene.Load();
		// the robot gone, as a level without one finds it
		UnityEngine.Object.Destroy(global::Player.me.gameObject);
		Engine.Step();
		global::Player.FindScenePlayer();
		GameObject cam = Scene.New("FX camera", Vector3.zero);
		DepthOfFieldScatter dof = Scene.Make<DepthOfFieldScatter>(cam, d => d.enabled = false);
		SSAOEffect ssao = Scene.Make<SSAOEffect>(cam, e => e.enabled = false);
		Scene.Make<SetCameraFX>(cam);
		Engine.Step();
		// one frame after SetCameraFX is added, both disabled effects are on, although no robot
		// exists.
		Assert.True(dof.enabled && ssao.enabled);
		Assert.Empty(Engine.exceptions);
	}

	// ---- job 25: mechanical 3D buttons ----

	// a 3D button on the layer that only the mechanical GUI manager's ray sees; clicking its centre presses it
	static T Button3D<T>(Vector3 position, Action<T> setup = null) where T : MechanicalButton
	{
		GameObject g = Scene.New("3D button", position);
		g.layer = LayerMask.NameToLayer("Ignore Raycast");
		// the object stays inactive while its parts are added, so the button's Awake and OnEnable
		// run only after the setup action has filled its fields.
		g.SetActive(false);
		Rigidbody r = Scene.Make<Rigidbody>(g, b => b.isKinematic = true);
		BoxCollider box = Scene.Make<BoxCollider>(g);
		// four face renderers as children; callers' setup actions assign them to the button's
		// roles.
		Renderer[] faces = new Renderer[4];
		for (int i = 0; i < faces.Length; i++) faces[i] = Scene.Make<MeshRenderer>(Scene.New("face " + i, position, g.transform));
		// buttonCollider and geometry are set before the caller's setup, which may read geometry.
		T b = Scene.Make<T>(g, m => { m.buttonCollider = box; m.geometry = faces; if (setup != null) setup(m); });
		g.SetActive(true);
		return b;
	}

	static void Press(Component c)
	{
		// the button's world position becomes a GUI point that is clicked, then two frames pass.
		Vector3 g = Tools.WorldToGUIPos(c.transform.position);
		Engine.Click(g.x, g.y);
		Engine.Step(2);
	}

	[Fact]
	public void CampaignMapButtonsSelectUnlockedLevelsAndShowCompletion()
	{
		using (Run run = new Run())
		{
			// only the first level is completed, so the second is unlocked and the third is not.
			PlayerPrefs.SetInt("level-completed-Stage00", 1);
			run.Click("STORY");
			run.WaitFor("PLAY");
			Transform cam = Camera.main.transform;
			MapButton[] b = new MapButton[3];
			for (int i = 0; i < b.Length; i++)
			{
				// three buttons 1.5 apart, 5 in front of the camera, each wired to call
				// SelectMapButton on the campaign map; allowRepeatClick lets a pressed button be
				// pressed again.
				b[i] = Button3D<MapButton>(cam.position + cam.forward * 5 + cam.right * (i - 1) * 1.5f, m => { m.foreground = m.geometry[0]; m.complete = m.geometry[1]; m.survivalForeground = m.geometry[2]; m.survivalComplete = m.geometry[3]; m.allowRepeatClick = true; m.callback = "SelectMapButton"; m.target = CampaignMap.instance.gameObject; });
				CampaignMap.instance.levels[i].button = b[i];
			}
			// leaving the map and entering it again makes it show the levels' state on the buttons
			// just assigned.
			run.Click("BACK");
			run.Click("STORY");
			run.WaitFor("PLAY");
			// the completed level shows its complete face instead of its foreground; the unlocked
			// next one shows its foreground.
			Assert.True(b[0].complete.enabled && !b[0].foreground.enabled && b[1].foreground.enabled);
			Press(b[0]);
			Assert.Equal("Stage00", CampaignMap.instance.selectedLevel.name);
			Assert.True(b[0].highlighted && !b[1].highlighted);
			Press(b[2]);
			// pressing the third, locked level leaves Stage00 selected.
			Assert.Equal("Stage00", CampaignMap.instance.selectedLevel.name);
			Press(b[1]);
			Assert.Equal("Stage00a", CampaignMap.instance.selectedLevel.name);
			Assert.Empty(Engine.exceptions);
		}
	}

	public class Presses : MonoBehaviour
	{
		/// <summary>
		/// records the button's on state each time the Pressed message arrives.
		/// </summary>
		public System.Collections.Generic.List<bool> got = new System.Collections.Generic.List<bool>();
		void Pressed(MechanicalButton b) { got.Add(b.on); }
	}

	[Fact]
	public void MechanicalButtonClicksOffOnlyWhenAllowedAndIgnoresClicksWhileHidden()
	{
		Scene.Load();
		Engine.Step(60);
		Presses target = Scene.Make<Presses>(Scene.New("Receiver", Vector3.zero));
		Transform cam = Camera.main.transform;
		// the overEffect face starts off; the press sound is a half-second clip of 22050 samples
		// at 44100 Hz.
		MechanicalButton b = Button3D<MechanicalButton>(cam.position + cam.forward * 5, m => { m.onEffect = m.geometry[1]; m.overEffect = m.geometry[2]; m.overEffect.enabled = false; m.pressSound = AudioClip.Create("clunk", 22050, 1, 44100, false, false); m.callback = "Pressed"; m.target = target.gameObject; });
		Engine.Step();
		Assert.False(b.onEffect.enabled);
		Press(b);
		Press(b);
		// the second press on a button that is already on, with canClickOff false, sends no
		// message.
		Assert.Equal(new[] { true }, target.got);
		Assert.True(b.onEffect.enabled && b.audio.isPlaying);
		b.canClickOff = true;
		Press(b);
		// with canClickOff set, a press turns the button off and reports false.
		Assert.Equal(new[] { true, false }, target.got);
		Assert.False(b.onEffect.enabled);
		b.Hide();
		Press(b);
		// a hidden button takes no presses, and its faces are off.
		Assert.Equal(2, target.got.Count);
		Assert.False(b.geometry[0].enabled);
		b.Show();
		Press(b);
		Assert.Equal(new[] { true, false, true }, target.got);
		// after the press the pointer is still over the button, so its hover effect is on.
		Assert.True(b.overEffect.enabled);
		Engine.Move(5, 5);
		Engine.Step(2);
		// moving the pointer to the screen corner turns the hover effect off.
		Assert.False(b.overEffect.enabled);
		// an icon set in play shows on the button
		OverlayButton o = Button3D<OverlayButton>(cam.position + cam.forward * 5 + cam.right * 2, m => m.foreground = m.geometry[0]);
		Texture2D icon = new Texture2D(8, 8);
		o.SetIcon(icon);
		// SetIcon puts the texture on the foreground face's material.
		Assert.Same(icon, o.foreground.material.mainTexture);
		Assert.Empty(Engine.exceptions);
	}

	// ---- job 26: pooled effects and sound ----

	[Fact]
	public void EffectsAreRecycledAfterTheirLifetimeAndTheSameObjectServesTheNext()
	{
		Scene.Load();
		// a crate under the effects: their collision planes lie on the ground below it
		Scene.Make<BoxCollider>(Scene.New("Crate", new Vector3(2, 0.5f, 2)), c => c.size = new Vector3(4, 1, 4));
		foreach (Type kind in new[] { typeof(ParticleAutoRecyclerShuriken), typeof(ParticleControllerShuriken), typeof(ParticleController) })
		{
			GameObject prefab = Engine.NewPrefab("Explosion", kind);
			Transform plane = Engine.NewPrefab("Plane").transform;
			plane.parent = prefab.transform;
			// both controllers are recycled after 1.5 and get the child plane to place.
			if (prefab.GetComponent<ParticleControllerShuriken>()) { prefab.GetComponent<ParticleControllerShuriken>().destroyIn = 1.5f; prefab.GetComponent<ParticleControllerShuriken>().collisionPlane = plane; }
			if (prefab.GetComponent<ParticleController>()) { prefab.GetComponent<ParticleController>().destroyIn = 1.5f; prefab.GetComponent<ParticleController>().collisionPlane = plane; }
			GameObject sparks = Engine.NewPrefab("Sparks", typeof(ParticleSystem));
			sparks.transform.parent = prefab.transform;
			ParticleSystem ps = sparks.GetComponent<ParticleSystem>();
			// the sparks emit for 1 without looping, each particle living 0.5.
			ps.duration = 1; ps.startLifetime = 0.5f; ps.loop = false;
			GameObject a = RecycleManager.instance.InstantiateGameObject(prefab, new Vector3(1, 2, 1), Quaternion.identity);
			Engine.Step(60);
			Assert.True(a.activeSelf && a.GetComponentInChildren<ParticleSystem>().particleCount > 0, kind.Name);
			if (kind != typeof(ParticleAutoRecyclerShuriken)) Assert.Equal(0f, a.transform.Find("Plane").position.y, 3);
			Engine.Step(40);
			// after 100 frames in all, the effect has been switched off and returned to the pool.
			Assert.False(a.activeSelf, kind.Name);
			GameObject b = RecycleManager.instance.InstantiateGameObject(prefab, new Vector3(3, 2, 3), Quaternion.identity);
			// the next request takes the pooled object and moves it to the new position.
			Assert.Same(a, b);
			Assert.Equal(new Vector3(3, 2, 3), b.transform.position);
			if (kind != typeof(ParticleAutoRecyclerShuriken)) Assert.Equal(0f, b.transform.Find("Plane").position.y, 3);
			Engine.Step(10);
			ParticleSystem s = b.GetComponentInChildren<ParticleSystem>();
			Assert.True(s && s.particleCount > 0, kind.Name);
			// while b is still out, another request gets a different object.
			Assert.NotSame(a, RecycleManager.instance.InstantiateGameObject(prefab, Vector3.zero, Quaternion.identity));
			Engine.Step(100);
			Assert.False(b.activeSelf, kind.Name);
		}
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void WobblingCableStaysOnItsEnds()
	{
		Scene.Load();
		LineRenderer line = Scene.Make<LineRenderer>(Scene.New("Cable", Vector3.zero));
		Scene.Make<CableWobble>(line.gameObject, w => { w.beamStart = Scene.New("Start", new Vector3(0, 1, 0)).transform; w.beamEnd = Scene.New("End", new Vector3(6, 1, 0)).transform; });
		Engine.Step(3);
		// the harness's LineRenderer keeps its positions in a private list, read here by
		// reflection.
		System.Collections.Generic.List<Vector3> points = (System.Collections.Generic.List<Vector3>)typeof(LineRenderer).GetField("points", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(line);
		Assert.Equal(8, points.Count);
		// of the eight points the first lies on the start transform and the last on the end,
		// whatever the wobble does between them.
		Assert.Equal(0f, Vector3.Distance(new Vector3(0, 1, 0), points[0]), 3);
		Assert.Equal(0f, Vector3.Distance(new Vector3(6, 1, 0), points[7]), 3);
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void PooledSoundPlaysAgainEachTimeItIsTakenFromThePool()
	{
		Scene.Load();
		GameObject prefab = Engine.NewPrefab("Bang", typeof(AudioSource), typeof(AutoDestroy));
		prefab.GetComponent<AudioSource>().clip = AudioClip.Create("bang", 22050, 1, 44100, false, false);
		prefab.GetComponent<AutoDestroy>().timeToLive = 1;
		GameObject a = RecycleManager.instance.InstantiateGameObject(prefab, Vector3.zero, Quaternion.identity);
		// taking the object from the pool starts its sound at once.
		Assert.True(a.GetComponent<AudioSource>().isPlaying);
		Engine.Step(70);
		Assert.False(a.activeSelf);
		// after 70 frames, past the 1 of timeToLive, the same object comes back, and it plays
		// again.
		Assert.Same(a, RecycleManager.instance.InstantiateGameObject(prefab, Vector3.zero, Quaternion.identity));
		Assert.True(a.GetComponent<AudioSource>().isPlaying);
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void TimedObjectShowsItsTimerAndIsRecycledAndARevivedOneLivesItsFullTimeAgain()
	{
		// the timer shows when the camera is zoomed in near it
		Scene.Load(() => MouseOrbitAndZoomCamera.instance.distance = 8);
		GameObject prefab = Engine.NewPrefab("Timed", typeof(AutoDestroy));
		AutoDestroy d = prefab.GetComponent<AutoDestroy>();
		d.timeToLive = 1; d.showTimer = true; d.icon = new Texture2D(8, 8);
		GameObject a = RecycleManager.instance.InstantiateGameObject(prefab, new Vector3(1, 0, 1), Quaternion.identity);
		Engine.Step(30);
		// the timer is drawn as two textures less than 8 high.
		Assert.Equal(2, Engine.drawn.Count(x => x.kind == "Texture" && x.rect.height < 8));
		Engine.Step(35);
		// 65 frames after it came out of the pool, the object has been switched off.
		Assert.False(a.activeSelf);
		Engine.Step(60);
		Assert.Same(a, RecycleManager.instance.InstantiateGameObject(prefab, Vector3.zero, Quaternion.identity));
		Engine.Step(50);
		// 50 frames after revival it is still active, so the revived object starts a full lifetime
		// instead of going on from its old one.
		Assert.True(a.activeSelf);
		Engine.Step(15);
		// 15 frames later, 65 in all, it is off again.
		Assert.False(a.activeSelf);
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void LegacyEffectIsRecycledOnceItsParticlesHaveDied()
	{
		Scene.Load();
		GameObject prefab = Engine.NewPrefab("Smoke", typeof(ParticleEmitter), typeof(ParticleAnimator), typeof(ParticleAutoRecyclerLegacy));
		ParticleEmitter e = prefab.GetComponent<ParticleEmitter>();
		// a one-shot emitter whose particles all live 1, with an animator that autodestructs.
		e.oneShot = true; e.minEnergy = e.maxEnergy = 1;
		prefab.GetComponent<ParticleAnimator>().autodestruct = true;
		GameObject a = RecycleManager.instance.InstantiateGameObject(prefab, Vector3.zero, Quaternion.identity);
		Engine.Step(30);
		Assert.True(a.activeSelf && a.GetComponent<ParticleEmitter>().particleCount > 0);
		Engine.Step(40);
		// 70 frames in, the particles have died and the recycler has switched the object off
		// instead of letting it be destroyed.
		Assert.False(a.activeSelf);
		Assert.Same(a, RecycleManager.instance.InstantiateGameObject(prefab, Vector3.zero, Quaternion.identity));
		Engine.Step(30);
		// the reused object emits again.
		Assert.True(a.activeSelf && a.GetComponent<ParticleEmitter>().particleCount > 0);
		Engine.Step(40);
		Assert.False(a.activeSelf);
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void ScorchMarksLieOnTheGroundAndPast100TheOldestIsRecycled()
	{
		Scene.Load();
		GameObject prefab = Engine.NewPrefab("Scorch", typeof(ScorchMark));
		GameObject decal = Engine.NewPrefab("Decal");
		decal.transform.parent = prefab.transform;
		prefab.GetComponent<ScorchMark>().transforms = new[] { decal.transform };
		GameObject[] marks = new GameObject[101];
		for (int i = 0; i < marks.Length; i++)
		{
			// 101 marks on a ten-wide grid, each 0.7 up: mark 57 goes to (7, 0.7, 5), mark 100 to
			// (0, 0.7, 10).
			marks[i] = RecycleManager.instance.InstantiateGameObject(prefab, new Vector3(i % 10, 0.7f, i / 10), Quaternion.identity);
			Engine.Step();
		}
		// the decal lies at y 0.025, on the ground, not at the 0.7 the mark was placed at.
		Assert.Equal(0.025f, marks[5].transform.GetChild(0).position.y, 3);
		// past 100 marks, the first one placed is switched off, and the others stay.
		Assert.False(marks[0].activeSelf);
		Assert.True(marks[1].activeSelf && marks[100].activeSelf);
		// the pooled oldest mark serves the next request and is laid on the ground again.
		Assert.Same(marks[0], RecycleManager.instance.InstantiateGameObject(prefab, new Vector3(4, 0.7f, 4), Quaternion.identity));
		Engine.Step();
		Assert.Equal(0.025f, marks[0].transform.GetChild(0).position.y, 3);
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void SoundReplaysOnlyOnceItsClipEndsStopsWhenRecycledAmbienceFadesInAndMusicFadesOut()
	{
		// the music source gets a clip of one minute.
		Scene.Load(() => Muzak.instance.source = Scene.Make<AudioSource>(Muzak.instance.gameObject, m => m.clip = AudioClip.Create("music", 44100 * 60, 1, 44100, false, false)));
		GameObject g = Scene.New("Gun", Vector3.zero);
		g.SetActive(false);
		AudioSource source = Scene.Make<AudioSource>(g);
		// the object is inactive while its one "fire" clip, one second long, is set.
		SoundController sc = Scene.Make<SoundController>(g, c => c.clips = new[] { new SoundController.ControlledClip { name = "fire", sounds = new[] { AudioClip.Create("bang", 44100, 1, 44100, false, false) } } });
		g.SetActive(true);
		Engine.Step();
		// the value Play returns, 1, matches the clip's 44100 samples at 44100 Hz.
		Assert.Equal(1f, sc.Play("fire"));
		Assert.True(source.isPlaying);
		source.Stop();
		sc.Play("fire");
		// straight after a stop, Play does not start the clip again, since the last start was less
		// than a clip's length ago.
		Assert.False(source.isPlaying);
		Engine.Step(61);
		sc.Play("fire");
		Assert.True(source.isPlaying);
		// an unknown clip name plays nothing and returns 0.
		Assert.Equal(0f, sc.Play("nothing"));
		g.BroadcastMessage("OnRecycling");
		// the OnRecycling message stops the source.
		Assert.False(source.isPlaying);

		GameObject wind = Scene.New("Wind", Vector3.zero);
		wind.SetActive(false);
		AudioSource ambient = Scene.Make<AudioSource>(wind, w => { w.clip = AudioClip.Create("wind", 44100 * 10, 1, 44100, false, false); w.volume = 0.8f; w.loop = true; });
		Scene.Make<AudioRandomStart>(wind);
		wind.SetActive(true);
		Engine.Step(61);
		// the ambience fades in from silence: about 0.4 after 61 frames, half of the 0.8 set on
		// the source.
		Assert.InRange(ambient.volume, 0.35f, 0.45f);
		Engine.Step(61);
		// after 122 frames the volume is back at the full 0.8.
		Assert.Equal(0.8f, ambient.volume);

		AudioSource music = Muzak.instance.source;
		music.Play();
		Muzak.instance.FadeOutSound();
		Engine.Step(45);
		// the music fades to about half after 45 frames.
		Assert.InRange(music.volume, 0.4f, 0.6f);
		Engine.Step(60);
		Assert.False(music.isPlaying);
		// once faded, the music is stopped and its volume reset to 1.
		Assert.Equal(1f, music.volume);
		Assert.Empty(Engine.exceptions);
	}

	// ---- job 27: debug tools ----

	[Fact]
	public void TestAITakesTheClickedBodyAsActorAndPhysicsDebugLabelsMovingBodies()
	{
		Player p = Scene.Load();
		Scene.Make<TestAI>(Scene.New("TestAI", Vector3.zero), t => t.player = p.transform);
		Scene.Make<PhysicsDebug>(Scene.New("PhysicsDebug", Vector3.zero));
		TurretAI turret = Turret(new Vector3(2, 0.5f, -2));
		// the turret is kinematic and the crate has a body that falls from y 3, so only the crate
		// moves.
		turret.rigidbody.isKinematic = true;
		GameObject crate = Scene.New("Crate", new Vector3(-3, 3, 0));
		Scene.Make<BoxCollider>(crate);
		Scene.Make<Rigidbody>(crate);
		Engine.Step(20);
		// exactly one PhysicsDebug label starts with "False ", and its second word, parsed with
		// the invariant culture, is above 1.
		Assert.Single(Engine.drawn, d => d.text.StartsWith("False "));
		Assert.True(float.Parse(Engine.drawn.Single(d => d.text.StartsWith("False ")).text.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture) > 1);
		// TestAI first asks for an actor; clicking the turret makes it the actor and asks for a
		// target.
		Assert.NotNull(Drawn("Chose actor"));
		Vector3 g = Tools.WorldToGUIPos(turret.transform.position);
		Engine.Click(g.x, g.y);
		Engine.Step(2);
		Assert.NotNull(Drawn("Chose target"));
		Click("shoot");
		// after "shoot" it goes back to asking for an actor.
		Assert.NotNull(Drawn("Chose actor"));
		Assert.Empty(Engine.exceptions);
	}

	[Fact]
	public void DebugEventListenerLogsGameEventsOnlyWhileEnabled()
	{
		Scene.Load();
		DebugGameEventListener l = Scene.Make<DebugGameEventListener>(Scene.New("Debug listener", Vector3.zero));
		TurretAI t = Turret(new Vector3(2, 0.5f, -2));
		System.IO.TextWriter stdout = Console.Out;
		System.IO.StringWriter log = new System.IO.StringWriter();
		// console output goes to a string for the checks below; the finally puts the real writer
		// back even if a step throws.
		Console.SetOut(log);
		try
		{
			Engine.Step(20);
			Vector3 g = Tools.WorldToGUIPos(t.transform.position);
			// clicking the turret has the robot pick it up, which should log OnPickup.
			Engine.Click(g.x, g.y);
			Engine.Step(60);
			// with the listener disabled, the wave start is not logged; enabled again, the wave
			// end is logged with its arguments.
			l.enabled = false;
			GameEventManager.instance.OnWaveStarted(1, 3);
			l.enabled = true;
			GameEventManager.instance.OnWaveCompleted(1, 3);
		}
		finally { Console.SetOut(stdout); }
		Assert.Contains("OnPickup(", log.ToString());
		Assert.DoesNotContain("OnWaveStart(", log.ToString());
		// the logged arguments are written with a space before the comma.
		Assert.Contains("OnWaveCompleted(1 , 3)", log.ToString());
		Assert.Empty(Engine.exceptions);
	}
}
