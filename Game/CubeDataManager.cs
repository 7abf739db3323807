using System;
using System.Collections.Generic;
using CubeData;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class CubeDataManager : MonoBehaviour
{
	/// <summary>
	/// Torque around this axis turns the cube about the world Y axis, so horizontal drag spins it
	/// left and right.
	/// </summary>
	private readonly Vector3 down = Vector3.down; // Same axis as down and left
	/// <summary>
	/// Torque around this axis tips the cube about the world X axis, so vertical drag tilts it up
	/// and down.
	/// </summary>
	private readonly Vector3 right = Vector3.right; // Same axis as up and right

	/// <summary>
	/// Tick zero stands for "never"; the same value is the fallback when nothing has been stored
	/// yet.
	/// </summary>
	private DateTime lastTimeStatsWereBought = new DateTime(0);
	private DateTime lastTimeShopWasOpened = new DateTime(0);

	/// <summary>
	/// Fraction of the slerp covered per UpdateRotation call. CalculateRotation resets it from the
	/// angle, so this value only holds until the first turn.
	/// </summary>
	private float cubeRotSpeed = 0.01f;

	public CubeFace[] faces;
	public PlanePrim[] prevFaces;

	private int m_shopUnlocks = 0;
	private int m_shopUnlockPending = 0;

	public GameManager gameManager;

	public ViewData viewData;

	public LineRenderer origCubeLineRender1;
	public LineRenderer origCubeLineRender2;

	[HideInInspector]
	public CubeManager cubeData;

	public CubeSurfaceTextManager cubeTextManager;
	public WallTextManager wallTextManager;
	public WallTwitterManager wallTwitterManager;

	private Quaternion startRotation;
	private Quaternion targetRotation;
	public float SwipeMultiplier = 1.0f;
	private Vector3 lastRotatedDir = Vector3.up;
	/// <summary>
	/// Edge length that maps to a spin and texture scale of 1. A size of 1024 gives a spin
	/// multiplier of 0.25.
	/// </summary>
	private readonly int maxSize = 4096;
	public static int size;

	private Transform cameraTransform;
	private float prog;
	private Transform myTransform;

	// Player prefs
	private static readonly string PLAYER_PREFS_SHOP_UNLOCKS = "DATA_ITEM_BM";
	private static readonly string PLAYER_PREFS_LAST_TIME_SHOP_WAS_OPENED = "LAST_TIME_SHOP_WAS_OPENED";
	private static readonly string PLAYER_PREFS_LAST_TIME_STATS_WERE_BOUGHT = "LAST_TIME_STATS_WERE_BOUGHT";
	private static readonly string PLAYER_PREFS_GODUS_DISMISSED = "GODUS_DISMISSED";

	private static float spinMultiplier = 1f;

	// MonoBehaviour

	public void Awake()
	{
		// This requires a camera tagged MainCamera when the object wakes; otherwise this line
		// throws.
		cameraTransform = Camera.main.transform;
		myTransform = transform;
	}

	// Start is called just before any of the Update methods is called the first time.
	public void Start()
	{
		// Only the spin multiplier is set here, because each CubeFace sizes itself in its own
		// Start.
		OnSizeChanged(false);
	}

	public void OnEnable()
	{
		// Set before CubeManager is built, since the manager's data may be stored under this path.
		Data.PersistentDataPath = Application.temporaryCachePath;
		cubeData = new CubeManager();
		// The static size is read by CubeFace and CubletMeshManager, so it has to be set before
		// their Start runs.
		size = cubeData.Dimen;

		string serverBasePath = cubeData.ServerURL;
		// Everything from the first slash onward is cut off. For "host.com/api" the reachability
		// check gets "host.com". A URL with a scheme would be cut at the slash in "//".
		int i = serverBasePath.IndexOf('/');
		if (i != -1)
			serverBasePath = serverBasePath.Substring(0, i);

		UIBinding.InitReachability(serverBasePath);

		// Every face needs iFace and Data before the texture events below are hooked up and before
		// CubeFace.SetSize reads iFace.
		foreach (CubeFace cf in faces)
		{
			cf.iFace = cubeData.GetFace((int)cf.faceID);
			cf.Data = cf.iFace.Raw.Data;
		}

		// subscribe events
		cubeData.OnDimensionChanged += gameManager.OnCubeDimensionChanged;
		cubeData.OnTopColorChanged += gameManager.OnTopColorChanged;
		cubeData.OnBottomColorChanged += gameManager.OnBottomColorChanged;
		cubeData.OnWitnessedLayerChangeBonus += gameManager.OnWitnessedLayerChangeBonus;

		// cube data events to setup
		cubeData.OnMetaChanged += gameManager.OnMetaChanged;
		cubeData.OnTextChanged += OnTextChanged;
		cubeData.OnMessageFromServer += OnMessageReceived;
		cubeData.OnMessageAndURLFromServer += gameManager.MessageAndURLReceivedFromServer;
		cubeData.OnGameOver += gameManager.OnGameOver;

		// misc C# events
		cubeData.DeviceMetaDownloader.GetChainInfo += ChainingManager.Me.GetChainInfo;

		// facebook events
		cubeData.Facebook.OnErrorFromRegistration += gameManager.OnErrorFromRegistration;
		cubeData.Facebook.OnCancelFromRegistration += gameManager.OnCancelFromRegistration;
		cubeData.Facebook.OnUserChanged += gameManager.OnUserChanged;
		// Called once with no user, so the game manager starts in a logged-out state before any
		// Facebook event comes in.
		gameManager.OnUserChanged(string.Empty);

		cubeData.Player.onReceiptValidated += gameManager.OnReceiptValidated;

		foreach (CubeFace cf in faces)
		{
			cf.iFace.onTextureChanged += cf.OnTextureChanged;
		}

		// Init the surface text manager early so that a granular update can happen immediatley after to setup proper text format based on cube size
		if (cubeTextManager != null)
		{
			// Clear only runs when a manager is assigned, but Init on the next line runs either
			// way and throws if the field is null.
			cubeTextManager.Clear();
		}

		cubeTextManager.Init(this, viewData);

		// add a wall text manager
		wallTextManager = gameObject.AddComponent<WallTextManager>();
		wallTextManager.Init(this, viewData);
		wallTextManager.scrollHeight = 0.35f;

		// add a wall twitter manager
		wallTwitterManager = gameObject.AddComponent<WallTwitterManager>();
		wallTwitterManager.Init(this, viewData);

		// Ok - this looks a bit mad.
		// When we were on the server we stored the bitfield of unlocks the user had purchased.
		// We then store this locally, but only when the server updates us.
		m_shopUnlocks = PlayerPrefsObf.GetInt(PLAYER_PREFS_SHOP_UNLOCKS, 0);

		// We also track when the shop was opened and when the user bought stats on the stats screen
		m_shopUnlockPending = 0;
		// Dates are stored with the current culture's ToString and read back with Parse. If the
		// device culture changes between saving and loading, the stored text may no longer parse,
		// and the shop date then falls back to tick zero.
		lastTimeShopWasOpened = ParseStoredDate(PlayerPrefsObf.GetString(PLAYER_PREFS_LAST_TIME_SHOP_WAS_OPENED,
			new DateTime(0).ToString()));
		lastTimeStatsWereBought = DateTime.Parse(PlayerPrefsObf.GetString(PLAYER_PREFS_LAST_TIME_STATS_WERE_BOUGHT,
			new DateTime(0).ToString()));

		// If we stored an auto-deploy request because of a restore/free-premium, put it back in the queue.
		if (PlayerPrefsObf.HasKey(GameManager.PLAYER_PREFS_LE_PRE_EMPT_AT) && gameManager.PreemptiveAutoTapperPurchase)
		{
			// The stored value is replayed once as an iOS purchase with no receipt. The key is
			// then deleted so a later enable does not deploy it again.
			gameManager.ProcessAutoTapperConsumable(PlayerPrefsObf.GetString(GameManager.PLAYER_PREFS_LE_PRE_EMPT_AT, string.Empty), "IOS", "no receipt");
			PlayerPrefsObf.DeleteKey(GameManager.PLAYER_PREFS_LE_PRE_EMPT_AT);
		}
	}

	// Section to manage whether the godus start banner, and god offer banner were dismissed
	public bool GetGodusDismissed()
	{
		return PlayerPrefsObf.GetInt(PLAYER_PREFS_GODUS_DISMISSED, 0) == 1;
	}

	public void SetGodusDismissed(bool b)
	{
		PlayerPrefsObf.SetInt(PLAYER_PREFS_GODUS_DISMISSED, b ? 1 : 0);
	}

	private static DateTime ParseStoredDate(string stored)
	{
		DateTime parsed;
		return DateTime.TryParse(stored, out parsed) ? parsed : new DateTime(0);
	}

	// Section to manage whether the (visual) shop was opened
	public DateTime GetLastTimeShopWasOpened()
	{
		return lastTimeShopWasOpened;
	}

	public void SetLastTimeShopWasOpened(DateTime t)
	{
		lastTimeShopWasOpened = t;

		PlayerPrefsObf.SetString(PLAYER_PREFS_LAST_TIME_SHOP_WAS_OPENED, lastTimeShopWasOpened.ToString());
	}

	// Section to manage when stats were bought
	public DateTime GetLastTimeStatsWereBought()
	{
		return lastTimeStatsWereBought;
	}

	public void SetLastTimeStatsWereBought(DateTime t)
	{
		lastTimeStatsWereBought = t;

		PlayerPrefsObf.SetString(PLAYER_PREFS_LAST_TIME_STATS_WERE_BOUGHT, lastTimeStatsWereBought.ToString());
	}


	// Section to manage shop unlocks
	public int GetShopUnlocks()
	{
		return m_shopUnlocks;
	}

	public void SetShopUnlockPending(int pending)
	{
		// Pending unlocks are OR-ed together, so several purchases between server updates add up
		// to one bitmask.
		m_shopUnlockPending |= pending;
	}

	public void ClearShopUnlockPending()
	{
		m_shopUnlockPending = 0;
	}

	public bool AnyShopUnlocksPending()
	{
		return m_shopUnlockPending != 0;
	}

	public void UpdateShopUnlocks(bool bClearFirst)
	{
		// Check for new unlocks
		int newUnlocks = ((~m_shopUnlocks) & m_shopUnlockPending);

		if (newUnlocks != 0)
		{
			// User has bought a unique UI enhancement item, log this as a tutorial item
			if ((newUnlocks & 1) != 0)
			{
				GameManager.Me.BoughtSomething("8");
			}

			if ((newUnlocks & 2) != 0)
			{
				GameManager.Me.BoughtSomething("9");
			}
		}

		// The new-unlock check above has already run against the old mask, so clearing here does
		// not make owned items log as new purchases.
		if (bClearFirst)
		{
			m_shopUnlocks = 0;
		}

		m_shopUnlocks |= m_shopUnlockPending;
		m_shopUnlockPending = 0;
		// The merged mask is saved every time, even when nothing new was pending.
		PlayerPrefsObf.SetInt(PLAYER_PREFS_SHOP_UNLOCKS, m_shopUnlocks);
	}

	public void OnTextChanged(string newText)
	{
		// Blank lines are dropped. A line that starts with the token opens the rest of that line
		// as a URL and is not shown as cube text.
		string[] myStringList = newText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		var list = new List<string>();

		const string winnerURLToken = "winnerURL:";
		int i = winnerURLToken.Length;
		foreach (string item in myStringList)
		{
			if (item.StartsWith(winnerURLToken))
				Application.OpenURL(item.Substring(i));
			else
				list.Add(item);
		}

		cubeTextManager.SetStringList(list);
	}

	public void OnMessageReceived(string newText)
	{
		gameManager.OnMessageReceived(newText, false);
	}

	// When the app excits or level unloads
	public void OnDisable()
	{
		// unsubscribe events
		cubeData.OnDimensionChanged -= gameManager.OnCubeDimensionChanged;
		cubeData.OnTopColorChanged -= gameManager.OnTopColorChanged;
		cubeData.OnBottomColorChanged -= gameManager.OnBottomColorChanged;
		cubeData.OnWitnessedLayerChangeBonus -= gameManager.OnWitnessedLayerChangeBonus;

		// cube data events to remove
		cubeData.OnMetaChanged -= gameManager.OnMetaChanged;
		cubeData.OnTextChanged -= OnTextChanged;
		cubeData.OnMessageFromServer -= OnMessageReceived;
		cubeData.OnMessageAndURLFromServer -= gameManager.MessageAndURLReceivedFromServer;

		// misc
		cubeData.DeviceMetaDownloader.GetChainInfo -= ChainingManager.Me.GetChainInfo;

		// facebook
		cubeData.Facebook.OnErrorFromRegistration -= gameManager.OnErrorFromRegistration;
		cubeData.Facebook.OnCancelFromRegistration -= gameManager.OnCancelFromRegistration;
		cubeData.Facebook.OnUserChanged -= gameManager.OnUserChanged;
		cubeData.Player.onReceiptValidated -= gameManager.OnReceiptValidated;

		foreach (CubeFace cf in faces)
		{
			cf.iFace.onTextureChanged -= cf.OnTextureChanged;
		}
	}

	public void ClearAllFaces()
	{
		// int.MaxValue in both dimensions covers every cell of a face, whatever its size.
		Rectangle extents = new Rectangle(0, 0, int.MaxValue, int.MaxValue);
		foreach (CubeFace face in faces)
		{
			face.iFace.DebugClearRegion(extents);
		}
	}

	/// <summary>
	/// Called when a new size is set. A four should alwasy be provided and the rest a assumed
	/// </summary>
	/// <param name="updateCube">Whether the faces and surface text are resized as well.</param>
	public void OnSizeChanged(bool updateCube = true)
	{
		// The spin torque scales with cube size, so a bigger cube gets a bigger auto-rotate push.
		spinMultiplier = ((float)size / (float)maxSize);

		if (updateCube)
		{
			foreach (CubeFace cf in faces)
			{
				cf.SetSize(size);
			}

			// to trigger granular regen unfortunately
			cubeTextManager.OnSizeChanged(this);
		}
	}

	/// <summary>
	/// Called when LodState changes.
	/// </summary>
	/// <param name="lod">The new LodState.</param>
	public void OnLodChange(LodState lod)
	{

		switch (lod)
		{
			case LodState.Lod0:
			case LodState.Lod1:
				// At Lod0 and Lod1 the face planes are hidden while textures still update; the
				// cubelet mesh takes over at Lod0.
				Draw(lod, viewData.LoDFactorSmoothed, false);
				break;
			default:
				Draw(lod, viewData.LoDFactorSmoothed, true);
				break;

		}
	}

	private void Draw(LodState lod, float lodFade, bool show)
	{
		foreach (CubeFace cf in faces)
		{

			cf.SetTexture(lod, lodFade);

			// Killed the cube if we need to...
			if (gameManager.GameOverProcessed)
				show = false;

			// Visibilty test  - Lod0 will already cull this face, because it's out of eyeline
			cf.GetComponent<Renderer>().enabled = show;
		}
	}

	public bool UpdateRotation()
	{
		// Kinematic mode stops physics from fighting the scripted slerp.
		rigidbody.isKinematic = true;
		myTransform.rotation = Quaternion.Slerp(startRotation, targetRotation, prog);
		// prog is clamped at 1, so the final frame lands exactly on targetRotation.
		prog = Mathf.Min(1, prog + cubeRotSpeed);

		return (prog >= 1);
	}

	public bool SetRotation(float p)
	{
		rigidbody.isKinematic = true;
		myTransform.rotation = Quaternion.Slerp(startRotation, targetRotation, p);
		// The result uses the stored prog, not p, so it only reports whether UpdateRotation has
		// already finished.
		return (prog >= 1);
	}

	public void DoSwipe(Vector3 LastDragOffset)
	{
		// THIS IS A WORKAROUND
		// THIS SHOULD BE DONE ELSEWHERE, AND WE SHOULD NOT HAVE TO RESET THE RIGID BODY BEHAVIOUR
		// IF WE FIND THAT WHEN THE CUBE STOPS FOR A NONKINEMATIC FRAME THEN THE ANNOYING JUMP FOR USERS IS GONE
		// HOWEVER, THIS ISN'T INTRODUCED UNTIL RIGID BODY SEES LINEAR MOVMENT ON THE CUBE OBJECT
		// SO THIS SHOULD BE RE-MOVED WHEN THAT HAPPENS
		if (rigidbody.isKinematic)
		{
			rigidbody.isKinematic = false;
		}

		Vector3 force;

		// detect game over and lock cube to hoz spin
		if (cubeData.GameOver)
			force = down * LastDragOffset.x * SwipeMultiplier;
		else
			force = (down * LastDragOffset.x * SwipeMultiplier) + (right * LastDragOffset.y * SwipeMultiplier);

		rigidbody.AddTorque(force);

		// Ensuring autorotate always has a valid vector
		if (force.magnitude != 0)
		{
			lastRotatedDir = force;
			lastRotatedDir.Normalize();
		}
	}

	// Irritatingly we can not do this from FixedUpdate(), otherwise rigidbody.isKinematic acts as though the user is interacting
	// they are not so we just do it in the Main Update loop, and keep the rigidbody in performant mode when it does not need to do work
	public void UpdateAutoRotate()
	{
		if (rigidbody.isKinematic)
		{
			rigidbody.isKinematic = false;
		}
		rigidbody.AddTorque(lastRotatedDir * spinMultiplier);
	}

	/// <summary>
	/// Returns the current face relative to camera. Does not change face if we're already on a face.
	/// </summary>
	/// <param name="ray">The raycast made from the ray</param>
	public bool GetPointOnFace(CubeFace face, ref Ray ray, ref Vector3 hitPoint)
	{
		if (face == null)
			return false;

		// We are not allowing raytracing, so this calculation give an 'apparent' visual zone for the cube
		RaycastHit hit;
		// The collider is tested directly instead of through a physics raycast, limited to 200
		// units. The ray is passed by ref only to avoid a copy.
		if (face.bounds.Raycast(ray, out hit, 200))
		{
			hitPoint = hit.point;
			return true;
		}
		return false;
	}

	public CubeFace GetFace(ref Ray ray, ref Vector3 hitPoint)
	{
		CubeFace rtn = null;

		// Keep track of closest hit
		float closestHit = float.MaxValue;

		for (int i = 0; i < faces.Length; i++)
		{
			// We are not allowing raytracing, so this calculation give an 'apparent' visual zone for the cube
			RaycastHit hit;
			if (faces[i].bounds.Raycast(ray, out hit, 200))
			{
				// The nearest hit wins, so a face behind another one seen through the cube is
				// never chosen.
				if (hit.distance < closestHit)
				{
					hitPoint = hit.point;
					closestHit = hit.distance;
					rtn = faces[i];
				}
			}
		}

		return rtn;
	}

	/// <summary>
	/// Find out what face we're looking *most at* - this is poorly named, because it might just be viewed in the peripheral vision, but probably the one that the user is interested in
	/// </summary>
	public void GetClosestFace()
	{
		CubeFace closestFace = null;
		float closestAngle = 0;

		for (int i = 0; i < faces.Length; i++)
		{
			// The direction points from the face toward the cube centre. A positive dot with the
			// camera's forward means the face is toward the camera.
			Vector3 direction = (myTransform.position - faces[i].transform.position).normalized;

			float angle = Vector3.Dot(direction, cameraTransform.forward);

			// For tolerance - as when we are clicking the face tops and bottom, it will change the face we
			// are clicking on randomly
			if (angle > 0 && angle > closestAngle)
			{
				closestFace = faces[i];
				closestAngle = angle;
			}
		}
		viewData.SetFace(closestFace);
	}

	/// <summary>
	/// Focusses the camera on the specified CubeFace.
	/// </summary>
	/// <param name="faceIndex">Index of the CubeFace to focus the camera on.</param>
	public void SetOri(int faceIndex)
	{
		if (faceIndex < 0 || faceIndex >= faces.Length) return;

		LookAt(faces[faceIndex]);
	}

	/// <summary>
	/// Calculates the rotation. Params are delegates to be used on completion.
	/// </summary>
	/// <param name="worldPointOnFace">WorldPoint on the new viewport's face.</param>
	public float CalculateRotation(ref Vector3 worldPointOnFace)
	{
		// Convert worldPointOnFace from world space to local space, to reuse before restoring the original transform.
		worldPointOnFace = myTransform.worldToLocalMatrix * worldPointOnFace;

		// Store original transform and work on the target transform.
		Quaternion originalRotation = myTransform.rotation;

		LookAt(viewData.cubeFace);
		viewData.UpdateCubeData(myTransform.position);

		// Convert localPointOnFace to target world space.
		worldPointOnFace = myTransform.localToWorldMatrix * worldPointOnFace;
		viewData.LastWorldFacePosition = worldPointOnFace;

		// Now target transform is set look at point in world space, set this as the target rotation.
		targetRotation = myTransform.rotation;

		// Restore the original transform.
		myTransform.rotation = originalRotation;
		startRotation = myTransform.rotation;

		// Calculate the angle between the target and original transform rotations.
		float angle = Quaternion.Angle(targetRotation, startRotation);
		// For a zero angle the turn counts as done at once, and the speed of 1 finishes any stray
		// UpdateRotation call in one step.
		if (angle == 0)
		{
			prog = 1;
			cubeRotSpeed = 1;
		}
		else
		{
			// The rate is 3 divided by the angle in degrees, so every turn takes the same number
			// of frames. A 90° turn gives 1/30 per step, or 30 frames.
			cubeRotSpeed = (1f / angle * 3);
			prog = 0;
		}

		return angle;
	}

	private void DoTransform(CubeFace cf, out int box, out bool opposite)
	{
		// This checks whether the face's up or right neighbour points closer to world up. That
		// decides the roll of the face once it is turned to the camera.
		Vector3 upDir = (cf.UpFace.position - myTransform.position).normalized;
		Vector3 rightDir = (cf.RightFace.position - myTransform.position).normalized;

		float upDot = Vector3.Dot(upDir, Vector3.up);
		float rightDot = Vector3.Dot(rightDir, Vector3.up);
		// On a tie, the right neighbour is used.
		if (Mathf.Abs(upDot) > Mathf.Abs(rightDot))
		{
			// closest is up
			box = 0;
			if (upDot > 0)
			{
				opposite = false;
			}
			else
			{
				opposite = true;
			}
		}
		else
		{
			// closest is right
			box = 1;
			if (rightDot > 0)
			{
				opposite = false;
			}
			else
			{
				opposite = true;
			}
		}
	}

	// All the rotations assume the camera is frontal and zoomed in the target face.
	private void LookAt(CubeFace targetFace)
	{
		Vector3 forward = Vector3.forward;
		Vector3 up = Vector3.up;
		Vector3 right = Vector3.right;
		Vector3 center = myTransform.position;

		int box;
		bool opposite;
		DoTransform(targetFace, out box, out opposite);

		// Tricky part, depends on where the up/right vectors are.
		switch (targetFace.faceID)
		{
			case Face.Top:
				if (box == 0)
				{
					if (opposite)
					{
						myTransform.LookAt(center + up, forward);
					}
					else
					{
						myTransform.LookAt(center + -up, forward);
					}
				}
				else
				{
					if (opposite)
					{
						myTransform.LookAt(center + -right, forward);
					}
					else
					{
						myTransform.LookAt(center + right, forward);
					}
				}
				break;
			case Face.Bottom:
				if (box == 0)
				{
					if (opposite)
					{
						myTransform.LookAt(center + -up, -forward);
					}
					else
					{
						myTransform.LookAt(center + up, -forward);
					}
				}
				else
				{
					if (opposite)
					{
						myTransform.LookAt(center + right, -forward);
					}
					else
					{
						myTransform.LookAt(center + -right, -forward);
					}
				}
				break;
			case Face.Forward:
				if (box == 0)
				{
					if (opposite)
					{
						myTransform.LookAt(center + forward, -up);
					}
					else
					{
						myTransform.LookAt(center + forward, up);
					}
				}
				else
				{
					if (opposite)
					{
						myTransform.LookAt(center + forward, right);
					}
					else
					{
						myTransform.LookAt(center + forward, -right);
					}
				}
				break;
			case Face.Back:
				if (box == 0)
				{
					if (opposite)
					{
						myTransform.LookAt(center + -forward, up);
					}
					else
					{
						myTransform.LookAt(center + -forward, -up);
					}
				}
				else
				{
					if (opposite)
					{
						myTransform.LookAt(center + -forward, -right);
					}
					else
					{
						myTransform.LookAt(center + -forward, right);
					}
				}
				break;
			case Face.Right:
				if (box == 0)
				{
					if (opposite)
					{
						myTransform.LookAt(center + right, -up);
					}
					else
					{
						myTransform.LookAt(center + -right, up);
					}
				}
				else
				{
					if (opposite)
					{
						myTransform.LookAt(center + up, right);
					}
					else
					{
						myTransform.LookAt(center + -up, -right);
					}
				}
				break;
			case Face.Left:
				if (box == 0)
				{
					if (opposite)
					{
						myTransform.LookAt(center + -right, -up);
					}
					else
					{
						myTransform.LookAt(center + right, up);
					}
				}
				else
				{
					if (opposite)
					{
						myTransform.LookAt(center + -up, right);
					}
					else
					{
						myTransform.LookAt(center + up, -right);
					}
				}
				break;
		}
	}
}
