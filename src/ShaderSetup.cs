/*
 * Pushes the cubemap and the outline strength saved in player prefs into global shader values when
 * enabled and started, and maps basic shaders to their outline versions.
 */
using UnityEngine;

public class ShaderSetup : MonoBehaviour {
	

	[System.Serializable]
	public class OutlineShaderMap{
		public Shader basicShader;
		public Shader outlineShader;
	}
	
	
	public Cubemap cubeMap;
	
	public static ShaderSetup _instance;
	public static ShaderSetup instance {
		get {
			if(!_instance) {
				// Finds the scene's instance on first access, or again once the cached one is
				// destroyed.
				_instance = GameObject.FindObjectOfType(typeof(ShaderSetup)) as ShaderSetup;
			}
			return _instance;
		}
	}
	
	public OutlineShaderMap[] outlineShaders;
	
	public Shader GetOutlineShader(Shader s) {
		for(int i = 0; i< outlineShaders.Length;i++) {
			if(outlineShaders[i].basicShader == s) {
				return outlineShaders[i].outlineShader;	
			}
		}
		// A shader with no mapping comes back unchanged.
		return s;
	}
	
	void OnEnable() {
		SetShaderVariables();
	}
	
	void Start() {
		SetShaderVariables ();	
	}
	
	public void SetOutlineStrength(float f)	{
		Shader.SetGlobalFloat ("_GlobalOutline", f);
		PlayerPrefs.SetFloat("OutlineStrength", f);
	}
	
	private void SetShaderVariables() {
		Shader.SetGlobalTexture ("_Cube", cubeMap);
		Shader.SetGlobalFloat ("_GlobalOutline", PlayerPrefs.GetFloat("OutlineStrength", 1.0f));			
	}
}
