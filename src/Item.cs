/*
 * Component holding two name strings; ToString appends the base name in parentheses to Unity's
 * default text.
 */
using UnityEngine;
using System;

public class Item : MonoBehaviour {
	public string baseName = String.Empty;
	public string friendlyName = String.Empty;
	
	public override string ToString(){
		return base.ToString()+" ("+baseName+")";
	}
}
