/*
 * Sizes its particles to the parent Booster's range at start.
 */
using UnityEngine;

public class BlissGlowSetupper : MonoBehaviour
{
	void Start()
	{
		base.particleSystem.startSize = transform.parent.GetComponent<Booster>().range;
	}
}
