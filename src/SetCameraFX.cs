/*
 * Sets up the camera's effects for the local player. Start points the orbit camera and the depth
 * of field focus at Player.me when there is one, turns on depth of field and SSAO, and turns off
 * every wall vision outline effect. DisableEffects later turns depth of field and SSAO off again
 * and leaves the rest as they are.
 */
using UnityEngine;

public class SetCameraFX : MonoBehaviour {
	
	// Use this for initialization
	void Start () {
		
		MouseOrbitAndZoomCamera c = GetComponent<MouseOrbitAndZoomCamera>();
		if(c && Player.me) {
			c.target = Player.me.cameraTarget;
			
		}
		
		DepthOfFieldScatter dof = GetComponent<DepthOfFieldScatter>();
		if(dof) {
			if(Player.me) dof.focalTransform = Player.me.transform;
			dof.enabled = true;
		}
		
		SSAOEffect ssao = GetComponent<SSAOEffect>();
		if(ssao) {
			ssao.enabled = true;
		}
		
		WallVisionOutlineEffect[] wallvision = GetComponents<WallVisionOutlineEffect>();
		foreach(WallVisionOutlineEffect wall in wallvision)
		{
			wall.enabled = false;
		}
		
	}
	
	public void DisableEffects() {
		DepthOfFieldScatter dof = GetComponent<DepthOfFieldScatter>();
		if(dof) {
			dof.enabled = false;
		}
		
		SSAOEffect ssao = GetComponent<SSAOEffect>();
		if(ssao) {
			ssao.enabled = false;
		}
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
