using UnityEngine;

public class Utils
{
	//"root/parent/child" path of a transform, for log messages
	public static string GetFullPath(Transform t)
	{
		string path = t.name;
		while (t.parent)
		{
			t = t.parent;
			path = t.name + "/" + path;
		}
		return path;
	}
}
