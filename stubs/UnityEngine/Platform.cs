// Stand-in for the Unity engine (UnityEngine): Time, Screen, Input, Application, SystemInfo and Debug, all fed by the host through EngineHost.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, OSXWebPlayer = 3, WindowsWebPlayer = 5, WindowsEditor = 7, IPhonePlayer = 8, Android = 11 }
	public enum DeviceOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, FaceUp = 5, FaceDown = 6 }
	public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, Landscape = 3 }
	public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3 }
	public enum DeviceType { Handheld = 1 }

	public enum SystemLanguage { Danish, Dutch, English, French, German, Italian, Portuguese, Spanish }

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
		internal const float fixedDeltaTime = 0.02f;

		internal static void Advance(float dt)
		{
			s_Frame++;
			s_Delta = dt * timeScale;
			s_Time += s_Delta;
			s_Real += dt;
		}

		internal static void Reset() { s_Time = s_Real = 0; s_Delta = 0f; s_Frame = 0; timeScale = 1f; }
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
		internal static readonly HashSet<string> s_KeysDown = new HashSet<string>();
		internal static DeviceOrientation s_Orientation = DeviceOrientation.LandscapeLeft;
		internal static Vector3 s_Acceleration = new Vector3(0f, 0f, -1f);

		public static int touchCount { get { return s_Touches.Length; } }
		public static Touch GetTouch(int index) { return s_Touches[index]; }
		// A phone has no mouse and no axes.
		public static Vector3 mousePosition { get { return Vector3.zero; } }
		/// <summary>
		/// On a touch device Unity by default reports the first touch as mouse button 0, but these
		/// always give false here.
		/// </summary>
		public static bool GetMouseButton(int button) { return false; }
		public static bool GetMouseButtonDown(int button) { return false; }
		public static bool GetMouseButtonUp(int button) { return false; }
		public static float GetAxis(string axisName) { return 0f; }
		public static bool GetKeyDown(string name) { return s_KeysDown.Contains(name); }
		public static DeviceOrientation deviceOrientation { get { return s_Orientation; } }
		public static Vector3 acceleration { get { return s_Acceleration; } }

		// Touches, keys and GUI presses last one frame; the rest stays until changed.
		internal static void EndFrame()
		{
			s_Touches = new Touch[0];
			s_KeysDown.Clear();
			GUILayout.s_Pressed.Clear();
			GUILayout.s_Typed.Clear();
		}

		internal static void Reset()
		{
			EndFrame();
			s_Orientation = DeviceOrientation.LandscapeLeft;
			s_Acceleration = new Vector3(0f, 0f, -1f);
		}
	}

	public static class AndroidInput
	{
		// The phone has no secondary touch surface.
		public static bool secondaryTouchEnabled { get { return false; } }
		public static int touchCountSecondary { get { return 0; } }
		public static Touch GetSecondaryTouch(int index) { throw new ArgumentOutOfRangeException("index"); }
	}

	public static class Application
	{
		internal static RuntimePlatform s_Platform;
		internal static string s_Persistent, s_Cache;

		static Application() { Reset(); }

		public static RuntimePlatform platform { get { return s_Platform; } }
		/// <summary>
		/// Always English here, whereas Unity reports the device's language.
		/// </summary>
		public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
		public static bool isPlaying { get { return true; } }
		public static int targetFrameRate { get; set; } = -1;
		public static string persistentDataPath { get { Directory.CreateDirectory(s_Persistent); return s_Persistent; } }
		public static string temporaryCachePath { get { Directory.CreateDirectory(s_Cache); return s_Cache; } }

		/// <summary>
		/// Only logged here, whereas Unity opens the address in the device's browser.
		/// </summary>
		public static void OpenURL(string url) { Debug.Write("OpenURL", url); }

		internal static void Reset()
		{
			s_Platform = RuntimePlatform.Android;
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
		/// <summary>
		/// Empty here, whereas Unity lowers the quality level by one.
		/// </summary>
		public static void DecreaseLevel(bool applyExpensiveChanges) { }
	}

	public static class Debug
	{
		public static void Log(object message) { Write("Log", message); }
		internal static void LogWarning(object message) { Write("Warning", message); }
		internal static void LogError(object message) { Write("Error", message); }
		public static void LogException(Exception exception) { Write("Exception", exception); }

		static readonly object s_Lock = new object();

		internal static void Write(string kind, object message)
		{
			Action<string, string> h = EngineHost.LogHandler;
			if (h != null) lock (s_Lock) h(kind, message == null ? "Null" : message.ToString());
		}
	}
}
