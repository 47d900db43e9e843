/*
 * Logs each game event callback it overrides to the Unity console, printing a label and the
 * arguments. Every override checks enabled first, so unticking the component silences the logs
 * while the event source can keep calling it.
 */
using UnityEngine;

public class DebugGameEventListener : GameEventListener {

	/// <summary>
	/// An empty Start still gives the component its enable checkbox in the Inspector.
	/// </summary>
	void Start () {
	
	}

    public override void OnMount(TurretBase tbase, TurretAI turret)
    {
        // Disabling a MonoBehaviour stops Unity's own messages such as Update but not direct
        // method calls, so this check is what makes the toggle work.
        if (enabled)
        {
            // Arguments are joined by string concatenation through ToString. A null argument
            // leaves an empty slot, as in "OnMount( , turret)".
            Debug.Log("OnMount(" + tbase + " , " + turret + ")");
        }
    }

    public override void OnUnmount(TurretBase tbase, TurretAI turret)
    {
        if (enabled)
        {
            Debug.Log("OnUnmount(" + tbase + " , " + turret + ")");
        }
    }

    public override void OnUpgrade(Item oldTurret, Item newTurret)
    {
        if (enabled)
        {
            // The old item is logged first, then the new one, in the order they are passed.
            Debug.Log("OnUpgrade(" + oldTurret + " , " + newTurret + ")");
        }
    }

    public override void OnKill(Item item)
    {
        if (enabled)
        {
            Debug.Log("OnKill(" + item + ")");
        }
    }

    public override void OnSpawn(Item item)
    {
        if (enabled)
        {            
            Debug.Log("OnSpawn(" + item + ")");
        }
    }

    public override void OnPlant(Field field, Plant plant)
    {
        if (enabled)
        {
            Debug.Log("OnPlant(" + field + " , " + plant + ")");
        }
    }

    public override void OnPlantMutated(Field field, Plant oldPlant, Plant newPlant)
    {
        if (enabled)
        {
            // The field, old plant and new plant are logged in that order.
            Debug.Log("OnUnplant(" + field + " , " + oldPlant + " , " +  newPlant + ")");
        }
    }

    public override void OnMutate(Item itemFrom, Item itemTo)
    {
        if (enabled)
        {
            Debug.Log("OnMutate(" + itemFrom + " , " + itemTo + ")");
        }
    }

    public override void OnEat(Item eater, Item food)
    {
        if (enabled)
        {
            Debug.Log("OnEat(" + eater + " , " + food + ")");
        }
    }

    public override void OnPickup(Player player, TurretAI turret)
    {
        if (enabled)
        {
            Debug.Log("OnPickup(" + player + " , " + turret + ")");
        }
    }

    public override void OnDrop(Player player, TurretAI turret)
    {
        if (enabled)
        {
            Debug.Log("OnDrop(" + player + " , " + turret + ")");
        }
    }

    public override void OnWaveStarted(int current, int total)
    {
        if (enabled)
        {
            // Integers print in decimal, so wave 2 of 5 logs "OnWaveStart(2 , 5)".
            Debug.Log("OnWaveStart(" + current + " , " + total + ")");
        }
    }

    public override void OnWaveCompleted(int current, int total)
    {
        if (enabled)
        {
            Debug.Log("OnWaveCompleted(" + current + " , " + total + ")");
        }
    }

    public override void OnPlayerCollect(Item collected, Transform collector)
    {
        if (enabled)
        {
            Debug.Log("OnPlayerCollect(" + collected + ", " + collector + ")");
        }
    }

    public override void OnShuttleCollect(Item collected, Transform collector)
    {
        if (enabled)
        {
            Debug.Log("OnShuttleCollect(" + collected + ", " + collector + ")");
        }        
    }

    public override void OnChestOpen(Item chest)
    {
        if (enabled)
        {
            Debug.Log("OnChestOpen(" + chest + ")");
        }
    }

    public override void OnPlayerChange(Player player)
    {
        if (enabled)
        {
            Debug.Log("OnPlayerChange(" + player + ")");
        }
    }

    public override void OnShuttleChange(Shuttle shuttle)
    {
        if (enabled)
        {
            Debug.Log("OnShuttleChange(" + shuttle + ")");
        }
    }

    public override void OnSpawnResource(Pickup p)
    {
        if (enabled)
        {
            Debug.Log("OnResourceDropped(" + p + ")");
        }
    }

    public override void OnLevelStartScriptFinished()
    {
        if (enabled)
        {
            // This callback takes no arguments, so its message is fixed.
            Debug.Log("OnLevelStartScriptFinished()");
        }
    }
}
