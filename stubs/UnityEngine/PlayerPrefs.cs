// Stand-in for Unity 4's UnityEngine.PlayerPrefs (engine not available here): kept in Engine.dataFolder/playerprefs.json, written through.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine {
	public static class PlayerPrefs {
		sealed class Store {
			public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
			public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
			public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
		}
		static readonly JsonSerializerOptions opts = new JsonSerializerOptions { WriteIndented = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
		static Store s;
		static string loadedFrom;
		static string FilePath { get { return Path.Combine(Path.GetFullPath(Engine.dataFolder), "playerprefs.json"); } }

		// (re)reads the file when first used or when Engine.dataFolder changed
		static Store S {
			get {
				string p = FilePath;
				if (s != null && p == loadedFrom) return s;
				loadedFrom = p;
				s = null;
				try { if (File.Exists(p)) s = JsonSerializer.Deserialize<Store>(File.ReadAllText(p), opts); } catch (JsonException e) { Debug.LogWarning("PlayerPrefs: unreadable " + p + ": " + e.Message); }
				return s = s ?? new Store();
			}
		}
		internal static void Unload() { s = null; loadedFrom = null; }
		/// <summary>
		/// Every setter already calls this, so each change reaches the file at once, whereas Unity
		/// keeps changes in memory until Save or quit.
		/// </summary>
		public static void Save() {
			Store st = S;
			Directory.CreateDirectory(Path.GetDirectoryName(loadedFrom));
			File.WriteAllText(loadedFrom, JsonSerializer.Serialize(st, opts));
		}
		static void Remove(string key) { S.ints.Remove(key); s.floats.Remove(key); s.strings.Remove(key); }

		public static void SetInt(string key, int value) { Remove(key); s.ints[key] = value; Save(); }
		public static void SetFloat(string key, float value) { Remove(key); s.floats[key] = value; Save(); }
		public static void SetString(string key, string value) { Remove(key); s.strings[key] = value ?? ""; Save(); }
		public static int GetInt(string key, int defaultValue = 0) { int v; return S.ints.TryGetValue(key, out v) ? v : defaultValue; }
		public static float GetFloat(string key, float defaultValue = 0f) { float v; return S.floats.TryGetValue(key, out v) ? v : defaultValue; }
		public static string GetString(string key, string defaultValue = "") { string v; return S.strings.TryGetValue(key, out v) ? v : defaultValue; }
		public static bool HasKey(string key) { return S.ints.ContainsKey(key) || s.floats.ContainsKey(key) || s.strings.ContainsKey(key); }
		public static void DeleteKey(string key) { if (HasKey(key)) { Remove(key); Save(); } }
		public static void DeleteAll() { S.ints.Clear(); s.floats.Clear(); s.strings.Clear(); Save(); }
	}
}
