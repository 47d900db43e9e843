/*
 * Drops a newly spawned object under physics with its AI and NavMeshAgent off, then 0.5 s after it
 * hits a GROUND-layer collider, re-enables them, makes the body kinematic and removes itself.
 */
using UnityEngine;

public class Birth : MonoBehaviour
{	
	AI ai;
	NavMeshAgent agent;
	
	void Start()
	{
		this.agent = this.GetComponent<NavMeshAgent>();
		this.ai = GetComponent<AI>();
		if(ai)
			ai.enabled = false;
		if(agent)
			agent.enabled = false;
		if(rigidbody)
		{
			rigidbody.isKinematic = false;
			rigidbody.useGravity = true;
		}
	}
	
	
	void OnCollisionEnter(Collision c)
	{
		if(LayerMask.LayerToName(c.collider.gameObject.layer) == "GROUND")
		{
			Invoke("ActivateAI", 0.5f);
		}
	}
	
	void ActivateAI()
	{
		if(ai)
			ai.enabled = true;
		if(agent)
			agent.enabled = true;
		if(rigidbody)
		{
			rigidbody.isKinematic = true;
		}
		
		Destroy(this);
	}

}
