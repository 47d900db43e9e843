/*
 * Sends each game event to every registered GameEventListener. Listeners call AddListener through
 * the instance getter, which returns the scene's manager or, when there is none yet, creates one
 * on a new GameObject and marks it as made. When the scene's own manager runs Awake, it copies a
 * made manager's listeners and destroys it; if the current instance was not made, the newer
 * manager steps aside. Each On method takes a snapshot from Live, which drops destroyed listeners,
 * and calls the same-named method on each listener in the order they registered. Start adds a
 * GlobalGameEventListener when the scene has none.
 */
using UnityEngine;
using System.Collections.Generic;

//passes every game event on to all the GameEventListeners of the level
public class GameEventManager : MonoBehaviour {
	static GameEventManager _instance;
	/// <summary>
	/// true only for a manager that the getter created itself; Awake reads it to choose between
	/// taking over that manager's listeners and stepping aside for an existing scene manager.
	/// </summary>
	bool made;

	//listeners register from their own Awake, which may run before ours: find us (or make us) then
	public static GameEventManager instance
	{
		get
		{
			if (!_instance)
			{
				// FindObjectOfType can return a scene manager whose Awake has not run yet, so
				// early callers get that manager rather than a new one.
				_instance = FindObjectOfType(typeof(GameEventManager)) as GameEventManager;
				if (!_instance)
				{
					_instance = new GameObject("GameEventManager").AddComponent<GameEventManager>();
					_instance.made = true;
				}
			}
			return _instance;
		}
	}

	List<GameEventListener> listeners = new List<GameEventListener>();

	void Awake()
	{
		if (_instance && _instance != this)
		{
			//a stand-in made for early listeners hands them over to the scene's own manager
			if (_instance.made)
			{
				// the made manager's listeners are copied before it is destroyed, so listeners
				// that registered early still get events.
				listeners.AddRange(_instance.listeners);
				Destroy(_instance.gameObject);
			}
			else
			{
				// this manager never becomes the instance. Its Start also skips adding the global
				// listener, because _instance is not this.
				return;
			}
		}
		_instance = this;
	}

	void Start()
	{
		//every level has its global listener: add one if the scene holds none
		if (_instance == this && !FindObjectOfType(typeof(GlobalGameEventListener)))
		{
			gameObject.AddComponent<GlobalGameEventListener>();
		}
	}

	public void AddListener(GameEventListener l)
	{
		// a listener that registers twice would otherwise get every event twice.
		if (!listeners.Contains(l))
		{
			listeners.Add(l);
		}
	}

	//the live listeners, in the order they registered (a copy, so they may add listeners while handling)
	List<GameEventListener> Live()
	{
		// a listener that Unity has destroyed compares equal to null, so it is removed here before
		// each dispatch.
		listeners.RemoveAll(l => l == null);
		return new List<GameEventListener>(listeners);
	}

	/// <summary>
	/// the snapshot can still hold a listener that an earlier handler destroyed during the same
	/// loop, which is why each call checks it first.
	/// </summary>
	public void OnResearched(Research r) { foreach (GameEventListener l in Live()) if (l) l.OnResearched(r); }
	public void OnPurchase(Shop.Purchaseable p) { foreach (GameEventListener l in Live()) if (l) l.OnPurchase(p); }
	public void OnMount(TurretBase tbase, TurretAI turret) { foreach (GameEventListener l in Live()) if (l) l.OnMount(tbase, turret); }
	public void OnUnmount(TurretBase tbase, TurretAI turret) { foreach (GameEventListener l in Live()) if (l) l.OnUnmount(tbase, turret); }
	public void OnUpgrade(Item oldTurret, Item newTurret) { foreach (GameEventListener l in Live()) if (l) l.OnUpgrade(oldTurret, newTurret); }
	public void OnKill(Item item) { foreach (GameEventListener l in Live()) if (l) l.OnKill(item); }
	public void OnSpawn(Item item) { foreach (GameEventListener l in Live()) if (l) l.OnSpawn(item); }
	public void OnPlant(Field field, Plant plant) { foreach (GameEventListener l in Live()) if (l) l.OnPlant(field, plant); }
	public void OnSpawnFruit(Item item) { foreach (GameEventListener l in Live()) if (l) l.OnSpawnFruit(item); }
	public void OnPlantMutated(Field field, Plant oldPlant, Plant newPlant) { foreach (GameEventListener l in Live()) if (l) l.OnPlantMutated(field, oldPlant, newPlant); }
	public void OnMutate(Item itemFrom, Item itemTo) { foreach (GameEventListener l in Live()) if (l) l.OnMutate(itemFrom, itemTo); }
	public void OnEat(Item eater, Item food) { foreach (GameEventListener l in Live()) if (l) l.OnEat(eater, food); }
	public void OnPickup(Player player, TurretAI turret) { foreach (GameEventListener l in Live()) if (l) l.OnPickup(player, turret); }
	public void OnDrop(Player player, TurretAI turret) { foreach (GameEventListener l in Live()) if (l) l.OnDrop(player, turret); }
	public void OnWaveStarted(int current, int total) { foreach (GameEventListener l in Live()) if (l) l.OnWaveStarted(current, total); }
	public void OnWaveCompleted(int current, int total) { foreach (GameEventListener l in Live()) if (l) l.OnWaveCompleted(current, total); }
	public void OnChestOpen(Item chest) { foreach (GameEventListener l in Live()) if (l) l.OnChestOpen(chest); }
	public void OnPlayerCollect(Item collected, Transform collector) { foreach (GameEventListener l in Live()) if (l) l.OnPlayerCollect(collected, collector); }
	public void OnShuttleCollect(Item collected, Transform collector) { foreach (GameEventListener l in Live()) if (l) l.OnShuttleCollect(collected, collector); }
	public void OnPlayerChange(Player player) { foreach (GameEventListener l in Live()) if (l) l.OnPlayerChange(player); }
	public void OnShuttleChange(Shuttle shuttle) { foreach (GameEventListener l in Live()) if (l) l.OnShuttleChange(shuttle); }
	public void OnLevelStartScriptFinished() { foreach (GameEventListener l in Live()) if (l) l.OnLevelStartScriptFinished(); }
	public void OnSpawnResource(Pickup p) { foreach (GameEventListener l in Live()) if (l) l.OnSpawnResource(p); }
	public void OnLevelWin() { foreach (GameEventListener l in Live()) if (l) l.OnLevelWin(); }
	public void OnLevelLose() { foreach (GameEventListener l in Live()) if (l) l.OnLevelLose(); }
	public void OnGoldChange() { foreach (GameEventListener l in Live()) if (l) l.OnGoldChange(); }
}
