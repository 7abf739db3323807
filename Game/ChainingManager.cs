/*
 * Tracks a tapping chain: each tap counts toward a target, and reaching it raises the level, which
 * sets how many shards each destroyed cubelet is worth. A chain expires once too much real time
 * passes since the last tap or destroy; the gap allowed is longer while the camera is adjusting.
 * CubletTapped, CubletDestroyed and Update all run the same expiry test, and ShardsForNextTap runs
 * it too but changes no state. Records are loaded from PlayerSpecificPrefs on the Update after
 * UserChanged, and written back in ResetChaining. LateUpdate shows deferred level-up text and pays
 * a bonus once the shards earned since the last screen move leave no cubelets visible.
 */
using UnityEngine;
using CubeData;

public class ChainingManager : MonoBehaviour
{
	public int initialTapsPerChain = 10;
	/// <summary>
	/// Real-time seconds allowed between taps or destroys before the chain resets;
	/// maxTapIntervalCameraAdjust replaces it while the camera is adjusting.
	/// </summary>
	public float maxTapInterval = 0.5f;
	public float maxTapIntervalCameraAdjust = 3f;
	/// <summary>
	/// On each level up tapsPerChain is multiplied by tapMultiplier, and tapMultiplier is then
	/// multiplied by vMultiplier, so a vMultiplier of 1 keeps the growth rate fixed.
	/// </summary>
	public float initialTapMultiplier = 1.5f;
	public float initialVMultiplier = 1f;
	public int initialLevel = 1;
	
	public CubeletTextManager cubeletTextManager;
	
	public static ChainingManager Me;
	
	private int maxCubletsDestroyed;
	private int totalCubletsDestroyed;
	
	private int taps;
	private int tapsPerChain;
	private int currentLevel;
	private float tapMultiplier;
	private	float vMultiplier;
	private float lastTapTimeInChain;
	
	private bool lastTapCubeMissed;
	private bool cameraAdjusting;
	
	public int maxShardsInChain; // max shards earned in one chain
	public int maxShardsInChainSinceDownload;
	public int shardsThisChain;
	private bool highScoreBeaten;
	private Vector3 lastTapPosition;
	
	public static event System.Action<GameEventType> OnLevelUp;
	public static event System.Action<GameEventType> OnCubeMissed;
	public static event System.Action<GameEventType> OnComboLost;
	
	public int CurrentLevel { get { return currentLevel; } }
		
	public void OnEnable()
	{
		Me = this;
		UserChanged();
		// The level is set before ResetChaining so the reset finds no level above initialLevel,
		// and so raises no combo-lost event and shows no chain total.
		currentLevel = initialLevel;
		ResetChaining();
	}
	
	void Start()
	{		
		TextureFromTextCreator.GetTextureAndDimensionsForTextAndTexture(
							Strings.LocalisedString(Strings.List.ClearScreenMessage),
							SysFont.Alignment.Center,
							false,
							32,
							out clearScreenTexture,
							out clearScreenTextureDimensions,
							out clearScreenTextDimensions);
	}

	/// <summary>
	/// Set by UserChanged and consumed by UserChangedExec, which Update calls first each frame.
	/// </summary>
	bool m_bUserChanged = false;
	// this can be called from anywhere safely,
	// after the next Update, a re-init will occur.
	public void UserChanged()
	{
		m_bUserChanged = true;
	}
	public void UserChangedExec()
	{
		if( !m_bUserChanged )
			return;
		m_bUserChanged = false;
		
		maxCubletsDestroyed = PlayerSpecificPrefs.GetInt("maxConsecutiveTaps", 0);
		maxShardsInChain = PlayerSpecificPrefs.GetInt("maxShardsInChain", 0);				
		maxShardsInChainSinceDownload = PlayerSpecificPrefs.GetInt("maxShardsInChainSinceDownload", 0);
	}
	public void GetChainInfo(out int nMaxShardsInChain, out int nMaxChainSinceLastDownload)
	{
		nMaxShardsInChain = maxShardsInChain;
		nMaxChainSinceLastDownload = maxShardsInChainSinceDownload;
		// Only the in-memory value is zeroed; ResetChaining writes the stored value only when it
		// is lower, so the stored record stays as it was.
		maxShardsInChainSinceDownload = 0;				
	}

	public int ShardsForNextTap()
	{
		// Predicts what CubletTapped would return: initialLevel if the chain would expire first,
		// otherwise the next level when this tap completes the chain. With 9 of 10 taps made at
		// level 2, it returns 3.
		if (taps > 0 || currentLevel > initialLevel) {
			if ((!cameraAdjusting && Time.realtimeSinceStartup - lastTapTimeInChain > maxTapInterval)
				|| (cameraAdjusting && Time.realtimeSinceStartup - lastTapTimeInChain > maxTapIntervalCameraAdjust)
			) {
				return initialLevel;
			}
		}	
		if (taps + 1 >= tapsPerChain) {
			return currentLevel + 1;
		} else {
			return currentLevel;			
		}		
	}

