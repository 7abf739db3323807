// Stand-in for the Unity engine (UnityEngine): PlayerPrefs kept in a file the host names, and Resources read from a folder the host names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static readonly object s_Lock = new object();
		static Dictionary<string, object> s_Values;
		internal static string s_Path;

		// Caller holds s_Lock. One line per key: type letter, key and value, tab-separated and escaped.
		static Dictionary<string, object> Values
		{
			get
			{
				if (s_Values != null) return s_Values;
				s_Values = new Dictionary<string, object>();
				if (s_Path != null && File.Exists(s_Path))
					foreach (string line in File.ReadAllLines(s_Path, Encoding.UTF8))
					{
						string[] f = line.Split('\t');
						if (f.Length != 3) continue;
						string key = Unescape(f[1]), v = Unescape(f[2]);
						if (f[0] == "i") s_Values[key] = int.Parse(v, CultureInfo.InvariantCulture);
						else if (f[0] == "f") s_Values[key] = float.Parse(v, CultureInfo.InvariantCulture);
						else s_Values[key] = v;
					}
				return s_Values;
			}
		}

		static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

		static string Unescape(string s)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\\' && i + 1 < s.Length)
				{
					c = s[++i];
					c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
				}
				sb.Append(c);
			}
			return sb.ToString();
		}

		static T Get<T>(string key, T defaultValue)
		{
			lock (s_Lock) return Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
		}

		static void Set(string key, object value) { lock (s_Lock) Values[key] = value; }

		public static bool HasKey(string key) { lock (s_Lock) return Values.ContainsKey(key); }
		public static void DeleteKey(string key) { lock (s_Lock) Values.Remove(key); }
		public static int GetInt(string key) { return Get(key, 0); }
		public static int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
		public static void SetInt(string key, int value) { Set(key, value); }
		public static float GetFloat(string key, float defaultValue) { return Get(key, defaultValue); }
		public static void SetFloat(string key, float value) { Set(key, value); }
		public static string GetString(string key) { return Get(key, ""); }
		public static string GetString(string key, string defaultValue) { return Get(key, defaultValue); }
		public static void SetString(string key, string value) { Set(key, value ?? ""); }

		public static void Save()
		{
			lock (s_Lock)
			{
				if (s_Path == null || s_Values == null) return;
				StringBuilder sb = new StringBuilder();
				foreach (KeyValuePair<string, object> p in s_Values)
				{
					string kind = p.Value is int ? "i" : p.Value is float ? "f" : "s";
					string v = p.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(p.Value, CultureInfo.InvariantCulture);
					sb.Append(kind).Append('\t').Append(Escape(p.Key)).Append('\t').Append(Escape(v)).Append('\n');
				}
				string dir = Path.GetDirectoryName(Path.GetFullPath(s_Path));
				Directory.CreateDirectory(dir);
				string tmp = s_Path + ".tmp";
				File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
				File.Move(tmp, s_Path, true);
			}
		}

		internal static void Open(string path) { lock (s_Lock) { s_Path = path; s_Values = null; } }
	}

	public static class Resources
	{
		static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();
		static readonly string[] Textures = { "badger", "painted_cube", "glow", "env2dtest", "WallTextDigits" };
		internal static string s_Folder;

		public static Object Load(string path)
		{
			lock (s_Assets)
			{
				if (s_Assets.TryGetValue(path, out Object o) && o) return o;
				o = FromFolder(path) ?? Placeholder(path);
				if (o != null) s_Assets[path] = o;
				return o;
			}
		}

		/// <summary>
		/// UnloadAsset does nothing here, so the asset stays cached and Load keeps returning it;
		/// Unity frees the asset from memory.
		/// </summary>
		public static void UnloadAsset(Object assetToUnload) { }

		internal static void Register(string path, Object asset) { lock (s_Assets) s_Assets[path] = asset; }
		internal static void ResetAll() { lock (s_Assets) s_Assets.Clear(); s_Folder = null; }

		static Object FromFolder(string path)
		{
			if (s_Folder == null) return null;
			string dir = Path.Combine(s_Folder, Path.GetDirectoryName(path) ?? ""), name = Path.GetFileName(path);
			if (!Directory.Exists(dir)) return null;
			foreach (string file in Directory.GetFiles(dir, name + ".*"))
			{
				string ext = Path.GetExtension(file).ToLowerInvariant();
				Object o = null;
				if (ext == ".png" || ext == ".jpg")
				{
					Texture2D t = new Texture2D(2, 2);
					if (t.LoadImage(File.ReadAllBytes(file))) o = t;
				}
				else if (ext == ".txt" || ext == ".html" || ext == ".htm" || ext == ".json" || ext == ".xml" || ext == ".bytes")
					o = new TextAsset(File.ReadAllBytes(file));
				if (o == null) continue;
				o.m_Name = name;
				return o;
			}
			return null;
		}

		// The types the code casts these paths to; blank stand-ins of that type.
		static Object Placeholder(string path)
		{
			// Some paths with no file still get a blank clip, texture or material here; Unity's
			// Resources.Load returns null for any path with no asset in a Resources folder.
			string name = Path.GetFileName(path);
			if (path.StartsWith("Audio/")) return AudioClip.Create(name, 44100, 1, 44100, false, false);
			if (Array.IndexOf(Textures, path) >= 0)
			{
				Texture2D t = new Texture2D(64, 64) { m_Name = name };
				Color32[] p = t.Pixels;
				for (int i = 0; i < p.Length; i++) p[i] = new Color32(255, 255, 255, 255);
				return t;
			}
			if (path == "MAT_surfaceText") return new Material(Shader.Find("Custom/SurfaceTextMiddle")) { m_Name = name };
			Debug.LogWarning("Resources.Load: nothing at " + path);
			return null;
		}
	}
}
