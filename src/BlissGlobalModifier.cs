/*
 * When enabled, sets the global base bliss, recalculates boost, then disables itself.
 */
using UnityEngine;

public class BlissGlobalModifier : MonoBehaviour
{
	public int amount;
	
	void OnEnable()
	{
		BlissManager.instance.baseBliss = amount;
		BlissManager.instance.RecalculateBoost();
		this.enabled = false;
	}
}
