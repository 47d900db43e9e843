/*
 * Component that carries one public flag, displayHealthBar, which starts as true.
 */
using UnityEngine;

public class StatsGUIDisplay : MonoBehaviour
{
	
	public bool displayHealthBar = true;
}
