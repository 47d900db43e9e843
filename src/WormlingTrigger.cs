/*
 * Forwards each collider entering this trigger to its wormling's hit handler.
 */
using UnityEngine;

public class WormlingTrigger : MonoBehaviour 
{
	internal AIWormling wormling;
		
	void OnTriggerEnter(Collider col)
	{
		wormling.WormlingTriggerHit(col);
	}
}
