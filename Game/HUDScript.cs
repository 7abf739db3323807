/*
 * Builds and runs the game's heads-up display. It covers a slide-out menu in the bottom-right
 * corner (menu button, shop, info, login, debug and logout buttons, tool buttons, a gradient and a
 * line behind them), the chain shard counters at the top-left, a network icon, a vignette flash
 * and fades on orientation change. Awake lays out the menu and fills menuItemButtons in a fixed
 * order, and OnEnable, OnDisable, ResetMenuSizes and the click handlers all index into that order.
 * OnEnable creates the score elements and hooks up events, and Update then polls ChainingManager,
 * the screen size and the device orientation every frame. Most elements sit in static fields, so
 * the static methods and coroutines act on the single instance that Awake set up.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class HUDScript : MonoBehaviour
{
	#region Public Variables
	//NOTE: Much of the pixel positioning of HUD elements is dependent on DPI (dots per inch).  
	//      Different resolutions of the same model on the same device will have different DPI values.
	//
	public HUDManager hudManager;
	public AudioManager audioManager;
	public static HUDToggleElement menuButton;
	public static HUDElementIndependentSpriteSheet menuGradient;
	public static HUDElementIndependentSpriteSheet menuLine;
	/// <summary>
	/// Running Y offset of the stack of menu items above the bottom-right corner. Once layout is
	/// done it marks where the tool buttons and the menu button begin.
	/// </summary>
	public static float menuIconListSize;
	public static bool menuIsOn = false;
	/// <summary>
	/// True while Update has shrunk c_fMenuIconScale below defaultMenuIconScale to fit a short
	/// screen. Update checks it before growing the icons back.
	/// </summary>
	public static bool menuIconsSizeReduced = false;
	public static NumberMeshObject curShardsCount;
	public static HUDNumberElement maxShardsCount;
	public static HUDElementIndependentSpriteSheet shardLine;
	public static HUDTimeNumberElement timeCounter;
	public static HUDElementMulitQuad toolbar;
	public static HUDElement networkAvailabilityIcon;
	/// <summary>
	/// Update eases this alpha 10% of the way toward networkAvailabilityIconAlphaTarget each frame.
	/// </summary>
	public static float networkAvailabilityIconAlpha = 0;
	public static float networkAvailabilityIconAlphaTarget = 0;
	public GameManager gm;
	public static HUDToolElementHolder toolElementHolder;
	public static event Action<GameEventType> OnMenuBeingHeld;
	#endregion
	#region Internal Statics
	/// <summary>
	/// Y offset of the menu button when the menu is open, which is the top of the item and tool
	/// stack. Update also uses it to test whether the whole menu fits on screen.
	/// </summary>
	private static float menuButtonOnPositionY;
	/// <summary>
	/// Negative half an icon height. It is passed as the last StartTransition argument whenever the
	/// menu button transitions.
	/// </summary>
	private static float menuButtonClosedOffset;
	//the vignette
	private static HUDElementMulitQuad vignette;
	//facebook login icon
	public static HUDToggleElement facebookLogin;
	public static HUDElement facebookLoginText;

	/// <summary>
	/// At 1.5 s long with a 0.2 s period, a wobble makes 7.5 side-to-side cycles of 5 units.
	/// </summary>
	private static float wobbleTime = 1.5f;
	private static float wobblePeriod = 0.2f;
	private static float wobbleOffset = 5f;

	#endregion
	#region Exposed Properties
	/// <summary>
	/// Last screen size Update handled. Starting at -1 makes the first Update regenerate every
	/// size-dependent element.
	/// </summary>
	[HideInInspector]
	public int screenWidth = -1, screenHeight = -1;
	#endregion
	#region Internal State Variables
	/// <summary>
	/// Size of the current-chain counter at the start of a chain. It grows toward maxScoreSize as
	/// the chain approaches the best chain.
	/// </summary>
	private float currentScoreSize = 0.2f;
	public float scoreDefaultAlpha = 0.5f;
	/// <summary>
	/// True until the best-chain counter has been shown once. The first reveal then passes 1
	/// instead of -1 to SetNormalColor.
	/// </summary>
	private bool highScoreNotShownYet;
	#endregion
	#region Constants & readonly
	public static float maxScoreSize = 0.3f;
	public static float menuButtonPadding = 2f;
	public static float defaultMenuIconScale = 0.7f;
	/// <summary>
	/// Update rescales this at runtime to fit short screens. c_fMenuIconSize is always recomputed
	/// as 64 times it, for example 64*0.7 = 44.8.
	/// </summary>
	public static float c_fMenuIconScale = defaultMenuIconScale;
	public static float menuShardCountScale = 0.6f;
	public static float c_fMenuIconSize = (float)64*c_fMenuIconScale;
	public static float elementFadeOutTime = 0.5f;
	/// <summary>
	/// Seconds the chaining state must stay changed, or seconds since the last tap when not
	/// chaining, before the shard line fades.
	/// </summary>
	private readonly float timeToShowShardLine = 2f;
	#endregion
	#region Interesting References
	/// <summary>
	/// List of toggle elements on the main sub menu.
	/// </summary>
	private List<HUDToggleElement> menuItemButtons = new List<HUDToggleElement>();
	/// <summary>
	/// Screen height divided by HUDManager.DPIScale(), refreshed on every resolution change. All
	/// vertical fit and placement maths use it.
	/// </summary>
	private float screenHeightDivDpi;
	/// <summary>
	/// Set when the chaining state flips. It stays set until the shard line has faded to match the
	/// new state.
	/// </summary>
	private bool shardLineWaiting;
	private bool chainingOn;
	private float timeChainingOnOff;
	#endregion

	//the HUD script is responsible for handling input events (such as button presses), and routing
	//those events to the appropriate script(s).

	public void Awake ()
	{
		// Publishes this instance through the static me field.
		me = this;

		//create vignette
		vignette = new HUDElementMulitQuad (hudManager, HUDElement.ImageType.Vignette, 0.5f, 1f, 1f);
		vignette.Origin = HUDElement.OriginPosition.BottomLeft;
		// Size is 4 times the smaller of min(width,height)/768 and max(width,height)/1024. A
		// 1024x768 screen gives 4, and 1920x1080 gives 4*min(1.875, 1.406) = 5.625.
		float minCanvasDim = Mathf.Min (Screen.width, Screen.height);
		float maxCanvasDim = Mathf.Max (Screen.width, Screen.height);
		float vignetteSizeFac1 = minCanvasDim/768f;
		float vignetteSizeFac2 = maxCanvasDim/1024f;
		vignette.Size = (4f*Mathf.Min(vignetteSizeFac2, vignetteSizeFac1));
		vignette.SetIgnoresInput (true);
		// Stays hidden until ShowVignetteFlash briefly reveals it.
		vignette.Hidden = true;

		GameObject menuTriangle = (GameObject)GameObject.Instantiate(HUDManager.Me.hudCustomElementPrefab);
		menuTriangle.transform.parent = HUDManager.Me.transform;
		menuGradient = menuTriangle.GetComponent<HUDElementIndependentSpriteSheet>();
		menuGradient.InitWithType(HUDManager.Me, HUDElement.ImageType.Gradient);
		menuGradient.SetUvFactors(1f, 1f, 0, 0);
		menuGradient.CalculateUVs();
		menuGradient.Origin = HUDElement.OriginPosition.BottomRight;
		// Width is the icon scale plus padding on both sides, converted by uvMapAvergeWidth.
		// Height divides by DPIScale so the gradient spans the full screen height.
		menuGradient.SizeWidth = c_fMenuIconScale+2f*(menuButtonPadding/HUDElement.uvMapAvergeWidth);
		menuGradient.SizeHeight = hudManager.screenHeight/((float)HUDElement.uvMapAvergeWidth*HUDManager.DPIScale());
		// Transparent until DoMenuButtonOnOffChanged fades it in when the menu opens.
		menuGradient.SetNormalColor(new Color(1f, 1f, 1f,0f), 0f); 
		menuGradient.IgnoresInput = true;
		// Queue 2999 renders just ahead of materials in Unity's default Transparent queue of 3000.
		menuGradient.gameObject.renderer.material.renderQueue = 2999;

		GameObject menuLineObj = (GameObject)GameObject.Instantiate(HUDManager.Me.hudCustomElementPrefab);
		menuLineObj.transform.parent = HUDManager.Me.transform;
		menuLine = menuLineObj.GetComponent<HUDElementIndependentSpriteSheet>();
		menuLine.InitWithType(HUDManager.Me, HUDElement.ImageType.Menu_Line);
		menuLine.SetUvFactors(1f, 1f, 0, 0);
		menuLine.CalculateUVs();
		menuLine.Origin = HUDElement.OriginPosition.BottomRight;
		menuLine.SizeWidth = 0.05f;
		menuLine.SizeHeight = hudManager.screenHeight/((float)HUDElement.uvMapAvergeWidth);
		// Places the line at the gradient's edge, offset by the gradient width in DPI-scaled
		// units.
		menuLine.Offset = new Vector2(menuGradient.ElementWidth/HUDManager.DPIScale(), 0);
		menuLine.SetNormalColor(new Color(1f, 1f, 1f,0f), 0f); 
		menuLine.IgnoresInput = true;
		menuLine.gameObject.renderer.material.renderQueue = 2999;
		
		// Make main menu button (contained in a sub menu) at bottom right corner.
		menuButtonClosedOffset = -c_fMenuIconSize*0.5f;
		menuButton = hudManager.AddElement<HUDToggleElement>(HUDElement.ImageType.MenuIcon,0,0,1,1);
		menuButton.Origin = HUDElement.OriginPosition.BottomRight;
		menuButton.Size=c_fMenuIconScale;
		menuButton.DisabledDelegate = () =>	{
			return ( TappingStateManager.Me.IsGuiDisabled );
		};
		// The menu starts closed.
		menuButton.OverrideState(false);
		menuButton.ZIndex = 101;
		menuButton.AllowTapThroughWhenStateOff = true;
		//variable to keep track of height offsets, each sub menu item is a button that is spaced out an additional menuListSize value
		menuIconListSize = 0;
		// i indexes menuItemButtons in build order: shop 0, info 1, debug 2, logout 3. Later code
		// depends on these positions.
		int i = 0;
		// Make shop button which can be tapped to go to shop. (including # of shards)
		menuItemButtons.Add(null);
		menuItemButtons[i] = hudManager.AddElement<HUDToggleElement>(HUDElement.ImageType.ShopIcon,0,0,1,1);
		menuItemButtons[i].Origin = HUDElement.OriginPosition.BottomRight;
		menuItemButtons[i].Offset = new Vector2(menuButtonPadding,menuIconListSize);
		menuItemButtons[i].Size=c_fMenuIconScale;
		menuItemButtons[i].ZIndex = 101;
		// Slides the item out instantly, so items appear only when the menu opens.
		menuItemButtons[i].StartTransition(HUDElement.TransitionType.LinearSlideY, HUDElement.TransitionPhase.Out, 0f, true, 0);
		// Taps are ignored unless the menu button is on, meaning the menu is open.
		menuItemButtons[i].prereqBeforeAllowingClick = () => {
			return menuButton.IsOn;
		};
		menuItemButtons[i].DisabledDelegate = () =>	{
			// Shop is disabled while the GUI is disabled, the shop is unavailable, or game-over
			// has been processed.
			return ( TappingStateManager.Me.IsGuiDisabled || !gm.cubeDataManager.cubeData.IsShopAvailable() || gm.GameOverProcessed);
		};
		menuItemButtons[i].IsToggleElement = false;
		// Show shard count.
		shardCount = new HUDNumberElement(hudManager, true);
		shardCount.Origin = HUDElement.OriginPosition.BottomRight;
		shardCount.Offset = new Vector2(c_fMenuIconSize+menuButtonPadding, 0);
		shardCount.Size = HUDScript.maxScoreSize;
		shardCount.SetZIndex(101);
		shardCount.SetDisabledDelegate(() =>	{
			return ( TappingStateManager.Me.IsGuiDisabled);
		});
		shardCount.SetNormalColor(new Color(1f, 1f, 1f, scoreDefaultAlpha), -1);
		// Moves the stack up one icon height plus padding scaled by uvMapAvergeWidth.
		menuIconListSize += (c_fMenuIconSize+menuButtonPadding/HUDElement.uvMapAvergeWidth);
		
		// Make info button.
		menuItemButtons.Add(null);
		menuItemButtons[++i] = hudManager.AddElement<HUDToggleElement>(HUDElement.ImageType.Info,0,0,1,1);
		menuItemButtons[i].Origin = HUDElement.OriginPosition.BottomRight;
		menuItemButtons[i].Offset = new Vector2(menuButtonPadding,menuIconListSize);
		menuItemButtons[i].Size = c_fMenuIconScale;
		menuItemButtons[i].ZIndex = 101;
		menuItemButtons[i].StartTransition(HUDElement.TransitionType.LinearSlideY, HUDElement.TransitionPhase.Out, 0f, true, 0);
		menuItemButtons[i].prereqBeforeAllowingClick = () => {
			return menuButton.IsOn;
		};
		menuItemButtons[i].DisabledDelegate = () =>	{
			return ( TappingStateManager.Me.IsGuiDisabled || !gm.cubeDataManager.cubeData.IsShopAvailable());
		};
		menuItemButtons[i].IsToggleElement = false;
		menuIconListSize += c_fMenuIconSize;

		//facebook login icon
		facebookLogin = hudManager.AddElement<HUDToggleElement>(HUDElement.ImageType.OptionsIcon,0,0,1,1);
		facebookLogin.Origin = HUDElement.OriginPosition.BottomRight;
		facebookLogin.Offset = new Vector2(menuButtonPadding,menuIconListSize);
		facebookLogin.Size=c_fMenuIconScale;
		facebookLogin.ZIndex = 101;
		facebookLogin.DisabledDelegate = () =>	{
			return ( TappingStateManager.Me.IsGuiDisabled );
		};
		facebookLogin.StartTransition(HUDElement.TransitionType.LinearSlideY, HUDElement.TransitionPhase.Out, 0f, true, 0);
		facebookLogin.AllowTapThroughWhenStateOff = true;
		facebookLogin.IsToggleElement = false;

		menuIconListSize += c_fMenuIconSize;

		// Debug-only buttons stack at the bottom-left corner rather than in the right-hand menu.
		if (Dbg.IsDebug())
		{
			// Make debugger button.
			menuItemButtons.Add(null);
			menuItemButtons[++i] = hudManager.AddElement<HUDToggleElement>(HUDElement.ImageType.DebugIcon, 0, 0, 1, 1);
			menuItemButtons[i].Origin = HUDElement.OriginPosition.BottomLeft;
			menuItemButtons[i].Offset = new Vector2(0, 0);
			menuItemButtons[i].Size = c_fMenuIconScale;
			menuItemButtons[i].ZIndex = 101;
			menuItemButtons[i].StartTransition(HUDElement.TransitionType.LinearSlideY, HUDElement.TransitionPhase.Out, 0f, true, 0);
			menuItemButtons[i].prereqBeforeAllowingClick = () => {
				return menuButton.IsOn;
			};
			menuItemButtons[i].DisabledDelegate = () => {
				return (TappingStateManager.Me.IsGuiDisabled);
			};
			// The debug toggle starts in the state matching the current debug display flag.
			menuItemButtons[i].OverrideState(DebugManager.bShowDebugDisplay);
			
			// Make logout button. NOTE: Not possible to logout on iOS!
			if(Application.platform != RuntimePlatform.IPhonePlayer) {
				menuItemButtons.Add(null);
				menuItemButtons[++i] = hudManager.AddElement<HUDToggleElement>(HUDElement.ImageType.OptionsIcon, 0, 0, 1, 1);
				menuItemButtons[i].Origin = HUDElement.OriginPosition.BottomLeft;
				menuItemButtons[i].Offset = new Vector2(0, (c_fMenuIconSize));
				menuItemButtons[i].Size = c_fMenuIconScale;
				menuItemButtons[i].ZIndex = 101;
				menuItemButtons[i].StartTransition(HUDElement.TransitionType.LinearSlideY, HUDElement.TransitionPhase.Out, 0f, true, 0);
				menuItemButtons[i].DisabledDelegate = () => {
					return (TappingStateManager.Me.IsGuiDisabled);
				};
				menuItemButtons[i].OverrideState(DebugManager.bShowDebugDisplay);
				menuItemButtons[i].IsToggleElement = false;
			}
		}

		
		// Make tool buttons for all tools the user has.
		toolElementHolder = hudManager.gameObject.AddComponent<HUDToolElementHolder>();		
		
		networkAvailabilityIcon = hudManager.AddElement<HUDElement>(HUDElement.ImageType.Wifi_Symbol,0,0,1,1);
		networkAvailabilityIcon.Origin = HUDElement.OriginPosition.TopRight;
		networkAvailabilityIcon.Size=c_fMenuIconScale*0.75f;
		// Invisible until ChangeNetworkAvailabilityIconState raises its alpha target.
		networkAvailabilityIcon.normalColor = new Color(1,1,1,0);
		networkAvailabilityIconAlpha = 0;
		networkAvailabilityIconAlphaTarget = 0;
		networkAvailabilityIcon.IgnoresInput = true;
		
		// Start menu button for sub menu.
		menuButtonOnPositionY = menuIconListSize; //0 tools
		menuButton.Offset = new Vector2(menuButtonPadding,menuButtonOnPositionY);
		// Menu button starts slid out instantly, matching the closed menu.
		menuButton.StartTransition(HUDElement.TransitionType.LinearSlideY, HUDElement.TransitionPhase.Out, 0f, true, menuButtonClosedOffset);
    }

	/// <summary>
	/// Re-lays out every menu element from the current c_fMenuIconScale and c_fMenuIconSize, in the
	/// same order Awake built them. It then regenerates the tools and instantly reapplies the open
	/// or closed state. Update calls it when the icon scale changes or when the login button should
	/// appear or disappear.
	/// </summary>
	public void ResetMenuSizes() {
		menuGradient.SizeWidth = c_fMenuIconScale+2f*(menuButtonPadding/HUDElement.uvMapAvergeWidth);
		menuGradient.SizeHeight = hudManager.screenHeight/((float)HUDElement.uvMapAvergeWidth*HUDManager.DPIScale());
		
		menuLine.SizeHeight = hudManager.screenHeight/((float)HUDElement.uvMapAvergeWidth);
		menuLine.Offset = new Vector2(menuGradient.ElementWidth/HUDManager.DPIScale(), 0);
		
		//set default menuButton position and size
		menuButtonClosedOffset = -c_fMenuIconSize*0.5f;
		menuButton.Size=c_fMenuIconScale;
		menuIconListSize = 0;
		int i = 0;
		menuItemButtons[i].Offset = new Vector2(menuButtonPadding,menuIconListSize);
		menuItemButtons[i].Size = c_fMenuIconScale;
		menuIconListSize += (c_fMenuIconSize+menuButtonPadding/HUDElement.uvMapAvergeWidth);
		
		menuItemButtons[++i].Offset = new Vector2(menuButtonPadding,menuIconListSize);
		menuItemButtons[i].Size = c_fMenuIconScale;
		// When shown, the login button takes the slot above info. With a 44.8 icon, shop sits at
		// 0, info one step up and login two steps up.
		if (ShouldDisplayFacebookIcon) {
			menuIconListSize += (c_fMenuIconSize+menuButtonPadding/HUDElement.uvMapAvergeWidth);
			facebookLogin.Size=c_fMenuIconScale;
			facebookLogin.Offset = new Vector2(menuButtonPadding,menuIconListSize);
			isFacebookButtonShowing = true;
		}
		else {
			// Parks the login button far off-screen instead of removing it.
			// isFacebookButtonShowing records the choice so Update re-lays out only when
			// ShouldDisplayFacebookIcon changes.
			facebookLogin.Offset = new Vector2(-1000,menuIconListSize);
			isFacebookButtonShowing = false;
		}
		
		shardCount.Offset = new Vector2(c_fMenuIconSize+menuButtonPadding, 0);
		shardCount.Size = HUDScript.c_fMenuIconScale * menuShardCountScale;
		// Applied whether or not login shows, so menuIconListSize ends one step above the highest
		// item placed.
		menuIconListSize += (c_fMenuIconSize+menuButtonPadding/HUDElement.uvMapAvergeWidth);
		
		if(Dbg.IsDebug())
		{
			menuItemButtons[++i].Offset = new Vector2(0,0);
			menuItemButtons[i].Size = c_fMenuIconScale;
			if(Application.platform != RuntimePlatform.IPhonePlayer) {
				menuItemButtons[++i].Offset = new Vector2(0,c_fMenuIconSize);
				menuItemButtons[i].Size = c_fMenuIconScale;
			}
		}
		
		networkAvailabilityIcon.Size = c_fMenuIconScale*0.75f;

		// Must run before NumToolsShown is read just below.
		toolElementHolder.GenerateElements();
		
		// Example: list size 100, icon 44.8, 2 tools and padding 2 give 100 + 89.6 + 4 = 193.6.
		menuButtonOnPositionY = menuIconListSize + c_fMenuIconSize*Mathf.Max(0,toolElementHolder.NumToolsShown) + Mathf.Max(0,toolElementHolder.NumToolsShown)*menuButtonPadding;
		menuButton.Offset = new Vector2(menuButtonPadding, menuButtonOnPositionY);
		// instant = true moves items straight to their new positions without menu sounds.
		DoMenuButtonOnOffChanged(menuIsOn, true);
	}

    /// <summary>
    /// Creates the chain counters and the shard line, keeps the HUD objects across scene loads, and
    /// subscribes the click and tap handlers.
    /// </summary>
    public void OnEnable() {
		curShardsCount = new NumberMeshObject(hudManager, true);
		curShardsCount.Origin = HUDElement.OriginPosition.TopLeft;
		curShardsCount.Offset = new Vector2 (0, 32);
		curShardsCount.Size = currentScoreSize;
		curShardsCount.Set(0);
		// The current-chain counter starts at 0 and invisible. Update shows it once a chain
		// begins.
		curShardsCount.SetNormalColor(new Color(1f, 1f, 1f, 0), -1);

		maxShardsCount = new HUDNumberElement(hudManager, true);
		maxShardsCount.Origin = HUDElement.OriginPosition.TopLeft;
		maxShardsCount.Offset = new Vector2 (0, 0);
		maxShardsCount.Size = maxScoreSize;
		maxShardsCount.SetNormalColor(new Color(1f, 1f, 1f, scoreDefaultAlpha), -1);
		
		GameObject shardLineGo = (GameObject)GameObject.Instantiate(HUDManager.Me.hudCustomElementPrefab);
		shardLineGo.transform.parent = HUDManager.Me.transform;
		shardLine = shardLineGo.GetComponent<HUDElementIndependentSpriteSheet>();
		shardLine.InitWithType(HUDManager.Me, HUDElement.ImageType.Shard_Line);
		shardLine.Origin = HUDElement.OriginPosition.TopLeft;
		shardLine.SizeWidth = 0.05f;
		// Keeps the shard line attached to the bottom edge of the current-chain counter.
		shardLine.SnapToHudElement(HUDElement.ClampEdge.BOTTOM, curShardsCount);
		shardLine.IgnoresInput = true;
		shardLine.SetNormalColor(new Color(1f, 1f, 1f,0f), 0f);

		// These objects survive scene loads along with this HUD.
		DontDestroyOnLoad(hudManager);
		DontDestroyOnLoad(audioManager);

		DontDestroyOnLoad(menuButton);
		DontDestroyOnLoad(toolElementHolder);

		ToolManager.OnFingerTappedCubeFace += OnFingerTappedCubeFace;

		menuButton.OnClicked += OnMenuButtonOnOffChanged;
		facebookLogin.OnClicked += OnFacebookLoginChanged;
		// Handlers bind in build order. Dbg.IsDebug() is tested before reading menuItemButtons[2]:
		// outside debug builds the list holds only two items, so reading it would go past the end.
		int i=0;
		if (menuItemButtons[i] != null) {
			menuItemButtons[i++].OnClicked += OnShopClicked;
    	}
    	if (menuItemButtons[i] != null) {
			menuItemButtons[i++].OnClicked += OnInfoClicked;
   		}

		if(Dbg.IsDebug() && menuItemButtons[i]!=null) {
			menuItemButtons[i++].OnClicked += OnDebugClicked;
		}
		// The platform check comes first because on iPhone debug builds there is no logout slot at
		// index 3.
		if(Application.platform != RuntimePlatform.IPhonePlayer
		   && Dbg.IsDebug() && menuItemButtons[i]!=null) {
			menuItemButtons[i++].OnClicked += OnLogoutClicked;
		}
    }

    /// <summary>
    /// Unsubscribes in the same order and under the same conditions as OnEnable, so each handler
    /// added there is removed here.
    /// </summary>
    public void OnDisable() {
		ToolManager.OnFingerTappedCubeFace -= OnFingerTappedCubeFace;
		menuButton.OnClicked -= OnMenuButtonOnOffChanged;
		facebookLogin.OnClicked -= OnFacebookLoginChanged;
		int i=0;
		if (menuItemButtons[i] != null) {
			menuItemButtons[i++].OnClicked -= OnShopClicked;
		}
		if (menuItemButtons[i] != null) {
			menuItemButtons[i++].OnClicked -= OnInfoClicked;
		}
		if(Dbg.IsDebug() && menuItemButtons[i]!=null) {
			menuItemButtons[i++].OnClicked -= OnDebugClicked;
		}
		if(Application.platform != RuntimePlatform.IPhonePlayer
		   && Dbg.IsDebug() && menuItemButtons[i]!=null) {
			menuItemButtons[i++].OnClicked -= OnLogoutClicked;
		}
    }

    private void OnMuteClicked(bool isOn) {
		audioManager.MuteAll(isOn);
    }

    /// <summary>
    /// Tapping the cube closes an open menu, but only once the menu button has finished
    /// transitioning, so a tap mid-animation is ignored.
    /// </summary>
    private void OnFingerTappedCubeFace(GameEventType type) {
		if(type == GameEventType.FINGERTAPPEDCUBEFACE) {
			if(menuIsOn && menuButton.m_TransitionPhase == HUDElement.TransitionPhase.None) {
				menuButton.OverrideState(false);
				OnMenuButtonOnOffChanged(false);
			}
		}
    }

	/// <summary>
	/// Places the open menu button above the tools. Example: with numTools 3, Y = menuIconListSize
	/// + 3*size + 4*padding. Zero tools gives exactly menuIconListSize.
	/// </summary>
	public static void RepositionMenuButton(int numTools) {
		menuButtonOnPositionY = menuIconListSize+c_fMenuIconSize*numTools + (numTools+(numTools>0?1:0))*menuButtonPadding;
		menuButton.Offset = new Vector2(menuButtonPadding, menuButtonOnPositionY);
		if(!menuIsOn) {
			// A closed button is slid out again so it follows the new position.
			menuButton.StartTransition(HUDElement.TransitionType.SlideY, HUDElement.TransitionPhase.Out, 0f, true, menuButtonClosedOffset);
		}
	}

	/// <summary>
	/// Any tap logs out and restarts registration. The toggle is then reset so the button never
	/// stays on.
	/// </summary>
	private void OnFacebookLoginChanged(bool isOn) {
		GameManager.Me.FacebookLogout();
		GameManager.Me.BeginFacebookRegistration();
		facebookLogin.OverrideState(false);
	}

	private void OnMenuButtonOnOffChanged(bool isOn) {
		DoMenuButtonOnOffChanged(isOn, false);
	}

    /// <summary>
    /// Opens or closes the menu. Items, the login button, the tools and finally the menu button
    /// start their transitions 0.1 s apart. Example with two items, a guest login and three tools:
    /// items at 0 and 0.1, login at 0.2, tools at 0.3 to 0.5, menu button at 0.6.
    /// </summary>
    public void DoMenuButtonOnOffChanged(bool isOn, bool instant = false) {
		// Refreshes the shard count each time the menu toggles, provided cube data exists.
		if(GameManager.Me.cubeDataManager != null && GameManager.Me.cubeDataManager.cubeData != null) {
			shardCount.Set(GameManager.Me.cubeDataManager.cubeData.NetShards);
		}
		

		HUDElement.TransitionPhase newPhase;
		if(isOn) {
			//re-awaken tools
			toolElementHolder.GenerateElements();
			
			newPhase = HUDElement.TransitionPhase.In;
			menuButton.ChangeType(HUDElement.ImageType.MenuDownIcon);
			// Sound plays only for user-visible changes. Layout refreshes pass instant and stay
			// silent.
			if(!instant && AudioManager.me != null) AudioManager.me.SoundEventOccurred(GameEventType.MAINMENUOPENED);
		}
		else {
			newPhase = HUDElement.TransitionPhase.Out;
			menuButton.ChangeType(HUDElement.ImageType.MenuIcon);
			if(!instant && AudioManager.me != null) AudioManager.me.SoundEventOccurred(GameEventType.MAINMENUCLOSED);
		}
		menuIsOn = isOn;
		int i;
		float waitTime = 0;
		for(i = 0; i < menuItemButtons.Count; i++) {
			if(menuItemButtons[i] != null) {
				menuItemButtons[i].StartTransition(HUDElement.TransitionType.SlideY, newPhase, waitTime, instant, 0);
				waitTime += 0.1f;
				// In debug builds the step is cancelled, so all menu items start together.
				if(Dbg.IsDebug()) waitTime -= 0.1f;
			}
		}
		
		// The login button animates only for guest users.
		if(facebookLogin != null && GameManager.Me.cubeDataManager.cubeData.Facebook.IsLoggedInAsGuest) {
			facebookLogin.StartTransition(HUDElement.TransitionType.SlideY, newPhase, waitTime, instant, 0);
			waitTime += 0.1f;
		}
		
		if(toolElementHolder != null && toolElementHolder.ToolElements != null) {
			for(int j = 0; j < toolElementHolder.ToolElements.Length; j++) {
				if(toolElementHolder.ToolElements[j] != null) {
					toolElementHolder.ToolElements[j].StartTransition(HUDElement.TransitionType.SlideY, newPhase, waitTime, instant, 0);
					waitTime += 0.1f;
				}
			}	
		}
		
		// The menu button moves last, after every item's delay.
		menuButton.StartTransition(HUDElement.TransitionType.SlideY, newPhase, waitTime, instant, menuButtonClosedOffset);

		// Menu background fade and slide.
		if (isOn) {
			// Fades the menu backdrop in or out over elementFadeOutTime.
			menuGradient.SetNormalColor(new Color(1f, 1f, 1f, 1f), elementFadeOutTime);
			menuLine.SetNormalColor(new Color(1f, 1f, 1f, 1f), elementFadeOutTime);
		} else {
			menuGradient.SetNormalColor(new Color(1f, 1f, 1f, 0f), elementFadeOutTime);
			menuLine.SetNormalColor(new Color(1f, 1f, 1f, 0f), elementFadeOutTime);
		}
    }

    private void OnShopClicked(bool isOn) {
		// Resets the shop toggle so it can fire again, then opens the shop.
		menuItemButtons[0].OverrideState(false);
		gm.BringUpShop();
    }

    private void OnInfoClicked(bool isOn) {
		menuItemButtons[1].OverrideState(false);
		gm.ShowGameInfo();
    }
    
    private void OnLogoutClicked(bool isOn) {
		menuItemButtons[2].OverrideState(false);
		gm.LogoutButtonPressed("");
    }

    private void OnFriendsClicked(bool isOn) {
		menuItemButtons[3].OverrideState(false);
		if(Application.platform == RuntimePlatform.OSXEditor) {
			Application.OpenURL(gm.cubeDataManager.cubeData.GetInviteURL());
		}
		else {
			UIBinding.ActivateInviteFriends(gm.cubeDataManager.cubeData.GetInviteURL());
		}
    }
    private void OnDebugClicked(bool isOn) {
    	// Flips the debug display flag on every tap, whatever the button's state.
    	DebugManager.bShowDebugDisplay = !DebugManager.bShowDebugDisplay;
    }

    private void OnToolElementClicked() {
    	
    }
    ///CODE TO HANDLE TOGGLING SCREEN ORIENTATION
    ///

	private static UnityEngine.DeviceOrientation currentDeviceOrientation = DeviceOrientation.Unknown;
	/// <summary>
	/// On iOS and Android, only the four upright orientations are accepted. Face-up, face-down and
	/// unknown readings keep the last accepted value. On other platforms the stored value changes
	/// only through the space-key cycle in Update.
	/// </summary>
	public static DeviceOrientation UIOrientation()
	{	
		if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
		{	
			if( (Input.deviceOrientation == DeviceOrientation.LandscapeLeft) ||  
				(Input.deviceOrientation == DeviceOrientation.LandscapeRight) ||
				(Input.deviceOrientation == DeviceOrientation.Portrait) ||  
				(Input.deviceOrientation == DeviceOrientation.PortraitUpsideDown)
			  )
			{
				currentDeviceOrientation = Input.deviceOrientation;
			}			
		}
		return currentDeviceOrientation;
	}
	
	private static DeviceOrientation lastDeviceOrientation = DeviceOrientation.Portrait;
	
	/// <summary>
	/// Setting -0.01 makes the fade-out end within about a frame, then the canvas rotates and fades
	/// back in.
	/// </summary>
	public static void ResetDeviceOrientation() {
		lastDeviceOrientation = UIOrientation();
		orientationTransform = -0.01f;
	}

	/// <summary>
	/// Orientation fade state. Negative values count up to 0 while the canvas fades out, then the
	/// value jumps to 1. Positive values count down to 0 while it fades in, and 0 means idle.
	/// </summary>
	private static float orientationTransform;

	/// <summary>
	/// Login button shows only for guest users before game-over is processed.
	/// </summary>
	private bool ShouldDisplayFacebookIcon {
		get {
			return (GameManager.Me.cubeDataManager.cubeData.Facebook.IsLoggedInAsGuest && !GameManager.Me.GameOverProcessed);
		}
	}
    /// <summary>
    /// Each frame: re-lay out the menu if login visibility changed, handle orientation fades, react
    /// to screen size, fit icons to the screen height, update the chain counters and shard line,
    /// and ease the network icon alpha.
    /// </summary>
    public void Update()
    {	
    	if(GameManager.Me.cubeDataManager != null && GameManager.Me.cubeDataManager.cubeData != null) {
			if(ShouldDisplayFacebookIcon != isFacebookButtonShowing) {
   				ResetMenuSizes();
			}
		}
		
    	
    	//keyboard hack for testing
    	bool forceResolutionChange = false;
    	if(Input.GetKeyDown("space")) {
	    	// Casts over Unity's DeviceOrientation values:
	    	// Unknown→Portrait→PortraitUpsideDown→LandscapeLeft→LandscapeRight→Portrait, using
	    	// (value & 3) + 1.
	    	currentDeviceOrientation = (DeviceOrientation)(((int)currentDeviceOrientation & 3) + 1);
    	}
    	
    	DeviceOrientation curDevOrient = UIOrientation();
		if (curDevOrient != lastDeviceOrientation) {
			lastDeviceOrientation = curDevOrient;
			// A new orientation restarts the fade-out only when one is not already running. A
			// fade-out in progress simply rotates to the latest orientation when it finishes.
			if (orientationTransform >= 0)
				orientationTransform = -1.0f;
		}
		
		if (orientationTransform != 0)
		{
			if (orientationTransform < 0)
			{
				// Each phase lasts 0.5 s. Alpha runs 1→0, the canvas rotates at the midpoint, then
				// alpha runs 0→1.
				orientationTransform += Time.deltaTime*2f;
				if (orientationTransform >= 0) // Halfway done transitioning
				{
					orientationTransform = 1f;
					hudManager.RotateToOrientation(lastDeviceOrientation);
				}
				else
				{
					hudManager.SetCanvasAlpha(-orientationTransform);
				}
			} else if (orientationTransform > 0)
			{
				orientationTransform -= Time.deltaTime*2f;
				
				if (orientationTransform < 0)
				{
					orientationTransform = 0f;
				}
				else
				{
					hudManager.SetCanvasAlpha(1f - orientationTransform);
				}
			}
		}
    	////////SCREEN SIZE CHANGES
    	
    	if(screenWidth != hudManager.screenWidth || screenHeight != hudManager.screenHeight || forceResolutionChange) {
    		screenWidth = hudManager.screenWidth;
    		screenHeight = hudManager.screenHeight;
    		screenHeightDivDpi = (float)screenHeight/HUDManager.DPIScale();
    		curShardsCount.GenerateElements();
			shardLine.UpdateVertexPositions();
    		maxShardsCount.GenerateElements();
    		timeCounter.GenerateElements();
    		vignette.GenerateElements();
    		
			menuGradient.SizeHeight = hudManager.screenHeight/(HUDManager.DPIScale()*HUDElement.uvMapAvergeWidth);
			menuLine.SizeHeight = menuGradient.SizeHeight;
			menuLine.Offset = new Vector2(menuGradient.ElementWidth/HUDManager.DPIScale(), 0);
    		// Forces the chain counters below to be repositioned this same frame.
    		forceResolutionChange = true;
    	}
    	
    	/////BEGIN HACK TO CONFIGURE DIFFERENT SIZES FOR HANDHELD VERSIONS
    	
		if(menuButtonOnPositionY+2*c_fMenuIconSize+2f*menuButtonPadding  > screenHeightDivDpi*1.05f) {
			//need to reduce menu icon sizes to fit
			c_fMenuIconScale = c_fMenuIconScale*screenHeightDivDpi/(menuButtonOnPositionY+2*c_fMenuIconSize+2f*menuButtonPadding );
			c_fMenuIconSize = (float)64*c_fMenuIconScale;
			menuIconsSizeReduced = true;
			ResetMenuSizes();
		}
		else if(menuIconsSizeReduced && menuButtonOnPositionY+2*c_fMenuIconSize+2f*menuButtonPadding < screenHeightDivDpi*0.95f) {
			//need to enlarge menu icon scales
			c_fMenuIconScale = c_fMenuIconScale*screenHeightDivDpi/(menuButtonOnPositionY+2*c_fMenuIconSize+2f*menuButtonPadding );
			// Growth stops at the default scale, which also clears the reduced flag.
			if(c_fMenuIconScale > defaultMenuIconScale) {
				c_fMenuIconScale = defaultMenuIconScale;
				menuIconsSizeReduced = false;
			}
			c_fMenuIconSize = (float)64*c_fMenuIconScale;
			ResetMenuSizes();
		}
		
		/////END CONFIGURATION FOR DIFFERENT SIZES
		
		
		////CODE TO UPDATE THE SCORE DISPLAYS
		float chainCount = ChainingManager.Me.shardsThisChain;
		float maxChain = ChainingManager.Me.maxShardsInChain;
		// A best chain of 0 means no chain yet, so the next reveal of the best counter uses the
		// delayed path.
		if(maxChain == 0) {
			highScoreNotShownYet = true;
		}
		
    	// Reacts only when a count changes or the layout was refreshed this frame.
    	if(prevTotalTaps != chainCount || prevMaxTaps != maxChain || forceResolutionChange) {
    		
    		// Chain over: fade the current counter out and park it, then show the best counter.
    		if(chainCount == 0) {
    			curShardsCount.SetNormalColor(new Color(1f, 1f, 1f, 0), elementFadeOutTime);
    			float newYoffset = screenHeightDivDpi-((curShardsCount.ElementHeight)/(HUDManager.DPIScale()));
				
    			curShardsCount.Offset = new Vector2(0, newYoffset);
    			curShardsCount.Size = currentScoreSize;
				shardLine.UpdateVertexPositions();
				float waitTime = highScoreNotShownYet?1f:-1f;
				maxShardsCount.SetNormalColor(new Color(1f, 1f, 1f, scoreDefaultAlpha), waitTime);
				highScoreNotShownYet = false;
				
    		} else if(chainCount > 0 && chainCount < maxChain && maxChain > 1) {
    			curShardsCount.SetNormalColor(new Color(1f, 1f, 1f, scoreDefaultAlpha), elementFadeOutTime);
    			// Interpolates between the start position and size and the best counter's.
    			// Example: chain 3 of best 5 gives factor 2/4 = 0.5 and size 0.2 + 0.5*0.1 = 0.25.
    			float factor = ((chainCount-1)/(maxChain-1));
    			float newYoffset = ((screenHeightDivDpi-curShardsCount.ElementHeight/(HUDManager.DPIScale()))-(maxShardsCount.ElementHeight/(HUDManager.DPIScale())))*(1-factor) + 
    								maxShardsCount.ElementHeight/(HUDManager.DPIScale());
    			curShardsCount.Size = currentScoreSize+factor*(maxScoreSize-currentScoreSize);
    			curShardsCount.Offset = new Vector2(0, newYoffset);
				shardLine.Offset = new Vector2(maxShardsCount.Size*HUDElement.uvMapAvergeWidth*0.5f, maxShardsCount.ElementHeight/(HUDManager.DPIScale()));
    			maxShardsCount.SetNormalColor(new Color(1f, 1f, 1f, scoreDefaultAlpha), -1);
    			
    			highScoreNotShownYet = false;
    		} else if(chainCount >= maxChain && prevTotalTaps < prevMaxTaps) {
    			curShardsCount.SetNormalColor(new Color(1f, 1f, 1f, scoreDefaultAlpha), elementFadeOutTime);
    			curShardsCount.Offset = new Vector2(0, 0);
    			curShardsCount.Size = maxScoreSize;
				shardLine.Offset = new Vector2(maxShardsCount.Size*HUDElement.uvMapAvergeWidth*0.5f, maxShardsCount.ElementHeight/(HUDManager.DPIScale()));
    			maxShardsCount.SetNormalColor(new Color(1f, 1f, 1f, 0), -1);
    		}
    		if(maxChain == 0) {
    			maxShardsCount.SetNormalColor(new Color(1f, 1f, 1f, 0), -1);
    		}
    		// Skipping 0 lets the fading counter keep showing its last chain value.
    		if(curShardsCount != null && ChainingManager.Me != null && ChainingManager.Me.shardsThisChain != 0) curShardsCount.Set(ChainingManager.Me.shardsThisChain);
    		if(maxShardsCount != null && ChainingManager.Me != null) maxShardsCount.Set(ChainingManager.Me.maxShardsInChain);

    		prevMaxTaps = maxChain;
    		prevTotalTaps = chainCount;
    	}
    	//// END CODE TO UPDATE TAP COUNTS
		if(!chainingOn && ChainingManager.Me.CurrentLevel > 1) {
			timeChainingOnOff = Time.time;
			chainingOn = true;
			shardLineWaiting = true;
		}
		if(chainingOn && ChainingManager.Me.CurrentLevel == 1) {
			timeChainingOnOff = Time.time;
			chainingOn = false;
			shardLineWaiting = true;
		}
		// While not chaining, every tap restarts the wait, so the line fades out 2 s after the
		// last tap.
		if(ChainingManager.Me.HasTapped() && !chainingOn && shardLineWaiting) {
			timeChainingOnOff = Time.time;
		}
		if(shardLineWaiting && chainingOn && Time.time-timeChainingOnOff > timeToShowShardLine) {
			shardLine.SetNormalColor(new Color(1f, 1f, 1f, scoreDefaultAlpha), elementFadeOutTime);
			shardLineWaiting = false;
		}
		if(shardLineWaiting && !chainingOn && Time.time-timeChainingOnOff > timeToShowShardLine) {
			shardLine.SetNormalColor(new Color(1f, 1f, 1f, 0), elementFadeOutTime);
			shardLineWaiting = false;
		}
		if(networkAvailabilityIconAlpha != networkAvailabilityIconAlphaTarget) {
			// Exponential easing. Example: from 1 toward 0.3, the next frames give 0.93, then
			// 0.867.
			networkAvailabilityIconAlpha = networkAvailabilityIconAlpha*0.9f + networkAvailabilityIconAlphaTarget*(1f-0.9f);
			float sinAlpha = networkAvailabilityIconAlpha;
			if(sinAlpha > 1) sinAlpha = 2-sinAlpha;
			networkAvailabilityIcon.normalColor = new Color(1,1,1,networkAvailabilityIconAlpha);
		}
    }
    /// <summary>
    /// Turning on flashes the icon to full alpha and lets it settle to 0.3. Repeated on calls don't
    /// restart the flash because the target is already nonzero.
    /// </summary>
    public static void ChangeNetworkAvailabilityIconState(bool bOn) {
    	if(bOn) {
    		if(networkAvailabilityIconAlphaTarget == 0) {
    			networkAvailabilityIconAlphaTarget = 0.3f;
    			networkAvailabilityIconAlpha = 1;
    		}
    	}
    	else {
    		networkAvailabilityIconAlphaTarget = 0;
    	}
    }
    
    private float prevTotalTaps;
	private float prevMaxTaps;
	public static HUDNumberElement shardCount;

	public static HUDScript me;

	/// <summary>
	/// Shakes an element sideways once per run of the game. mainMenuWobbled blocks any later call,
	/// and the original offset is restored at the end.
	/// </summary>
	public static IEnumerator WobbleRoutine(HUDElementSuper elemToWobble) {
		if(mainMenuWobbled) yield break;
		mainMenuWobbled = true;
		float startTime = Time.time;
		Vector2 defaultOffset = elemToWobble.Offset;
		while(Time.time-startTime < wobbleTime) {
			// Phase is elapsed/period passed through MathHelper.CustomMod with 1, times 2π.
			elemToWobble.Offset = defaultOffset + new Vector2(wobbleOffset*MathHelper.SinQuick((MathHelper.CustomMod((Time.time-startTime)/wobblePeriod, 1))*2*Mathf.PI), 0);
			yield return new WaitForEndOfFrame();
		}
		elemToWobble.Offset = defaultOffset;
	}

	public static bool mainMenuWobbled = false;

	private static bool vignetteRoutinePerforming = false;
	private static float vignetteWaitTime = 0;
	private static float vignetteFadeInTime = 0.1f;
	private static float vignetteFadeOutTime = 0.3f;

	/// <summary>
	/// Fades the vignette in over 0.1 s, holds for vignetteWaitTime, fades it out over 0.3 s and
	/// hides it. Calls made while a flash runs exit at once.
	/// </summary>
	public static IEnumerator ShowVignetteFlash() {
		if(vignetteRoutinePerforming) yield break;
		vignetteRoutinePerforming = true;
		float startTime = Time.time;
		float facComplete = 0;
		vignette.Hidden = false;
		while(Time.time-startTime < vignetteFadeInTime) {
			facComplete = (Time.time-startTime)/vignetteFadeInTime;
			vignette.SetNormalColor(new Color(1,1,1,facComplete), -1);
			yield return new WaitForEndOfFrame();
		}
		startTime = Time.time;
		while(Time.time-startTime < vignetteWaitTime) {
			yield return new WaitForEndOfFrame();
		}
		facComplete = 0;
		startTime = Time.time;
		while(Time.time-startTime < vignetteFadeOutTime) {
			facComplete = (Time.time-startTime)/vignetteFadeOutTime;
			vignette.SetNormalColor(new Color(1,1,1,1-facComplete), -1);
			yield return new WaitForEndOfFrame();
		}
		vignetteRoutinePerforming = false;
		// Hiding at the end covers the last fade frame, which may not reach alpha 0 exactly.
		vignette.Hidden = true;
	}
	/// <summary>
	/// Starts true, so the first Update with cube data re-lays out the menu if the login button
	/// should be hidden.
	/// </summary>
	private static bool isFacebookButtonShowing = true;
}
