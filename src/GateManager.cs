using UnityEngine;
using System.Collections.Generic;

//gates open and close parts of the nav mesh (the gate's layer); walking agents re-path when one changes
public class GateManager : MonoBehaviour {
	//this is a singleton, one per level
	public static GateManager instance;

	//each gate and whether it is open now
	Dictionary<Gate, bool> gates = new Dictionary<Gate, bool>();
	List<NavMeshAgent> agents = new List<NavMeshAgent>();

	void Awake()
	{
		instance = this;
	}

	public void RegisterGate(Gate gate)
	{
		GateChanged(gate, gate.open);
	}

	public void OpenGate(Gate gate)
	{
		GateChanged(gate, true);
	}

	public void CloseGate(Gate gate)
	{
		GateChanged(gate, false);
	}

	public void RegisterAgent(NavMeshAgent agent)
	{
		if (!agents.Contains(agent))
		{
			agents.Add(agent);
		}

		//the agent walks where the gates let it
		foreach (KeyValuePair<Gate, bool> g in gates)
		{
			if (g.Key)
			{
				SetWalkable(agent, g.Key, g.Value);
			}
		}
	}

	public void RemoveAgent(NavMeshAgent agent)
	{
		agents.Remove(agent);
	}

	void GateChanged(Gate gate, bool open)
	{
		gates[gate] = open;
		agents.RemoveAll(a => a == null);
		for (int i = 0; i < agents.Count; i++)
		{
			NavMeshAgent agent = agents[i];
			SetWalkable(agent, gate, open);

			//find a new way to where it was going
			if (agent.enabled && agent.gameObject.activeInHierarchy)
			{
				Vector3 destination = agent.destination;
				if ((destination - agent.transform.position).sqrMagnitude > 0.01f)
				{
					agent.ResetPath();
					agent.destination = destination;
				}
			}
		}
	}

	static void SetWalkable(NavMeshAgent agent, Gate gate, bool open)
	{
		int layer = NavMesh.GetNavMeshLayerFromName(gate.layerName);
		if (layer < 0)
		{
			return;
		}
		if (open)
		{
			agent.walkableMask |= 1 << layer;
		}
		else
		{
			agent.walkableMask &= ~(1 << layer);
		}
	}
}
