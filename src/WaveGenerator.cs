using UnityEngine;

//the level's waves: monsters come out of the wave spawn points, one wave after another
public class WaveGenerator : MonoBehaviour {
	static WaveGenerator _instance;
	public static WaveGenerator instance
	{
		get
		{
			if (!_instance)
			{
				_instance = FindObjectOfType(typeof(WaveGenerator)) as WaveGenerator;
			}
			return _instance;
		}
	}

	[System.Serializable]
	public class Wave
	{
		public GameObject[] monsters;		//what comes, in order
		public float delay = 20f;			//the wait before this wave, once the last one is cleared
		public float spawnInterval = 1f;	//seconds between monsters
	}

	public Wave[] waves;
	public WaveSpawnPointMonster[] spawnPoints;
	public float spawnRadius = 2f;

	//the spawn points rise out of the ground this long before the first wave's monsters come
	public float emergeTime = 3f;

	//the level script can hold the waves back
	public bool isSpawning = true;

	int current = 0;		//the wave under way (1 is the first), 0 before the first
	int spawned = 0;		//monsters of the current wave out so far
	bool waveRunning = false;
	bool allSpawned = false;
	bool finished = false;
	bool emerged = false;
	float waitLeft;
	float spawnTimer;

	PhotonView photonView;

	void Awake()
	{
		_instance = this;
		photonView = GetComponent<PhotonView>();
		if (waves != null && waves.Length > 0)
		{
			waitLeft = waves[0].delay;
		}
	}

	//the next wave comes now
	public void KickstartWave()
	{
		if (!waveRunning)
		{
			waitLeft = 0;
		}
	}

	void Update()
	{
		if (finished || waves == null || waves.Length == 0 || !NetworkManager.isMaster)
		{
			return;
		}
		if (Level.instance && Level.instance.Ended())
		{
			return;
		}

		if (!waveRunning)
		{
			if (isSpawning)
			{
				waitLeft -= Time.deltaTime;
				if (waitLeft <= 0)
				{
					Send("RPCWaveStarted", current + 1);
					RPCWaveStarted(current + 1);
				}
			}
			return;
		}

		if (!allSpawned)
		{
			if (!isSpawning)
			{
				return;
			}
			spawnTimer -= Time.deltaTime;
			Wave wave = waves[current - 1];
			if (spawnTimer <= 0 && spawned < wave.monsters.Length)
			{
				SpawnNext(wave);
				spawnTimer = wave.spawnInterval;
			}
			if (spawned >= wave.monsters.Length)
			{
				Send("RPCWaveSpawned");
				RPCWaveSpawned();
			}
		}

		//the wave is over when its monsters are all gone
		else if (Level.instance && Level.instance.GetWaveEnemyCount() == 0)
		{
			Send("RPCWaveCompleted", current);
			RPCWaveCompleted(current);
		}
	}

	void SpawnNext(Wave wave)
	{
		int index = spawned;
		spawned++;
		GameObject prefab = wave.monsters[index];
		if (!prefab)
		{
			return;
		}

		//the points take turns; without points the monsters come from here
		int point = spawnPoints.Length > 0 ? index % spawnPoints.Length : -1;
		Transform t = point >= 0 && spawnPoints[point] ? spawnPoints[point].transform : transform;
		Vector3 offset = Tools.OnUnitCircle();
		Vector3 pos = t.position + offset * spawnRadius * Random.value;
		NavMeshAgent nav = prefab.GetComponent<NavMeshAgent>();
		if (nav)
		{
			NavMeshHit hit;
			if (NavMesh.SamplePosition(pos, out hit, 10, nav.walkableMask))
			{
				pos = hit.position;
			}
		}

		GameObject ob = Spawn(current, index, point, pos, null);
		if (NetworkManager.connected)
		{
			PhotonView pv = ob.GetComponent<PhotonView>();
			if (pv)
			{
				Send("RPCWaveSpawn", current, index, point, pos, pv.viewID);
			}
		}
	}

	[RPC]
	void RPCWaveSpawn(int wave, int index, int point, Vector3 pos, PhotonViewID viewID)
	{
		//kept in step, so that a new master carries on where the old one was
		current = wave;
		spawned = index + 1;
		Spawn(wave, index, point, pos, viewID);
	}

	//a wave's monster comes out of its spawn point
	GameObject Spawn(int wave, int index, int point, Vector3 pos, PhotonViewID viewID)
	{
		WaveSpawnPointMonster p = point >= 0 ? spawnPoints[point] : null;
		GameObject ob = RecycleManager.instance.InstantiateGameObject(waves[wave - 1].monsters[index], pos, p ? p.transform.rotation : transform.rotation, viewID);
		if (p)
		{
			p.Spawning();
		}

		AI ai = ob.GetComponent<AI>();
		if (ai) ai.waveSpawn = true;
		Cocoon cocoon = ob.GetComponent<Cocoon>();
		if (cocoon) cocoon.waveSpawn = true;
		SpawnBubble bubble = ob.GetComponent<SpawnBubble>();
		if (bubble) bubble.waveSpawn = true;

		Item item = ob.GetComponent<Item>();
		if (item)
		{
			GameEventManager.instance.OnSpawn(item);
		}
		return ob;
	}

	[RPC]
	void RPCWaveStarted(int wave)
	{
		current = wave;
		spawned = 0;
		waveRunning = true;
		allSpawned = false;
		spawnTimer = 0;

		//the spawn points come up for the first wave, and the monsters wait for them
		if (!emerged)
		{
			emerged = true;
			spawnTimer = emergeTime;
			foreach (WaveSpawnPointMonster p in spawnPoints)
			{
				if (p) p.Emerge();
			}
		}
		foreach (WaveSpawnPointMonster p in spawnPoints)
		{
			if (p) p.StartOfWave();
		}

		if (ObjectManager.instance && ObjectManager.instance.waveWarningSound && Camera.main)
		{
			AudioSource.PlayClipAtPoint(ObjectManager.instance.waveWarningSound, Camera.main.transform.position);
		}
		GameEventManager.instance.OnWaveStarted(current, waves.Length);
	}

	[RPC]
	void RPCWaveSpawned()
	{
		allSpawned = true;
		foreach (WaveSpawnPointMonster p in spawnPoints)
		{
			if (p) p.EndOfWave();
		}
	}

	[RPC]
	void RPCWaveCompleted(int wave)
	{
		current = wave;
		waveRunning = false;
		if (current >= waves.Length)
		{
			finished = true;
			foreach (WaveSpawnPointMonster p in spawnPoints)
			{
				if (p) p.EndOfAllWaves();
			}
		}
		else
		{
			waitLeft = waves[current].delay;
		}
		GameEventManager.instance.OnWaveCompleted(current, waves.Length);
	}

	//the other players see the same waves
	void Send(string rpc, params object[] args)
	{
		if (NetworkManager.connected && photonView)
		{
			photonView.RPC(rpc, PhotonTargets.OthersBuffered, args);
		}
	}
}
