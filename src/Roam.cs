/*
 * Moves an object around by itself in one of two modes. In the plain mode it walks forward, and
 * when near its target it stops, turns in place toward a new random point around tether, then
 * walks on; turning, turnStart, startRot, targetRot and angleChange carry that turn across frames.
 * With superRandom set it steers toward a point picked afresh every rotationSpeed seconds.
 */
using UnityEngine;

public class Roam : MonoBehaviour
{
	
	
	public float speed = 2;
	public float rotationSpeed = 0.5f;
	public float radius = 10;
	public bool superRandom = false;
	private Vector3 direction;
	private bool turning;
	public Animation anim;
	private float turnStart;
	public Transform tether;
	private Quaternion targetRot;
	private Quaternion startRot;
	private Vector3 targetPos;
	private float angleChange;
	private float turningDuration;
	
		
	void Start () 
	{
		if(anim) anim.Play("walk");
		
		// Starting at its own position makes the first Update count as arrived, so a target is
		// picked at once.
		targetPos = transform.position;

	}
	
	// Update is called once per frame
	void Update () 
	{
		if(superRandom)
		{
			if(NetworkManager.time > turnStart + rotationSpeed)
			{
				turnStart = NetworkManager.time;
				// Picked inside a sphere of radius speed*5 around the world origin, not around
				// tether.
				targetPos = Random.insideUnitSphere*speed * 5;
			}
			
			transform.LookAt(Vector3.MoveTowards(transform.position, targetPos, 0.1f));
			transform.Translate((targetPos - transform.position).normalized * speed * Time.deltaTime, Space.World);
		}
		else
		{
			if(turning)
			{
				// spin target;
				float progress = (NetworkManager.time - turnStart)*rotationSpeed*360/angleChange;
				
				// Dividing by the angle keeps turns at about the same degrees per second: with
				// rotationSpeed 0.5 and a 90 degree turn, progress grows by 2 per second.
				if(progress >= turningDuration)
				{
					turning = false;		
					transform.rotation = targetRot;		
					if(anim) anim.CrossFade("walk");
				}
				else
				{
					transform.rotation = Quaternion.Lerp(startRot, targetRot, progress); 
				}
			}
			else
			{
				// Arrival means within speed*2, so 4 units at the default speed.
				if((targetPos - transform.position).magnitude < speed*2)
				{
					
					
					targetPos = tether.position + Random.value * radius * Tools.OnUnitCircle();
					
					// fetch new target
					Vector3 targetDir = targetPos - transform.position;
					targetDir.y = 0;	
					
					if(targetDir.magnitude > 0.01f)
					{
						targetRot = Quaternion.LookRotation(targetDir, Vector3.up);
					}
					
					turning = true;
					turningDuration = Random.Range(1,2);
					turnStart = NetworkManager.time;
					startRot = transform.rotation;
					angleChange = Quaternion.Angle(startRot, targetRot);
					if(anim) anim.CrossFade("walk");
				}
				else
				{		
					transform.position += transform.forward * speed * Time.deltaTime;			
				}
			}
		}
	}
}
