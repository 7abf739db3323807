// Stand-in for the Unity engine (UnityEngine): Time, Screen, Input, Application, SystemInfo and Debug, all fed by the host through EngineHost.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, OSXWebPlayer = 3, WindowsWebPlayer = 5, WindowsEditor = 7, IPhonePlayer = 8, Android = 11 }
	public enum DeviceOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, FaceUp = 5, FaceDown = 6 }
	public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, Landscape = 3 }
	public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
	public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

	// Unity 4's list, spelling included.
	public enum SystemLanguage
	{
		Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish,
		French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish,
		Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, Unknown
	}

	public static class Time
	{
		internal static double s_Time, s_Real;
		static float s_Delta;
		static int s_Frame;

		public static float time { get { return (float)s_Time; } }
		public static float deltaTime { get { return s_Delta; } }
		public static float realtimeSinceStartup { get { return (float)s_Real; } }
		public static int frameCount { get { return s_Frame; } }
		public static float timeScale { get; set; } = 1f;
		public static float fixedDeltaTime { get; set; } = 0.02f;

		internal static void Advance(float dt)
		{
			s_Frame++;
			s_Delta = dt * timeScale;
			s_Time += s_Delta;
			s_Real += dt;
		}

		internal static void Reset() { s_Time = s_Real = 0; s_Delta = 0f; s_Frame = 0; timeScale = 1f; fixedDeltaTime = 0.02f; }
	}

	public static class Screen
	{
		internal static int s_Width, s_Height;
		internal static float s_Dpi;
		internal static ScreenOrientation s_Orientation;

		static Screen() { Reset(); }

		public static int width { get { return s_Width; } }
		public static int height { get { return s_Height; } }
		public static float dpi { get { return s_Dpi; } }
		public static ScreenOrientation orientation { get { return s_Orientation; } }

		internal static void Reset() { s_Width = 1280; s_Height = 800; s_Dpi = 160f; s_Orientation = ScreenOrientation.LandscapeLeft; }
	}

	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public TouchPhase phase { get; set; }
	}

	public static class Input
	{
		internal static Touch[] s_Touches = new Touch[0];
		internal static Vector3 s_MousePosition;
		internal static readonly bool[] s_Mouse = new bool[3];
		static readonly bool[] s_MousePrev = new bool[3];
		internal static readonly HashSet<string> s_KeysDown = new HashSet<string>();
		internal static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
		internal static DeviceOrientation s_Orientation = DeviceOrientation.LandscapeLeft;
		internal static Vector3 s_Acceleration = new Vector3(0f, 0f, -1f);

		public static int touchCount { get { return s_Touches.Length; } }
		public static Touch GetTouch(int index) { return s_Touches[index]; }
		public static Vector3 mousePosition { get { return s_MousePosition; } }
		public static bool GetMouseButton(int button) { return s_Mouse[button]; }
		public static bool GetMouseButtonDown(int button) { return s_Mouse[button] && !s_MousePrev[button]; }
		public static bool GetMouseButtonUp(int button) { return !s_Mouse[button] && s_MousePrev[button]; }
		public static float GetAxis(string axisName) { return s_Axes.TryGetValue(axisName, out float v) ? v : 0f; }
		public static bool GetKeyDown(string name) { return s_KeysDown.Contains(name); }
		public static DeviceOrientation deviceOrientation { get { return s_Orientation; } }
		public static Vector3 acceleration { get { return s_Acceleration; } }

		// Touches, keys, axes and GUI presses last one frame; mouse buttons and the rest stay until changed.
		internal static void EndFrame()
		{
			s_Touches = new Touch[0];
			Array.Copy(s_Mouse, s_MousePrev, 3);
			s_KeysDown.Clear();
			s_Axes.Clear();
			GUILayout.s_Pressed.Clear();
			GUILayout.s_Typed.Clear();
		}

		internal static void Reset()
		{
			EndFrame();
			Array.Clear(s_Mouse, 0, 3);
			Array.Clear(s_MousePrev, 0, 3);
			s_MousePosition = Vector3.zero;
			s_Orientation = DeviceOrientation.LandscapeLeft;
			s_Acceleration = new Vector3(0f, 0f, -1f);
			AndroidInput.s_Secondary = null;
		}
	}

	public static class AndroidInput
	{
		internal static Touch[] s_Secondary;

		public static bool secondaryTouchEnabled { get { return s_Secondary != null; } }
		public static int touchCountSecondary { get { return s_Secondary == null ? 0 : s_Secondary.Length; } }
		public static Touch GetSecondaryTouch(int index) { return s_Secondary[index]; }
	}

	public static class Application
	{
		internal static RuntimePlatform s_Platform;
		internal static string s_Persistent, s_Cache;
		internal static SystemLanguage s_Language;

		static Application() { Reset(); }

		public static RuntimePlatform platform { get { return s_Platform; } }
		public static SystemLanguage systemLanguage { get { return s_Language; } }
		public static bool isPlaying { get { return true; } }
		public static int targetFrameRate { get; set; } = -1;
		public static string persistentDataPath { get { Directory.CreateDirectory(s_Persistent); return s_Persistent; } }
		public static string temporaryCachePath { get { Directory.CreateDirectory(s_Cache); return s_Cache; } }

		public static void OpenURL(string url) { Debug.Write("OpenURL", url); }

		internal static void Reset()
		{
			s_Platform = RuntimePlatform.Android;
			s_Language = SystemLanguage.English;
			string root = Path.Combine(Path.GetTempPath(), "unity-standin-" + Environment.ProcessId);
			s_Persistent = Path.Combine(root, "files");
			s_Cache = Path.Combine(root, "cache");
		}
	}

	public static class SystemInfo
	{
		internal static string s_Id, s_Model, s_Os;
		internal static int s_Memory;
		internal static DeviceType s_Type;

		static SystemInfo() { Reset(); }

		public static string deviceUniqueIdentifier { get { return s_Id; } }
		public static string deviceModel { get { return s_Model; } }
		public static string operatingSystem { get { return s_Os; } }
		public static int systemMemorySize { get { return s_Memory; } }
		public static DeviceType deviceType { get { return s_Type; } }

		internal static void Reset()
		{
			s_Id = "0123456789abcdef0123456789abcdef";
			s_Model = "Stand-in Device";
			s_Os = "Android OS 4.4.2 / API-19";
			s_Memory = 2048;
			s_Type = DeviceType.Handheld;
			iPhoneSettings.s_Version = "7.0";
		}
	}

	public static class iPhoneSettings
	{
		internal static string s_Version = "7.0";
		public static string systemVersion { get { return s_Version; } }
	}

	public static class QualitySettings
	{
		public static void DecreaseLevel(bool applyExpensiveChanges) { }
	}

	public static class Debug
	{
		public static void Log(object message) { Write("Log", message); }
		public static void LogWarning(object message) { Write("Warning", message); }
		public static void LogError(object message) { Write("Error", message); }

		static readonly object s_Lock = new object();

		internal static void Write(string kind, object message)
		{
			Action<string, string> h = EngineHost.LogHandler;
			if (h != null) lock (s_Lock) h(kind, message == null ? "Null" : message.ToString());
		}
	}
}
