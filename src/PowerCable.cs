/*
 * Each frame, strings a LineRenderer between two transforms along a catenary sag and lifts any
 * point that would fall within minDistanceFromTerrain of the terrain.
 */
using UnityEngine;

public class PowerCable : MonoBehaviour {
	
	public LineRenderer lineRenderer;
	public Transform start;
	public Transform end;
	public Terrain terrain;
	public float verticesPerMeter = 0.3f;
	public float a = 100.0f;
	public float minDistanceFromTerrain = 0.4f;
	
	/// <summary>
	/// Uses the field a, not the local Vector3 of the same name in Update.
	/// </summary>
	float Catenary (float _x){
		return a / 2.0f * (Mathf.Exp(_x/a) + Mathf.Exp(-_x/a));
	}
	
	// Update is called once per frame
	void  Update (){
		float dist = Vector3.Distance(start.position,end.position);
		Vector3 a = start.position;
		Vector3 b =    end.position;
		
		// Truncated: a 10 m span at 0.3 per metre gives 3 vertices.
		float numPts = (int)(dist *verticesPerMeter);
		
		lineRenderer.SetVertexCount( (int)numPts);
		
		Vector3 pos;
		
		float lerp = 0; 
		for (float i = 0;i<numPts;i++){
			lerp = numPts > 1 ? (i)/(numPts-1) : 0;
			// Subtracting the end value makes the sag zero at both ends. For a 100 m span with a
			// 100, the middle drops 100*cosh(0.5) - 100 ≈ 12.8 m.
			pos = (1-lerp)*a + lerp*(b ) + (Catenary((lerp-0.5f)*dist)-Catenary(dist*0.5f))*Vector3.up;
			float height = terrain.SampleHeight(pos);
			pos.y = Mathf.Max( pos.y, height + minDistanceFromTerrain);
			lineRenderer.SetPosition((int)i,pos);
		}
	}
}
