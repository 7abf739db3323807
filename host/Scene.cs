// The scene Unity would load: device settings, camera, objects, components, references, inspector values and prefabs,
// activated in the start-up order the scripts need.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Host
{
	public class Scene
	{
		// Also the farthest zoom-out: a move to another face (MoveToLocationRoutine) first backs off to 1.5 LOD4 distances.
		public static readonly Vector3 CameraOrigin = new Vector3(0f, 0f, 17f);

		public GameManager Game;
		public CubeDataManager Cube;
		public ViewData View;
		public Camera Camera;

		// Device, storage and the server the client talks to; the data folder holds files, cache and PlayerPrefs.
		public static void SetDevice(string dataFolder, string serverDomain, string resourcesFolder)
		{
			EngineHost.SetPlatform(RuntimePlatform.Android);
			EngineHost.SetScreen(720, 1280, 320f, ScreenOrientation.Portrait);
			EngineHost.SetMotion(DeviceOrientation.Portrait, new Vector3(0f, -1f, 0f));
			EngineHost.SetPaths(Path.Combine(dataFolder, "files"), Path.Combine(dataFolder, "cache"));
			Directory.CreateDirectory(Application.persistentDataPath);
			Directory.CreateDirectory(Application.temporaryCachePath);
			EngineHost.SetDevice("host-" + Path.GetFileName(Path.GetFullPath(dataFolder)), "Host phone", "Android 14", 4096, DeviceType.Handheld, string.Empty);
			EngineHost.SetPlayerPrefsFile(Path.Combine(dataFolder, "prefs.txt"));
			EngineHost.SetResourcesFolder(resourcesFolder);
			PlayerPrefs.SetString("CUBE_DATA_SERVER_DOMAIN", serverDomain);
		}

		// The phone leaves the game: it pauses it, and the process may end once the save of the cube's LODs that the
		// pause starts is in (the persister writes each file as .tmp, then moves them all in place).
		public static void Leave()
		{
			string lods = Path.Combine(Application.temporaryCachePath, "cubedata");
			Dictionary<string, DateTime> before = Files(lods).Where(f => !f.Key.EndsWith(".tmp")).ToDictionary(f => f.Key, f => f.Value);
			EngineHost.SendToAll("OnApplicationPause", true);
			for (Stopwatch wait = Stopwatch.StartNew(); wait.Elapsed.TotalSeconds < 10; Thread.Sleep(50))
			{
				Dictionary<string, DateTime> now = Files(lods);
				if (now.Count > 0 && !now.Keys.Any(f => f.EndsWith(".tmp")) && before.All(f => now.ContainsKey(f.Key) && now[f.Key] != f.Value))
					break;
			}
		}

		static Dictionary<string, DateTime> Files(string folder)
		{
			return Directory.Exists(folder) ? Directory.GetFiles(folder).ToDictionary(f => f, File.GetLastWriteTimeUtc) : new Dictionary<string, DateTime>();
		}

		static GameObject Make(string name, Transform parent = null)
		{
			GameObject go = new GameObject(name);
			if (parent == null)
				go.SetActive(false);
			else
				go.transform.parent = parent;
			return go;
		}

		static GameObject Prefab(string name, params Type[] components)
		{
			GameObject go = EngineHost.MakePrefab(new GameObject(name));
			foreach (Type t in components)
				go.AddComponent(t);
			return go;
		}

		static T Add<T>(GameObject go) where T : Component
		{
			return go.AddComponent<T>();
		}

		public static Scene Build()
		{
			Scene s = new Scene();

			GameObject cam = new GameObject("Main Camera");
			cam.tag = "MainCamera";
			s.Camera = Add<Camera>(cam);
			s.Camera.nearClipPlane = 0.01f; // rays start on the near plane, and the camera comes to 0.1 of a face
			cam.transform.position = CameraOrigin;
			cam.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

			// Every object first, inactive, so references can be set before any Awake.
			GameObject hudGo = Make("HUD"), chainGo = Make("ChainingManager"), tapStateGo = Make("TappingStateManager");
			GameObject audioGo = Make("AudioManager"), shaderGo = Make("ShaderManager"), viewGo = Make("ViewData");
			GameObject gmGo = Make("GameManager"), cubeGo = Make("Cube"), hudScriptGo = Make("HUDScript");
			GameObject meshGo = Make("CubletMeshManager"), scrollGo = Make("ScrollTexture"), notifyGo = Make("HUDNotificationManager");
			GameObject gestureGo = Make("GestureSystemConstructor"), whiteGo = Make("WhiteoutManager"), fxGo = Make("FXManager");
			GameObject nearGo = Make("NearestCubeHelper"), placedGo = Make("PlacedToolMeshManagers"), fakeGo = Make("FakePlayer");
			GameObject splashGo = Make("SplashScreen");

			HUDManager hud = Add<HUDManager>(hudGo);
			hud.GetComponent<MeshRenderer>().material.mainTexture = new Texture2D(512, 512);
			hud.hudToolElementPrefab = Prefab("HUDToolElement", typeof(MeshFilter), typeof(MeshRenderer), typeof(HUDToolElement));
			hud.hudCustomElementPrefab = Prefab("HUDCustomElement", typeof(MeshFilter), typeof(MeshRenderer), typeof(HUDElementIndependentSpriteSheet));
			hud.hudIndependentPrefab = Prefab("HUDIndependent", typeof(MeshFilter), typeof(MeshRenderer), typeof(HUDElementIndependent));

			CubeletTextManager cubeletText = Add<CubeletTextManager>(chainGo);
			ChainingManager chaining = Add<ChainingManager>(chainGo);
			chaining.cubeletTextManager = cubeletText;
			Add<TappingStateManager>(tapStateGo);

			// Enabled once its events have loaded their clips, so it sees their key groups (GetMaxGroupKey).
			AudioManager audio = Add<AudioManager>(audioGo);
			audio.enabled = false;
			GameObject source = Prefab("AudioSource", typeof(AudioSource), typeof(FadingAudioSource));
			source.GetComponent<FadingAudioSource>()._audioSource = source.GetComponent<AudioSource>();
			audio.AudioSourcePrefab = source;
			AudioClipGroup whiteout = new AudioClipGroup { audioClips = new[] { AudioClip.Create("whiteout_01", 44100, 1, 44100, false, false) } };
			// The hum loops start with the game and change key as the combos go (KeyShift): one of each at a time, so a
			// new key takes over from the old. Ambient Tapping and Drip follow the layer: their clips load once its meta
			// is in, after GAMELOAD, and they start themselves (after loading, and on Drip's timer). Drip takes its clips
			// in turn.
			AmbienceAudioEvent hum = Sound<AmbienceAudioEvent>(audioGo, "Hum loops", GameEventType.GAMELOAD);
			AmbienceAudioEvent support = Sound<AmbienceAudioEvent>(audioGo, "Hum support loops", GameEventType.GAMELOAD);
			hum.isMusic = support.isMusic = true;
			hum.MaxPlayingAtOnce = support.MaxPlayingAtOnce = 1;
			AmbienceAudioEvent tapping = Sound<AmbienceAudioEvent>(audioGo, "Ambient Tapping", GameEventType.GAMELOAD);
			tapping.independantFromKeyGroups = true;
			AmbientPanningAudioEvent drip = Sound<AmbientPanningAudioEvent>(audioGo, "Drip", GameEventType.GAMELOAD);
			drip.minTimeBetweenSoundChange = 3f;
			drip.maxTimeBetweenSoundChange = 10f;
			drip.MultipleClipPlayType = AudioEvent.MultiClipPlayType.SEQUENTIAL;
			// The ambience plays at its combo state's fraction of a volume that follows the camera's distance to the cube
			// (MinVolume to MaxVolume); below 0.05 it stops.
			foreach (AmbienceAudioEvent ambience in new[] { hum, support, tapping, drip })
			{
				ambience.FractionVolumeComboAcheived = ambience.FractionVolumePostCombo = ambience.FractionVolumeResovedToRoot = 1f;
				ambience.FractionVolumeNoCombo = ambience.MinVolume = 0.5f;
			}
			audio.AudioEvents = new AudioEvent[]
			{
				hum, support, tapping, drip,
				Sound<TapAudioEvent>(audioGo, "Combo Hit", GameEventType.LEVELUP),
				Sound<TapAudioEvent>(audioGo, "shatter cracks", GameEventType.CubeTap),
				Sound<TapAudioEvent>(audioGo, "Echos", GameEventType.CubeTap),
				Sound<TapAudioEvent>(audioGo, "Big Chisel Shatters", GameEventType.CUBE_TAP_BIG_CHISEL),
				Sound<TapAudioEvent>(audioGo, "Big Chisel Echos", GameEventType.CUBE_TAP_BIG_CHISEL),
				Sound<TapAudioEvent>(audioGo, "Other player shatters", GameEventType.OTHER_PLAYER_SHATTER),
				Sound<TapAudioEvent>(audioGo, "Whiteout", GameEventType.WHITEOUT, whiteout),
			};

			ShaderManager shader = Add<ShaderManager>(shaderGo);
			ViewData view = s.View = Add<ViewData>(viewGo);
			audio.viewData = view;
			cubeletText.viewData = view;

			GameManager gm = s.Game = Add<GameManager>(gmGo);
			ToolManager tools = Add<ToolManager>(gmGo);
			DebugManager debug = Add<DebugManager>(gmGo);
			AndroidCubeData android = Add<AndroidCubeData>(gmGo);
			debug.gm = gm;
			debug.m_AndroidCubeData = android;

			Add<Rigidbody>(cubeGo);
			CubeSurfaceTextManager surfaceText = Add<CubeSurfaceTextManager>(cubeGo);
			CubeDataManager cube = s.Cube = Add<CubeDataManager>(cubeGo);
			GameObject original = Make("OriginalCube", cubeGo.transform);
			OldCubeWireframe wire = Add<OldCubeWireframe>(original);
			wire.lines1 = Add<LineRenderer>(Make("Lines1", original.transform));
			wire.lines2 = Add<LineRenderer>(Make("Lines2", original.transform));
			Vector3[] outward = { Vector3.forward, Vector3.left, Vector3.right, Vector3.back, Vector3.up, Vector3.down };
			Vector3[] up = { Vector3.up, Vector3.up, Vector3.up, Vector3.down, Vector3.back, Vector3.forward };
			cube.faces = new CubeFace[6];
			cube.prevFaces = new PlanePrim[6];
			for (int i = 0; i < 6; i++)
			{
				GameObject faceGo = Make(((Face)i).ToString(), cubeGo.transform);
				faceGo.transform.LookAt(outward[i], up[i]);
				Add<PlanePrim>(faceGo);
				CubeFace face = cube.faces[i] = Add<CubeFace>(faceGo);
				face.faceID = (Face)i;
				face.bounds = faceGo.GetComponent<BoxCollider>();
				face.bounds.size = new Vector3(1f, 1f, 0f); // flat, so rays hit the face itself (SetSize sets x and y)
				face.shaderManager = shader;
				face.cubeDataManager = cube;
				GameObject prev = Make("PrevFacePlane", faceGo.transform);
				cube.prevFaces[i] = Add<PlanePrim>(prev);
				Add<PrevCubeFace>(prev).oldFrame = wire;
			}
			cube.gameManager = gm;
			cube.viewData = view;
			cube.origCubeLineRender1 = wire.lines1;
			cube.origCubeLineRender2 = wire.lines2;
			cube.cubeTextManager = surfaceText;

			HUDScript hudScript = Add<HUDScript>(hudScriptGo);
			hudScript.hudManager = hud;
			hudScript.audioManager = audio;
			hudScript.gm = gm;

			CubletMeshManager mesh = Add<CubletMeshManager>(meshGo);
			mesh.viewData = view;
			mesh.shaderManager = shader;
			view.cubletMeshManager = mesh;
			Add<PlanePrim>(scrollGo);
			ScrollTexture scroll = Add<ScrollTexture>(scrollGo);
			scroll.viewData = view;
			scroll.shaderManager = shader;

			HUDNotificationManager notify = Add<HUDNotificationManager>(notifyGo);
			GestureSystemConstructor gestures = Add<GestureSystemConstructor>(gestureGo);
			gestures.TouchSystem = TouchSystem();
			Add<WhiteoutManager>(whiteGo);
			FXManager fx = Add<FXManager>(fxGo);
			NearestCubeHelper near = Add<NearestCubeHelper>(nearGo);
			PlacedToolMeshManagers placed = Add<PlacedToolMeshManagers>(placedGo);
			placed.PlacedToolMeshManagerPrefab = Prefab("PlacedToolMeshManager", typeof(MeshFilter), typeof(MeshRenderer), typeof(PlacedToolMeshManager));
			FakePlayer fake = Add<FakePlayer>(fakeGo);
			fake.cube = cube;
			fake.enabled = false;

			SplashScreenManager splash = Add<SplashScreenManager>(splashGo);
			splash.gameManager = gm;
			splash.ObjectsToActivate = new GameObject[0];

			tools.placeableObjectPrefab = Prefab("PlacedToolBadger", typeof(MeshFilter), typeof(MeshRenderer), typeof(PlanePrim), typeof(PlacedToolBadger));
			tools.viewData = view;
			tools.fxManager = fx;
			tools.cubletMeshManager = mesh;
			tools.chainingManager = chaining;
			tools.cubeDataManager = cube;

			gm.cubletMeshManager = mesh;
			gm.scrollTexture = scroll;
			gm.cubeTransform = cubeGo.transform;
			gm.cubeDataManager = cube;
			gm.androidCubeData = android;
			gm.nearestCubeHelper = near;
			gm.placedToolMeshManagers = placed;
			gm.toolManager = tools;
			gm.viewData = view;
			gm.shaderManager = shader;
			gm.hudManager = hud;
			gm.chainingManager = chaining;
			gm.notificationManager = notify;
			gm.debugManager = debug;
			gm.fakePlayer = fake;
			gm.sparklePrefab = SparklePrefab();
			gm.surfaceTextPrefab = SurfaceTextPrefab();
			EngineHost.RegisterResource("WallTextSysFont", WallTextPrefab());
			gm.CameraOriginPos = CameraOrigin;
			// With the scripts' defaults a zoom takes minutes and never ends; these reach the face in about a second.
			gm.autoZoomSpeed = 40f;
			gm.autoZoomAcceleration = 60f;
			gm.customAutoZoomAcceleration = 60f;

			// Start-up order: HUD, chaining, tapping state, audio, shaders and view, game manager (with its tools),
			// cube data, HUD script, cubelet mesh and scroll texture, notifications, gestures, the rest; Starts run
			// in the first frame in this order, GameManager.Start after the ones before it.
			foreach (GameObject go in new[] { hudGo, chainGo, tapStateGo, audioGo, shaderGo, viewGo, gmGo, cubeGo, hudScriptGo,
				meshGo, scrollGo, notifyGo, gestureGo, whiteGo, fxGo, nearGo, placedGo, fakeGo, splashGo })
			{
				go.SetActive(true);
				if (go == audioGo)
					audio.enabled = true;
			}

			// The face the scene was saved looking at: the front face, with its plane where CubeFace.SetSize puts it.
			for (int i = 0; i < 6; i++)
				cube.faces[i].transform.localPosition = outward[i] * (CubeDataManager.size / 200f);
			view.SetFace(cube.faces[(int)Face.Forward]);
			view.UpdateCubeData(cubeGo.transform.position);
			return s;
		}

		// A sound the audio code loads by its name, or one with its own clips.
		static T Sound<T>(GameObject manager, string name, GameEventType type, AudioClipGroup clips = null) where T : AudioEvent
		{
			T e = Add<T>(Make(name, manager.transform));
			e.SOUNDNAME = name;
			e.TapEvent = type;
			e.clipsLoadedByScript = clips == null;
			e.independantFromKeyGroups = clips != null;
			e.SoundClipKeyGroups = clips != null ? new[] { clips } : new AudioClipGroup[0];
			return e;
		}

		// The touch gesture system and one prefab per gesture the game listens to. No PinchGesture: touch zoom is
		// MultiGestureHandler's, and OnPinch (its handler, shared with the scroll wheel) would take its pixels as world units.
		static GestureSystem TouchSystem()
		{
			GameObject go = Prefab("TouchGestureSystem", typeof(TouchGestureSystem), typeof(GSGestures));
			GSGestures list = go.GetComponent<GSGestures>();
			TouchGestureSystem system = go.GetComponent<TouchGestureSystem>();
			system.gestures = list;
			DragGesture uiDrag = Gesture<DragGesture>("DragUI");
			uiDrag.isForUI = true;
			list.Gestures = new Gesture[]
			{
				Gesture<TapGesture>("Tap"), Gesture<TapFingerDownGesture>("TapFingerDown"), uiDrag, Gesture<DragGesture>("Drag"),
				Gesture<HoldGesture>("Hold"), Gesture<MultiGestureHandler>("MultiGestureHandler"),
				Gesture<RotationGesture>("Rotation"), Gesture<SwipeGesture>("Swipe"),
			};
			return system;
		}

		static T Gesture<T>(string name) where T : Gesture
		{
			return Prefab(name, typeof(T)).GetComponent<T>();
		}

		static GameObject SparklePrefab()
		{
			GameObject go = Prefab("Sparkle", typeof(MeshFilter), typeof(MeshRenderer), typeof(PlanePrim), typeof(Sparkle));
			go.GetComponent<Sparkle>().basePlanePrim = go.GetComponent<PlanePrim>();
			GameObject line = new GameObject("Line");
			line.transform.parent = go.transform;
			line.AddComponent<LineRenderer>();
			return go;
		}

		static GameObject SurfaceTextPrefab()
		{
			GameObject go = Prefab("SurfaceText", typeof(SurfaceTextGameObject));
			GameObject text = new GameObject("Text");
			text.transform.parent = go.transform;
			text.AddComponent<MeshRenderer>();
			text.AddComponent<SysFontText>();
			return go;
		}

		// A message on the walls after game over (WallTwitterManager): its text and bird in one holder.
		static GameObject WallTextPrefab()
		{
			GameObject go = Prefab("WallTextSysFont", typeof(TwitterMeshObject));
			TwitterMeshObject message = go.GetComponent<TwitterMeshObject>();
			message.twitterMsgAndBirdHolder = Make("MsgAndBird", go.transform).transform;
			GameObject text = Make("Text", message.twitterMsgAndBirdHolder);
			Add<MeshRenderer>(text);
			Add<SysFontText>(text);
			message.twitterBird = Make("Bird", message.twitterMsgAndBirdHolder).transform;
			Add<MeshRenderer>(message.twitterBird.gameObject);
			return go;
		}
	}
}
