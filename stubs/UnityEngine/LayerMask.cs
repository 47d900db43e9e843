// Stand-in for Unity 4's UnityEngine.LayerMask (engine not available here); layer names come from ProjectSettings.
namespace UnityEngine {
	public struct LayerMask {
		int m_Mask;
		public int value { get { return m_Mask; } set { m_Mask = value; } }
		public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
		public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }
		public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? ProjectSettings.layers[layer] ?? "" : ""; }
		public static int NameToLayer(string layerName) { return string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(ProjectSettings.layers, layerName); }
	}
}
