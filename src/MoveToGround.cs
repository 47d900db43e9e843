/*
 * Each frame, after normal updates, drops every listed transform onto the GROUND layer below it,
 * lifts it by offset and tilts it to the surface, restarting from its Start-time local position.
 */
using UnityEngine;

public class MoveToGround : MonoBehaviour 
{	
	public Transform[] transforms;
	
	public float offset = 0.25f;
		
	LayerMask layerGround;
	
	Vector3[] initialLocalPositions;
	
	void Start()
	{
		initialLocalPositions = new Vector3[transforms.Length];
		for (int i = 0; i < transforms.Length; i++)
		{
			if (transforms[i])
			{
				initialLocalPositions[i] = transforms[i].localPosition;
			}
		}
		layerGround = 1 << LayerMask.NameToLayer("GROUND");
	}
	
	void LateUpdate()
	{
		for (int i = 0; i < transforms.Length; i++)
		{
			if (transforms[i])
			{
				// Resetting first keeps each frame's snap from building on the last one.
				transforms[i].localPosition = initialLocalPositions[i];
				// Starting one unit up with range 10 finds ground from one unit above to nine
				// below.
				Ray r = new Ray(transforms[i].position + Vector3.up, -Vector3.up);
				RaycastHit hit = new RaycastHit();
				if (Physics.Raycast(r, out hit, 10, layerGround))
				{
					transforms[i].position = hit.point + (Vector3.up * offset);
					// On flat ground, Cross(right, up) gives forward (0,0,1).
					transforms[i].rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.right, hit.normal));
				}
			}
		}
	}
}
