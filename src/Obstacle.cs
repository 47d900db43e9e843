using UnityEngine;


public class Obstacle : MonoBehaviour {

	void Start(){
		// hold back position and rotation altering of NavMeshAgent
		GetComponent<NavMeshAgent>().updatePosition = GetComponent<NavMeshAgent>().updateRotation = false;
	}
}