	public int CubletTapped(Vector3 position, int x, int y, bool templateTool, bool centerTapForTemplate)
	{
		if (taps > 0 || currentLevel > initialLevel) {
			if ((!cameraAdjusting && Time.realtimeSinceStartup - lastTapTimeInChain > maxTapInterval)
				|| (cameraAdjusting && Time.realtimeSinceStartup - lastTapTimeInChain > maxTapIntervalCameraAdjust)
			) {
				ResetChaining();
			}
		}
		// Refreshing the time before counting means an expired chain restarts with this tap as its
		// first.
		lastTapTimeInChain = Time.realtimeSinceStartup;
		taps++;
		
		// With the defaults, the 10th tap raises the level to 2 and sets tapsPerChain to floor(10
		// * 1.5) = 15; the 15th tap after that gives level 3 and 22.
		if (taps >= tapsPerChain) {
			LevelIncrease(position);
		}
		lastTapCubeMissed = false;		
		cameraAdjusting = false;
		lastTapPosition = position;
		
		return currentLevel;
	}
	
	
	public void CubletDestroyed()
	{
		if (taps > 0 || currentLevel > initialLevel) {
			if ((!cameraAdjusting && Time.realtimeSinceStartup - lastTapTimeInChain > maxTapInterval)
				|| (cameraAdjusting && Time.realtimeSinceStartup - lastTapTimeInChain > maxTapIntervalCameraAdjust)
			) {
				ResetChaining();
			}
		}
		lastTapTimeInChain = Time.realtimeSinceStartup;
		totalCubletsDestroyed++;
		
		if (totalCubletsDestroyed > maxCubletsDestroyed) {
			maxCubletsDestroyed = totalCubletsDestroyed;
		}
		
		// Each destroyed cubelet is worth currentLevel shards, so level 3 adds 3.
		shardsThisChain += currentLevel;
		
		// Only shards earned while cubelets are visible count toward the clear-screen bonus paid
		// in LateUpdate.
		if (GameManager.Me.viewData.AreCubeletsVisible()) {
			shardsEarnedSinceScreenMove += currentLevel;
			cubletsDestroyedSinceScreenMove += 1;
		}
		
		if (shardsThisChain > maxShardsInChain) {
			// The sound plays once per chain, and not at all when there was no earlier record.
			if (!highScoreBeaten) {
				if (maxShardsInChain != 0) {
					AudioManager.me.SoundEventOccurred(GameEventType.NEW_HIGH_SCORE);
				}
				highScoreBeaten = true;			
			}
			maxShardsInChain = shardsThisChain;
		}
		if (shardsThisChain > maxShardsInChainSinceDownload) {
			maxShardsInChainSinceDownload = shardsThisChain;
		}
	}	
	
	public void ForceLevelUp(Vector3 position)
	{
		lastTapTimeInChain = Time.realtimeSinceStartup;
		LevelIncrease(position);
		lastTapCubeMissed = false;
		cameraAdjusting = false;
		lastTapPosition = position;
	}
		
	public void CubeMissed(bool templateTool, Vector3 position)
	{
		lastTapPosition = position;
		lastTapCubeMissed = true;
	}

	public void FingerUp()
	{
		// A miss only ends the chain when the finger lifts; CameraIsAdjusting(true) in between
		// clears the flag and so cancels it.
		if (lastTapCubeMissed) {
			OnCubeMissed(GameEventType.MISS);			
			ResetChaining();
			lastTapCubeMissed = false;
			cameraAdjusting = false;
		}
	}
	
	public void CameraIsAdjusting(bool isAdjusting)
	{
		if (isAdjusting) {
			// Each call pushes the last tap time forward by one frame and switches to the longer
			// expiry interval; it also restarts the clear-screen counts.
			lastTapTimeInChain += Time.deltaTime;
			cameraAdjusting = true;
			lastTapCubeMissed = false;
			shardsEarnedSinceScreenMove = 0;
			cubletsDestroyedSinceScreenMove = 0; 
		}
	}
	
