/*
 * Holds an upgrade module's name, description, colour, icon and power, plus enums for module
 * colour and socket type.
 */
using UnityEngine;

[System.Serializable]
public class UpgradeModule {
	
	public enum MODULE_COLOUR{RED,GREEN,BLACK,BLUE};
	public enum MODULE_SOCKET_TYPE{OVAL,SQUARE,TRIANGLE};
	
	public string name;
	public string description;
	public Color color;
	public Texture2D icon;
	public float power = 1;

}
