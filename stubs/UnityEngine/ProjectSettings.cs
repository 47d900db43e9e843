// Stand-in for the game's Unity project settings (tag manager layers, input manager buttons, build level list):
// read from ProjectSettings.json next to the game assembly; missing file or entries mean empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine {
	public static class ProjectSettings {
		public static string[] layers = new string[32];
		public static Dictionary<string, string> buttons = new Dictionary<string, string>();   // button name -> KeyCode name
		public static string[] levels = new string[0];

		static ProjectSettings() {
			string path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings.json");
			if (!File.Exists(path)) return;
			try {
				using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path))) {
					JsonElement root = doc.RootElement, e;
					if (root.TryGetProperty("layers", out e)) {
						if (e.ValueKind == JsonValueKind.Array) { int i = 0; foreach (JsonElement l in e.EnumerateArray()) { if (i < 32) layers[i] = l.GetString(); i++; } }
						else foreach (JsonProperty p in e.EnumerateObject()) { int i; if (int.TryParse(p.Name, out i) && i >= 0 && i < 32) layers[i] = p.Value.GetString(); }
					}
					if (root.TryGetProperty("buttons", out e)) foreach (JsonProperty p in e.EnumerateObject()) buttons[p.Name] = p.Value.GetString();
					if (root.TryGetProperty("levels", out e)) { List<string> l = new List<string>(); foreach (JsonElement x in e.EnumerateArray()) l.Add(x.GetString()); levels = l.ToArray(); }
				}
			} catch (Exception ex) { Debug.LogError("ProjectSettings.json unreadable: " + ex.Message); }
		}
	}
}
