/*
 * Profiling sample calls that do nothing, since both bodies are empty.
 */
using UnityEngine;

public class XProfiler : MonoBehaviour 
{
	static public void BeginSample(string name)
	{
	}
	
	static public void EndSample()
	{
	}
}
