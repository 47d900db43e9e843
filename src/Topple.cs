/*
 * At start and on revival from recycling, pushes the rigidbody with force 5 in a random horizontal
 * direction, at topplePoint or the object itself.
 */
using UnityEngine;

public class Topple : MonoBehaviour
{
	public Transform topplePoint;
	
	void Start () {
		if (!topplePoint) topplePoint = transform;
		FallOver();
	}
	
	void FallOver () {
		Vector3 v = Random.onUnitSphere;
		// Dropping y keeps the push horizontal before rescaling to length 5.
		v.y = 0;
		v = v.normalized * 5;
		rigidbody.AddForceAtPosition(v, topplePoint.position);		
	}
	
	void OnReviveRecycled () {
		FallOver();
	}
}
