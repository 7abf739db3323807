/*
 * Central controller for a cube game scene. It moves and zooms the camera, turns taps, swipes and
 * pinches into tool actions, and links native web views (shop, welcome and error pages), in-app
 * purchase receipts, Facebook registration and network status messages to the cube data layer.
 * Update polls registration and the welcome screen, refreshes shop coins, paces garbage collection
 * and runs the zoom state machine. LateUpdate then applies pinch, drag and orientation to the
 * camera, recomputes the LOD state and tells the cube data which region to fetch. Zoom requests
 * set a State value and a target, and the two zoom steppers move the camera each frame and raise
 * unblockableZoomComplete, which MoveToLocationRoutine waits on between its zoom-out and zoom-in
 * phases. A static whiteout fade, stepped by UpdateWhiteout, also triggers a pending game-over
 * reset when it peaks.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using CubeData;
using CubeData.Algorithms;
using System;

public partial class GameManager : MonoBehaviour
{
	/// <summary>
	/// Number of pseudo-random golden badger cells generated for each cube size; it also sets the
	/// initial capacity of m_nGoldenBadgerPositionList, which GenerateGoldenBadgerList pads to
	/// exactly this length.
	/// </summary>
	private const int c_nGoldenBadgerNumber = 1000;

	/// <summary>
	/// Singleton set in Awake. The static whiteout methods and GoldenBadgerDisplay reach the
	/// instance through it, so Awake must have run before they are used.
	/// </summary>
	public static GameManager Me;

	/// <summary>
	/// Counts Update calls since the last collection check; it is reset to 0 each time it reaches
	/// GCFrameWait.
	/// </summary>
	public static int framesSinceGC = 0;

	public CubletMeshManager cubletMeshManager;
	public ScrollTexture scrollTexture;
	public Transform cubeTransform;
	public CubeDataManager cubeDataManager;
	public AndroidCubeData androidCubeData;
	public NearestCubeHelper nearestCubeHelper;
	public PlacedToolMeshManagers placedToolMeshManagers;
	public Vector3 CameraOriginPos;
	[HideInInspector]
	public InputState IState = InputState.Ready;
	[HideInInspector]
	public LodState lodState = LodState.Lod4;
	public ToolManager toolManager;
	public ViewData viewData;
	public ShaderManager shaderManager;
	public HUDManager hudManager;
	public ChainingManager chainingManager;
	public HUDNotificationManager notificationManager;
	public Transform cameraTransform;
	/// <summary>
	/// Distance unit for the custom zooms: a zoom factor f aims the camera at f × minCameraDistance
	/// from the face. SetCameraTarget also backs the auto-zoom target off the face point by this
	/// amount. For example, factor 20 with 0.1 gives 2 units.
	/// </summary>
	public float minCameraDistance = 0.1f;
	/// <summary>
	/// Drag momentum multiplier range per frame. LateUpdate lerps between these by DistanceFromCube
	/// × 0.1, and because Lerp clamps, any distance of 10 or more uses maxFriction.
	/// </summary>
	public float minFriction = 0.7f;
	public float maxFriction = 0.8f;
	/// <summary>
	/// DoZoomForToolNonLod4 compares DistanceFromCube divided by the tool's maximum usable distance
	/// with this. Below it the zoom keeps the current x and y, and at or above it the zoom heads
	/// for the tapped point.
	/// </summary>
	public float FactorFromMaxForSlightZoom = 1.2f;
	/// <summary>
	/// Distance factor passed to StartCustomZoomOut by CustomZoomOutNoCubelets; with
	/// minCameraDistance 0.1 it aims for 2 units from the face.
	/// </summary>
	public float NoCubeletZoomOutFactor = 20f;
	public float rotationExp = 3;
	public float rotationOffset = 0.5f;
	public float sidewaysMovementWhenZoomingOut = .25f;
	public float zoomInSpeed = (1f / 130f);
	public float zoomOutSpeed = (1f / 110f);
	/// <summary>
	/// While true, CanProcessInput returns false. It starts true, so input stays blocked until
	/// another component clears it.
	/// </summary>
	public bool IgnoreInput = true;
	public bool AllowCubeAutoRotate = false;
	public bool WebViewActive = false;
	public bool justStartedPainting = true;

	/// <summary>
	/// Five-slot sliding window of tap counts per frame. AddTapTracker writes one entry at the end
	/// of every LateUpdate.
	/// </summary>
	private int[] lastFrameTaps = new int[5] { 0, 0, 0, 0, 0 };
	/// <summary>
	/// Sum of recent per-frame tap counts from GetAverageTapCount, not divided by the number of
	/// frames. It is zero until the window has filled, and DoZoomForTool ignores the tap when it is
	/// above 4.
	/// </summary>
	public int averageTapCount = 0;

	[HideInInspector]
	public float timeResetToSwipeMode = 0.2f;
	/// <summary>
	/// Number of frames after lastCubeTapFrame that LateUpdate waits before clearing
	/// lastActionWasCubeletTapForDrag.
	/// </summary>
	private int frameResetToDragMode = 5;
	[HideInInspector]
	public int lastLayer = -1;

	public bool DoZoomToFriend = false;

	/// <summary>
	/// Next write position in lastFrameTaps. It climbs to 4 (length minus one) and then stays there
	/// while the window shifts.
	/// </summary>
	private int lastInputCountIndex = 0;

	private Rect[] UIElements;

	private float startDist;

	/// <summary>
	/// Auto-zoom tuning: velocity grows by autoZoomAcceleration per second until the remaining
	/// distance falls below deaccelerationDistance, then shrinks linearly. It is capped each frame
	/// at autoZoomSpeed × DistanceFromCube.
	/// </summary>
	public float autoZoomSpeed = 0.02f;
	public float autoZoomAcceleration = 0.1f;
	private float autoZoomVelocity = 0.0f;
	public float deaccelerationFraction = 0.1f;
	private float deaccelerationDistance;
	private float startDeaccelerationVelocity = 0;

	/// <summary>
	/// Captured in Awake and restored when the last web view closes, because WebViewOpened sets
	/// Time.timeScale to 0.
	/// </summary>
	private float cachedTimeScale = 1.0f;

	/// <summary>
	/// Custom zoom mirrors the auto-zoom fields but aims at customCameraTarget. Its slow-down
	/// distance is customDeaccelerationFraction of the gap between the current and target face
	/// distance.
	/// </summary>
	private float customAutoZoomStartDist;
	public float customAutoZoomAcceleration = 0.1f;
	private float customAutoZoomVelocity = 0.0f;
	public float customDeaccelerationFraction = 0.1f;
	private float customDeaccelerationDistance;
	private float customStartDeaccelerationVelocity = 0;
	/// <summary>
	/// A value of -1 means no early completion. Otherwise a zoom stepper sets
	/// unblockableZoomComplete as soon as the remaining distance, or its z part, falls below this
	/// value, before the camera has actually arrived.
	/// </summary>
	private float zoomFinishedDistance = -1f;

	/// <summary>
	/// MoveToLocationRoutine factors: how far to pull back (a multiple of Lod4Distance) when the
	/// target is on another face or on the current face, the fraction of that distance at which the
	/// zoom-out counts as done, and the remaining distance at which the zoom-in counts as done.
	/// </summary>
	public float FRIEND_zoomOutNewFaceLod4Fac = 1.5f;
	public float FRIEND_zoomOutSameFaceLod4Fac = .5f;
	public float FRIEND_zoomOutCompleteFraction = 0.15f;
	public float FRIEND_zoomInCompleteDistance = 0.2f;

	/// <summary>
	/// Target for State.AutoZooming, set by the private SetCameraTarget overload at
	/// minCameraDistance in front of a face point; customCameraTarget is the separate target for
	/// State.CustomAutoZooming.
	/// </summary>
	private Vector3 cameraTarget;
	private Vector3 customCameraTarget;
	private Camera myCamera;

	private LodState lastLodState = LodState.Lod4;

	/// <summary>
	/// Camera mode read by Update and LateUpdate. Swipe, ManualZoom and the two auto-zoom states
	/// each suppress part of LateUpdate's drag and pinch handling, and ClearState or a finished
	/// zoom returns it to None.
	/// </summary>
	private State state = State.None;
	private enum State
	{
		None,
		AutoZooming,
		CustomAutoZooming,
		Swipe,
		ManualZoom
	}

	/// <summary>
	/// Last face hit passed to TappingLocationChanged; it is stored as nullable and read back at
	/// once.
	/// </summary>
	private CubeData.FaceHit? lastTappingLocation = null;

	/// <summary>
	/// When set, the next Update snaps the camera target to the nearest orthogonal face and clears
	/// the flag.
	/// </summary>
	private bool reset = false;
	/// <summary>
	/// Seconds the welcome screen must stay in its closable stage, with the cube ready, before
	/// TestAutoRegistration closes it; fWelcomeScreenTimer accumulates toward it.
	/// </summary>
	public float fWelcomeScreenTimeout = 1.5f;
	public float fWelcomeScreenTimer = 0;
	/// <summary>
	/// Handshake flag that the zoom steppers and StartCustomZoom set, and that
	/// MoveToLocationRoutine polls each frame and clears between phases.
	/// </summary>
	private bool unblockableZoomComplete = false;

	/// <summary>
	/// Drives cube re-orientation during zooms. rotProg is the progress passed to SetRotation and
	/// rotVel grows each frame. lastZoomAmount, set by a positive manual zoom, scales that growth
	/// once.
	/// </summary>
	public float lastZoomAmount = 0f;
	public float rotProg = 0f;
	private float rotVel = 0f;
	public bool shouldOrient = false;
	/// <summary>
	/// Camera distance beyond Lod4Distance at the moment an auto-zoom starts. When
	/// shouldOrientProgByLod4Dist is set, LateUpdate divides by it to turn the current distance
	/// into rotation progress.
	/// </summary>
	private float distLod4RotStart = 0f;
	public bool shouldOrientProgByLod4Dist = false;

	/// <summary>
	/// Tap-mode flags used by ProcessClick. The ForDrag variant expires frameResetToDragMode frames
	/// after the last cubelet tap, and tapDownHitCubeFace records whether the finger-down already
	/// acted, so the matching finger-up does not act again.
	/// </summary>
	public bool lastActionWasCubeletTap = false;
	public bool tapDownHitCubeFace = false;
	public bool lastActionWasCubeletTapForDrag = false;
	private float lastCubeTapTime;
	public int lastCubeTapFrame;

	private bool wasRegistered = false;
	private bool toolManagerLoaded = false;

	/// <summary>
	/// Welcome, registration and error web view state. The index fields identify views for
	/// UIBinding calls, and the Closing flags stop a second finish request while a view is
	/// animating out.
	/// </summary>
	private bool m_bShowingWelcome;
	private bool m_bShowingInitialWelcomeScreen;
	private bool m_bClosingWelcomeScreen;
	private bool m_bShowingRegistration;
	private int m_nWelcomeScreenWebView;
	private bool m_bShowingErrorScreen;
	private bool m_bClosingErrorScreen;
	private int m_nErrorScreenWebView;
	private ErrorCause m_ErrorScreenCause;

	public enum ErrorCause
	{
		Offline,
		RegistrationError
	}

	/// <summary>
	/// Last shard count seen by Update; a change triggers the shop and HUD coin refresh.
	/// </summary>
	private long lastShardCount = 0;
	private bool lastReachabilty = false;
	private bool lastIsRegistered = false;
	/// <summary>
	/// Countdown set to 5 by ShowInviteFriends. CheckDeferredInviteFriends lowers it once per call
	/// while the Facebook session is valid and sends the invite when it reaches 0.
	/// </summary>
	private int m_nDeferInviteFriends = 0;

	/// <summary>
	/// Static session timing. The start time is reset on resume and the total is loaded from
	/// PlayerPrefs on resume and saved on pause and quit.
	/// </summary>
	private static float m_fSessionStartTime;
	private static float m_fTotalPlayTime;

	private bool m_bDisableNaNChecks = false;

	private bool autoZoomingSoundEvent = false;

	/// <summary>
	/// Ensures the wall text teardown and shader change in LateUpdate happen on the first game-over
	/// frame only.
	/// </summary>
	private bool gameOverProcessedOnce = false;
	private float prevTime;
	private float timeChanged;

	/// <summary>
	/// Becomes true after the first actioned cubelet tap. From then on, finger-down acts only
	/// during a tap run, and other taps act on finger-up.
	/// </summary>
	private bool firstTapPerformed = false;
	private CubeFace prevCubeFace = null;

	/// <summary>
	/// Set for the whole of MoveToLocationRoutine. CanProcessInput refuses input while it is true,
	/// and it also keeps the auto-zoom sound event firing.
	/// </summary>
	private bool cameraMoveBlockInput = false;

	public enum ClearType
	{
		None,
		Instant,
		EndOfFrame
	}
	/// <summary>
	/// Pending deferred reset of state. EndOfFrame is applied at the end of LateUpdate and Instant
	/// is handled directly by ClearState.
	/// </summary>
	private ClearType clearAction = ClearType.None;

	private bool m_UserBegunFacebookLogin = false;

	public GameObject sparklePrefab;
	public GameObject surfaceTextPrefab;

	/// <summary>
	/// When true, Update skips the AUTOZOOMING sound event for one frame; MoveToLocationRoutine
	/// sets it between its zoom-out and zoom-in phases.
	/// </summary>
	private bool simulateBreakAutoZoomingForSound = false;

	private bool haveTestedWelcomeScreen = false;

	public FakePlayer fakePlayer;
	public DebugManager debugManager;

	/// <summary>
	/// Counts quick resumes on iOS tablets in OnApplicationPause; the multitasking gesture tip is
	/// shown when it reaches 2.
	/// </summary>
	int m_nMultiTaskGestureCandidates = 0;

    /// <summary>
    /// Game over waits on this flag until the whiteout peaks. GameOverProcessed stays false while
    /// it is set, and ProcessGameOverWhenBloomed clears it after resetting the scene.
    /// </summary>
    bool m_processGameOverWhenBloomed = false;

    static System.Action<PlacedToolBadger> db;
	#region properties, setup and teardown

	/// <summary>
	/// Update runs a collection check every GCFrameWait frames. The wait is drawn from [GCFrameFreq
	/// − GCFrameDeviation, GCFrameFreq + GCFrameDeviation), which is 20 to 39 frames with these
	/// values.
	/// </summary>
	public static int GCFrameFreq = 30;
	public static int GCFrameDeviation = 10;
	/// <summary>
	/// Shared random source for GC pacing and the linear branch of GetNumToProcess; it is separate
	/// from UnityEngine.Random, which the badger generator reseeds.
	/// </summary>
	public static System.Random rnd = new System.Random();
	public static int GCFrameWait = rnd.Next(GCFrameFreq - GCFrameDeviation, GCFrameFreq + GCFrameDeviation);

	public static bool m_bIsTablet = false;
	
	/// <summary>
	/// Reference time that StartupTimeTest moves to the current UTC time.
	/// </summary>
	public static DateTime TimeBase = DateTime.UtcNow;
	public static void StartupTimeTest(string s)
	{
		TimeBase = DateTime.UtcNow;
	}
	
	public void Awake()
	{
		// Stored before anything can pause the game, so that WebViewClosed and WebViewFinished can
		// restore this value after WebViewOpened sets the scale to 0.
		cachedTimeScale = Time.timeScale;
		SetupRunTimeQualitySettings();

		m_bIsTablet = false;
		// Only iOS is checked for tablet size, and other platforms keep m_bIsTablet false. The
		// diagonal is in inches; for example 2048×1536 pixels at 264 dpi gives about 7.76 by 5.82,
		// a diagonal of about 9.7, which counts as a tablet.
		if(Application.platform == RuntimePlatform.IPhonePlayer)
		{
			float fWidthInch = Screen.width / Screen.dpi;
			float fHeightInch = Screen.height / Screen.dpi;
			float fDiagonalInch = Mathf.Sqrt(fWidthInch * fWidthInch + fHeightInch * fHeightInch);

			if(fDiagonalInch > 6)
			{
				m_bIsTablet = true;
				HUDManager.SetDPIScaleMultiplier(1.5f);
			}
		}
		UIBinding.m_bIsTablet = m_bIsTablet;

		Me = this;

		// If any of these inspector references is unassigned the component is disabled, so Unity
		// stops calling its Update and LateUpdate; the rest of Awake still runs.
		if (cubeDataManager == null || cubletMeshManager == null || scrollTexture == null || hudManager == null || shaderManager == null || viewData == null || androidCubeData == null)
		{
			this.enabled = false;
		}


		// The camera starts at CameraOriginPos, and ProcessGameOverWhenBloomed returns it to the
		// same point.
		cameraTransform = Camera.main.transform;
		cameraTransform.position = CameraOriginPos;

		myCamera = Camera.main;

		UIBinding.IAPInitStore();
	}

	#endregion

	/// <summary>
	/// Start invokes both events directly, without a null check, so each needs at least one
	/// subscriber by then. LateUpdate checks OnLeavingLod1OrLaunch for null before raising it
	/// again.
	/// </summary>
	public static event Action<GameEventType> OnGameLoad; 
	public static event Action<GameEventType> OnLeavingLod1OrLaunch; 

	public enum GameLanguage
	{
		Unknown,
		English,
		French,
		Italian,
		German,
		Spanish,
		Danish,
		Dutch,
		Portuguese,
		Count
	}

	public static GameLanguage m_GameLanguage = GameLanguage.Unknown;
	/// <summary>
	/// Indexed by (int)GameLanguage, so entries must stay in the enum's order; Count has no entry.
	/// LanguageCode returns from this table, and m_GameTextLanguageCode and m_GameLanguageName
	/// follow the same order.
	/// </summary>
	public static string[] m_GameLanguageCode =
	{
		".??", // Unknown, just default to English
		"", // English, original deployed layout text files
		".fr",
		".it",
		".ge",
		".es",
		".dk",
		".nl",
		".pt"
	};
	public static string[] m_GameTextLanguageCode =
	{
		".??", // Unknown, just default to English
		".en",
		".fr",
		".it",
		".de",
		".es",
		".dk",
		".nl",
		".pt"
	};
	public static string[] m_GameLanguageName =
	{
		"?", // Unknown, just default to English
		"English",
		"French",
		"Italian",
		"German",
		"Spanish",
		"Danish",
		"Dutch",
		"Portuguese"
	};

	/// <summary>
	/// Resolves the language lazily on first call and caches it. Any system language not listed
	/// falls back to English, and later changes to the system language are not picked up because
	/// Unknown is never set again here.
	/// </summary>
	public static GameLanguage Language()
	{
		if (m_GameLanguage == GameLanguage.Unknown)
		{
			m_GameLanguage = GameLanguage.English;
			switch (Application.systemLanguage)
			{
				case SystemLanguage.Danish: 	m_GameLanguage = GameLanguage.Danish; 		break;
				case SystemLanguage.Dutch: 		m_GameLanguage = GameLanguage.Dutch; 		break;
				case SystemLanguage.Spanish: 	m_GameLanguage = GameLanguage.Spanish; 		break;
				case SystemLanguage.French: 	m_GameLanguage = GameLanguage.French; 		break;
				case SystemLanguage.German: 	m_GameLanguage = GameLanguage.German; 		break;
				case SystemLanguage.Italian: 	m_GameLanguage = GameLanguage.Italian; 		break;
				case SystemLanguage.Portuguese: 	m_GameLanguage = GameLanguage.Portuguese; 		break;
			}
		}
		
		return m_GameLanguage;
	}
	
	public static string LanguageCode()
	{
		// Language() never returns Unknown or Count, so the index is always 1 to 8 and within the
		// array.
		return m_GameLanguageCode[(int) Language()];
	}

	/// <summary>
	/// Update calls this every frame, but the haveTestedWelcomeScreen guard means it runs once per
	/// instance, and only on iPhone or Android. The first-visit text is chosen while the
	/// PlayerPrefs flag, which TestAutoRegistration sets after registration, is still 0.
	/// </summary>
	void ShowWelcomeScreen()
	{
		if (haveTestedWelcomeScreen)
			return;
		haveTestedWelcomeScreen = true;

		if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
		{
			m_bShowingWelcome = true;
			m_bClosingWelcomeScreen = false;
			// At speed 2000 per second the whiteout reaches full white almost at once behind the
			// web view.
			SetWhiteout(true, 2000);
			
			m_bShowingInitialWelcomeScreen = PlayerPrefs.GetInt("haveShownWelcomeMessage", 0) == 0;
			string body;
			if (m_bShowingInitialWelcomeScreen)
			{
				// The HTML template's placeholder tokens are replaced one at a time with localised
				// strings, so each token string must match the resource text exactly.
				body = ((TextAsset)Resources.Load("Welcome1")).ToString();
				body = body.Replace("**string1**", Strings.LocalisedString(Strings.List.Welcome1_1));
				body = body.Replace("**string2a**", Strings.LocalisedString(Strings.List.Welcome1_2a));
				body = body.Replace("**string2n**", Strings.LocalisedString(Strings.List.Welcome1_2n));
				body = body.Replace("**string2b**", Strings.LocalisedString(Strings.List.Welcome1_2b));
				body = body.Replace("**string3**", Strings.LocalisedString(Strings.List.Welcome1_3));
				body = body.Replace("**string4**", Strings.LocalisedString(Strings.List.Welcome1_4));
				body = body.Replace("**string5**", Strings.LocalisedString(Strings.List.Welcome1_5));
			}
			else
			{
				body = ((TextAsset)Resources.Load("Welcome2")).ToString();
				body = body.Replace("**string1**", Strings.LocalisedString(Strings.List.Welcome2_1));
				body = body.Replace("**string2**", Strings.LocalisedString(Strings.List.Welcome2_2));
			}
			m_nWelcomeScreenWebView = UIBinding.OpenWebViewWithHTMLString(body, false);
		}
	}
	/// <summary>
	/// Asks the page to run its finish script and slide down. m_bShowingWelcome stays true until
	/// WebViewFinished reports the view gone, so the Closing flag prevents a repeat request
	/// meanwhile.
	/// </summary>
	void CloseWelcomeScreen()
	{
		if (!m_bShowingWelcome)
			return;
		if (m_bClosingWelcomeScreen)
			return;
		m_bClosingWelcomeScreen = true;
		UIBinding.RunJavaScript(m_nWelcomeScreenWebView, "finish();");
		UIBinding.WebSlideDown(m_nWelcomeScreenWebView);
	}
	
	/// <summary>
	/// Only one error screen is shown at a time, and later calls are ignored until WebViewFinished
	/// clears m_bShowingErrorScreen. The cause is kept so that TestAutoRegistration can close an
	/// Offline screen once the network is reachable again.
	/// </summary>
	void ShowErrorScreen(ErrorCause cause, string errorString)
	{
		if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
		{
			if (m_bShowingErrorScreen)
				return;
			m_ErrorScreenCause = cause;
			m_bShowingErrorScreen = true;
			m_bClosingErrorScreen = false;
			SetWhiteout(true, 2000);
		
			TextAsset t = (TextAsset)Resources.Load("ConnectionError");
			string body = t.ToString();
			body = body.Replace("***Error***", errorString);
			m_nErrorScreenWebView = UIBinding.OpenWebViewWithHTMLString(body, false);
		}
	}
	/// <summary>
	/// Only requests the page's finish script; the showing flag is cleared later, in
	/// WebViewFinished.
	/// </summary>
	void CloseErrorScreen()
	{
		if (m_bShowingErrorScreen && !m_bClosingErrorScreen)
		{
			m_bClosingErrorScreen = true;
			UIBinding.RunJavaScript(m_nErrorScreenWebView, "finish();");
		}
	}

	public void Start()
	{
		// Normal and colour maps are uploaded before the load events fire, so subscribers find
		// them in place.
		shaderManager.CreateAndUploadNormalAndColorMaps();

		OnGameLoad(GameEventType.GAMELOAD);

		OnLeavingLod1OrLaunch(GameEventType.LEAVINGLOD1ANDLAUNCH);
		sparkleManager = gameObject.AddComponent<SparkleManager>();
		sparkleManager.Init(sparklePrefab);

	}

	private SparkleManager sparkleManager;

	/// <summary>
	/// Splits a linear index into column and row of a grid whose width is the cube size rounded up
	/// to a power of two. For example, with size 100 the width is 128, so 300 gives y = 2 and x =
	/// 44.
	/// </summary>
	private void ConvertByteToXY(int byteIn, out int x, out int y)
	{
		int nSize = RoundUpToNearestPowerOf2(CubeDataManager.size);
		y = byteIn / nSize;
		x = byteIn % nSize;
	}

	private string m_autoTapperMessage = string.Empty;
	private string m_autoTapperMessageTitle = string.Empty;
	private string m_serverMessageURL = string.Empty;
	private bool m_bServerMessageAcknowledged = true;
	private string m_oldDisplayPETTime = string.Empty;

	/// <summary>
	/// Decrements, copies the highest set bit into every lower bit, then increments. For example
	/// 100 → 99 → 127 → 128, and 64 → 63 → 63 → 64, so exact powers are kept. 0 returns 0, and
	/// values above 2^30 overflow.
	/// </summary>
	public static int RoundUpToNearestPowerOf2(int v)
	{
		v--;
		v |= (v >> 1);
		v |= (v >> 2);
		v |= (v >> 4);
		v |= (v >> 8);
		v |= (v >> 16);
		v++;
		return v;
	}

	public bool ShouldResetFacebookRegistration()
	{
		return false;
	}

	/// <summary>
	/// A pending auto-chisel purchase message takes priority and is cleared once shown. Otherwise,
	/// when the cube data flags its running auto-chisel total ready, a net added or removed dialog
	/// is shown with the absolute amount, a zero total is skipped silently, and the total is
	/// cleared either way.
	/// </summary>
	public void CheckForAutoTapperBonusDisplay()
	{
		if (!string.IsNullOrEmpty(m_autoTapperMessage))
		{
			UIBinding.ActivateDialog(m_autoTapperMessageTitle, m_autoTapperMessage);
			m_autoTapperMessage = string.Empty;
		}
		else if (cubeDataManager.cubeData.ClearAutoChiselTotalWhenReady)
		{
			long nTotal = cubeDataManager.cubeData.AutoChiselTotal;
			if (nTotal != 0)
			{
				string title = Strings.LocalisedString(Strings.List.AutoChiselLayerChangeTitle);
				Strings.List sTemplate = Strings.List.AutoChiselLayerChangeNetAdded;
				if (nTotal < 0)
				{
					sTemplate = Strings.List.AutoChiselLayerChangeNetRemoved;
					nTotal = -nTotal;
				}
				string body = string.Format(Strings.LocalisedString(sTemplate), nTotal);
				UIBinding.ActivateDialog(title, body);
			}
			cubeDataManager.cubeData.ClearAutoChiselTotal();
		}
	}
	/// <summary>
	/// Pausing closes the session, which saves play time, the end timestamp and all data. Resuming
	/// reloads the language, total play time and network timers.
	/// </summary>
	public void OnApplicationPause(bool pause)
	{
		if(pause)
		{
			CloseCurrentSession();
		}
		else
		{
			if (ShouldResetFacebookRegistration() &&
			    cubeDataManager != null && cubeDataManager.cubeData != null && cubeDataManager.cubeData.RegistrationAttemptInProgress())
			{
				m_bExecutingFacebookRegistration = false;
				cubeDataManager.cubeData.AbandonRegistration();
			}
		
			Strings.SetLanguage(Language());

			// Restore data after reboot
			m_fTotalPlayTime = PlayerPrefs.GetFloat("TotalPlayTime", 0);
			// Restarting the session clock on resume means SessionPlayTime excludes the paused
			// interval, which CloseCurrentSession already added to the total.
			m_fSessionStartTime = Time.time;

			cubeDataManager.cubeData.ResetNetworkOperationTimers();

			// Counts resumes that come less than 5 seconds after the saved session end, on iOS
			// tablets whose gesture system reports more than 2 simultaneous taps. The tip dialog
			// appears exactly when the count reaches 2, and further quick resumes do nothing
			// because the outer check requires fewer than 2.
			if (Application.platform == RuntimePlatform.IPhonePlayer && m_nMultiTaskGestureCandidates < 2 && m_bIsTablet)
			{
                if (GestureSystem.Instance.MaxSimultaneousTaps > 2)
                {
                    DateTime sessionEnd;
                    if (DateTime.TryParse(PlayerPrefs.GetString("SessionEndTime", string.Empty), out sessionEnd))
                    {
                        TimeSpan difference = DateTime.UtcNow.Subtract(sessionEnd);

                        if (difference.TotalSeconds < 5)
                        {
                            m_nMultiTaskGestureCandidates++;

                            if (m_nMultiTaskGestureCandidates == 2)
                            {
                                UIBinding.ActivateDialog(Strings.LocalisedString(Strings.List.Tip),
                                    Strings.LocalisedString(Strings.List.MultiTaskGestureTip));
                            }
                        }
                    }
                }

            }

        }
	}

	public void OnUserChanged(string param)
	{
		chainingManager.UserChanged();
	}

	/// <summary>
	/// Builds the localised error text; debug builds also append the raw error in smaller type. It
	/// is shown on the error screen with cause RegistrationError, which TestAutoRegistration never
	/// auto-closes.
	/// </summary>
	public void OnErrorFromRegistration(string error)
	{
		string display = Strings.LocalisedString(Strings.List.RegistrationError);
		if (Dbg.IsDebug())
			display += Strings.LocalisedString(Strings.List.RegistrationErrorDebug) + "<br/>" + "<font size=\"-1\">" + error + "</font>";
		ShowErrorScreen(ErrorCause.RegistrationError, display);
	}

	public void OnCancelFromRegistration(string error)
	{
		m_bCancelledFacebookRegistration = true;
	}

	/// <summary>
	/// Only one server message is pending at a time. While one awaits acknowledgement, new ones are
	/// dropped. The OK button calls ExecuteServerMessageURL, which re-arms this and opens the
	/// stored URL.
	/// </summary>
	public void MessageAndURLReceivedFromServer(string message, string url)
	{
		if (!m_bServerMessageAcknowledged)
			return;
		
		m_serverMessageURL = url;
		m_bServerMessageAcknowledged = false;
		UIBinding.ActivateOkDialog("Server message", message, "GameManager", "ExecuteServerMessageURL");
	}
	
	public void ExecuteServerMessageURL(string param)
	{
		m_bServerMessageAcknowledged = true;
		UIBinding.UIOpenURLExternally(m_serverMessageURL);
	}

	public enum NetworkStatus
	{
		NotReachable,
		ReachableViaWiFi,
		ReachableViaWWAN,
		Unknown
	}

	public static NetworkStatus networkConnectionStatus = NetworkStatus.Unknown;
    public static NetworkStatus serverReachabilityStatus = NetworkStatus.Unknown;

	/// <summary>
	/// Expects at least two digit characters: the first gives the connection status and the second
	/// the server status, each as a NetworkStatus value. For example "20" means ReachableViaWWAN
	/// and NotReachable, which counts as unreachable.
	/// </summary>
	public void NetworkStatusUpdate(string param)
	{
		bool bWasReachable = IsNetworkReachable();
		networkConnectionStatus = (NetworkStatus) (param[0] - '0');
        serverReachabilityStatus = (NetworkStatus)(param[1] - '0');
		bool bIsReachable = IsNetworkReachable();
		// Only transitions matter: the HUD icon, sparkle manager and any open shop page are
		// updated when reachability flips. Regaining it also forces a cube data update.
		if (bIsReachable != bWasReachable)
		{
			HUDScript.ChangeNetworkAvailabilityIconState(!bIsReachable);
			SparkleManager.ChangeNetworkAvailability(bIsReachable);
			if (bIsReachable)
			{
				if (cubeDataManager != null && cubeDataManager.cubeData != null)
					cubeDataManager.cubeData.ForceUpdate();
				if (ShowingShop())
					UIBinding.ShopRunJavascript(m_nShopViewIndex, "NetworkAvailable(true);");
			}
			else
			{
				if (ShowingShop())
					UIBinding.ShopRunJavascript(m_nShopViewIndex, "NetworkAvailable(false);");
			}
		}
	}

    /// <summary>
    /// Unknown counts as reachable; only an explicit NotReachable from either source makes this
    /// false.
    /// </summary>
    public static bool IsNetworkReachable()
    {
        return networkConnectionStatus != NetworkStatus.NotReachable && serverReachabilityStatus != NetworkStatus.NotReachable;
    }

	public static float SessionPlayTime()
	{
		return Time.time - m_fSessionStartTime;
	}
	
	public static float TotalPlayTime()
	{
		// Adds the current session's time to the total saved before the last resume.
		return GameManager.SessionPlayTime() + GameManager.m_fTotalPlayTime;
	}

	public static int DevicePowerLevel()
	{
		// Returns an estimate of the device's raw power on a scale of 0-10, with 10 representing 
		// the a device with the power and capabilities of an iPad 3

		// We could calculate this programmatically, but for the moment it's easier to force the check
		// to run once and then hard code in the result
		
		return 10;
	}

	/// <summary>
	/// A device reporting under 300 MB of system memory gets level 0, which enables the periodic
	/// GC.Collect in Update and halves minSizeForFracPerSec.
	/// </summary>
	public static int DeviceMemoryLevel()
	{
		// returns an estimate of the device's memory on a scale of 0-10, with 10 representing
		// the RAM of an iPad 2 or higher

		// We could calculate this programmatically, but for the moment it's easier to force the check
		// to run once and then hard code in the result

		if(SystemInfo.systemMemorySize < 300)
			return 0;

		return 10;
	}

	void SetupRunTimeQualitySettings()
	{
		// ...and set the target frame rate to 30fps...

		Application.targetFrameRate = 30;

		// ...and if performance is an issue, run with the minimum level of rendering detail

		if (DevicePowerLevel() < 5)
		{
			QualitySettings.DecreaseLevel(true);
		}
	}

	/// <summary>
	/// Starts an automatic whiteout that ramps in at 0.6 per second and back out at 0.2 per second,
	/// about 1.7 s up and 5 s down, unless the welcome screen is open and not closing. The whiteout
	/// sound plays only when no welcome screen is open.
	/// </summary>
	public void DimensionChangeSfx()
	{
		if (!m_bShowingWelcome || m_bClosingWelcomeScreen)
		{
			if (!m_bShowingWelcome)
			{
				AudioManager.me.SoundEventOccurred(GameEventType.WHITEOUT);
			}
			SetAutoWhiteout(0.6f, 0.2f, FadeType.RampedIn_SmoothOut);
		}
	}

	/// <summary>
	/// CubeDataManager.size is set first because the OnSizeChanged handlers that follow read it.
	/// The rotation is then recalculated from the last face position for the new size.
	/// </summary>
	public void OnCubeDimensionChanged(CubeManager manager, int newDimen)
	{
		DimensionChangeSfx();

		CubeDataManager.size = newDimen;
		cubeDataManager.OnSizeChanged(true);
		scrollTexture.OnSizeChanged(false);
		AudioManager.me.OnSizeChanged();
		toolManager.OnSizeChanged();

		Vector3 worldPointFacePosition = viewData.LastWorldFacePosition;
		cubeDataManager.CalculateRotation(ref worldPointFacePosition);
	}

	/// <summary>
	/// Besides the flags, input is refused while the debug panel is open, and also on the frame it
	/// closed or was clicked, so that the same touch is not handled again as a cube tap.
	/// </summary>
	public bool CanProcessInput()
	{
		if (IgnoreInput || cameraMoveBlockInput)
			return false;
		
		return !debugManager.open && debugManager.closedFrame < Time.frameCount && debugManager.clickFrame < Time.frameCount;
	}

	public void OnTopColorChanged(Color color)
	{
		shaderManager.topColor = color;
		toolManager.UpdateDoodleColors(color);
	}

	public void OnBottomColorChanged(Color color)
	{
		shaderManager.bottomColor = color;
	}

	public void OnMessageReceived(String newText, bool permaHold = false)
	{
		notificationManager.PresentUninvasiveNotification(newText, permaHold);
	}

	public void OnWitnessedLayerChangeBonus(int bonus)
	{
		string body = string.Format(Strings.LocalisedString(Strings.List.LayerClearMessage), bonus);
		if(notificationManager != null)
			notificationManager.PresentUninvasiveNotification(body, false);
		AudioManager.me.SoundEventOccurred(GameEventType.LAYER_CLEARED);
	}

    /// <summary>
    /// Copies the layer's chaining and bonus tuning into the chaining and tool managers, then
    /// records the last layer before telling AudioManager, which reacts after the value is stored.
    /// </summary>
    public void OnMetaChanged(CubeLayerMetaData metaData)
    {
		chainingManager.initialTapsPerChain = metaData.initialTapsPerChain;
		chainingManager.maxTapInterval = metaData.maxTapInterval;
        chainingManager.maxTapIntervalCameraAdjust = metaData.maxTapIntervalCameraAdjust;
        chainingManager.initialTapMultiplier = metaData.initialTapMultiplier;
        chainingManager.initialVMultiplier = metaData.initialVMultiplier;
        chainingManager.clearScreenMultiplier = metaData.clearScreenBonus;
        toolManager.placeableToolBonus = metaData.PlaceableToolBonus;
        toolManager.paintBonus = metaData.PaintBonus;

        lastLayer = metaData.LastLayerInt;
        AudioManager.me.LastLayerInfoReceived();
    }

    public void BoughtShards(string shardID)
    {
        androidCubeData.PurchaseSomething(shardID);
    }
	
	/// <summary>
	/// Closes any shop views first, then parses the packed coordinate and starts the camera flight.
	/// </summary>
	public void GoTo(string coord)
	{
		DoShopSlideDown();
		MoveCameraToFriend(coord);
	}

	/// <summary>
	/// The purchase sound plays even for empty or non-numeric input, which is then ignored. Valid
	/// item numbers are bought through the player and the shop's coin display is refreshed with the
	/// new net shards.
	/// </summary>
	public void BoughtSomething(string item)
	{
		AudioManager.me.SoundEventOccurred(GameEventType.SHOP_ITEM_BOUGHT);
		if (string.IsNullOrEmpty(item))
			return;
		int sItem = 0;
		if (!int.TryParse(item, out sItem))
			return;
		cubeDataManager.cubeData.Player.BuyPurchaseOption(sItem);
		UIBinding.ShopSetCoins(m_nShopViewIndex, cubeDataManager.cubeData.NetShards);
	}
	
	/// <summary>
	/// "0" mutes and any other integer unmutes; empty or non-numeric input leaves the sound
	/// unchanged. MuteMusic applies the same rule to music.
	/// </summary>
	public void MuteSound(string param)
	{
		int action = 0;
		if (!string.IsNullOrEmpty(param) && int.TryParse(param, out action))
		{
			AudioManager.me.MuteAll(action == 0);
		}
	}
	
	public void MuteMusic(string param)
	{
		int action = 0;
		if (!string.IsNullOrEmpty(param) && int.TryParse(param, out action))
		{
			AudioManager.me.MuteMusic(action == 0);
		}
	}

	public void ExecuteInviteFriends()
	{
		FacebookUnityPlugin.FacebookPluginSendMessage(Strings.LocalisedString(Strings.List.InvitationMessage));
	}

	/// <summary>
	/// Called every Update from TestAutoRegistration. The count drops only on calls where the
	/// session is valid, so the invite goes out on the fifth such call after ShowInviteFriends
	/// started a login.
	/// </summary>
	public void CheckDeferredInviteFriends()
	{
		if (m_nDeferInviteFriends == 0)
			return;
		if (!FacebookUnityPlugin.FacebookPluginIsSessionValid())
			return;
		m_nDeferInviteFriends--;
		if (m_nDeferInviteFriends == 0)
		{
			ExecuteInviteFriends();
		}
	}
	
	public void ShowInviteFriends()
	{
		if (FacebookUnityPlugin.FacebookPluginIsSessionValid())
		{
			ExecuteInviteFriends();
		}
		else
		{
			m_nDeferInviteFriends = 5;
			DoFacebookLogin();
		}
	}

	public void GoToUrlInBrowser(string param)
	{
		Application.OpenURL(param);
	}

	/// <summary>
	/// An invite page link is handled by ShowInviteFriends except in the macOS editor. Any other
	/// link opens a secondary shop view, whose index is kept for DoShopSlideDown and
	/// CloseTopWebview, and the shop count goes up by one.
	/// </summary>
	public void GoToUrl(string param)
	{
		AudioManager.me.SoundEventOccurred(GameEventType.SHOP_ITEM_BOUGHT);
        if (Application.platform != RuntimePlatform.OSXEditor && param.Contains("invite_friends.php"))
        {
            ShowInviteFriends();
        }
        else
        {
            m_nSecondaryShopViewIndex = UIBinding.ActivateShop(cubeDataManager.cubeData.GetOnlineShopURL(param), cubeDataManager.cubeData.NetShards, false, false, true);
            m_nShopsShowing++;
        }
    }

    public void DebugGoToUrl(string param)
    {
        AudioManager.me.SoundEventOccurred(GameEventType.SHOP_ITEM_BOUGHT);
        if (Application.platform != RuntimePlatform.OSXEditor && param.Contains("invite_friends.php"))
        {
            ShowInviteFriends();
        }
        else
        {
            m_nSecondaryShopViewIndex = UIBinding.ActivateShop(param, cubeDataManager.cubeData.NetShards, false, false, true);
            m_nShopsShowing++;
        }
    }

    /// <summary>
    /// Outside the editor this always goes through ShowInviteFriends; the editor opens the invite
    /// URL as a secondary shop view.
    /// </summary>
    public void GoToInviteFriends(string param)
	{
        if (Application.platform != RuntimePlatform.OSXEditor)
        {
            ShowInviteFriends();
        }
        else
        {
            m_nSecondaryShopViewIndex = UIBinding.ActivateShop(cubeDataManager.cubeData.GetInviteFriendsURL(), cubeDataManager.cubeData.NetShards, false, false, true);
			m_nShopsShowing++;
        }
    }
	
	public void RegistrationSuccessful()
	{
	
	}
	
	public void RegistrationFailed()
	{
	
	}

	public void DoneInviting()
	{
	
	}

	public string GetShopURL()
	{
		return cubeDataManager.cubeData.GetShopURL();
	}

	/// <summary>
	/// Builds a perspective matrix turned by nRotate quarter turns (0 to 3). Odd turns invert the
	/// aspect and move the scale terms to the off-diagonal slots, with signs giving 90°, 180° or
	/// 270°. m32 = −1 carries −z into w for the perspective divide. near is doubled before the
	/// depth terms are computed.
	/// </summary>
	static Matrix4x4 PerspectiveProjection(float aspect, float fov, float near, float far, int nRotate)
	{
		if (nRotate % 2 != 0)
			aspect = 1f / aspect;
		
	    fov *= Mathf.Deg2Rad;

	    float cotan = 1f / Mathf.Tan(fov * 0.5f);
		
	    near *= 2;
	    float w = cotan / aspect;
	    float clip = far / (far - near);
	    Matrix4x4 projection = new Matrix4x4();
	    projection.m22 = -clip;
	    projection.m23 = -clip * near; //negated near
	    projection.m32 = -1;
		switch (nRotate)
		{
		case 0:
			{
		    	projection.m00 = w;
		    	projection.m11 = cotan;
			}
			break;
		case 1:
			{
		    	projection.m01 = cotan;
		    	projection.m10 = -w;
			}
			break;
		case 2:
			{
	    		projection.m00 = -w;
	    		projection.m11 = -cotan;
	    	}
			break;
		
		case 3:
			{
	    		projection.m01 = -cotan;
	    		projection.m10 = w;
			}
			break;
		}
	    return projection;
	}

	public static void CompensateForDeviceOrientation()
	{
	}

	public void ExecuteOrientationChange()
	{
	}

	/// <summary>
	/// Scans the camera's matrix and position for NaN or infinity. A bad value only sets
	/// m_bDisableNaNChecks, which makes later calls return at once.
	/// </summary>
	void CheckCameraForNaN(string caughtAt)
	{
		if (m_bDisableNaNChecks)
			return;
		Matrix4x4 m = Camera.main.transform.localToWorldMatrix;
		for (int i = 0; i < 16; i++)
		{
			if (float.IsNaN(m[i]) || float.IsInfinity(m[i]))
			{
				m_bDisableNaNChecks = true;
			}
		}
		if (float.IsNaN(cameraTransform.position.x) ||
			float.IsNaN(cameraTransform.position.y) ||
			float.IsNaN(cameraTransform.position.z) ||
			float.IsInfinity(cameraTransform.position.x) ||
			float.IsInfinity(cameraTransform.position.y) ||
			float.IsInfinity(cameraTransform.position.z))
		{
			m_bDisableNaNChecks = true;
		}
	}

	/// <summary>
	/// Runs first in LateUpdate. If any matrix entry is NaN or infinite, the camera moves to (2, 0,
	/// 0) and faces the origin with +z as up, so the rest of the frame works from finite values.
	/// </summary>
	void CheckAndFixCameraNaN()
	{
		Matrix4x4 m = Camera.main.transform.localToWorldMatrix;
		for (int i = 0; i < 16; i++)
		{
			if (float.IsNaN(m[i]) || float.IsInfinity(m[i]))
			{
				Camera.main.transform.position = new Vector3(2f, 0f, 0f);
				Camera.main.transform.LookAt(Vector3.zero, new Vector3(0f, 0f, 1f));
				return;
			}
		}
	}

    /// <summary>
    /// Sets the flag before starting the whiteout, so ProcessGameOverWhenBloomed resets the scene
    /// when the fade peaks. GameOverProcessed stays false until then.
    /// </summary>
    public void OnGameOver()
    {
        m_processGameOverWhenBloomed = true;
        DimensionChangeSfx();
    }

    void LateUpdate()
    {
		// Camera repair and badger animation run even while the debug panel is open; everything
		// after the debug check is skipped and state is forced back to None.
		CheckAndFixCameraNaN();

		UpdateGolderBadgers();

        if (debugManager.open)
        {
            state = State.None;
            return;
        }


        if (shouldOrient)
        {
			// Rotation progress follows camera distance: t = (z − Lod4Distance) /
			// distLod4RotStart, floored at 0. For example, 3 units beyond Lod4 at the start and
			// 1.5 now gives t = 0.5, so the rotation is set to 0.5; at or inside Lod4Distance it
			// is 1.
			if (shouldOrientProgByLod4Dist)
			{
				float lod4d = viewData.Lod4Distance();
				float v = cameraTransform.position.z;
				float t = Mathf.Max(0f, (v - lod4d) / distLod4RotStart);
				cubeDataManager.SetRotation(1f - t);
			}
			else
			{
	            // Otherwise progress speeds up each frame: rotVel grows by 0.005, or by 0.005 ×
	            // min(10, 1.5 × the last positive manual zoom amount) on the frame after such a
	            // zoom, which is then consumed.
	            cubeDataManager.SetRotation(rotProg);
	            float ADD_VEL = 0.005f;
	            if (lastZoomAmount > 0)
	            {
	                ADD_VEL *= Mathf.Min(10, lastZoomAmount * 1.5f);
	                lastZoomAmount = 0;
	            }
	            rotProg += rotVel;
	            rotVel += ADD_VEL;
			}
        }

        // Outside manual zoom, leftover pinch and twist from InputExtension are still applied and
        // decay by ×0.6 and ×0.75 each frame, so the camera coasts after the fingers lift. The z
        // move is pulled back by whatever ClampToZLimits reports.
        if (state != State.ManualZoom)
        {
            Vector3 origin = cameraTransform.position;
            origin.z += InputExtension.lastPinchAmount;
            origin.z -= InputExtension.ClampToZLimits(this, origin);
            cameraTransform.position = origin;
            cameraTransform.RotateAround(Vector3.forward, InputExtension.lastRotateAmount);
            InputExtension.lastRotateAmount *= 0.75f;
            InputExtension.lastPinchAmount *= 0.6f;
        }

        // At Lod4 or during any zoom, drag momentum is discarded and the camera is only clamped to
        // the cube. The else branch can therefore run only in State.None outside Lod4, where it
        // applies and decays the drag momentum.
        if (lodState == LodState.Lod4 || state == State.AutoZooming || state == State.ManualZoom || state == State.CustomAutoZooming)
        {
            InputExtension.lastDragAmount = Vector3.zero;
            Vector3 orig = cameraTransform.position;
            GridHelper.ClampToCube(ref orig, viewData.DistanceFromCube, myCamera);
            cameraTransform.position = orig;
        }
        else if (state != State.ManualZoom && state != State.CustomAutoZooming && state != State.AutoZooming && state != State.Swipe)
        {
            float friction = Mathf.Lerp(minFriction, maxFriction, viewData.DistanceFromCube * 0.1f);
            Vector3 orig = cameraTransform.position + InputExtension.lastDragAmount;
            GridHelper.ClampToCube(ref orig, viewData.DistanceFromCube, myCamera);
            cameraTransform.position = orig;

            InputExtension.lastDragAmount *= friction;
        }

        // The LOD is recomputed after the camera moves this frame, so the interest registration
        // below matches where the camera now is.
        lodState = viewData.UpdateView();
        if (lastLodState != lodState)
        {
            // Leaving Lod4 re-parents the cubelet meshes and scroll texture under the current
            // face. Leaving Lod1 for anything other than Lod0 ends tap mode and raises the leave
            // event.
            if (lastLodState == LodState.Lod4)
            {
                cubletMeshManager.SetParent(viewData.cubeFace.transform);
                scrollTexture.SetParent(viewData.cubeFace.transform);
            }
            else if (lastLodState == LodState.Lod1 && lodState != LodState.Lod0)
            {
                lastActionWasCubeletTap = false;
                lastActionWasCubeletTapForDrag = false;
                if (OnLeavingLod1OrLaunch != null)
                {
                    OnLeavingLod1OrLaunch(GameEventType.LEAVINGLOD1ANDLAUNCH);
                }
            }

			cubletMeshManager.OnLodChange(lodState);
			scrollTexture.OnLodChange(lodState);
        }

        if (nearestCubeHelper != null)
        {
            nearestCubeHelper.CustomUpdate(viewData, lodState);
        }

        // Data interest narrows with zoom: the whole cube at Lod4, one face at Lod2, and for any
        // other LOD the visible row and column window of the current face. Cubelet meshes are
        // updated only at Lod0.
        switch (lodState)
        {
            case LodState.Lod4:
                cubeDataManager.cubeData.RegisterInterestInWholeCube();
                break;
			case LodState.Lod2:
				cubeDataManager.cubeData.RegisterInterestInFace(viewData.iFaceIndex);
				break;
            default:
                if (lodState == LodState.Lod0)
                {
                    cubletMeshManager.CustomUpdate();
                    scrollTexture.CustomUpdate();
                }
                else
                {
                    scrollTexture.CustomUpdate();
                }

                Rectangle faceWindow = new Rectangle(viewData.localBLCol, viewData.localBLRow,
                                                                 viewData.cols, viewData.rows);
                cubeDataManager.cubeData.RegisterInterestInRegion(viewData.iFaceIndex, faceWindow);
                break;
        }


        cubeDataManager.cubeData.Update();

        if (!m_bShowingWelcome)
			CheckForAutoTapperBonusDisplay();

		ProjectedEndTime ce = cubeDataManager.cubeData.ProjectedEndTime;

		// On the first game-over frame the wall text loses its padding and allocations, then after
		// the end-time update it switches to a transparent shader without depth test at half
		// alpha. The end-time and Twitter feed updates then run every frame.
		if (GameOverProcessed)
        {
            if (!gameOverProcessedOnce)
            {
                cubeDataManager.wallTextManager.wallPadding = 0f;
                if (cubeDataManager.wallTextManager.m_bInitedPet)
                    cubeDataManager.wallTextManager.DeallocPet();
                if (cubeDataManager.wallTextManager.m_bInitedString)
                    cubeDataManager.wallTextManager.DeallocString();
                cubeDataManager.wallTextManager.m_currentString = string.Empty;
            }
			cubeDataManager.wallTextManager.UpdateEndTime(cubeDataManager.cubeData.WallText, ce.Display, ce.Days, ce.Hours, ce.Minutes, ce.Seconds);
            cubeDataManager.wallTwitterManager.UpdateTwitterFeed(cubeDataManager.cubeData.GetTwitterMessages());
            if (!gameOverProcessedOnce)
            {
                cubeDataManager.wallTextManager.SetShader(ShaderManager.m_ztestOffTransparentColored);
                cubeDataManager.wallTextManager.SetAlpha(0.5f);
            }
            gameOverProcessedOnce = true;
        }
        else
        {
			cubeDataManager.wallTextManager.UpdateEndTime(cubeDataManager.cubeData.WallText, ce.Display, ce.Days, ce.Hours, ce.Minutes, ce.Seconds);
        }

        cubeDataManager.OnLodChange(lodState);

        lastLodState = lodState;

		// A deferred ClearState(EndOfFrame) takes effect here, after this frame's camera work has
		// used the old state.
		switch (clearAction)
		{
			case ClearType.EndOfFrame:
			{
				state = State.None;
				clearAction = ClearType.None;
				break;
			}
		}

		if (InputExtension.clearFrame <= Time.frameCount)
		{
			InputExtension.lastFrameWasMultiPinch = false;
		}

		if (lastActionWasCubeletTapForDrag && Time.frameCount - lastCubeTapFrame > frameResetToDragMode)
		{
			lastActionWasCubeletTapForDrag = false;
		}

		// Records this frame's tap count only if InputExtension saw taps on this exact frame,
		// otherwise 0, so the window always advances one slot per frame.
		if (InputExtension.lastTapFrame == Time.frameCount)
		{
			AddTapTracker(InputExtension.numTapsLastFrame);
		}
		else
		{
			AddTapTracker(0);
		}
	}

	/// <summary>
	/// The first four calls fill slots 0 to 3. After that, each call shifts slots 1 to 4 down by
	/// one, writes the new amount into slot 4 and recomputes averageTapCount, which is 0 on every
	/// call before the window is full.
	/// </summary>
	private void AddTapTracker(int amount)
	{
		averageTapCount = 0;
		if (lastInputCountIndex < lastFrameTaps.Length - 1)
		{
			lastFrameTaps[lastInputCountIndex] = amount;
			lastInputCountIndex++;
		}
		else
		{
			for (int i = 0; i < lastInputCountIndex; i++)
			{
				int currentValue = lastFrameTaps[i + 1];
				lastFrameTaps[i] = currentValue;
			}
			lastFrameTaps[lastInputCountIndex] = amount;
			averageTapCount = GetAverageTapCount();
		}
	}

	/// <summary>
	/// Sums slots from start up to but not including slot 4. The number summed grows with frame
	/// rate: at 30 fps, (int)(4 × 30 / 25) = 4 gives start 0 and four slots, while at 12.5 fps the
	/// value 2 gives start 2 and two slots. The result is a sum, not a mean.
	/// </summary>
	private int GetAverageTapCount()
	{
		int start = lastInputCountIndex - Mathf.Clamp((int)(lastInputCountIndex * ((1f / Time.deltaTime) / 25f)), 0, lastInputCountIndex);
		int count = 0;
		for (int i = start; i < lastInputCountIndex; i++)
		{
			count += lastFrameTaps[i];
		}
		return count;
	}

	/// <summary>
	/// m_nShopsShowing counts open shop views: 1 for the main view (m_nShopViewIndex) and more for
	/// secondary views (m_nSecondaryShopViewIndex). An index of −1 means that view is closed.
	/// </summary>
	private int m_nShopsShowing = 0;
	private int m_nShopViewIndex;
	private int m_nSecondaryShopViewIndex;

	public bool ShowingShop()
	{
		return m_nShopsShowing > 0;
	}
	
	/// <summary>
	/// Builds the JavaScript that initialises a freshly loaded shop page: coins, inventory, mute
	/// states, network and login status, consumable and IAP data and unlock bits. Enhanced stats
	/// count as unlocked for one day after the stored purchase time. showGodus is true when the
	/// shop was last opened over a day ago and not dismissed.
	/// </summary>
	public string GenerateShopJavascript()
	{
		string script = "setUpShop(" + cubeDataManager.cubeData.NetShards + ", " + cubeDataManager.cubeData.Player.GetInventoryString() + ", " + AudioManager.me.AllMuted.ToString().ToLower() + ", " + AudioManager.me.MusicMuted.ToString().ToLower() + ", " + false.ToString().ToLower() + ", " + IsNetworkReachable().ToString().ToLower() + ", " + (!cubeDataManager.cubeData.Facebook.IsLoggedInAsGuest).ToString().ToLower() + ");";

        script += "setIsAndroid(true);";

        script += "EnableAutoChiselConsumables(" + cubeDataManager.cubeData.EnableAutoChiselConsumables.ToString().ToLower() + ");";
        script += "setIAP(" + cubeDataManager.cubeData.GetIAPJSON() + ");";

		script += "setUnlocks(" + cubeDataManager.GetShopUnlocks().ToString() + ");";
		script += "setEnhancedStatsUnlocked(" + (cubeDataManager.GetLastTimeStatsWereBought().AddDays(1) > DateTime.Now).ToString().ToLower() + ");";

		script += "showGodus(" + (cubeDataManager.GetLastTimeShopWasOpened().AddDays(1) < DateTime.Now && !cubeDataManager.GetGodusDismissed()).ToString().ToLower() + ");";
		return script;
	}

	/// <summary>
	/// Loads the info page by swapping shop.html for info.html in the shop URL. It opens in a
	/// browser in the macOS editor, otherwise as the main shop view unless another web view is
	/// active, and it sets the shop count to 1.
	/// </summary>
	public void ShowGameInfo()
	{
		string sURL = cubeDataManager.cubeData.GetShopURL();
		sURL = sURL.Replace("shop.html", "info.html");
        if (Application.platform == RuntimePlatform.OSXEditor)
        {
            Application.OpenURL(sURL);
        }
        else
        {
            if (!WebViewActive)
            {
                m_nShopViewIndex = UIBinding.ActivateShop(sURL, cubeDataManager.cubeData.NetShards, AudioManager.me.AllMuted, AudioManager.me.MusicMuted, false);
                System.GC.Collect();
                UIBinding.ShopRunJavascript(m_nShopViewIndex, GenerateShopJavascript());
                m_nShopsShowing = 1;
            }
        }
    }

    /// <summary>
    /// Outside the editor the shop is not opened here: SetWhiteoutForShop fades to white first and
    /// calls BringUpShopPostFade when the fade completes, or at once if already white.
    /// </summary>
    public void BringUpShop()
	{
		string sURL = cubeDataManager.cubeData.GetShopURL();
        if (Application.platform == RuntimePlatform.OSXEditor)
        {
            Application.OpenURL(sURL);
        }
        else
        {
            if (!WebViewActive)
            {
                SetWhiteoutForShop(true, 2f); // and get round to doing actual open after fade
            }
        }
	}

    public void BringUpShopPostFade()
    {
		// Does nothing if a shop is already counted as open, so a repeated fade completion cannot
		// open a second main view.
		if(!ShowingShop())
		{
        	string sURL = cubeDataManager.cubeData.GetShopURL();

			bool bFadeIn = true;
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				bFadeIn = false;
				string[] elements = iPhoneSettings.systemVersion.Split('.');
				int s = 0;
				if (int.TryParse(elements[0], out s))
				{
					bFadeIn = s >= 5;
				}
			}
        	m_nShopViewIndex = UIBinding.ActivateShop(sURL, cubeDataManager.cubeData.NetShards, AudioManager.me.AllMuted, AudioManager.me.MusicMuted, false);
        	System.GC.Collect();
        	UIBinding.ShopRunJavascript(m_nShopViewIndex, GenerateShopJavascript());
			// The stored open time moves forward only once a day has passed, which is what
			// GenerateShopJavascript tests for showGodus on the next open.
			if (cubeDataManager.GetLastTimeShopWasOpened().AddDays(1) < DateTime.Now)
			{
				cubeDataManager.SetLastTimeShopWasOpened(DateTime.Now); // set even if godus is dismissed, force to reappear at least one per day on open
			}
        	m_nShopsShowing = 1;
		}
    }
	
	/// <summary>
	/// Decrements only while the count is positive, so extra close notifications cannot push it
	/// below zero.
	/// </summary>
	public void ShopClosed(string param)
	{
		if (ShowingShop())
			m_nShopsShowing--;
	}

	/// <summary>
	/// Closes the secondary view first when more than one shop is counted, then the main view,
	/// lowering the count once for each. The main index is reset to −1 even if it was already
	/// closed.
	/// </summary>
	public void DoShopSlideDown()
	{
		if (m_nShopsShowing > 1 && m_nSecondaryShopViewIndex != -1)
		{
			UIBinding.ShopSlideDown(m_nSecondaryShopViewIndex);
			m_nSecondaryShopViewIndex = -1;
			ShopClosed(string.Empty);
		}
		if (m_nShopViewIndex != -1)
		{
			UIBinding.ShopSlideDown(m_nShopViewIndex);
		}
		m_nShopViewIndex = -1;
		ShopClosed(string.Empty);
	}

	/// <summary>
	/// Closes only the top-most view: the secondary view when more than one shop is open, otherwise
	/// the main view.
	/// </summary>
	public void CloseTopWebview(string p)
	{
		if (m_nShopsShowing > 1 && m_nSecondaryShopViewIndex != -1)
		{
			UIBinding.ShopSlideDown(m_nSecondaryShopViewIndex);
			m_nSecondaryShopViewIndex = -1;
			ShopClosed(string.Empty);
		}
		else if (m_nShopsShowing > 0 && m_nShopViewIndex != -1)
		{
			UIBinding.ShopSlideDown(m_nShopViewIndex);
			m_nShopViewIndex = -1;
			ShopClosed(string.Empty);
		}
	}

	public void MuteButtonPressed(string param)
	{
		AudioManager.me.MuteAll(!AudioManager.me.AllMuted);
	}
	
	public void MuteMusicButtonPressed(string param)
	{
		AudioManager.me.MuteMusic(!AudioManager.me.MusicMuted);
	}

	public void HomeButtonPressed(string param)
	{
		UIBinding.ShopLoadURL(m_nShopViewIndex, cubeDataManager.cubeData.GetShopURL());
	}
	
	/// <summary>
	/// The warning text changes when offline. A dialog result of 1 confirms at once; otherwise the
	/// dialog is given ConfirmLogout on GameManager as its callback.
	/// </summary>
	public void LogoutButtonPressed(string param)
	{
		string check = Strings.LocalisedString(Strings.List.LogOutCheck);
		if (!IsNetworkReachable())
			check = Strings.LocalisedString(Strings.List.LogOutNetworkUnreachableCheck);
		if (UIBinding.ActivateYesNoDialog(Strings.LocalisedString(Strings.List.LogOut),check,"GameManager", "ConfirmLogout") == 1)
		{
			ConfirmLogout(string.Empty);
		}
	}

	/// <summary>
	/// Seconds for which TestAutoRegistration suspends automatic registration. Closing a web view
	/// mid-registration sets it to 1 second, and closing the debug view sets it to 300.
	/// </summary>
	private float m_fPauseAutoRegistration;
	private int m_nWebViewOpenCount = 0;
	private bool bDoRegistration;
	private bool bRestartRequiredShown;

	/// <summary>
	/// A web view closing during a registration attempt abandons it and pauses auto-registration
	/// briefly. A "shop" view lowers the count and clears the main index, then ShopClosed lowers it
	/// once more if the count is still positive. A "debug" view also closes the welcome screen and
	/// changes the splash state. Time scale is restored in all cases.
	/// </summary>
	public void WebViewClosed(string param)
	{
		if (cubeDataManager.cubeData.RegistrationAttemptInProgress())
		{
			cubeDataManager.cubeData.AbandonRegistration();
			m_fPauseAutoRegistration = 1;
		}
		if (param == "shop")
		{
			m_nShopsShowing--;
			m_nShopViewIndex = -1;
		}
		if (param == "debug")
		{
			m_fPauseAutoRegistration = 300;
			CloseWelcomeScreen();
			SplashScreenManager.me.changeState(false);
		}
		if (param == "shop" && ShowingShop())
			ShopClosed(string.Empty);
		Time.timeScale = cachedTimeScale;
	}

	/// <summary>
	/// Time is frozen only for the first open view; m_nWebViewOpenCount is decremented in
	/// WebViewFinished and time resumes when it returns to 0. An empty param marks a general web
	/// view active, which blocks shop and registration views from opening.
	/// </summary>
	public void WebViewOpened(string param)
	{
		if (m_nWebViewOpenCount == 0)
		{
			Time.timeScale = 0;
		}
		m_nWebViewOpenCount++;
		if (param == string.Empty)
		{
			WebViewActive = true;
		}
	}

	/// <summary>
	/// Speed 200000 per second makes the screen white practically at once while the view animates
	/// out.
	/// </summary>
	public void WebViewFinishing(string param)
	{
		SetWhiteout(true, 200000);
	}

	/// <summary>
	/// An empty param ends the general web view. Any other param closes the error screen if one is
	/// showing, otherwise the welcome screen. The final call fades back from white at speed 2 after
	/// a 0.2 s delay, replacing the earlier whiteout settings.
	/// </summary>
	public void WebViewFinished(string param)
	{
		UIBinding.SetAutoRotate(false);
		HUDScript.ResetDeviceOrientation();
		if (param == string.Empty)
		{
			WebViewActive = false;
		}
		else
		{
			if (m_bShowingErrorScreen)
			{
				m_bShowingErrorScreen = false;
				SetWhiteout(false, 2);
			}
			else if (m_bShowingWelcome)
			{
				m_bShowingWelcome = false;
				SetWhiteout(false, 2);
			}
		}
		m_nWebViewOpenCount--;
		if (m_nWebViewOpenCount == 0)
		{
			Time.timeScale = cachedTimeScale;
		}
		SetWhiteout(false, 2, 0.2f); // fade back in, 0.2s delay
	}

	/// <summary>
	/// Saves persistent data, tap packets, PlayerPrefs and memory-mapped data in that order.
	/// </summary>
	public void FlushData()
	{
		cubeDataManager.cubeData.ExecutePersistentDataSave();
		cubeDataManager.cubeData.SyncFlushTapPacketsToDisk();
		PlayerPrefs.Save();
		MMapData.SyncAll();
	}

	public void RestartApp(string param)
	{
		FlushData();
		UIBinding.FlagAppUpdate();
	}

	/// <summary>
	/// Adds this session's play time to the total and stores it, with the UTC end time that
	/// OnApplicationPause compares on resume, before flushing everything. Player items are saved
	/// only for registered players.
	/// </summary>
	private void CloseCurrentSession()
	{
		if (cubeDataManager.cubeData.RegisteredPlayer())
			cubeDataManager.cubeData.Player.SaveItems();
		float playTime = SessionPlayTime();
		m_fTotalPlayTime += playTime;

		PlayerPrefs.SetFloat("TotalPlayTime", m_fTotalPlayTime);
		DateTime sessionEnd = DateTime.UtcNow;
		PlayerPrefs.SetString("SessionEndTime", sessionEnd.ToString());

		FlushData();
	}

	public void QuitApp(string param)
	{
		CloseCurrentSession();
		UIBinding.FlagAppUpdate();
	}

	/// <summary>
	/// Chooses a suffix by language. In English the tens digit decides teens, so 11, 12 and 13 take
	/// "th", 22 becomes "22nd" and 101 becomes "101st". French uses "er" only for 1. The number is
	/// formatted with the current culture's group separators, for example "1,001st".
	/// </summary>
	public static string NumberToOrdinal(int n)
	{
		string suffix = string.Empty;
		
		if (Language() == GameLanguage.Spanish || Language() == GameLanguage.Portuguese)
		{
			suffix = "ª";
		}
		if (Language() == GameLanguage.Italian)
		{
			suffix = "ª";
		}
		else if (Language() == GameLanguage.German || Language() == GameLanguage.Danish)
		{
			suffix = ".";
		}
		else if (Language() == GameLanguage.Dutch)
		{
			suffix = "e";
		}
		else if (Language() == GameLanguage.French)
		{
			if (n == 1)
			{
				suffix = "er";
			}
			else
			{
				suffix = "e";
			}
		}
		else if (Language() == GameLanguage.English)
		{
			suffix = "th";
			int lastDigit = n % 10;
			int last2Digits = (n / 10) % 10;
			if (last2Digits != 1) // not a teen
			{
				if (lastDigit == 1)
				{
					suffix = "st";
				}
				if (lastDigit == 2)
				{
					suffix = "nd";
				}
				if (lastDigit == 3)
				{
					suffix = "rd";
				}
			}
		}
		return n.ToString("n0") + suffix;
		
	}

	public void FacebookLoginComplete(string res)
	{
	}

	public void FacebookLogout()
	{
		FacebookUnityPlugin.FacebookPluginLogout();
	}

	bool m_bFacebookTokenSent = false;
	bool waitingToSendToken;
	int androidAccessTokenDuration;

	bool m_bExecutingFacebookRegistration = false;
	bool m_bCancelledFacebookRegistration = false;
	bool m_bTokenSent = false;

	/// <summary>
	/// Clears placed items, resets the registration flags and login timer, logs the cube data out,
	/// starts a new non-automatic registration and restarts the splash. m_UserBegunFacebookLogin
	/// makes the next ContinueFacebookRegistration call start the plugin with the game's own app
	/// ID.
	/// </summary>
	public void BeginFacebookRegistration()
	{
		if(toolManager != null)
			toolManager.RemoveAllPlacedItems();
		
		m_bExecutingFacebookRegistration = true;
		m_bCancelledFacebookRegistration = false;
		m_bFacebookTokenSent = false;
		m_fTimeUntilNextLogin = 0;
		
		cubeDataManager.cubeData.Logout();
		cubeDataManager.cubeData.AttemptRegistration(false);

		SplashScreenManager.me.restartSplash();

		m_UserBegunFacebookLogin = true;
	}

	public void CloseShopAndBeginFacebookRegistrationCb(string s)
	{
		DoShopSlideDown();
		DoFacebookLogout();
		BeginFacebookRegistration();
	}

	public void BeginFacebookRegistrationCb(string s)
	{
		BeginFacebookRegistration();
	}


	/// <summary>
	/// Returns false only when no Facebook registration is running. Otherwise it returns true, even
	/// on the call that finishes or abandons the registration, so TestAutoRegistration skips its
	/// remaining steps for that frame.
	/// </summary>
	bool ContinueFacebookRegistration()
	{
		if (!m_bExecutingFacebookRegistration)
			return false;
		
		if (cubeDataManager.cubeData.GetFacebookRegistrationParameters() != null)
		{
			if (Application.platform != RuntimePlatform.OSXEditor)
			{
				// First pass after a user-started login: start the plugin with the game's app ID
				// and show the login dialog if there is no valid session. Later passes wait for a
				// valid session or a cancellation.
				if (m_UserBegunFacebookLogin)
				{
                    FacebookUnityPlugin.FacebookPluginStartFacebook(cubeDataManager.cubeData.Facebook.FacebookAppId);

                    if (!FacebookUnityPlugin.FacebookPluginIsSessionValid())
                    {
                        DoFacebookLogin(); // so that user can choose which account to authorise against
                    }
                    m_UserBegunFacebookLogin = false;
				}
				else
				{
                    FacebookUnityPlugin.FacebookPluginStartFacebook(cubeDataManager.cubeData.GetFacebookRegistrationParameters().AppId);

					if (FacebookUnityPlugin.FacebookPluginIsSessionValid())
					{
						// if the session is valid, and not token has been sent, then that means
						// we've just crossed from logged out with no authorisation to logged in
						// with authorisation from the user
						
						// Tell server about it so it can log us in, or sign us up if we don't already have an account
						
						if (!m_bFacebookTokenSent)
						{
							string facebookToken = FacebookUnityPlugin.FacebookPluginGetFacebookTokenString();
							int tokenDuration = FacebookUnityPlugin.FacebookPluginGetFacebookTokenDuration();
							cubeDataManager.cubeData.Facebook.SendFBTokenToServer(facebookToken);
							m_bFacebookTokenSent = true;
						}
						m_bExecutingFacebookRegistration = false;
					}
					else if (FacebookUnityPlugin.FacebookPluginLoginCancelled() || m_bCancelledFacebookRegistration)
					{
						m_bExecutingFacebookRegistration = false;
						cubeDataManager.cubeData.AbandonRegistration();
					}
				}				
			}
			else
			{
				// In the macOS editor a non-guest registration opens the server-side URL in a
				// browser and is marked complete at once; a guest registration keeps waiting.
				string registrationURL = cubeDataManager.cubeData.GetFacebookRegistrationParameters().ServerSideURL;
				if(Application.platform == RuntimePlatform.OSXEditor) 
				{
                    if (!cubeDataManager.cubeData.GetFacebookRegistrationParameters().Guest)
                    {
                        Application.OpenURL(registrationURL);
                        cubeDataManager.cubeData.Facebook.ServerSideAuthenticationCompleted();
                        m_bExecutingFacebookRegistration = false;
                    }
                }
				else
				{
					if (!WebViewActive)
					{
						m_nRegistrationViewIndex = UIBinding.ActivateRegistration(registrationURL);
						m_bShowingRegistration = true;
						if (m_bShowingWelcome)
						{
							UIBinding.RestrictRegistrationView(m_nRegistrationViewIndex, true);
						}
						m_bExecutingFacebookRegistration = false;
					}
				}
			}
		}
		return true;
	}
	
	void DoFacebookLogout()
	{
		if(toolManager != null)
			toolManager.RemoveAllPlacedItems();
		
		FacebookUnityPlugin.FacebookPluginLogout();
	}
	
	/// <summary>
	/// Removes placed items, restarts the plugin with the game's app ID, then requests login with
	/// the configured permission scope.
	/// </summary>
	void DoFacebookLogin()
	{
		if(toolManager != null)
			toolManager.RemoveAllPlacedItems();
		
		FacebookUnityPlugin.FacebookPluginStartFacebook(cubeDataManager.cubeData.Facebook.FacebookAppId);

		// Now call the FB API and ask it to log us in
		FacebookUnityPlugin.FacebookPluginLogin(cubeDataManager.cubeData.Facebook.FacebookScope);
	}
	
	float m_fTimeUntilNextLogin = 0;

	int m_nRegistrationViewIndex;
	
	bool m_bWelcomeScreenNeedsPlayers = true;
	
	/// <summary>
	/// Runs every Update, in this order: deferred invites, player-count injection, error-screen
	/// handling (which returns), Facebook registration (which returns while active), welcome-screen
	/// polling, forced restart, iOS plugin restart, the pause countdown (which returns), and then
	/// automatic registration.
	/// </summary>
	private void TestAutoRegistration()
	{
		CheckDeferredInviteFriends();

		// Waits until the count is known (not −1) and the page's playerNumber variable reads
		// "ready", then writes the ordinal into it once.
		if (m_bWelcomeScreenNeedsPlayers && m_bShowingInitialWelcomeScreen && m_bShowingWelcome && cubeDataManager != null && cubeDataManager.cubeData != null)
		{
			int playerCount = cubeDataManager.cubeData.PlayerCount;
			if (playerCount != -1)
			{
				// Earliest point that we can inject it
				string response = UIBinding.RunJavaScript(m_nWelcomeScreenWebView, "playerNumber;");
				if (response == "ready")
				{
					string playerString = "playerNumber = \"" + NumberToOrdinal(playerCount) + "\";";
					UIBinding.RunJavaScript(m_nWelcomeScreenWebView, playerString);
					m_bWelcomeScreenNeedsPlayers = false;
				}
			}
		}
		
		// While an error screen is up nothing else in this method runs. An Offline screen closes
		// once the network is reachable; a registration error screen stays until the user closes
		// it.
		if (m_bShowingErrorScreen)
		{
			switch (m_ErrorScreenCause)
			{
            case ErrorCause.Offline:
                {
                    if (IsNetworkReachable())
                    {
                        CloseErrorScreen();
                    }
                }
                break;
			case ErrorCause.RegistrationError:
                break;
			}
			return;
		} 
		
		if (ContinueFacebookRegistration())
			return;

		bool bWelcomeScreenWouldHaveExitedIfRegistrationWereAcceptedInstantly = true;

		if (m_bShowingWelcome)
		{
			// Poll to check state of welcome screen
			bWelcomeScreenWouldHaveExitedIfRegistrationWereAcceptedInstantly = false;
			
			// The first-visit page counts as finished at stage "4", and the returning-visit page
			// when autoFadeOut reads "2". Only then is the registration view unrestricted and the
			// close timer allowed to run.
			if (m_bShowingInitialWelcomeScreen)
			{
				bWelcomeScreenWouldHaveExitedIfRegistrationWereAcceptedInstantly = UIBinding.RunJavaScript(m_nWelcomeScreenWebView, "stage") == "4";
				// Polling here allows us to feed in player count when welcome screen is part way through, as long as we have
				// a valid number before stage 5
			}
			else
			{
				bWelcomeScreenWouldHaveExitedIfRegistrationWereAcceptedInstantly = UIBinding.RunJavaScript(m_nWelcomeScreenWebView, "autoFadeOut") == "2";
			}
			
			if (bWelcomeScreenWouldHaveExitedIfRegistrationWereAcceptedInstantly)
			{
				if (m_bShowingRegistration)
				{
					if (Application.platform != RuntimePlatform.OSXEditor)
					{
						UIBinding.RestrictRegistrationView(m_nRegistrationViewIndex, false);
					}
					m_bShowingRegistration = false;
				}
				
				// The timer accumulates only while loading has finished and the cube is ready or
				// has timed out, so the welcome screen closes fWelcomeScreenTimeout seconds after
				// both conditions start to hold.
				if (SplashScreenManager.me.FinishedLoading() && cubeDataManager != null && cubeDataManager.cubeData != null)
				{
					if (cubeDataManager.cubeData.ReadyToPlay() == CubeManager.READY_STATE.READY_STATE_TIMEOUT ||
						cubeDataManager.cubeData.ReadyToPlay() == CubeManager.READY_STATE.READY_STATE_HAVE_TEXTURES)
					{
						// Only allow it to be closed if server has accepted an action
						fWelcomeScreenTimer += Time.deltaTime;
						if (fWelcomeScreenTimer > fWelcomeScreenTimeout)
						{
							CloseWelcomeScreen();
						}
					}
				}
			}
		}

		// Restarts at most once per instance when the cube data asks for a reset; RestartApp
		// flushes data before flagging the update.
		if (!string.IsNullOrEmpty(cubeDataManager.cubeData.GameResetRequired) && !bRestartRequiredShown)
		{
			bRestartRequiredShown = true;
			string body = Strings.LocalisedString(Strings.List.RestartRequiredReason) + cubeDataManager.cubeData.GameResetRequired;
			RestartApp(string.Empty);
		}

		if (Application.platform != RuntimePlatform.OSXEditor && cubeDataManager != null &&
		    cubeDataManager.cubeData != null && cubeDataManager.cubeData.RegisteredPlayer() && Application.platform == RuntimePlatform.IPhonePlayer)
		{
			// call Start each time - if it's being called then it should deal internally with the fact that the session already exists
			// (important)
			// on iOS, if this is not called, then we can't login with Facebook, out, and then back into the game, because the FacebookAppID reverts to a default one
            FacebookUnityPlugin.FacebookPluginStartFacebook(cubeDataManager.cubeData.Facebook.FacebookAppId);
        }
		
		// While the pause runs, automatic registration and the welcome flag write are both skipped
		// for that frame.
		if (m_fPauseAutoRegistration > 0)
		{
			m_fPauseAutoRegistration -= Time.deltaTime;
			return;
		}
		
		// Registration starts only once network status has been reported (not Unknown). If the
		// network is reachable it starts automatically and re-arms token sending; otherwise the
		// offline error screen is shown, which the early return above then polls.
		if (!cubeDataManager.cubeData.RegisteredPlayer() && !cubeDataManager.cubeData.RegistrationAttemptInProgress() && networkConnectionStatus != NetworkStatus.Unknown)
		{
			if (IsNetworkReachable())
			{
				cubeDataManager.cubeData.AttemptRegistration(true);
				m_bFacebookTokenSent = false;
			}
			else
			{
				ShowErrorScreen(ErrorCause.Offline, Strings.LocalisedString(Strings.List.ConnectionError));
			}
		}

		// The first-visit flag is saved only once the player is registered and the page has
		// reached its last stage, so a visit cut short shows the first-visit page again.
		if (m_bShowingInitialWelcomeScreen && cubeDataManager.cubeData.RegisteredPlayer() && bWelcomeScreenWouldHaveExitedIfRegistrationWereAcceptedInstantly)
		{
			PlayerPrefs.SetInt("haveShownWelcomeMessage", 1);
		}
	}
	
	void CheckNotifications()
	{
		if (!m_bTokenSent)
		{
		}
	}

	private Vector2 m_leftStick = Vector2.zero;
	private Vector2 m_rightStick = Vector2.zero;

	private void GetSecondaryTouchInputNoPhases()
	{
		if (AndroidInput.secondaryTouchEnabled)
		{
			int touchCount = AndroidInput.touchCountSecondary;
			if (touchCount == 0)
			{
				m_leftStick = Vector2.zero;
				m_rightStick = Vector2.zero;
			}
			for (int i = 0; i < touchCount; i++)
			{
				Touch touch = AndroidInput.GetSecondaryTouch(i);
				Vector2 touchPosition = touch.position;
			}
		}
	}

	public void CloseableWebViewFinishedLoading(string param)
	{
		cubeDataManager.cubeData.ResetDeviceMetaTimer();
	}

	public void OnApplicationFocus(bool focus)
	{
		FacebookUnityPlugin.OnApplicationFocus(focus);
	}

	void Update()
	{
		AndroidUIBinding.Update();

		// A pending Android receipt is processed once: verifying stays true so later frames skip
		// it, and IAPSendOnTransactionReceipt sets verified through ClearReceiptProcessing.
		if (AndroidCubeData.verifyable != null && !AndroidCubeData.verifying)
		{
			Debug.Log("IAP sending verification code back to our server.");
			AndroidCubeData.verifying = true;
			IAPSendOnTransactionReceipt(AndroidCubeData.verifyable);
		}

		CheckButtons();

		// Each time the counter reaches the randomised wait, a new wait is drawn; a collection
		// runs only on low-memory devices (DeviceMemoryLevel of 5 or less).
		if (++framesSinceGC >= GCFrameWait)
		{
			framesSinceGC = 0;
			GCFrameWait = rnd.Next(GCFrameFreq - GCFrameDeviation, GCFrameFreq + GCFrameDeviation);
			if (DeviceMemoryLevel() <= 5)
			{
				System.GC.Collect();
			}
		}

		Strings.CheckForDeliveredLanguage();
		CompensateForDeviceOrientation();
		ExecuteOrientationChange();
		CheckNotifications();
		UIBinding.IAPUpdateStore();

		if (reset)
		{
			SetNearestOrthogonalFace();
			reset = false;
		}

		TestAutoRegistration();

		if (cubeDataManager.cubeData.Player.needsReloading)
		{
			LoadTools();
			cubeDataManager.cubeData.Player.needsReloading = false;
		}

		if (cubeDataManager != null && cubeDataManager.cubeData != null)
		{
			ShowWelcomeScreen();

			long shardCount = cubeDataManager.cubeData.NetShards;
			bool bReachable = IsNetworkReachable();
			bool bRegistered = !cubeDataManager.cubeData.Facebook.IsLoggedInAsGuest;
			// On a shard change an open shop gets both views' coin counts and a setUpShop refresh;
			// the HUD counter is updated in every case. The reachability and registration
			// snapshots are stored only on these frames.
			if (shardCount != lastShardCount)
			{
				if (ShowingShop())
				{
					UIBinding.ShopSetCoins(m_nShopViewIndex, shardCount);
					UIBinding.ShopSetCoins(m_nSecondaryShopViewIndex, shardCount);
					bool bNotIPhone = Application.platform != RuntimePlatform.IPhonePlayer;
					string script = "EnableAutoChiselConsumables(" + cubeDataManager.cubeData.EnableAutoChiselConsumables.ToString().ToLower() + ");setUpShop(" + shardCount + ", " + cubeDataManager.cubeData.Player.GetInventoryString() + ", " + AudioManager.me.AllMuted.ToString().ToLower() + ", " + AudioManager.me.MusicMuted.ToString().ToLower() + ", " + bNotIPhone.ToString().ToLower() + ", " + IsNetworkReachable().ToString().ToLower() + ", " + (!cubeDataManager.cubeData.Facebook.IsLoggedInAsGuest).ToString().ToLower() + ");";
					UIBinding.ShopRunJavascript(m_nShopViewIndex, script);
				}
				HUDScript.shardCount.Set(cubeDataManager.cubeData.NetShards, false, true);
				lastReachabilty = bReachable;
				lastIsRegistered = bRegistered;
				lastShardCount = shardCount;
			}

			// Tools are loaded once, on the first frame the player is seen as registered; later
			// reloads happen through Player.needsReloading.
			if (!toolManagerLoaded && !wasRegistered && cubeDataManager.cubeData.RegisteredPlayer())
			{
				LoadTools();
				toolManagerLoaded = true;
				wasRegistered = true;
			}
		}

		if (debugManager.open)
		{
			state = State.None;
			return;
		}

		// Velocities belong to one zoom. Resetting them whenever the matching state is inactive
		// means each new zoom starts from rest.
		if (state != State.AutoZooming)
		{
			autoZoomVelocity = 0f;
			startDeaccelerationVelocity = 0f;
		}
		if (state != State.CustomAutoZooming)
		{
			customAutoZoomVelocity = 0f;
			customStartDeaccelerationVelocity = 0f;
		}

		switch (state)
		{
			case State.AutoZooming:
				UpdateAutoZooming();
				if (!simulateBreakAutoZoomingForSound)
				{
					// The zoom sound fires every frame of an auto-zoom that starts at Lod4 or
					// during a scripted move; once latched by autoZoomingSoundEvent it continues
					// until a state that clears the latch.
					if (lodState == LodState.Lod4 || cameraMoveBlockInput || autoZoomingSoundEvent)
					{
						AudioManager.me.SoundEventOccurred(GameEventType.AUTOZOOMING);
						autoZoomingSoundEvent = true;
					}
				}
				simulateBreakAutoZoomingForSound = false;
				break;
			case State.CustomAutoZooming:
				if (!simulateBreakAutoZoomingForSound)
				{
					if (lodState == LodState.Lod4 || cameraMoveBlockInput || autoZoomingSoundEvent)
					{
						AudioManager.me.SoundEventOccurred(GameEventType.AUTOZOOMING);
						autoZoomingSoundEvent = true;
					}
				}
				simulateBreakAutoZoomingForSound = false;
				UpdateCustomAutoZooming();
				break;
			case State.ManualZoom:
				autoZoomingSoundEvent = true;
				chainingManager.CameraIsAdjusting(true);
				break;
			case State.None:
				autoZoomingSoundEvent = false;
				chainingManager.CameraIsAdjusting(false);
				if (lodState == LodState.Lod4 && IState == InputState.Ready && AllowCubeAutoRotate)
				{
					cubeDataManager.UpdateAutoRotate();
				}
				break;
			case State.Swipe:
				autoZoomingSoundEvent = false;
				chainingManager.CameraIsAdjusting(true);
				break;
			default:
				autoZoomingSoundEvent = false;
				state = State.None;
				break;
		}

		ProcessDelayedDiffedCubelets();
	}

	/// <summary>
	/// Merges delayed Lod0 diffs gradually: GetNumToProcess decides a possibly fractional count,
	/// and because the loop compares an int index with it, 3.3 pops 4 random diffs. Each popped
	/// cell is applied as a delayed tap.
	/// </summary>
	private void ProcessDelayedDiffedCubelets()
	{
		if (cubeDataManager == null || cubeDataManager.cubeData == null)
			return;

		int numDiffs = cubeDataManager.cubeData.GetNumLod0DelayedDiffsToMerge();
		float numToProcess = GetNumToProcess(numDiffs);
		int x = 0;
		int y = 0;
		for (int i = 0; i < numToProcess; i++)
		{
			cubeDataManager.cubeData.PopRandomDelayedDiff(out x, out y);
			toolManager.PerformDelayDiffTap(x, y);
		}
	}

	/// <summary>
	/// With the FRACTIONAL type set below, a fixed share of what is left goes each second: 1000
	/// left at 30 fps gives 1000 × 0.1 / 30 ≈ 3.3. The linear branch draws 5 to 154 per second,
	/// scaled down when fewer than half of minSizeForFracPerSec remain. When diffs are waiting, a
	/// result of 0 is raised to 1.
	/// </summary>
	private float GetNumToProcess(int totalLeft)
	{
		float numToProcess = 0f;
		if (type == ExternalShatterType.FRACTIONAL_THEN_LINEAR && totalLeft > minSizeForFracPerSec)
		{
			numToProcess += (totalLeft - minSizeForFracPerSec) * fractPerSec * Time.deltaTime;
		}
		if (type == ExternalShatterType.FRACTIONAL)
		{
			numToProcess += totalLeft * fractPerSec * Time.deltaTime;
		}
		else
		{
			numToProcess += rnd.Next(avgProcessedPerSecond - deviation, avgProcessedPerSecond + deviation) * Time.deltaTime * Mathf.Min(1f, totalLeft * 2 / minSizeForFracPerSec);
		}

		if (totalLeft > 0 && numToProcess == 0f)
			numToProcess = 1f;
		return numToProcess;
	}

	private void RemoveToolsFromHud()
	{
		toolManager.ClearItems();
		HUDScript.toolElementHolder.ClearItems();
	}

	/// <summary>
	/// Does nothing after game over. The HUD tool holder is rebuilt only when the tool manager
	/// returns tools. The previous tool is reselected, but any tool with a time limit that has
	/// started running and is not a chisel takes over, and the last such tool in the array wins.
	/// </summary>
	public void LoadTools()
	{
		if (GameOverProcessed)
			return;

		Dictionary<int, ItemType> itemTypes = cubeDataManager.cubeData.Player.itemTypes;
		List<Item> items = cubeDataManager.cubeData.Player.items;
		int currentToolID = toolManager.CurrentToolID();
		Tool[] tools = toolManager.LoadTools(itemTypes, items);
		if (tools != null)
		{
			HUDScript.toolElementHolder.Clear();
			HUDScript.toolElementHolder.Origin = HUDElementSuper.OriginPosition.BottomRight;
			HUDScript.toolElementHolder.ZIndex = 101f;
			HUDScript.toolElementHolder.Init(hudManager, tools, toolManager);
		}
		if (tools == null)
			return;

		foreach (Tool tool in tools)
		{
			if (tool.dataID == currentToolID)
			{
				HUDScript.toolElementHolder.ForceSwitchToTool(tool);
				toolManager.SetCurrentTool(tool);
			}
		}

		foreach (Tool tool in tools)
		{
			if (tool.TotalTimeToUse() != -1f && tool.TimeRemaining != tool.TotalTimeToUse() && !tool.IsChisel)
			{
				HUDScript.toolElementHolder.ForceSwitchToTool(tool);
				toolManager.SetCurrentTool(tool);
			}
		}
	}

	/// <summary>
	/// Instant resets state immediately and cancels any deferred clear; EndOfFrame or None are
	/// stored and applied at the end of LateUpdate, where only EndOfFrame has an effect.
	/// </summary>
	public void ClearState(ClearType clearType)
	{
		if (clearType == ClearType.Instant)
		{
			state = State.None;
			clearAction = ClearType.None;
		}
		else
		{
			clearAction = clearType;
		}
	}

	public void SwitchToDefaultTool()
	{
		HUDScript.toolElementHolder.SwitchToDefault();
	}

	public void ForceSwitchToTool(Tool t)
	{
		HUDScript.toolElementHolder.ForceSwitchToTool(t);
	}

	/// <summary>
	/// On the current face the camera slides to the hit cell at its present height, passing row (Y)
	/// before column (X) as GridHelper expects. On another face only the orientation switches to
	/// that face.
	/// </summary>
	public void TappingLocationChanged(CubeData.FaceHit facehit)
	{
		lastTappingLocation = facehit;
		CubeData.FaceHit hit = lastTappingLocation.Value;
		if (hit.Face.FaceIndex == viewData.cubeFace.iFace.FaceIndex)
		{
			Vector3 position = GridHelper.zero;
			GridHelper.GetPosition(CubeDataManager.size, ref position, hit.Point.Y, hit.Point.X);
			position.z = cameraTransform.position.z;
			cameraTransform.position = position;
		}
		else
		{
			cubeDataManager.SetOri(hit.Face.FaceIndex);
		}
	}

	/// <summary>
	/// At Lod4, unless a manual zoom is under way, a swipe rotates the cube, cancels orientation
	/// and pushes the camera back toward 15 + size / 100, by at most 0.5 per call; size 500 gives a
	/// minimum z of 20. Nearer in, the swipe pans the camera, clamped to the cube, and ends tap
	/// mode.
	/// </summary>
	public void ProcessSwipe(Vector3 dragAmount)
	{
		if (lodState == LodState.Lod4)
		{
			if (state != State.ManualZoom)
			{
				state = State.Swipe;
				rotVel = 0f;
				rotProg = 0f;
				shouldOrient = false;
				shouldOrientProgByLod4Dist = false;
				cubeDataManager.DoSwipe(dragAmount);

				Vector3 position = cameraTransform.position;
				float minDistance = 15f + CubeDataManager.size / 100f;
				if (position.z < minDistance)
				{
					position.z = Mathf.Min(minDistance, position.z + 0.5f);
					cameraTransform.position = position;
				}
			}
		}
		else
		{
			state = State.Swipe;
			Vector3 position = cameraTransform.position + dragAmount;
			GridHelper.ClampToCube(ref position, viewData.DistanceFromCube, myCamera);
			cameraTransform.position = position;
			lastActionWasCubeletTap = false;
			lastActionWasCubeletTapForDrag = false;
		}
	}

	/// <summary>
	/// Unpacks 12-bit fields: x in the low 12 bits, y in the next 12 and the face above. For
	/// example 33595397 = 2 × 4096² + 10 × 4096 + 5 gives face 2, y 10 and x 5. Unparseable text
	/// leaves coord at 0, which is face 0 at cell (0, 0).
	/// </summary>
	private void MoveCameraToFriend(string param)
	{
		int coord;
		int.TryParse(param, out coord);
		int x = coord & 4095;
		coord /= 4096;
		int y = coord & 4095;
		int face = coord / 4096;
		StartCoroutine(MoveToLocationRoutine(face, x, y));
	}

	public void DoMoveToLocation(int face, int x, int y)
	{
		StartCoroutine(MoveToLocationRoutine(face, x, y));
	}

	/// <summary>
	/// Two-phase flight with input blocked. It zooms out with StartCustomZoomOut and waits for
	/// unblockableZoomComplete, then zooms in with the auto-zoom toward the cell and waits again.
	/// Orientation follows distance during the zoom-in, and input is unblocked only at the end.
	/// </summary>
	public IEnumerator MoveToLocationRoutine(int faceIndex, int x, int y)
	{
		shouldOrient = false;
		cameraMoveBlockInput = true;
		chainingManager.CameraIsAdjusting(true);

		Vector3 worldPointOnFace = Vector3.zero;
		// Half the face width in world units, size × 0.005; size 100 gives 0.5.
		float halfSize = CubeDataManager.size * 0.5f * 0.01f;
		GridHelper.GetPositionFaster(halfSize, ref worldPointOnFace, y, x);

		CubeFace face = null;
		foreach (CubeFace candidate in cubeDataManager.faces)
		{
			if (candidate.iFace.FaceIndex == faceIndex)
				face = candidate;
		}

		worldPointOnFace.z = halfSize + minCameraDistance;
		// Casting to Vector4 gives w = 0, so the face's rotation and scale are applied without its
		// position.
		worldPointOnFace = face.transform.localToWorldMatrix * (Vector4)worldPointOnFace;

		unblockableZoomComplete = false;
		// For another face the pull-back goes to 1.5 × Lod4Distance, counted done within 15% of
		// that distance. On the same face it scales with the distance to the target as a share of
		// the face width and aims at the midpoint; for size 100, a 0.5 gap gives 0.25 ×
		// Lod4Distance.
		if (viewData.cubeFace != face)
		{
			zoomFinishedDistance = viewData.Lod4Distance() * FRIEND_zoomOutNewFaceLod4Fac * FRIEND_zoomOutCompleteFraction;
			StartCustomZoomOut(viewData.Lod4Distance() * FRIEND_zoomOutNewFaceLod4Fac / minCameraDistance, new Vector3(0f, 0f, 0f));
		}
		else
		{
			Vector3 worldPointOnFaceSameZ = worldPointOnFace;
			worldPointOnFaceSameZ.z = cameraTransform.position.z;
			float distFromTarget = (worldPointOnFaceSameZ - cameraTransform.position).magnitude;
			float facMaxDistFaceFromTarget = distFromTarget / Mathf.Sqrt(CubeDataManager.size * 0.01f * CubeDataManager.size * 0.01f);
			float targetZoomDist = viewData.Lod4Distance() * facMaxDistFaceFromTarget * FRIEND_zoomOutSameFaceLod4Fac;
			zoomFinishedDistance = targetZoomDist * FRIEND_zoomOutCompleteFraction;
			Vector3 midPoint = new Vector3(cameraTransform.position.x + (worldPointOnFaceSameZ.x - cameraTransform.position.x) * 0.5f,
			                               cameraTransform.position.y + (worldPointOnFaceSameZ.y - cameraTransform.position.y) * 0.5f,
			                               0f);
			StartCustomZoomOut(targetZoomDist / minCameraDistance, midPoint);
		}

		while (!unblockableZoomComplete)
		{
			yield return new WaitForEndOfFrame();
		}

		simulateBreakAutoZoomingForSound = true;
		unblockableZoomComplete = false;
		SetCameraTarget(face, worldPointOnFace);
		state = State.AutoZooming;
		startDist = viewData.DistanceFromCube;
		deaccelerationDistance = startDist * deaccelerationFraction;
		zoomFinishedDistance = FRIEND_zoomInCompleteDistance;

		rotProg = 0;
		rotVel = 0;
		lastZoomAmount = 0;
		shouldOrient = true;
		distLod4RotStart = Mathf.Max(0f, cameraTransform.transform.position.z - viewData.Lod4Distance());
		shouldOrientProgByLod4Dist = true;

		while (!unblockableZoomComplete)
		{
			yield return new WaitForEndOfFrame();
		}

		cameraMoveBlockInput = false;
	}

	/// <summary>
	/// Steps the camera toward cameraTarget, whose z is first raised to at least half the cube
	/// width plus minCameraDistance (1.1 for size 200). Velocity accelerates, then scales down
	/// linearly inside the slow-down distance; for example, a slow-down distance of 2 entered at
	/// speed 4 gives speed 2 at distance 1. It snaps to the target and returns to State.None when
	/// the next step would overshoot.
	/// </summary>
	private void UpdateAutoZooming()
	{
		float minZ = CubeDataManager.size * 0.5f * 0.01f + minCameraDistance;
		if (cameraTarget.z < minZ)
			cameraTarget.z = minZ;

		Vector3 toTarget = cameraTarget - cameraTransform.position;
		float distance = toTarget.magnitude;
		float zDistance = toTarget.z;
		float maxVelocity = viewData.DistanceFromCube * autoZoomSpeed;
		startDist = Mathf.Max(startDist, distance);

		if (distance < deaccelerationDistance)
		{
			if (startDeaccelerationVelocity == 0f)
				startDeaccelerationVelocity = autoZoomVelocity;
			autoZoomVelocity = distance / deaccelerationDistance * startDeaccelerationVelocity;
		}
		else
		{
			autoZoomVelocity += autoZoomAcceleration * Time.deltaTime;
		}

		// An early threshold lets a waiting MoveToLocationRoutine continue before the camera
		// arrives; the threshold is reset to −1 so it fires once.
		if (zoomFinishedDistance != -1f && (Mathf.Abs(zDistance) < zoomFinishedDistance || Mathf.Abs(distance) < zoomFinishedDistance))
		{
			unblockableZoomComplete = true;
			zoomFinishedDistance = -1f;
		}

		if (autoZoomVelocity > maxVelocity)
			autoZoomVelocity = maxVelocity;

		Vector3 newPosition;
		if (distance < autoZoomVelocity * Time.deltaTime)
		{
			newPosition = cameraTransform.position + toTarget;
			unblockableZoomComplete = true;
			autoZoomVelocity = 0f;
			startDeaccelerationVelocity = 0f;
			state = State.None;
		}
		else
		{
			newPosition = cameraTransform.position + toTarget.normalized * autoZoomVelocity * Time.deltaTime;
		}
		newPosition.z -= InputExtension.ClampToZLimits(this, newPosition);
		cameraTransform.position = newPosition;
	}

	/// <summary>
	/// Walks the cells from (old_x, old_y) to (x, y), stepping along the longer axis and rounding
	/// the other. For example, (0,0) to (4,2) has slope 0.5 and, with Mathf.Round rounding halves
	/// to even, visits rows 0, 0, 1, 2, 2. stepsLeft starts at the larger axis span + 1, 5 here,
	/// counts down per cell and drops to 0 once paint is placed.
	/// </summary>
	public void DoDraw(int x, int y, int old_x, int old_y, ref Vector3 worldFacePosition, bool holdingDraw, out bool paintRemoved, out bool paintPlaced)
	{
		int stepsLeft = Mathf.Max(Mathf.Abs(x - old_x), Mathf.Abs(y - old_y)) + 1;
		paintPlaced = false;

		if (old_x == x && old_y == y)
		{
			toolManager.ActionTool(x, y, ref worldFacePosition, out paintPlaced, holdingDraw, stepsLeft);
			stepsLeft = paintPlaced ? 0 : stepsLeft - 1;
		}
		else if (old_x == x)
		{
			int step = old_y < y ? 1 : -1;
			for (int row = old_y; row != y + step; row += step)
			{
				toolManager.ActionTool(x, row, ref worldFacePosition, out paintPlaced, holdingDraw, stepsLeft);
				stepsLeft = paintPlaced ? 0 : stepsLeft - 1;
			}
		}
		else
		{
			float slope = (float)(y - old_y) / (float)(x - old_x);
			if (Mathf.Abs(slope) < 1f)
			{
				int step = old_x < x ? 1 : -1;
				for (int col = old_x; col != x + step; col += step)
				{
					int row = old_y + (int)Mathf.Round((col - old_x) * slope);
					toolManager.ActionTool(col, row, ref worldFacePosition, out paintPlaced, holdingDraw, stepsLeft);
					stepsLeft = paintPlaced ? 0 : stepsLeft - 1;
				}
			}
			else
			{
				int step = old_y < y ? 1 : -1;
				for (int row = old_y; row != y + step; row += step)
				{
					int col = old_x + (int)Mathf.Round((row - old_y) / slope);
					toolManager.ActionTool(col, row, ref worldFacePosition, out paintPlaced, holdingDraw, stepsLeft);
					stepsLeft = paintPlaced ? 0 : stepsLeft - 1;
				}
			}
		}

		paintRemoved = toolManager.removingPaint;
	}

	/// <summary>
	/// Same scheme as UpdateAutoZooming but aimed at customCameraTarget, with the speed cap scaled
	/// by the remaining distance rather than the distance from the cube. The early completion
	/// checks do not reset zoomFinishedDistance. On arrival, state returns to None without setting
	/// unblockableZoomComplete.
	/// </summary>
	private void UpdateCustomAutoZooming()
	{
		float minZ = CubeDataManager.size * 0.5f * 0.01f + minCameraDistance;
		if (customCameraTarget.z < minZ)
			customCameraTarget.z = minZ;

		Vector3 toTarget = customCameraTarget - cameraTransform.position;
		float distance = toTarget.magnitude;
		float zDistance = toTarget.z;
		float maxVelocity = distance * autoZoomSpeed;
		customAutoZoomStartDist = Mathf.Max(customAutoZoomStartDist, distance);

		if (Mathf.Abs(distance) < customDeaccelerationDistance)
		{
			if (customStartDeaccelerationVelocity == 0f)
				customStartDeaccelerationVelocity = customAutoZoomVelocity;
			customAutoZoomVelocity = distance / customDeaccelerationDistance * customStartDeaccelerationVelocity;
		}
		else
		{
			customAutoZoomVelocity += customAutoZoomAcceleration * Time.deltaTime;
		}

		if (Mathf.Abs(zDistance) < zoomFinishedDistance && zoomFinishedDistance != -1f)
			unblockableZoomComplete = true;
		if (Mathf.Abs(distance) < zoomFinishedDistance)
			unblockableZoomComplete = true;

		if (customAutoZoomVelocity > maxVelocity)
			customAutoZoomVelocity = maxVelocity;

		Vector3 newPosition;
		if (distance < customAutoZoomVelocity * Time.deltaTime)
		{
			newPosition = cameraTransform.position + toTarget;
			customAutoZoomVelocity = 0f;
			customStartDeaccelerationVelocity = 0f;
			state = State.None;
		}
		else
		{
			newPosition = cameraTransform.position + toTarget.normalized * customAutoZoomVelocity * Time.deltaTime;
		}
		newPosition.z -= InputExtension.ClampToZLimits(this, newPosition);
		cameraTransform.position = newPosition;
	}

	/// <summary>
	/// A positive amount turns orientation on and saves the amount for LateUpdate's rotation
	/// speed-up; a zero or negative amount turns it off. Only the first frame of a pinch re-aims
	/// the camera target at the pinch point, also resetting rotation progress at Lod4.
	/// </summary>
	public void UpdateManualZoom(float dir, Vector2 screenPoint)
	{
		if (dir > 0f)
		{
			lastZoomAmount = dir;
			shouldOrient = true;
		}
		else
		{
			shouldOrient = false;
		}

		if (InputExtension.startPinch)
		{
			Vector3 worldPointFacePosition = viewData.LastWorldFacePosition;
			cubeDataManager.CalculateRotation(ref worldPointFacePosition);
			SetCameraTarget(ref screenPoint);
			if (lodState == LodState.Lod4)
			{
				rotProg = 0f;
				rotVel = 0f;
			}
		}
		state = State.ManualZoom;
	}

	public static readonly string PLAYER_PREFS_LE_PRE_EMPT_AT = "LE_PRE_AT";

	public bool PreemptiveAutoTapperPurchase
	{
		get
		{ 
			return false;
		}
	}

	public void IAPSetTransactionUnlockBitmap(string message)
	{
	}
	
    /// <summary>
    /// Maps a store product ID to the unlock bits it grants; 0 means the product grants no bits and
    /// is handled case by case.
    /// </summary>
    public class IAPInfo
    {
        public IAPInfo(string p, int u)
        {
            m_Product = p;
            m_UnlockBitmap = u;
        }
        public string m_Product;
        public int m_UnlockBitmap;
    }
    /// <summary>
    /// Receipt processing matches product IDs against this table in order and stops at the first
    /// match. A bit value must be unique to its product, except for entries that combine bits.
    /// </summary>
    IAPInfo[] m_IAPInfo =
    {
        new IAPInfo("nonconsumable000", 1), // enhanced stats
        new IAPInfo("nonconsumable001", 2), // enh shop data
        new IAPInfo("nonconsumable002", 4), // gok badger
        new IAPInfo("nonconsumable004", 16), // sky
        new IAPInfo("nonconsumable007", 8), // enh log ins
        new IAPInfo("consumable006", 0), // 200 shards
        new IAPInfo("nonconsumable009", 7), // full access
        new IAPInfo("consumable005", 0), // remove ads for 24h
        new IAPInfo("consumable020", 0), // remove ads for 24h
        new IAPInfo("consumable011", 0), // y: x13 spee
        new IAPInfo("consumable022", 0), // y: x100 speed
        new IAPInfo("consumable013", 0), // n + x13 spee
        new IAPInfo("consumable014", 0), // n + x100 spee
        new IAPInfo("consumable015", 0), // n + x500 spee
    };

	/// <summary>
	/// Amounts applied by ProcessAutoTapperConsumable for each consumable; the sign selects the add
	/// or remove title and text.
	/// </summary>
	private Dictionary<string, long> m_autoChiselConsumables = new Dictionary<string, long>()
	{
		{ "consumable020", -10000 },
		{ "consumable011", -100000 },
		{ "consumable022", -500000 },
        { "consumable013", 10000 },
        { "consumable014", 100000 },
        { "consumable015", 500000 },
    };

	/// <summary>
	/// Strips the fixed prefix by its length, then decodes the JSON. A null, empty or order-less
	/// payload only clears processing. For each order, a zero purchaseState counts as a completed
	/// purchase whose bits are ORed in and whose consumables are applied; any other state clears
	/// that product's bits. The combined bits go to the shop unlocks before the shop page is
	/// refreshed and processing is cleared.
	/// </summary>
	public void IAPSendOnTransactionReceipt(string message)
	{
		bool bRemoveAds = false;
        string query = message.Substring("Android___START___".Length);
        Hashtable data = MiniJSON.jsonDecode(query) as Hashtable;
		if (data == null)
		{
			ClearReceiptProcessing();
			return;
		}
		if (data.Count == 0)
        {
			ClearReceiptProcessing();
			return;
        }
		if (!data.ContainsKey("orders"))
		{
			ClearReceiptProcessing();
			return;
		}
		ArrayList d2 = data["orders"] as ArrayList;
		if (d2.Count == 0)
		{
			ClearReceiptProcessing();
			return;
		}
		int i;
		int nBitmapUnlocked = 0;
		for (i = 0; i < d2.Count; i++)
		{
			Hashtable d3 = d2[i] as Hashtable;
            string sProduct = d3["productId"] as string;
            // MiniJSON decodes JSON numbers as double, so the field is unboxed as double, not int.
            double product_state = (double)d3["purchaseState"];
			for (int j = 0; j < m_IAPInfo.Length; j++)
			{
                if (m_IAPInfo[j].m_Product.CompareTo(sProduct) == 0)
                {
                    if (product_state != 0)
                    {
                        if (m_IAPInfo[j].m_UnlockBitmap == 0 && string.Compare(sProduct, "consumable005", true) == 0)
                        {
                            bRemoveAds = false;
                        }
                        nBitmapUnlocked &= ~m_IAPInfo[j].m_UnlockBitmap;
                    }
                    else
                    {
                        if (m_IAPInfo[j].m_UnlockBitmap == 0)
                        {
                            if (string.Compare(sProduct, "consumable005", true) == 0)
                            {
                                bRemoveAds = true;
                            }
							else if (m_autoChiselConsumables.ContainsKey(sProduct))
							{
								ProcessAutoTapperConsumable(sProduct, "GOOGLE", message);
							}
                        }
                        nBitmapUnlocked |= m_IAPInfo[j].m_UnlockBitmap;
                    }
                    break;
                }
            }
        }
        cubeDataManager.SetShopUnlockPending(nBitmapUnlocked);
        cubeDataManager.UpdateShopUnlocks(true);
		UIBinding.ShopRunJavascript(m_nShopViewIndex, "setUnlocks(" + cubeDataManager.GetShopUnlocks().ToString() + ");EnableAutoChiselConsumables(" + cubeDataManager.cubeData.EnableAutoChiselConsumables.ToString().ToLower() + ");setUpShop(" + cubeDataManager.cubeData.NetShards + ", " + cubeDataManager.cubeData.Player.GetInventoryString() + ", " + AudioManager.me.AllMuted.ToString().ToLower() + ", " + AudioManager.me.MusicMuted.ToString().ToLower() + ", " + false.ToString().ToLower() + ", " + IsNetworkReachable().ToString().ToLower() + ", " + (!cubeDataManager.cubeData.Facebook.IsLoggedInAsGuest).ToString().ToLower() + ");");
		if (bRemoveAds)
		{
			IAPShowStats();
		}
		OnReceiptValidated(0);
	}

	void IAPShowStats()
	{
        cubeDataManager.SetLastTimeStatsWereBought(System.DateTime.Now);
		if (ShowingShop())
			UIBinding.ShopRunJavascript(m_nShopViewIndex, "setEnhancedStatsUnlocked(true);");
    }

	/// <summary>
	/// Applies the signed amount through the cube data with the receipt for the record. It builds
	/// the title and message that CheckForAutoTapperBonusDisplay shows on a later frame. For
	/// example, consumable013 adds 10000, and the text then uses 10000 and the absolute running
	/// total.
	/// </summary>
	public void ProcessAutoTapperConsumable(string consumable, string platform, string receipt)
	{
		if (!m_autoChiselConsumables.ContainsKey(consumable))
			return;
		
		long n = m_autoChiselConsumables[consumable];
		if (n > 0)
		{
			m_autoTapperMessageTitle = Strings.LocalisedString(Strings.List.AutoChiselPurchaseAddTitle);
		}
		else
		{
			m_autoTapperMessageTitle = Strings.LocalisedString(Strings.List.AutoChiselPurchaseRemoveTitle);
		}
		cubeDataManager.cubeData.AutoChiselAmount(n, consumable, platform, receipt);
		long nTotal = n;
		if (nTotal < 0)
			nTotal = -nTotal;
		Strings.List sTemplate = Strings.List.AutoChiselPurchaseConfirmNetAdded;
		long nOverall = cubeDataManager.cubeData.AutoChiselTotal;
		if (nOverall < 0)
		{
			sTemplate = Strings.List.AutoChiselPurchaseConfirmNetRemoved;
			nOverall = -nOverall;
		}
		m_autoTapperMessage = string.Format(Strings.LocalisedString(sTemplate), nTotal, nOverall);
	}
	
	public void SetGodusDismissed(string param)
	{
		cubeDataManager.SetGodusDismissed(true);
	}

    public void IAPComplete(string message)
    {
    }
    
	/// <summary>
	/// Only the waiting indicator is cleared, and only when the main shop view is open.
	/// </summary>
	public void IAPCancelled(string message)
    {
		if (m_nShopViewIndex != -1)
			UIBinding.ShopShowWaiting(m_nShopViewIndex, false);
		CleanupPurchaseFlags();
    }
    
    void CleanupPurchaseFlags()
    {
    }

	/// <summary>
	/// Reloads the shop with the error code and a failure flag appended as query parameters.
	/// </summary>
	public void IAPErrorOccurred(string message)
    {
		UIBinding.ShopLoadURL(m_nShopViewIndex, cubeDataManager.cubeData.GetShopURL() + "&rc=" + message + "&su=false");
        CleanupPurchaseFlags();
    }
	
	/// <summary>
	/// Setting verified ends the Android receipt cycle that Update started by setting verifying.
	/// </summary>
	public void ClearReceiptProcessing()
    {
		AndroidCubeData.verified = true;
    }
    
    public void OnReceiptValidated(int nCoins)
    {
        ClearReceiptProcessing();
        if (m_nShopViewIndex != -1)
            UIBinding.ShopShowWaiting(m_nShopViewIndex, false);
    }
	
	/// <summary>
	/// True only once the cube data reports game over and the whiteout has peaked, running
	/// ProcessGameOverWhenBloomed; until then taps and tool loading still run their normal paths.
	/// </summary>
	public bool GameOverProcessed
	{
		get
		{
			return cubeDataManager.cubeData.GameOver && !m_processGameOverWhenBloomed;
		}
	}
	
	#region whiteout functions
	
	public enum FadeType
	{
		SmoothIn_SmoothOut,
		RampedIn_SmoothOut
	}
	
	/// <summary>
	/// Shared fade state: m_FadeLevel moves toward m_FadeLevelTarget at m_FadeLevelSpeed per second
	/// after m_FadeLevelDelay seconds. A nonzero m_FadeLevelNext makes the fade reverse at that
	/// speed once it arrives, and m_FadeEndInShop opens the shop when it arrives.
	/// </summary>
	static float m_FadeLevelSpeed = 1f;
	static float m_FadeLevel = 0f;	// 0 for invisible, 1.0 for visible
	static float m_FadeLevelTarget = 0f;
	static float m_FadeLevelNext = 0f;
	static float m_FadeLevelDelay = 0f;
	static FadeType m_FadeType = FadeType.SmoothIn_SmoothOut;
	static bool m_FadeEndInShop = false;
	
	/// <summary>
	/// Reports the target, not the current level, so it turns true as soon as a fade to white is
	/// requested.
	/// </summary>
	public static bool IsWhiteout()
	{
		return m_FadeLevelTarget > 0.1f;
	}
	
	/// <summary>
	/// Replaces any pending auto-reverse or shop opening, so a later call cancels an automatic
	/// whiteout that is under way.
	/// </summary>
	public static void SetWhiteout(bool bWhite, float fSpeed, float fDelay)
	{
		m_FadeLevelTarget = bWhite ? 1 : 0;
		m_FadeLevelSpeed = fSpeed;
		m_FadeLevelDelay = fDelay;
		m_FadeEndInShop = false;
		m_FadeLevelNext = 0f;
	}
	public static void SetWhiteout(bool bWhite, float fSpeed)
	{
		SetWhiteout(bWhite, fSpeed, 0f);
	}
	
	/// <summary>
	/// When already at the target the shop opens at once; otherwise the shop opens from
	/// UpdateWhiteout when the fade ends. The delay is left unchanged.
	/// </summary>
	public static void SetWhiteoutForShop(bool bWhite, float fSpeed)
	{
		m_FadeLevelTarget = bWhite ? 1 : 0;
		if (m_FadeLevel == m_FadeLevelTarget)
		{
			m_FadeEndInShop = false;
			Me.BringUpShopPostFade();
		}
		else
		{
			m_FadeLevelSpeed = fSpeed;
			m_FadeEndInShop = true;
		}
		m_FadeLevelNext = 0f;
	}
	
	/// <summary>
	/// From full white it fades out; from any other level it fades to white and then reverses at
	/// fSpeedOut. The curve type only affects WhiteoutAlpha while the target is 1.
	/// </summary>
	public static void SetAutoWhiteout(float fSpeedIn, float fSpeedOut, FadeType fadeType = FadeType.SmoothIn_SmoothOut)
	{
		if (m_FadeLevel == 1f)
		{
			m_FadeLevelTarget = 0f;
			m_FadeLevelSpeed = fSpeedOut;
			m_FadeLevelNext = 0f;
		}
		else
		{
			m_FadeLevelTarget = 1f;
			m_FadeLevelSpeed = fSpeedIn;
			m_FadeLevelNext = fSpeedOut;
		}
		m_FadeType = fadeType;
		m_FadeEndInShop = false;
	}
	
	/// <summary>
	/// Waits out any delay, then moves the level by at most speed × deltaTime without overshooting.
	/// Within 0.01 of the target it either reverses, which is the bloom peak that runs the pending
	/// game-over reset, or opens a pending shop. When the level already equals the target it also
	/// calls ProcessGameOverWhenBloomed.
	/// </summary>
	public static void UpdateWhiteout()
	{
		if (m_FadeLevelDelay > 0f)
		{
			m_FadeLevelDelay -= Time.deltaTime;
			if (m_FadeLevelDelay < 0f)
			{
				m_FadeLevelDelay = 0f;
			}
			return;
		}
		if (m_FadeLevelTarget != m_FadeLevel)
		{
			float s = 1f;
			
			if (m_FadeLevelTarget < m_FadeLevel)
				s = -s;
			float fFade = m_FadeLevelSpeed * Time.deltaTime;
			float fDif = (m_FadeLevelTarget - m_FadeLevel) * s;
			if (fFade > fDif)
				fFade = fDif;
			m_FadeLevel += s * fFade;

			float d = m_FadeLevel - m_FadeLevelTarget;
			if ((d < 0.01f) && (d > -0.01f))
			{
				if (m_FadeLevelNext != 0f)
				{
					m_FadeLevelSpeed = m_FadeLevelNext;
					m_FadeLevelTarget = 1f - m_FadeLevelTarget;
					m_FadeLevelNext = 0f;

					Me.ProcessGameOverWhenBloomed();
				}
				else if (m_FadeEndInShop)
				{
					m_FadeEndInShop = false;
					Me.BringUpShopPostFade();
				}
			}

		}
		else
		{
			Me.ProcessGameOverWhenBloomed();
		}
	}

	/// <summary>
	/// Runs only while a game over is pending. It hides the renderers of the named cube parts,
	/// turns off surface text, resets state, camera and cube transform, stops orientation, removes
	/// the HUD tools and mutes everything except the whiteout. Clearing the flag makes
	/// GameOverProcessed true.
	/// </summary>
	public void ProcessGameOverWhenBloomed()
	{
		if(m_processGameOverWhenBloomed == false)
			return;

		var des = new HashSet<string>(new string[] { 
			"Back", "Bottom", "Forward", "Left", "Right", "OriginalCube", "Top", "PrevFacePlane" });

		foreach (MeshRenderer i in cubeDataManager.gameObject.GetComponentsInChildren<MeshRenderer>())
		{
			if (des.Contains(i.gameObject.name))
				i.enabled = false;
		}
		cubeDataManager.cubeTextManager.SurfaceTextEnabled = false;
		state = State.None;
		cameraTransform.position = CameraOriginPos;
		cubeTransform.position = new Vector3(0, 0, 0);
		// (0, 1, 0, 0) is a 180° turn about the y axis.
		cubeTransform.rotation = new Quaternion(0f, 1f, 0f, 0f);
		shouldOrient = false;
		shouldOrientProgByLod4Dist = false;
		m_processGameOverWhenBloomed = false;
		RemoveToolsFromHud();

		AudioManager.me.MuteAllExceptWhiteout();
	}
	
	/// <summary>
	/// Shapes the linear level into an alpha. A ramped fade toward white uses f⁴ (0.5 → 0.0625);
	/// every other case uses smoothstep 3f² − 2f³ (0.5 → 0.5).
	/// </summary>
	public static float WhiteoutAlpha()
	{
		float f = m_FadeLevel;
		if (m_FadeLevelTarget == 1f && m_FadeType == FadeType.RampedIn_SmoothOut)
		{
			f *= f;
			f *= f;
		}
		else
		{
			f = f * f * (3f - f - f);
		}
		return f;
	}
	#endregion

	/// <summary>
	/// Taps pass through the HUD only for a tool that is not placeable and can act at the current
	/// camera position.
	/// </summary>
	public bool CanTapThroughHud()
	{
		return !toolManager.CurrentToolIsPlaceable() && toolManager.CurrentToolWorksAtPos();
	}


	/// <summary>
	/// m_nGolderBadgerCalculatedLevel records the cube size the sorted position list was built for,
	/// with −1 meaning not yet built. The display pool is static, so it is shared by all instances
	/// and created on first use.
	/// </summary>
	private int m_nGolderBadgerCalculatedLevel = -1;
	private List<int> m_nGoldenBadgerPositionList = new List<int>(c_nGoldenBadgerNumber);
	private UnityEngine.Random m_GoldenBadgerRandom = new UnityEngine.Random();
	private GoldenBadgerList m_goldenBadgerFoundList = new GoldenBadgerList();
	private static Pool<PlacedToolBadger> m_goldenBadgerDisplayItems = null;

	/// <summary>
	/// One found-badger animation lasting 2 seconds. It uses two pooled badger items: one spins at
	/// 480° per second and the other stays at 90°, both fully opaque until 0.5 s remain and then
	/// fading linearly.
	/// </summary>
	private class GoldenBadgerDisplay
	{
		private PlacedToolBadger m_tool;
		private PlacedToolBadger m_tool2;
		private float m_time;
		private float m_lastTime;
		private int m_x;
		private int m_y;
		public GoldenBadgerDisplay(int x, int y, Vector3 pos)
		{
			m_tool = m_goldenBadgerDisplayItems.GetFreeItem();
			m_tool2 = m_goldenBadgerDisplayItems.GetFreeItem();
			m_x = x;
			m_y = y;
			m_time = 2f;
			m_lastTime = m_time;
			m_tool.Init(null, x, y, pos, null, GameManager.Me.viewData, 1);
			m_tool2.Init(null, x, y, pos, null, GameManager.Me.viewData, 1);
		}
		/// <summary>
		/// Returns true once time runs out, after removing m_tool from the face. On the frame the
		/// remaining time crosses 0.4 s, a badger is added at the cell on the current face.
		/// </summary>
		public bool Update(float dt)
		{
			m_lastTime = m_time;
			m_time -= dt;
			if (m_time <= 0f)
			{
				m_tool.RemoveFromFace();
				return true;
			}
			if (m_time < 0.4f && m_lastTime >= 0.4f)
			{
				GameManager.Me.toolManager.AddBadger(m_x, m_y, GameManager.Me.viewData.iFaceIndex, 1);
			}
			float a = m_time * 480f;
			float o = (m_time > 0.5f) ? 1f : (m_time * 2f);
			m_tool.UpdatePosition(m_x, m_y, 0f, a, o, GameManager.Me.viewData, 0.5f, 0.5f, 0.5f*0.5f, 0.5f, 1);
			m_tool2.UpdatePosition(m_x, m_y, 0f, 90f, o, GameManager.Me.viewData, 0.75f, 0.5f, 0.5f*0.5f, 0.5f, 1);
			return false;
		}
	}
	private class GoldenBadgerList
	{
		private List<GoldenBadgerDisplay> m_list = new List<GoldenBadgerDisplay>();
		public GoldenBadgerList()
		{
		}
		public void Add(int x, int y, Vector3 pos)
		{
			m_list.Add(new GoldenBadgerDisplay(x, y, pos));
		}
		/// <summary>
		/// Removes finished entries while iterating; the i-- after RemoveAt keeps the element that
		/// shifts into slot i from being skipped.
		/// </summary>
		public void Update(float dt)
		{
			for (int i = 0; i < m_list.Count; i++)
			{
				if (m_list[i].Update(dt))
				{
					m_list.RemoveAt(i);
					i--;
				}
			}
		}
	}
	/// <summary>
	/// Reseeds UnityEngine.Random with n so every device produces the same list for a given size,
	/// then restores the previous seed. (r × size) &gt;&gt; 16 maps 0–65534 to 0 … size−1 and (r ×
	/// 6) &gt;&gt; 16 to faces 0–5, valid while size ≤ 32768 so the product fits in an int. Cells
	/// are packed like MoveCameraToFriend coordinates and sorted for binary search.
	/// </summary>
	private void GenerateGoldenBadgerListForLevel(int n, bool bDisplay)
	{
		// generate randoms for a different seed that is the same for all phones
		int nOldSeed = UnityEngine.Random.seed;
		UnityEngine.Random.seed = n;
		// need to start the generator with specific numbers from the beginning
		UnityEngine.Random.Range(0, 65535);
		UnityEngine.Random.Range(0, 65535);
		for (int i = 0; i < c_nGoldenBadgerNumber; i++)
		{
			int x = UnityEngine.Random.Range(0, 65535) * CubeDataManager.size >> 16;
			int y = UnityEngine.Random.Range(0, 65535) * CubeDataManager.size >> 16;
			int f = UnityEngine.Random.Range(0, 65535) * 6 >> 16;
			m_nGoldenBadgerPositionList[i] = x + y * 4096 + f * 4096 * 4096;
		}
		UnityEngine.Random.seed = nOldSeed;
		m_nGoldenBadgerPositionList.Sort();
		if (bDisplay && Dbg.IsDebug())
		{
			string s = "**GBg for level " + n + "\n";
			for (int i = 0; i < c_nGoldenBadgerNumber; i++)
			{
				int x = m_nGoldenBadgerPositionList[i] % 4096;
				int y = (m_nGoldenBadgerPositionList[i] / 4096) % 4096;
				int face = (m_nGoldenBadgerPositionList[i] / 4096 / 4096);
				s += "**GBg " + x + ", " + y + ", " + face + " (" + i + ")\n";
			}
		}
	}

	/// <summary>
	/// Tuning for GetNumToProcess. Low-memory devices switch from the fractional to the linear rate
	/// below 5000 pending diffs instead of 10000, and the linear rate is drawn from
	/// avgProcessedPerSecond ± deviation.
	/// </summary>
	private static float minSizeForFracPerSec = DeviceMemoryLevel() < 5 ? 5000 : 10000;
	private static int avgProcessedPerSecond = 80;
	private int deviation = 75;
	private enum ExternalShatterType
	{
		FRACTIONAL_THEN_LINEAR,
		FRACTIONAL,
		LINEAR
	}
	private float fractPerSec = 0.1f;
	private ExternalShatterType type = ExternalShatterType.FRACTIONAL;
	/// <summary>
	/// Creates the shared display pool on first call, whose items are instantiated under this
	/// transform and destroyed when released. The position list is rebuilt only when the cube size
	/// differs from the size it was built for.
	/// </summary>
	public void GenerateGoldenBadgerList()
	{
		if (m_goldenBadgerDisplayItems == null)
		{
			m_goldenBadgerDisplayItems = new Pool<PlacedToolBadger>(
			delegate { // out
				GameObject newObj = (GameObject)Instantiate(toolManager.placeableObjectPrefab);
				newObj.transform.parent = transform;
				return newObj.GetComponent<PlacedToolBadger>();
			},
			delegate(PlacedToolBadger pTool) { // in
				Destroy(pTool.gameObject);
			});
		}
		if (m_nGolderBadgerCalculatedLevel != CubeDataManager.size)
		{
			m_nGolderBadgerCalculatedLevel = CubeDataManager.size;
			while (m_nGoldenBadgerPositionList.Count < c_nGoldenBadgerNumber)
				m_nGoldenBadgerPositionList.Add(0);
			GenerateGoldenBadgerListForLevel(m_nGolderBadgerCalculatedLevel, false);
		}
	}

	/// <summary>
	/// Works only when shop unlock bit 4 is set. The tapped cell is packed the same way as the
	/// generated list and looked up by binary search, and a hit shows a 100000 number on screen and
	/// starts a found animation at the cell.
	/// </summary>
	public bool CheckGoldenBadger(int x, int y, int f)
	{
		if ((cubeDataManager.GetShopUnlocks() & 4) == 0)
			return false;
		GenerateGoldenBadgerList();
		int nValue = x + y * 4096 + f * 4096 * 4096;
		int index = m_nGoldenBadgerPositionList.BinarySearch(nValue);
		bool bReturn = (index >= 0);
        if (bReturn)
        {
			CubeletTextManager.Me.ShowNumberAtScreenCentre(100000, new Vector2(0, 0), false, true, true, true, -1f, -1f);
			Vector3 p = new Vector3(x, y, 0f);
			m_goldenBadgerFoundList.Add(x, y, p);
		}
		return bReturn;
	}

	public void UpdateGolderBadgers()
	{
		var dt = Time.deltaTime;
		m_goldenBadgerFoundList.Update(dt);
	}

	#region Input Methods

	public void ProcessHold(ref Vector2 position)
	{
	}

	public void ProcessHoldEnd(ref Vector2 position)
	{
		chainingManager.FingerUp();
	}

	/// <summary>
	/// Raycasts the tap onto the current face and converts the hit to a column and row. The eraser
	/// draws on finger-down and removes a doodle on finger-up. Other tools that can act here follow
	/// the tap-run rules below. Otherwise a finger-up may trigger a placed tool, and an unused
	/// finger-up zooms.
	/// </summary>
	public void ProcessClick(ref Vector2 position, bool fingerDownTap)
	{
		Ray ray = myCamera.ScreenPointToRay(position);
		RaycastHit hit;
		Vector3 worldPoint = GridHelper.zero;
		Vector3 worldPointFacePosition = Vector3.zero;

		if (fingerDownTap)
		{
			tapDownHitCubeFace = false;
		}


		bool bPointOnCubeFace = false;
		if (GameOverProcessed)
			return;
		if (viewData.CurrentFaceCollider.Raycast(ray, out hit, 200f))
		{
			bPointOnCubeFace = true;
			worldPointFacePosition = hit.point;
			// Multiplying by a Vector3 uses w = 0, so the face's rotation and scale are applied
			// without its translation before GridHelper maps x and y to column and row.
			worldPoint = viewData.CurrentFaceTransform.worldToLocalMatrix * hit.point;
			if (Dbg.IsDebug())
			{
				int size = CubeDataManager.size;
				int col = GridHelper.GetCol(size, worldPoint.x);
				int row = GridHelper.GetRow(size, worldPoint.y);
				debugManager.SetRC(row, col);
			}
		}

		// Raw game over stops tool use even while the game-over reset is still waiting for the
		// whiteout.
		if (cubeDataManager.cubeData.GameOver)
		{
			return;
		}

		bool bToolWorked = false;
		if (toolManager.CurrentToolWorksAtPos())
		{
			bToolWorked = true;
			if (toolManager.CurrentToolID() == (int)ToolType.Eraser)
			{
				bool paintRemoved;
				bool paintPlaced;
				int size = CubeDataManager.size;
				int col = GridHelper.GetCol(size, worldPoint.x);
				int row = GridHelper.GetRow(size, worldPoint.y);
				if (fingerDownTap)
				{
					justStartedPainting = true;
					DoDraw(col, row, col, row, ref worldPoint, false, out paintRemoved, out paintPlaced);
				}
				else
				{
					toolManager.RemoveDoodle(col, row);
					toolManager.removingPaint = false;
				}
			}
			else
			{
				bool bActioned = false;

				// A tap run ends when timeResetToSwipeMode passes without a cubelet tap, unless
				// chaining has begun.
				if (!chainingManager.ChainingBegun())
				{
					if (Time.time - lastCubeTapTime > timeResetToSwipeMode)
					{
						lastActionWasCubeletTap = false;
					}
				}

				// The very first tap acts on finger-down. Later, finger-down acts only during a
				// tap run, and other taps act on finger-up so a drag can start without carving.
				// tapDownHitCubeFace stops the finger-up of a tap that already acted from acting
				// twice.
				if (fingerDownTap)
				{
					if (toolManager.CurrentToolAlwaysFingerUp() || !lastActionWasCubeletTap && firstTapPerformed)
					{
						tapDownHitCubeFace = false;
					}
					else
					{
						lastActionWasCubeletTap = true;
						lastActionWasCubeletTapForDrag = true;
						bActioned = true;
						tapDownHitCubeFace = true;
					}
				}
				else
				{
					if (toolManager.CurrentToolAlwaysFingerUp() || firstTapPerformed)
					{
						if (!tapDownHitCubeFace)
						{
							lastActionWasCubeletTap = true;
							lastActionWasCubeletTapForDrag = true;
							bActioned = true;
						}
					}
				}

				if (bActioned)
				{
					firstTapPerformed = true;
					lastCubeTapTime = Time.time;
					lastCubeTapFrame = Time.frameCount;

					if (bPointOnCubeFace)
					{
						int size = CubeDataManager.size;
						int col = GridHelper.GetCol(size, worldPoint.x);
						int row = GridHelper.GetRow(size, worldPoint.y);
						AssistiveTouchExtension.ProcessAssistiveTouch(this, ref col, ref row, ref worldPoint);

						toolManager.ActionTool(col, row, ref worldPoint);
					}
				}
				if (!fingerDownTap)
				{
					chainingManager.FingerUp();
				}
			}
		}
		else if (!fingerDownTap)
		{
			if (toolManager.PlacedToolExists())
			{
				if (toolManager.IsDefaultTool() && bPointOnCubeFace)
				{
					int size = CubeDataManager.size;
					int col = GridHelper.GetCol(size, worldPoint.x);
					int row = GridHelper.GetRow(size, worldPoint.y);
					
					// The last argument is the camera distance in minCameraDistance units. A
					// placed tool near the tap is triggered when the camera is close enough,
					// otherwise the camera zooms toward it first.
					PlacedTool pt = toolManager.IsAttemptToTriggerPlacedTool(col, row, worldPoint, viewData.DistanceFromCube / minCameraDistance);
					if (pt != null)
					{
						bToolWorked = true;
						if (viewData.DistanceFromCube < toolManager.MaxCubeFaceDistPlacedToolsTappable)
						{
							toolManager.TriggerPlacedTool(col, row, pt, ref worldPoint, true);
						}
						else
						{
							DoZoomForTool(worldPointFacePosition, ray);
						}
					}
				}
			}
		}

		if (!bToolWorked && !fingerDownTap)
		{
			DoZoomForTool(worldPointFacePosition, ray);
		}
	}

	/// <summary>
	/// Skipped during rapid tapping, when the recent tap sum is above 4. At Lod4 the default tool
	/// auto-zooms to the tapped face, while other tools zoom in to their optimal distance aimed at
	/// the hit point. In both cases orientation then follows distance, as set up by the shared
	/// fields.
	/// </summary>
	private void DoZoomForTool(Vector3 hitPointPosition, Ray ray)
	{
		if (averageTapCount > 4)
			return;
		
		if (lodState == LodState.Lod4)
		{
			if (toolManager.IsDefaultTool())
			{
				Vector3 worldPointFacePosition = viewData.LastWorldFacePosition;
				cubeDataManager.CalculateRotation(ref worldPointFacePosition);

				SetCameraTarget(ref ray);

				// case of clicking with the default tool - just go from full zoom to max zoom
				state = State.AutoZooming;
				startDist = viewData.DistanceFromCube;
				deaccelerationDistance = startDist * deaccelerationFraction;

				rotProg = 0;
				rotVel = 0;
				lastZoomAmount = 0;
				shouldOrient = true;
				distLod4RotStart = Mathf.Max(0f, cameraTransform.transform.position.z - viewData.Lod4Distance());
				shouldOrientProgByLod4Dist = true;
			}
			else
			{
				Vector3 worldPointFacePosition = viewData.LastWorldFacePosition;
				cubeDataManager.CalculateRotation(ref worldPointFacePosition);
				
				SetCameraTarget(ref ray);

				StartCustomZoomIn(toolManager.OptimalCameraDistanceUsableCurrentTool() / minCameraDistance, hitPointPosition);
				
				rotProg = 0;
				rotVel = 0;
				lastZoomAmount = 0;
				shouldOrient = true;
				distLod4RotStart = Mathf.Max(0f, cameraTransform.transform.position.z - viewData.Lod4Distance());
				shouldOrientProgByLod4Dist = true;
			}
		}
		else
		{
			DoZoomForToolNonLod4(hitPointPosition);
		}
	}

	/// <summary>
	/// Zooms to 0.75 of the current tool's maximum usable distance. If the camera is already within
	/// FactorFromMaxForSlightZoom of that maximum it keeps its x and y; otherwise it heads for the
	/// hit point.
	/// </summary>
	public void DoZoomForToolNonLod4(Vector3? hitPointPosition = null)
	{
		// if we're only slightly zoomed in, stay focused on the face point that we were going to focus on, regardless of the current
		// end point the camera is heading towards
		if (lodState != LodState.Lod4)
		{
			if (viewData.DistanceFromCube / toolManager.MaxCameraDistanceUsableCurrentTool() < FactorFromMaxForSlightZoom)
			{
				StartCustomZoomIn(toolManager.MaxCameraDistanceUsableCurrentTool() * 0.75f / minCameraDistance);
			}
			else
			{
				StartCustomZoomIn(toolManager.MaxCameraDistanceUsableCurrentTool() * 0.75f / minCameraDistance, hitPointPosition);
			}
		}
	}
	
	public void CustomZoomOutNoCubelets()
	{
		StartCustomZoomOut(NoCubeletZoomOutFactor);
	}
	
	public void StartCustomZoomOut(float factorDistFromFace, Vector3? cameraTarget = null)
	{
		StartCustomZoom(factorDistFromFace, false, cameraTarget);
	}

	public void StartCustomZoomOutFacFromCurrent(float factorFromCurrent, Vector3? cameraTarget = null)
	{
		StartCustomZoom(factorFromCurrent * viewData.DistanceFromCube / minCameraDistance, false, cameraTarget);
	}

	public void StartCustomZoomIn(float factorDistFromFace, Vector3? cameraTarget = null)
	{
		StartCustomZoom(factorDistFromFace, true, cameraTarget);
	}
	
	/// <summary>
	/// Aims for factor × minCameraDistance from the face: target z = current z − DistanceFromCube +
	/// factor × minCameraDistance. The zoom starts only if that z lies in the requested direction;
	/// otherwise it is marked complete at once so a waiting routine continues. For example, zooming
	/// out with factor 20 from distance 1 (minCameraDistance 0.1) targets z + 1 and slows down
	/// inside 0.1.
	/// </summary>
	private void StartCustomZoom(float factorDistFromFace, bool zoomIn, Vector3? cameraTarget = null)
	{
		Vector3 worldPointFacePosition = viewData.LastWorldFacePosition;
		cubeDataManager.CalculateRotation(ref worldPointFacePosition);

		customAutoZoomStartDist = viewData.DistanceFromCube - factorDistFromFace * minCameraDistance;
		// Starts from the camera's local position; a given target replaces only x and y, and z is
		// set below.
		customCameraTarget = cameraTransform.localPosition;
		customCameraTarget.x = cameraTarget.HasValue ? cameraTarget.Value.x : customCameraTarget.x;
		customCameraTarget.y = cameraTarget.HasValue ? cameraTarget.Value.y : customCameraTarget.y;
		float z = customCameraTarget.z - viewData.DistanceFromCube + factorDistFromFace * minCameraDistance;
		if ((zoomIn && z < customCameraTarget.z) || (!zoomIn && z > customCameraTarget.z))
		{
			state = State.CustomAutoZooming;
			customCameraTarget.z = z;
			GridHelper.ClampToCube(ref customCameraTarget, factorDistFromFace * minCameraDistance, myCamera);
			customDeaccelerationDistance = Mathf.Abs(customAutoZoomStartDist) * customDeaccelerationFraction;
		}
		else
		{
			unblockableZoomComplete = true;
			zoomFinishedDistance = -1f;
		}
	}
	
	/// <summary>
	/// At Lod4 a face hit makes that face current, updates the rotation and aims at the point.
	/// Switching faces clears placed items, and a missing face falls back to the nearest orthogonal
	/// face. Nearer in, the point is used directly.
	/// </summary>
	public void SetCameraTarget(CubeFace cf, Vector3 worldPosition)
	{
		if (lodState == LodState.Lod4)
		{
			if (cf != null)
			{
				viewData.SetFace(cf);
				cubeDataManager.CalculateRotation(ref worldPosition);
				SetCameraTarget(worldPosition);
				
				if (prevCubeFace != cf)
				{
					if (toolManager != null)
						toolManager.RemoveAllPlacedItems();
					prevCubeFace = cf;
				}
			}
			else
			{
				SetNearestOrthogonalFace();
			}
		}
		else
		{
			SetCameraTarget(worldPosition);
		}
	}

	public void SetCameraTarget(ref Ray ray)
	{
		Vector3 worldPointFacePosition = GridHelper.zero;
		if (lodState == LodState.Lod4)
		{
			CubeFace cf = cubeDataManager.GetFace(ref ray, ref worldPointFacePosition);
			SetCameraTarget(cf, worldPointFacePosition);
		}
		else
		{
			// When the ray misses the current face, the last stored face position is used instead.
			if (!cubeDataManager.GetPointOnFace(viewData.cubeFace, ref ray, ref worldPointFacePosition))
			{
				worldPointFacePosition = viewData.LastWorldFacePosition;
			}
			SetCameraTarget(viewData.cubeFace, worldPointFacePosition);
		}
	}

	public void SetCameraTarget(ref Vector2 screenPos)
	{
		Ray ray = myCamera.ScreenPointToRay(screenPos);
		SetCameraTarget(ref ray);
	}

	/// <summary>
	/// Picks the closest face, then aims at that face's transform position after updating the
	/// rotation for it.
	/// </summary>
	private void SetNearestOrthogonalFace()
	{
		cubeDataManager.GetClosestFace();
		Vector3 worldPointFacePosition = viewData.CurrentFaceTransform.position;
		cubeDataManager.CalculateRotation(ref worldPointFacePosition);
		SetCameraTarget(worldPointFacePosition);
	}

	/// <summary>
	/// The auto-zoom target stands minCameraDistance back from the face point along the camera's
	/// forward axis.
	/// </summary>
	private void SetCameraTarget(Vector3 worldFacePosition)
	{
		cameraTarget = worldFacePosition - cameraTransform.forward * minCameraDistance;
	}

	#endregion

	/// <summary>
	/// Closes any shop views first. Outside the editor it logs out of Facebook, which clears placed
	/// items, and re-arms token sending; the editor clears web view cookies instead. Logging the
	/// cube data out and restarting the splash then begins a fresh registration cycle.
	/// </summary>
	public void ConfirmLogout(string param)
	{
		DoShopSlideDown();

		if (Application.platform != RuntimePlatform.OSXEditor)
		{
			DoFacebookLogout();
			m_bFacebookTokenSent = false;
		}
		else
		{
			UIBinding.ClearWebViewCookies();
		}

        cubeDataManager.cubeData.Logout();
		SplashScreenManager.me.restartSplash();
	}
}
