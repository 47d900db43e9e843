using UnityEngine;

//a piece of research: a blueprint found in a level or bought on the research screen; its name is what IsResearched asks for
[System.Serializable]
public class Research
{
	public string name = string.Empty;	//e.g. "laser mk1", as TurretAI.researchName
	public string title = string.Empty;
	public string description = string.Empty;
	public Texture2D icon;

	public override string ToString()
	{
		return "Research (" + name + ")";
	}
}