	public void ResetChaining()
	{
		highScoreBeaten = false;
		tapsPerChain = initialTapsPerChain;
		tapMultiplier = initialTapMultiplier;
		vMultiplier = initialVMultiplier;
		
		// A chain counts as lost only once it has passed initialLevel; its shard total is then
		// shown at the screen centre.
		if (currentLevel > initialLevel) {
			OnComboLost(GameEventType.COMBOLOST);	
			cubeletTextManager.ShowNumberAtScreenCentre(shardsThisChain, Vector2.zero, false, true, true, true, -1f, -1f);		

			if (!HUDScript.mainMenuWobbled) {
				StartCoroutine(HUDScript.WobbleRoutine(HUDScript.menuButton));
			}
		}

		shardsThisChain = 0;
		currentLevel = initialLevel;
		lastTapTimeInChain = 0;					
		taps = 0;		
		totalCubletsDestroyed = 0;
		cameraAdjusting = false;
		
		// Each record is written only when it beats the stored value.
		if (PlayerSpecificPrefs.GetInt("maxConsecutiveTaps", 0) < maxCubletsDestroyed) {
			PlayerSpecificPrefs.SetInt("maxConsecutiveTaps", maxCubletsDestroyed);
		}
		if (PlayerSpecificPrefs.GetInt("maxShardsInChain", 0) < maxShardsInChain) {
			PlayerSpecificPrefs.SetInt("maxShardsInChain", maxShardsInChain);
		}		
		if (PlayerSpecificPrefs.GetInt("maxShardsInChainSinceDownload", 0) < maxShardsInChainSinceDownload) {
			PlayerSpecificPrefs.SetInt("maxShardsInChainSinceDownload", maxShardsInChainSinceDownload);
		}		
	}
	
	public float FractionChainRemaining()
	{
		// With 4 of 10 taps made this returns 0.6.
		return 1 - ((float)(taps) / tapsPerChain);
	}
	
	public bool ChainingBegun()
	{
		return (currentLevel != initialLevel);	
	}
	
	public bool HasTapped()
	{
		return (taps > 0);		
	}

	void LevelIncrease(Vector3 position)
	{
		currentLevel += 1;
		tapsPerChain = Mathf.FloorToInt(tapsPerChain * tapMultiplier);
		tapMultiplier *= vMultiplier;
		taps = 0;
		OnLevelUp(GameEventType.LEVELUP);
		// The text is shown in LateUpdate at lastTapPosition, which callers set after this call.
		doShowLevelUpText = true;
	}

	void Update()
	{
		UserChangedExec();

		// Keeps initialLevel at 1 or above, so the shard value per cubelet is at least 1 after a
		// reset.
		if (initialLevel < 1) {
			initialLevel = 1;
		}
		if (taps > 0 || currentLevel > initialLevel) {
			if ((!cameraAdjusting && Time.realtimeSinceStartup - lastTapTimeInChain > maxTapInterval)
				|| (cameraAdjusting && Time.realtimeSinceStartup - lastTapTimeInChain > maxTapIntervalCameraAdjust)

			) {
				ResetChaining();
			}
		}
	}
	
	bool doShowLevelUpText;
	
	void LateUpdate()
	{
		if (doShowLevelUpText) {
			cubeletTextManager.ShowNumberAtPosition(lastTapPosition, currentLevel, true, true, true, true, -1f, -1f);
			doShowLevelUpText = false;
		}

		if (shardsEarnedSinceScreenMove != 0
			&& !GameManager.Me.viewData.AreCubeletsVisible()) {
			// The cast truncates: 12 shards with a multiplier of 5 gives 60, and 3 shards with 1.5
			// gives 4.
			int shardsToGive = (int) ((float) shardsEarnedSinceScreenMove * clearScreenMultiplier);
			
			shardsEarnedSinceScreenMove = 0;
			
			int numCubes = GameManager.Me.viewData.cols * GameManager.Me.viewData.rows;
			GameManager.Me.cubeDataManager.cubeData.GiveClearScreenBonus(numCubes, cubletsDestroyedSinceScreenMove, shardsToGive);
			
			StartCoroutine(HUDScript.ShowVignetteFlash());

			cubeletTextManager.ShowTextureAndBonus(
				clearScreenTexture,
				shardsToGive,
				clearScreenTextureDimensions,
				clearScreenTextDimensions,
				clearScreenTextFadeTime,
				clearScreenFloatSpeed);
			
			AudioManager.me.SoundEventOccurred(GameEventType.CLEAR_SCREEN);
			cubletsDestroyedSinceScreenMove = 0;
		}
	}
	
	public float clearScreenMultiplier = 5f;
	public float clearScreenTextFadeTime = 1.5f;
	public float clearScreenFloatSpeed = 4f;
	
	Texture2D clearScreenTexture;
	Vector2 clearScreenTextureDimensions;
	Vector2 clearScreenTextDimensions;
	
	int shardsEarnedSinceScreenMove;
	int cubletsDestroyedSinceScreenMove;	
}
