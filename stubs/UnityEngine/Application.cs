// Stand-in for Unity 4's UnityEngine.Application and Screen (engine not available here).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine {
	public enum RuntimePlatform { WindowsPlayer, IPhonePlayer, Android }

	public static class Application {
		public static RuntimePlatform platform { get { return Engine.platform; } }
		/// <summary>
		/// These are fixed values in this stub, unlike Unity, where isPlaying is false in the
		/// editor outside play mode and isEditor is true inside the editor.
		/// </summary>
		public static bool isPlaying { get { return true; } }
		public static bool isEditor { get { return false; } }
		public static string dataPath { get { return Path.GetFullPath(Engine.dataFolder).Replace('\\', '/'); } }
		public static int loadedLevel { get; internal set; }
		public static string loadedLevelName { get; internal set; } = Engine.LevelName(0) ?? "";

		// the load happens at the end of the frame (Engine.Step)
		public static void LoadLevel(string name) { Engine.RequestLevel(name); }
		public static void LoadLevel(int index) { Engine.RequestLevel(Engine.LevelName(index)); }
		public static AsyncOperation LoadLevelAsync(string name) { return Engine.RequestLevel(name); }
		public static AsyncOperation LoadLevelAsync(int index) { return Engine.RequestLevel(Engine.LevelName(index)); }
		public static bool CanStreamedLevelBeLoaded(string name) { return Engine.LevelIndex(name) >= 0; }
		public static float GetStreamProgressForLevel(string name) { return CanStreamedLevelBeLoaded(name) ? 1f : 0f; }

		public static void Quit() { Engine.quitRequested = true; Debug.Log("Application.Quit"); }
		/// <summary>
		/// The URL is only recorded and logged, unlike Unity, which hands it to the system to open.
		/// </summary>
		public static void OpenURL(string url) { Engine.openedURLs.Add(url); Debug.Log("Application.OpenURL: " + url); }

		// a blank (black) PNG of the screen size times superSize; relative paths go under Engine.dataFolder
		public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 0); }
		public static void CaptureScreenshot(string filename, int superSize) {
			int k = Math.Max(1, superSize), w = Screen.width * k, h = Screen.height * k;
			string path = Path.Combine(Path.GetFullPath(Engine.dataFolder), filename);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			MemoryStream z = new MemoryStream();
			using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Fastest, true)) {
				byte[] row = new byte[w * 3 + 1];
				for (int y = 0; y < h; y++) zs.Write(row, 0, row.Length);
			}
			using (FileStream f = File.Create(path)) {
				f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
				byte[] hdr = new byte[13];
				Be(hdr, 0, w); Be(hdr, 4, h); hdr[8] = 8; hdr[9] = 2;
				Chunk(f, "IHDR", hdr);
				Chunk(f, "IDAT", z.ToArray());
				Chunk(f, "IEND", new byte[0]);
			}
			Debug.Log("Screenshot " + w + "x" + h + " saved to " + path);
		}
		static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
		static void Chunk(Stream s, string type, byte[] data) {
			byte[] b = new byte[data.Length + 12];
			Be(b, 0, data.Length);
			for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
			data.CopyTo(b, 8);
			uint crc = 0xFFFFFFFF;
			for (int i = 4; i < b.Length - 4; i++) {
				crc ^= b[i];
				for (int j = 0; j < 8; j++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
			}
			Be(b, b.Length - 4, (int)~crc);
			s.Write(b, 0, b.Length);
		}
	}

	public static class Screen {
		public static int width { get; set; } = 1024;
		public static int height { get; set; } = 768;
		public static bool fullScreen { get; set; }
		public static float dpi { get; set; } = 96f;
	}
}
