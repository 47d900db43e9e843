/*
 * Serves as a base for game-event receivers: every hook is an empty virtual method, so a subclass
 * overrides only the events it needs. On Awake each instance registers itself with
 * GameEventManager.instance and then calls AwakeListener.
 */
using UnityEngine;

public class GameEventListener : MonoBehaviour {
  public virtual void OnResearched(Research r) {}
  public virtual void OnPurchase(Shop.Purchaseable p) {}
  public virtual void OnMount(TurretBase tbase, TurretAI turret) {}
  public virtual void OnUnmount(TurretBase tbase, TurretAI turret) {}
  public virtual void OnUpgrade(Item oldTurret, Item newTurret) {}
  public virtual void OnKill(Item item) {}
  public virtual void OnSpawn(Item item) {}
  public virtual void OnPlant(Field field, Plant plant) {}
  public virtual void OnSpawnFruit(Item item) {}
  public virtual void OnPlantMutated(Field field, Plant oldPlant, Plant newPlant) {}
  public virtual void OnMutate(Item itemFrom, Item itemTo) {}
  public virtual void OnEat(Item eater, Item food) {}
  public virtual void OnPickup(Player player, TurretAI turret) {}
  public virtual void OnDrop(Player player, TurretAI turret) {}
  public virtual void OnWaveStarted(int current, int total) {}
  public virtual void OnWaveCompleted(int current, int total) {}
  public virtual void OnChestOpen(Item chest) {}
  public virtual void OnPlayerCollect(Item collected, Transform collector) {}
  public virtual void OnShuttleCollect(Item collected, Transform collector) {}
  public virtual void OnPlayerChange(Player player) {}
  public virtual void OnShuttleChange(Shuttle shuttle) {}
  public virtual void OnLevelStartScriptFinished() {}
  public virtual void OnSpawnResource(Pickup p) {}
  public virtual void OnLevelWin() {}
  public virtual void OnLevelLose() {}
  public virtual void OnGoldChange() {}

  /// <summary>
  /// Subclasses do their startup here; declaring their own Awake would hide this one and skip
  /// registration.
  /// </summary>
  public virtual void AwakeListener() {
  }

  /// <summary>
  /// GameEventManager.instance must already exist when this component awakes, or registration
  /// fails.
  /// </summary>
  public void Awake() {
    GameEventManager.instance.AddListener(this);
    AwakeListener();
  }
}
