/*
 * A bubble that grows over a given delay and then releases an instance of a prefab through
 * RecycleManager. SetSpawn plays the initiate animation, then Grow stretches the grow animation to
 * fill the rest of the delay. With autopop set, Pop follows. Only the master pops, then it sends a
 * buffered RPC so other clients create the same object with the same view ID. Enemy bubbles
 * register with Level on Start or on revive and unregister on disable or recycle.
 */
using UnityEngine;

public class SpawnBubble : Item
{
    public Animation anim;
    private GameObject spawnMe;
    private bool _waveSpawn;
    public GameObject spawnedBy;
    internal bool autopop;
    
    public bool isEnemy = true;
    /// <summary>
    /// Keeps each LogSpawn matched by exactly one LogDisabled.
    /// </summary>
    private bool enemyCounted;
    
    private PhotonView photonView;

    public bool waveSpawn
    {
        get { return _waveSpawn; }
        set
        {
            if(_waveSpawn != value)
            {
              _waveSpawn = value;

                if(enemyCounted)
                    Level.instance.UpdateSpawn(this);
            }
        }
    }
    
    public void Start()
    {
        photonView = GetComponent<PhotonView>();

        // Appends a number from 0 to 99.
        name = name + " - " + Mathf.FloorToInt(Random.value * 100);
        
        if(isEnemy && Level.instance)
        {
            enemyCounted = true;
            Level.instance.LogSpawn(this);
        }
    }
    
    public void OnDisable()
    {
        if(enemyCounted)
        {
            if(Level.instance)
                Level.instance.LogDisabled(this);
            
            enemyCounted = false;
        }
    }
    
    /// <summary>
    /// delay is the total time from initiate to the end of grow.
    /// </summary>
    public void SetSpawn(GameObject prefab, float delay)
    {
        spawnMe = prefab;
        
        float monsterScale = 1;
        
        Stats stats = prefab.GetComponent<Stats>();
        if(stats != null)
            monsterScale = stats.monsterSize;

        transform.localScale = Vector3.one * monsterScale;
        
        anim.Play("initiate");
        // For example, delay 3 and initiate length 1 leave 2 seconds. A grow clip 4 seconds long
        // then gets speed 2.
        delay -= anim["initiate"].length;
        
        // With under 0.1 seconds left, grow is skipped and the bubble either pops at once or
        // waits.
        if(delay < 0.1f)
        {
            if(autopop)
                Pop();
            
            return;
        }
        
        anim["grow"].speed = anim["grow"].length / delay;

        
        Invoke("Grow", anim["initiate"].length);
    }
    
    void Grow()
    {
        anim.Play("grow", PlayMode.StopAll);
        
        if(autopop)
            Invoke("Pop", anim["grow"].length / anim["grow"].speed);
    }
    
    public GameObject Pop()
    {
        if(NetworkManager.isMaster)
        {
            PhotonViewID viewID = null;

            // Offline the view ID stays null.
            if(NetworkManager.connected)
                viewID = PhotonNetwork.AllocateSceneViewID();
            
            return Pop(viewID);
        }

        // Non-masters get their instance through RPCPop instead.
        return null;
    }
    
    public GameObject Pop(PhotonViewID viewID)
    {
        GameObject go = RecycleManager.instance.InstantiateGameObject(spawnMe, transform.position, transform.rotation, viewID);
        
        AI ai = go.GetComponent<AI>();
        if(ai)
            ai.waveSpawn = waveSpawn;
        
        if(spawnedBy)
            spawnedBy.SendMessage("OnSpawnBubblePop", go, SendMessageOptions.DontRequireReceiver);

        // Assigned only after OnSpawnBubblePop has run on spawnedBy.
        if(ai)
            ai.spawnedBy = spawnedBy;

        anim.Play("burst");
        Invoke("Consume", anim["burst"].length);
        
        if(NetworkManager.connected && NetworkManager.isMaster)
            photonView.RPC("RPCPop", PhotonTargets.OthersBuffered, viewID);
        
        return go;
    }
    
    [RPC]
    void RPCPop(PhotonViewID viewID)
    {
        Pop(viewID);
    }
    
    public void Consume()
    {
        RecycleManager.instance.Recycle(gameObject);
    }
    
    public void OnRecycling()
    {
        if(enemyCounted)
        {
            if(Level.instance)
                Level.instance.LogDisabled(this);
            
            enemyCounted = false;
        }
        
        anim.Stop();
        anim.Rewind("initiate");
        anim.Rewind("grow");

        autopop = false;
        // enemyCounted is already false here, so this reset does not notify Level.
        waveSpawn = false;
        spawnedBy = null;
    }
    
    public void OnReviveRecycled()
    {
        // Start does not run again for a reused object, so the bubble registers again here.
        if(isEnemy && Level.instance && !enemyCounted)
        {
            enemyCounted = true;
            Level.instance.LogSpawn(this);
        }
    }
}
