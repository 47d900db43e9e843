/*
 * The blueprint rises over riseTime, bobs and spins until the local robot comes within
 * collectDistance or autoCollectTime passes. Collect then adds its research to the level manager's
 * blueprints found and either opens a panel or recycles it at once. While the panel shows,
 * NetworkManager.timeScale is held at 0 until OK puts it back to 1 and recycles the object.
 */
using UnityEngine;

//the blueprint that pops out of an opened research chest: it rises and bobs until the robot comes for it (or a while
//passes), then it counts among the level's blueprints found and is shown to the player (single player pauses for it)
public class PickupResearchBlueprint : MonoBehaviour
{
	internal Research research;

	public float riseHeight = 1.5f;
	public float riseTime = 1;
	public float bobHeight = 0.25f;
	public float bobSpeed = 3;
	public float collectDistance = 2;
	public float autoCollectTime = 10;
	public AudioClip collectSound;

	//the blueprint panel, in 1024 wide units, centred
	public Rect panelRect = new Rect(0, 200, 420, 260);
	public Rect iconRect = new Rect(20, 60, 96, 96);
	public Rect okButtonRect = new Rect(150, 190, 120, 50);

	float spawnTime;
	Vector3 basePosition;
	bool collected;
	bool showing;

	void Awake()
	{
		Begin();
	}

	void OnReviveRecycled()
	{
		Begin();
	}

	/// <summary>
	/// runs on creation and again each time the pool revives the object, so the timer, base
	/// position and flags start afresh on every reuse.
	/// </summary>
	void Begin()
	{
		spawnTime = NetworkManager.time;
		basePosition = transform.position;
		collected = showing = false;
		ShowGeometry(true);
	}

	void ShowGeometry(bool show)
	{
		foreach (Renderer r in GetComponentsInChildren<Renderer>())
			r.enabled = show;
	}

	void Update()
	{
		if (collected)
			return;
		float t = NetworkManager.time - spawnTime;
		// e.g. riseHeight 1.5, riseTime 1, bobHeight 0.25, bobSpeed 3: at t = 0.5 it stands 0.75 +
		// sin(1.5) × 0.25 ≈ 1.0 above where it spawned.
		transform.position = basePosition + Vector3.up * (riseHeight * Mathf.Clamp01(t / riseTime) + Mathf.Sin(t * bobSpeed) * bobHeight);
		transform.Rotate(0, 90 * Time.deltaTime, 0);
		if (t > autoCollectTime || (Player.me && !Player.me.dead && (Player.me.transform.position - transform.position).magnitude <= collectDistance))
			Collect();
	}

	void Collect()
	{
		collected = true;
		ShowGeometry(false);
		if (collectSound)
			AudioSource.PlayClipAtPoint(collectSound, transform.position);
		if (research != null && LevelManager.instance)
		{
			if (LevelManager.instance.blueprintsFound == null)
				LevelManager.instance.blueprintsFound = new System.Collections.Generic.List<Research>();
			LevelManager.instance.blueprintsFound.Add(research);
		}
		// with no research, or once the level has ended, there is no panel: it goes straight back
		// to the pool.
		if (research != null && (!Level.instance || !Level.instance.Ended()))
		{
			showing = true;
			NetworkManager.timeScale = 0;
		}
		else
			RecycleManager.instance.Recycle(gameObject, true);
	}

	void OnGUI()
	{
		if (!showing)
			return;
		GUI.depth = 0;
		GUI.skin = ObjectManager.instance.skin;
		Rect panel = XGUI.GScale(panelRect);
		// centred on the screen, so panelRect.x is not used.
		panel.x = (Screen.width - panel.width) / 2;
		GUI.Box(panel, "NEW BLUEPRINT");
		Rect icon = XGUI.GScale(iconRect);
		icon.x += panel.x;
		icon.y += panel.y;
		if (research.icon)
			GUI.DrawTexture(icon, research.icon);
		// the text fills the space right of the icon, keeping a scaled margin of 10 on each side.
		Rect text = new Rect(icon.xMax + 10 * XGUI.gscale, icon.y, panel.xMax - icon.xMax - 20 * XGUI.gscale, icon.height);
		GUI.Label(text, research.title + "\n" + research.description);
		Rect ok = XGUI.GScale(okButtonRect);
		ok.x += panel.x;
		ok.y += panel.y;
		if (XGUI.Button(ok, "OK"))
		{
			showing = false;
			NetworkManager.timeScale = 1;
			// skipNetwork is true, so the other players are not told to recycle their copy.
			RecycleManager.instance.Recycle(gameObject, true);
		}
	}
}
