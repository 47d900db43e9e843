using UnityEngine;

//a one-use item the player owns a number of; one is used at the start of a level (LevelManager.chosenConsumable)
[System.Serializable]
public class Consumable
{
	/// <summary>
	/// Both strings start empty rather than null, so string use on an unset item does not throw.
	/// </summary>
	public string name = string.Empty;
	public string title = string.Empty;
	public Texture2D icon;
	public GameObject spawn;	//what using it drops next to the robot (e.g. a robot upgrade pickup)
}
