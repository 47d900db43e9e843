/*
 * Keeps a set of scene objects in step with a gate's open or closed state. While playing, Start
 * shows the activate list and hides the deactivate list when open is set, or does the reverse when
 * it is not, and Open and Close switch the objects the same way. Each gate registers with
 * GateManager when one exists. Open and Close also report to the manager, broadcast a message down
 * the gate's own hierarchy and send the gate to every non-null listener.
 */
using UnityEngine;

[ExecuteInEditMode]
public class Gate : MonoBehaviour {

	public string layerName;

	public bool open = false;

	public GameObject[] listeners;
	public GameObject[] activate;
	public GameObject[] deactivate;

	bool quitting = false;
	
	/// <summary>
	/// Replaces unassigned arrays with empty ones, so the foreach loops in Start, Open and Close
	/// never walk a null array.
	/// </summary>
	void Awake()
	{
		if (activate == null) {
			activate = new GameObject[0];
		}
		if (deactivate == null) {
			deactivate = new GameObject[0];
		}
		
		if (listeners == null) {
			listeners = new GameObject[0];
		}        
	}
	
	/// <summary>
	/// ExecuteInEditMode makes this run in the editor too, so registration happens there as well,
	/// but object states only change while playing.
	/// </summary>
	void Start () {
		if (GateManager.instance)
			GateManager.instance.RegisterGate (this);
		//if in editor, exit
		if (!Application.isPlaying)
			return;
				
		if (!open) {
			foreach (GameObject go in activate)
			{
				if (go!=null)
					go.SetActive(false);
			}	
			foreach (GameObject go in deactivate)
			{
				if (go!=null)
					go.SetActive(true);
			}	
		} else {
			foreach (GameObject go in activate)
			{
				if (go!=null)
					go.SetActive(true);
			}	
			foreach (GameObject go in deactivate)
			{
				if (go!=null)
					go.SetActive(false);
			}	
		}
	}
	
	public void Open() {
		// The broadcast reaches this object and its children, and no receiver is required.
		BroadcastMessage("OnOpenGate", SendMessageOptions.DontRequireReceiver);
        if (GateManager.instance)
            GateManager.instance.OpenGate(this);
        
		foreach (GameObject go in activate)
		{
			if (go!=null)
				go.SetActive(true);			
		}	
		foreach (GameObject go in deactivate)
		{
			if (go!=null)
				go.SetActive(false);
		}	
		foreach (GameObject go in deactivate)
		{
			if (go!=null)
				go.SetActive(false);
		}	

		// Listeners get this gate as the argument of OnGateOpen.
		foreach (GameObject go in listeners)
		{
			if (go!=null)
				go.SendMessage("OnGateOpen", this, SendMessageOptions.DontRequireReceiver);
	
		}
	}

    public void Close()
    {
        BroadcastMessage("OnCloseGate", SendMessageOptions.DontRequireReceiver);
        if (GateManager.instance)
            GateManager.instance.CloseGate(this);

        foreach (GameObject go in activate)
        {
            if (go != null)
                go.SetActive(false);
           
        }
        foreach (GameObject go in deactivate)
        {
            if (go != null)
                go.SetActive(true);
        }

        foreach (GameObject go in listeners)
        {
            if (go != null)
                go.SendMessage("OnGateClose", this, SendMessageOptions.DontRequireReceiver);

        }
    }


    /// <summary>
    /// Opens only a gate whose open flag is false.
    /// </summary>
    public void OnRecycling()
    {
        if (!open)
            Open();
    }

    /// <summary>
    /// Unity calls this before objects are destroyed at shutdown, so OnDestroy can skip reopening
    /// and toggling objects that are being torn down.
    /// </summary>
    void OnApplicationQuit()
    {
        quitting = true;
    }
    /// <summary>
    /// A closed gate destroyed outside shutdown opens first, showing its activate objects and
    /// hiding its deactivate objects.
    /// </summary>
    void OnDestroy()
    {
        if (!quitting && !open)
            Open();
    }
    
}
