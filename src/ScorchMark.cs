/*
 * Lays each listed transform flat on the ground below it at a random spin, and registers the mark
 * with the indicator manager both at start and on each reuse from the recycler.
 */
using UnityEngine;

public class ScorchMark : MonoBehaviour {
	
	public Transform[] transforms;
	
	private Vector3[] initialLocalPositions;
	
	private LayerMask layerGround;
	

	// Use this for initialization
	void Start () {		
		initialLocalPositions = new Vector3[transforms.Length];
		for(int i = 0;i< transforms.Length; i++) {
			if(transforms[i]) {
				initialLocalPositions[i] = transforms[i].localPosition;
			}
		}
		
		layerGround = 1<<LayerMask.NameToLayer("GROUND");
		
		IndicatorManager.instance.AddScorchMark(gameObject);
		
		
		MoveToGround();
		
	}
	
	void OnReviveRecycled() {
		IndicatorManager.instance.AddScorchMark(gameObject);
		MoveToGround();
	}
	
	void MoveToGround() {
		for(int i = 0;i< transforms.Length; i++) {
			if(transforms[i]) {
				// Resetting to the stored offset first means a reused mark casts from its first
				// position, not from where it was last placed.
				transforms[i].localPosition = initialLocalPositions[i];
				Ray r = new Ray(transforms[i].position+Vector3.up, -Vector3.up);
				RaycastHit hit = new RaycastHit();
				if(Physics.Raycast(r, out hit, 10, layerGround)) {
					// Raised 0.025 above the hit so the mark sits just over the surface.
					transforms[i].position = hit.point+Vector3.up * 0.025f;
					transforms[i].rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.right, hit.normal));	
					transforms[i].Rotate(transforms[i].up, Random.Range(0, 180));
				}
			
			}
		}
	}
}
