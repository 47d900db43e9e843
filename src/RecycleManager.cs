using UnityEngine;
using System.Collections.Generic;

//the object pool: recycled objects wait here, switched off, until the same prefab is wanted again
public class RecycleManager : MonoBehaviour {
	//this is a singleton, one per level
	public static RecycleManager instance;

	//recycled objects of each prefab, and the prefab each pooled object came from
	Dictionary<GameObject, List<GameObject>> pool = new Dictionary<GameObject, List<GameObject>>();
	Dictionary<GameObject, GameObject> prefabOf = new Dictionary<GameObject, GameObject>();

	//recycled projectiles of each prefab, by name
	Dictionary<string, List<Projectile>> projectiles = new Dictionary<string, List<Projectile>>();

	void Awake()
	{
		instance = this;
	}

	public GameObject InstantiateGameObject(GameObject prefab)
	{
		return InstantiateGameObject(prefab, prefab.transform.position, prefab.transform.rotation, null);
	}

	public GameObject InstantiateGameObject(GameObject prefab, Vector3 position, Quaternion rotation)
	{
		return InstantiateGameObject(prefab, position, rotation, null);
	}

	//a networked object takes the view ID it is given (a copy of another player's), or gets a fresh one
	public GameObject InstantiateGameObject(GameObject prefab, Vector3 position, Quaternion rotation, PhotonViewID viewID)
	{
		GameObject ob = Take(pool, prefab);

		if (ob)
		{
			ob.transform.parent = null;
			ob.transform.position = position;
			ob.transform.rotation = rotation;
			SetViewID(ob, viewID);

			//projectiles get Reset, which wakes them the same way
			Projectile p = ob.GetComponent<Projectile>();
			if (p)
			{
				p.Reset();
			}
			else
			{
				ob.SetActive(true);
				ob.BroadcastMessage("OnReviveRecycled", SendMessageOptions.DontRequireReceiver);
			}
		}
		else
		{
			ob = Instantiate(prefab, position, rotation) as GameObject;
			prefabOf[ob] = prefab;
			SetViewID(ob, viewID);
		}
		return ob;
	}

	//the last recycled instance waiting under this key, if any
	static T Take<K, T>(Dictionary<K, List<T>> waitingBy, K key) where T : Object
	{
		List<T> waiting;
		if (!waitingBy.TryGetValue(key, out waiting))
			return null;
		waiting.RemoveAll(o => o == null);
		if (waiting.Count == 0)
			return null;
		T found = waiting[waiting.Count - 1];
		waiting.RemoveAt(waiting.Count - 1);
		return found;
	}

	public Projectile InstantiateProjectile(Projectile prefab, Vector3 position, Quaternion rotation, PhotonViewID viewID)
	{
		Projectile p = Take(projectiles, prefab.name);

		if (p)
		{
			p.transform.parent = null;
			p.transform.position = position;
			p.transform.rotation = rotation;
			SetViewID(p.gameObject, viewID);
			p.Reset();
		}
		else
		{
			p = Instantiate(prefab, position, rotation) as Projectile;
			p.prefabName = prefab.name;
			SetViewID(p.gameObject, viewID);
		}
		return p;
	}

	void SetViewID(GameObject ob, PhotonViewID viewID)
	{
		if (!NetworkManager.connected)
		{
			return;
		}
		PhotonView pv = ob.GetComponent<PhotonView>();
		if (pv)
		{
			pv.viewID = viewID != null ? viewID : PhotonNetwork.AllocateViewID();
		}
	}

	public void Recycle(GameObject ob)
	{
		Recycle(ob, false);
	}

	public void Recycle(GameObject ob, bool skipNetwork)
	{
		if (!ob)
		{
			return;
		}

		GameObject prefab;
		prefabOf.TryGetValue(ob, out prefab);
		if (prefab && pool.ContainsKey(prefab) && pool[prefab].Contains(ob))
		{
			return; //already recycled
		}

		//the other players recycle their copy
		if (!skipNetwork && NetworkManager.connected && ob.GetComponent<PhotonView>())
		{
			NetworkManager.instance.RecycleNetwork(ob);
		}

		if (ob.activeInHierarchy)
		{
			ob.BroadcastMessage("OnRecycling", SendMessageOptions.DontRequireReceiver);
		}
		ob.SetActive(false);

		//objects the pool didn't make (placed in the scene) are just switched off
		if (prefab)
		{
			ob.transform.parent = transform;
			if (!pool.ContainsKey(prefab))
			{
				pool[prefab] = new List<GameObject>();
			}
			pool[prefab].Add(ob);
		}
	}

	//a projectile has already switched itself off
	public void Recycle(Projectile p)
	{
		if (!p)
		{
			return;
		}
		if (prefabOf.ContainsKey(p.gameObject))
		{
			//made as a plain object: it waits with those
			Recycle(p.gameObject, true);
			return;
		}
		string key = p.prefabName != string.Empty ? p.prefabName : p.name;
		if (!projectiles.ContainsKey(key))
		{
			projectiles[key] = new List<Projectile>();
		}
		if (!projectiles[key].Contains(p))
		{
			p.gameObject.SetActive(false);
			p.transform.parent = transform;
			projectiles[key].Add(p);
		}
	}
}
