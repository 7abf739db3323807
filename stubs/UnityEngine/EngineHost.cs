// Stand-in for the Unity engine (UnityEngine): EngineHost, what a host (host/, tests) needs to drive the engine and Unity does not expose.
//   Frame(dt)                     runs one frame: Start for new behaviours, 0.02 s physics steps, Update, coroutines (null and
//                                 WaitForSeconds), LateUpdate, OnGUI, WaitForEndOfFrame coroutines, then the deferred Destroys.
//   Scene set-up                  create a GameObject, SetActive(false), add components, set fields, SetActive(true): Awake and
//                                 OnEnable run on activation. MakePrefab(go) turns a root into an asset that gets no messages;
//                                 Instantiate of it gives live objects. Camera.main needs tag "MainCamera".
//   Input (next frame only)       SetTouches, PressKey, PressButton (a GUILayout.Button or Toggle by the beginning of its label, or
//                                 a SelectionGrid's choice after its label), TypeText (a TextField's text or a slider's label,
//                                 then what goes in).
//   Input (until changed)         SetMotion (device orientation, acceleration).
//   Device                        SetScreen, SetPlatform (Android by default), SetPaths, SetDevice.
//   Storage                       SetPlayerPrefsFile (loaded on first use, written by Save and Shutdown), SetResourcesFolder,
//                                 RegisterResource(path, asset) for Resources.Load.
//   Lifecycle                     SendToAll("OnApplicationPause", true) etc., Shutdown (OnApplicationQuit, PlayerPrefs saved),
//                                 Reset (destroys every object, clears engine state) for a fresh scene in the same process.
//   Output                        LogHandler(kind, text) gets Debug.Log ("Log", "Warning", "Error"), exceptions thrown by
//                                 messages and coroutines ("Exception") and Application.OpenURL ("OpenURL").
using System;

namespace UnityEngine
{
	public static class EngineHost
	{
		public static Action<string, string> LogHandler = (kind, text) => Console.WriteLine(kind == "Log" ? text : kind + ": " + text);

		public static void Frame(float deltaTime) { Engine.Frame(deltaTime); }

		public static void SetTouches(params Touch[] touches) { Input.s_Touches = touches ?? new Touch[0]; }
		public static void PressKey(string name) { Input.s_KeysDown.Add(name); }
		public static void PressButton(string label) { GUILayout.s_Pressed.Add(label); }
		public static void TypeText(string nameAndText) { GUILayout.s_Typed.Add(nameAndText); }

		public static void SetMotion(DeviceOrientation orientation, Vector3 acceleration)
		{
			Input.s_Orientation = orientation;
			Input.s_Acceleration = acceleration;
		}

		public static void SetScreen(int width, int height, float dpi, ScreenOrientation orientation)
		{
			Screen.s_Width = width; Screen.s_Height = height; Screen.s_Dpi = dpi; Screen.s_Orientation = orientation;
		}

		public static void SetPlatform(RuntimePlatform platform) { Application.s_Platform = platform; }
		public static void SetPaths(string persistentDataPath, string temporaryCachePath) { Application.s_Persistent = persistentDataPath; Application.s_Cache = temporaryCachePath; }

		public static void SetDevice(string uniqueIdentifier, string model, string operatingSystem, int memoryMB, DeviceType type, string iosVersion)
		{
			SystemInfo.s_Id = uniqueIdentifier; SystemInfo.s_Model = model; SystemInfo.s_Os = operatingSystem;
			SystemInfo.s_Memory = memoryMB; SystemInfo.s_Type = type; iPhoneSettings.s_Version = iosVersion;
		}

		public static void SetPlayerPrefsFile(string path) { PlayerPrefs.Save(); PlayerPrefs.Open(path); }
		public static void SetResourcesFolder(string folder) { Resources.s_Folder = folder; }
		public static void RegisterResource(string path, Object asset) { Resources.Register(path, asset); }

		public static GameObject MakePrefab(GameObject root)
		{
			Engine.ChangeTree(root, () => root.m_Prefab = true);
			return root;
		}

		public static void SendToAll(string message, object value = null) { Engine.SendToAll(message, value); }

		public static void Shutdown()
		{
			Engine.SendToAll("OnApplicationQuit", null);
			PlayerPrefs.Save();
		}

		public static void Reset()
		{
			Engine.Reset();
			PlayerPrefs.Save();
			PlayerPrefs.Open(null);
			Time.Reset();
			Input.Reset();
			Screen.Reset();
			Application.Reset();
			SystemInfo.Reset();
			Resources.ResetAll();
			Shader.ResetAll();
			Camera.ResetAll();
			Rigidbody.ResetAll();
			Random.seed = 0;
		}
	}
}
