/*
 * Draws an in-game debug overlay with Unity's immediate-mode GUI and routes its buttons and
 * toggles into GameManager and its cube data. Each OnGUI call first feeds Time.deltaTime into two
 * ring buffers: a 16-sample one for the averaged FPS text and a 256-sample one for the bar graph
 * that DrawFPSDisplay paints. While the static bShowDebugDisplay flag is set, OnGUI shows either a
 * column of action buttons or, once Options is pressed, a full-screen window drawn by MyWindow.
 * Opening that window zeroes the main camera's culling mask, and closing it restores all layers.
 * The toggle grids are rebuilt from PlayerPrefs and game state only after OnEnable sets refresh,
 * and a pending registration request is carried between calls by the triedRegistering flag.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;
using CubeData.Algorithms;

public class DebugManager : MonoBehaviour 
{
    public bool debugIsOn = false;
    /// <summary>
    /// True while the options window is shown; set by the Options button and cleared by Close and
    /// by a successful Move To.
    /// </summary>
    public bool open = false;
    /// <summary>
    /// Time.frameCount at which the options window was last closed.
    /// </summary>
    public int closedFrame = 0;
    public AndroidCubeData m_AndroidCubeData = null;
	/// <summary>
	/// Time.frameCount of the most recent press in the button column.
	/// </summary>
	public int clickFrame = 0;

    public GameManager gm;

    /// <summary>
    /// Placeholder size; OnGUI replaces it with a screen-filling rect on each call while the window
    /// is open.
    /// </summary>
    private Rect debugWindowRect = new Rect(5, 5, 120, 50);
    private string fpsText = string.Empty;
    /// <summary>
    /// Grid cell of the last click, set through SetRC and shown on the stats panel's Click line.
    /// </summary>
    private int row = 0;
    private int col = 0;

    /// <summary>
    /// Last applied auto-tap state; MyWindow compares the toggle against it and switches
    /// gm.fakePlayer only when they differ.
    /// </summary>
    private bool testMode = false;

    /// <summary>
    /// Editable copies of the next-game server prefix and domain, filled from cube data when
    /// Options opens and written back only by the Set button.
    /// </summary>
    private string serverPref = "default";
	private string domainPref = "default";

    private string purchaseToken = "PURCHASE OPTION";

    private string gotoURL = "URL";

    private string moveToLocationString = "LOCATION";


    /// <summary>
    /// Two graph textures that DrawFPSDisplay writes alternately, created lazily on the first draw.
    /// </summary>
    private Texture2D[] g_Frames = new Texture2D[2];
    /// <summary>
    /// One 256 by 32 pixel buffer reused for every graph redraw, indexed as row * 256 + column.
    /// </summary>
    private Color32[] g_FrameContent = new Color32[256*32];
    /// <summary>
    /// Graph palette by index: 0 and 1 (green, yellow) alternate per column for bars, 2 is
    /// translucent white below the marker row, 3 is translucent gray above it, and 4 is red for the
    /// marker.
    /// </summary>
    Color32[] c_Clrs = new Color32[] { new Color32(0,255,0,255), new Color32(255, 255, 0,255), new Color32(255, 255, 255, 128), new Color32(128,128,128,96), new Color32(255, 0, 0,255) };
    Rect g_FPSRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Ring buffer of the last 16 delta times, averaged into fpsText.
    /// </summary>
    private float[] deltaTimeArray = new float [16];
    /// <summary>
    /// Ring buffer of the last 256 delta times, one graph column each; currentDeltaTimeLongIndex
    /// points at the newest entry.
    /// </summary>
    private float[] deltaTimeArrayLong = new float [256];
    private int currentDeltaTimeIndex = 0;
    private int currentDeltaTimeLongIndex = 0;

    private SelectionGrid[] selectionGridViews;
    private bool showDebugStats = false;

    /// <summary>
    /// Set by the Register button and consumed by OnGUI once registration parameters become
    /// available.
    /// </summary>
    private bool triedRegistering = false;

	/// <summary>
	/// Static so other code can switch the graph; the FPS Graph button flips it.
	/// </summary>
	public static bool bShowFPSDisplay = false;

    public void Awake()
    {
    }

    /// <summary>
    /// Shows the averaged FPS as a button; FPS Graph sets it and nothing here clears it.
    /// </summary>
    private bool m_bShowSimpleFPS = false;

    /// <summary>
    /// Forces OnGUI to rebuild the selection grids from current state; OnEnable sets it, and OnGUI
    /// clears it after the rebuild.
    /// </summary>
    private bool refresh = true;

    // [DLL glue to native code]
    [DllImport("native")]
    public static extern string cpGetBuildTimeStamp();
    /// <summary>
    /// Cached result of the native call; stays null until a lookup succeeds.
    /// </summary>
    private string m_BuildTimeStamp = null;

    public void OnEnable()
    {
        refresh = true;
    }

    /// <summary>
    /// Returns the native build time stamp, calling into the native library only until a value has
    /// been cached. If the library or its entry point is missing, it returns Not Found without
    /// caching, so every later call tries the native lookup again.
    /// </summary>
    public string GetBuildTimeStamp()
    {
        try
        {
            if (m_BuildTimeStamp == null)
            {
                m_BuildTimeStamp = cpGetBuildTimeStamp();
            }

            return m_BuildTimeStamp;
        }
        catch (System.Exception e) when (e is System.EntryPointNotFoundException || e is System.DllNotFoundException)
        {
            return "Not Found";
        }
    }

	/// <summary>
	/// Gates the whole button column and the window. While it is false, OnGUI still shows the stats
	/// panel and the graph if those are on.
	/// </summary>
	public static bool bShowDebugDisplay = false;
    int g_nWhichFrame = 0;
    /// <summary>
    /// Paints the 256-sample history as a bar graph with one column per sample, oldest on the left.
    /// Each bar is (32/60)/deltaTime pixels high, capped at 32, so 60 fps fills the column and 30
    /// fps reaches 16. Unity stores texture rows bottom-up, so bars grow from the bottom. The
    /// texture is stretched over an 80-pixel strip just above the bottom edge, and each call writes
    /// into the other of the two textures.
    /// </summary>
    public void DrawFPSDisplay()
    {
        if (g_Frames[0] == null)
        {
            for (int i = 0; i < 2; i ++ )
			{
                g_Frames[i] = new Texture2D(256, 32);
                g_Frames[i].filterMode = FilterMode.Point;
                g_Frames[i].wrapMode = TextureWrapMode.Clamp;
			}
        }

        for (int i = 0; i < 256; i ++)
        {
            // (index + 1 + i) & 255 walks the ring from oldest to newest; with the newest at slot
            // 10, column 0 reads slot 11 and column 255 reads slot 10.
            float deltaTime = deltaTimeArrayLong[((currentDeltaTimeLongIndex + 1 + i) & 255)];
            // An empty slot (deltaTime 0, before 256 samples exist) gives a zero-height bar
            // instead of dividing by zero.
            int lineToMax = (deltaTime == 0) ? 0 : (int)((32.0f / 60.0f) / deltaTime);
            if (lineToMax > 32) lineToMax = 32;
            int iLine = 0;
            for (; iLine < lineToMax; iLine ++)
            {
                g_FrameContent[(iLine) * 256 + i] = c_Clrs[(i & 1)];
            }
            // Rows above the bar and below row 15 get the light background.
            for (; iLine < 15; iLine ++)
            {
                g_FrameContent[(iLine) * 256 + i] = c_Clrs[2];
            }
            // Row 15 gets the red marker only when the bar stopped at or below it, that is when
            // lineToMax is 15 or less, which holds for frame rates under 30. Taller bars cover the
            // marker row.
            if (iLine == 15)
                g_FrameContent[(iLine ++) * 256 + i] = c_Clrs[4];
            for (; iLine < 32; iLine ++ )
            {
                g_FrameContent[(iLine) * 256 + i] = c_Clrs[3];
            }
        }
        g_Frames[g_nWhichFrame].SetPixels32(g_FrameContent);
        g_Frames[g_nWhichFrame].Apply(false,false);
        GUI.DrawTexture(new Rect(4, Screen.height - 20 - 80, Screen.width-8, 80), g_Frames[g_nWhichFrame], ScaleMode.StretchToFill);
        // Flips to the other texture for the next call.
        g_nWhichFrame ^= 1;
    }

    /// <summary>
    /// Runs once per GUI event, and Unity may call it several times in one frame; each call
    /// advances both ring buffers with that frame's deltaTime.
    /// </summary>
    public void OnGUI()
    {
                // calculate an average over 16 frames to improve the readability at 1 sec
        this.currentDeltaTimeIndex = (this.currentDeltaTimeIndex + 1) & 15;
        deltaTimeArray[this.currentDeltaTimeIndex] = Time.deltaTime;
        // The mean is taken only when the index wraps to 15; for example, 16 samples of 0.02 s
        // give 50.00.
        if (this.currentDeltaTimeIndex == 15)
        {
            float deltaTimeSum = 0;
            for (int i = 0; i < 16; ++i)
            {
                deltaTimeSum += deltaTimeArray[i];
            }
            deltaTimeSum /= 16.0f;

            this.fpsText = string.Format("{0:F2}", 1.0f / deltaTimeSum);
        }

        {
            // Same wrap trick with & 255 for the 256-entry graph history.
            this.currentDeltaTimeLongIndex = (this.currentDeltaTimeLongIndex + 1) & 255;
            deltaTimeArrayLong[this.currentDeltaTimeLongIndex] = Time.deltaTime;
        }

        if (m_bShowSimpleFPS) GUILayout.Button(this.fpsText);

        // Reads the persisted Show Debug choice and the live game settings so each grid opens on
        // the current value; afterwards the grids keep their own selection.
        if ( refresh == true )
        {
            if ( PlayerPrefs.GetInt("showDebugStats") == 1 )
            {
                showDebugStats = true;
            }
            else
            {
                showDebugStats = false;
            }

            selectionGridViews = new SelectionGrid[4];
            // The first label maps to true, so on must come before off.
            selectionGridViews[0] = new SelectionGrid("Show Debug", showDebugStats, "\no n\n", "\no f f\n" );
            
            bool onlineReg = gm.cubeDataManager.cubeData.Lod0NetworkAccessEnabled;
            bool surfaceText = gm.cubeDataManager.cubeTextManager.SurfaceTextEnabled;
            bool doZoomClick = gm.DoZoomToFriend;

            selectionGridViews[1] = new SelectionGrid("Online Mode", onlineReg, "\no n\n", "\no f f\n" );
            selectionGridViews[2] = new SelectionGrid("Surface Text", surfaceText, "\no n\n", "\no f f\n");
            selectionGridViews[3] = new SelectionGrid("Zoom to friend lod2 click", doZoomClick, "\no n\n", "\no f f\n");

            refresh = false;

        }

        // Register only starts the attempt. This block runs on each later call until registration
        // parameters exist, then opens the server-side URL once and clears the flag.
        if (triedRegistering && gm.cubeDataManager.cubeData.GetFacebookRegistrationParameters() != null)
        {
            // On macOS the URL goes to the system browser and the server-side step is marked
            // complete at once, unless the login is a guest. On other platforms the URL is passed
            // to UIBinding.
            if ((Application.platform == RuntimePlatform.OSXEditor) || (Application.platform == RuntimePlatform.OSXPlayer))
            {
                if (!gm.cubeDataManager.cubeData.GetFacebookRegistrationParameters().Guest)
                {
                    Application.OpenURL(gm.cubeDataManager.cubeData.GetFacebookRegistrationParameters().ServerSideURL);
                    gm.cubeDataManager.cubeData.Facebook.ServerSideAuthenticationCompleted();
                }
            }
            else
                UIBinding.ActivateRegistration(gm.cubeDataManager.cubeData.GetFacebookRegistrationParameters().ServerSideURL);

            triedRegistering = false;

        }

        if (bShowDebugDisplay && open)
        {
            // Recomputed on each call so the window follows screen size changes.
            debugWindowRect = new Rect(5, 5, Screen.width - 10, Screen.height - 10);
            GUILayout.Window(0, debugWindowRect, MyWindow, string.Empty );
            
        }
        else if (bShowDebugDisplay)
        {
            if (GUILayout.Button("\nO  p  t  i  o  n  s\n"))
            {
				clickFrame = Time.frameCount;
                open = true;
                // Culling mask 0 renders no layers, leaving the window alone on screen until it is
                // closed.
                Camera.main.cullingMask = 0;
                // Seeds the text fields with the values currently queued for the next game.
                serverPref = gm.cubeDataManager.cubeData.ServerPrefixForNextGame;
                domainPref = gm.cubeDataManager.cubeData.ServerDomainForNextGame;
            }

            if (GUILayout.Button("\nR  e  g  i  s  t  e  r\n"))
            {
				clickFrame = Time.frameCount;
                gm.cubeDataManager.cubeData.AttemptRegistration(true);
                triedRegistering = true;
            }

            if (GUILayout.Button("\nI  n  v  i  t  e\n"))
            { 
				clickFrame = Time.frameCount;

                if (Application.platform == RuntimePlatform.OSXEditor)
                {
                    Application.OpenURL(gm.cubeDataManager.cubeData.GetInviteURL());
                }
                else
                {
                    // Skipped while a web view is already showing.
                    if (!gm.WebViewActive)
                        UIBinding.ActivateInviteFriends(gm.cubeDataManager.cubeData.GetInviteURL());
                }
            }

            if (GUILayout.Button("\nF  P  S  G  r  a  p  h\n"))
            {
                // Turns the simple FPS text on for good while the graph itself toggles.
                m_bShowSimpleFPS = true;
				bShowFPSDisplay = !bShowFPSDisplay;
				clickFrame = Time.frameCount;
            }

            if (GUILayout.Button("\nG  i  a  n  t     B  o  n  u  s\n"))
            {
                // Four identical grants, each passing the same two arguments.
                gm.cubeDataManager.cubeData.GiveLayerChangeBonus(4096, 2000000000);
                gm.cubeDataManager.cubeData.GiveLayerChangeBonus(4096, 2000000000);
                gm.cubeDataManager.cubeData.GiveLayerChangeBonus(4096, 2000000000);
                gm.cubeDataManager.cubeData.GiveLayerChangeBonus(4096, 2000000000);
				clickFrame = Time.frameCount;
            }

            if (GUILayout.Button("\nG  e  t  -  a  -  M  e  t  a\n"))
            {
                gm.cubeDataManager.cubeData.ResetNetworkOperationTimers();
				clickFrame = Time.frameCount;
            }

            if (GUILayout.Button("\nC  o  n  t     F  B     R  e  g\n"))
            {
                gm.BeginFacebookRegistration();
            }

            if (GUILayout.Button("\nL  o  g     O  u  t\n"))
            {
                gm.ConfirmLogout(string.Empty);
            }
        }

        // The stats panel does not depend on bShowDebugDisplay, so it stays visible while the
        // buttons are hidden.
        if (showDebugStats)
        {
            // A null cubeFace reports Top and null instead of throwing. The byte counters read 0
            // when their PlayerPrefs keys are missing, as after Reset Down/Upload.
            GUILayout.TextArea(GetBuildTimeStamp() + "\nFPS: " + fpsText +
                               "\nSize: " + CubeDataManager.size +
                               "\nCols: " + gm.viewData.NumColsInView +
                               "\nRows: " + gm.viewData.NumRowsInView +
							   "\nFace: " + gm.viewData.iFaceIndex +
							   "\nLoD: " + gm.viewData.LastCalculatedLod + " (" + gm.viewData.LoDFactor.ToString("N") + 
                               ")\nTex: " + ((gm.viewData.cubeFace == null) || gm.viewData.cubeFace.imageTop ? "Top " : "Bottom ") + ((gm.viewData.cubeFace == null) || (gm.viewData.cubeFace.CurrentImage == null) ? "null" : gm.viewData.cubeFace.CurrentImage.name) +
                               "\nClick: R(" + row + ") C(" + col + ")" +
                               "\nDld: " + PlayerPrefs.GetInt("bytes_downloaded") + 
                               "\nUld: " + PlayerPrefs.GetInt("bytes_uploaded")

                               + "\nPIT: " + Algorithms.Functions.GetImplementationName()
                               
                               + "\nRegistered: " + gm.cubeDataManager.cubeData.RegisteredPlayer()
                               + "\nGuest: " + gm.cubeDataManager.cubeData.Facebook.IsLoggedInAsGuest);
        }

		if (bShowFPSDisplay) {
			DrawFPSDisplay();
		}
        TouchGestureSystem.DisplayTrackedInputs();
    }

    // Click text
    public void SetRC(int row, int col)
    {
        this.row = row;
        this.col = col;

    }

    /// <summary>
    /// Window body for the options panel. The grid toggles share one result variable. This works
    /// because SelectionGrid.OnGUI writes it only when it also returns true, so each branch reads
    /// the value that grid just produced.
    /// </summary>
    private void MyWindow(int id)
    {
        bool result = false;
        if (selectionGridViews[0].OnGUI(ref result))
        {
            showDebugStats = result;

            // Persisted so the choice survives restarts and is read back when the grids are
            // rebuilt.
            if (result == true)
            {
                PlayerPrefs.SetInt("showDebugStats", 1);
            }
            else
            {
                PlayerPrefs.SetInt("showDebugStats", 0);
            }
        }
        
        if (selectionGridViews[1].OnGUI(ref result))
        {
            gm.cubeDataManager.cubeData.SetNetworkAccess(result);
        }

        if (selectionGridViews[2].OnGUI(ref result))
        {
            gm.cubeDataManager.cubeTextManager.SurfaceTextEnabled = result;
        }

        if (selectionGridViews[3].OnGUI(ref result))
        {
            gm.DoZoomToFriend = result;
        }
        GUILayout.BeginHorizontal();
        // The toggle starts from testMode; dragging the TapsPerFrame slider (0 to 100) also turns
        // auto tap on.
        bool autoTap = GUILayout.Toggle(testMode, "AutoTap: " + gm.fakePlayer.TapsPerFrame);
        if (HasSliderChanged(ref gm.fakePlayer.TapsPerFrame, 0, 100))
            autoTap = true;
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Time to reset to tap down :" + gm.timeResetToSwipeMode.ToString() + " secs ");
        HasSliderChanged(ref gm.timeResetToSwipeMode, 0, 3);
        GUILayout.EndHorizontal();

        // Enables or disables the fake player only when the state actually changes.
        if (autoTap != testMode)
        {
            testMode = autoTap;
            gm.fakePlayer.enabled = testMode;
        }

        serverPref = GUILayout.TextField(serverPref);
        
        GUILayout.BeginHorizontal();
        domainPref = GUILayout.TextField(domainPref);
        // Both values are written together, and they apply only to the next game.
        if (GUILayout.Button("Set"))
        {
            gm.cubeDataManager.cubeData.ServerDomainForNextGame = domainPref;
            gm.cubeDataManager.cubeData.ServerPrefixForNextGame = serverPref;
        }
        GUILayout.EndHorizontal();

        if (GUILayout.Button("Clear Current Face"))
        {
            // Largest possible extent from the origin, so the region covers the whole current
            // face.
            CubeData.Rectangle r = new CubeData.Rectangle(0, 0, int.MaxValue, int.MaxValue);
            gm.viewData.cubeFace.iFace.DebugClearRegion(r);
        }

        if (GUILayout.Button("Clear All Faces"))
        {
            gm.cubeDataManager.ClearAllFaces();
        }

        if (GUILayout.Button("Clear WebView Cookies"))
        {
            UIBinding.ClearWebViewCookies();
        }

        if (GUILayout.Button("Reset Down/Upload"))
        {
            PlayerPrefs.DeleteKey("bytes_uploaded");
            PlayerPrefs.DeleteKey("bytes_downloaded");
        }

        if (GUILayout.Button("Re-show welcome"))
        {
            PlayerPrefs.DeleteKey("haveShownWelcomeMessage");
        }

        GUILayout.BeginHorizontal();
        purchaseToken = GUILayout.TextField(purchaseToken);
        if (GUILayout.Button("Get Purchased Item"))
        {
            gm.BoughtSomething(purchaseToken);
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        moveToLocationString = GUILayout.TextField(moveToLocationString);
        // Expects exactly three comma-separated integers, such as 2,10,20 for face 2, x 10 and y
        // 20. The initial LOCATION text splits into one part and is ignored, as is any part that
        // fails int.TryParse.
        if (GUILayout.Button("Move To location ['face','x','y'] ") && moveToLocationString != "default" && moveToLocationString != string.Empty)
        {
            string[] locationValues = moveToLocationString.Split(',');
            if (locationValues.Length == 3)
            {
                int face = 0;
                int x = 0;
                int y = 0;
                if (int.TryParse(locationValues[0], out face) && int.TryParse(locationValues[1], out x) && int.TryParse(locationValues[2], out y))
                {
                    // Closes the window and restores all camera layers before moving, so the view
                    // is visible.
                    open = false;
                    closedFrame = Time.frameCount;
                    Camera.main.cullingMask = ~0;
                    gm.DoMoveToLocation(face, x, y);
                }
            }
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        gotoURL = GUILayout.TextField(gotoURL);
        if (GUILayout.Button("Goto URL"))
        {
            gm.DebugGoToUrl(gotoURL);
        }
        GUILayout.EndHorizontal();

		if( GUILayout.Button ("Delete local item data"))
        {
            if (gm.cubeDataManager.cubeData.Facebook.Registered())
            {
                // Only delete and refresh tools if we've got a valid reg
			    gm.cubeDataManager.cubeData.Player.DebugResetItemData();
            }
            // Tools are reloaded whether or not the item data was reset.
            gm.LoadTools();
		}

        if ( GUILayout.Button ("Close"))
        {
            open = false;
            closedFrame = Time.frameCount;
            // ~0 turns every layer back on, undoing the mask cleared by Options.
            Camera.main.cullingMask = ~0;
        }
        
    }



    /// <summary>
    /// Draws a toggle and writes back the new state, returning true only when the user changed it.
    /// </summary>
    bool HasToggleChanged(string name, ref bool result)
    {
        bool temp = GUILayout.Toggle(result, name);
        if (result != temp)
        {
            result = temp;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Slider helpers: each draws a horizontal slider (the named forms add a label with the current
    /// value), writes the new value into result, and returns true only on change. With onlyDecrease
    /// set, any upward move is rejected, and result keeps its old value.
    /// </summary>
    bool HasSliderChanged(string name, ref float result, float min, float max, bool onlyDecrease = false)
    {
        GUILayout.Label(name + result);
        float temp = GUILayout.HorizontalSlider(result, min, max);
        if (result != temp)
        {
            if (onlyDecrease && (temp >= result))
                return false;

            result = temp;
            return true;
        }

        return false;
    }

    bool HasSliderChanged(ref float result, float min, float max, bool onlyDecrease = false)
    {
        float temp = GUILayout.HorizontalSlider(result, min, max);
        if (result != temp)
        {
            if (onlyDecrease && (temp >= result))
                return false;

            result = temp;
            return true;
        }

        return false;
    }

    bool HasSliderChanged(string name, ref int result, int min, int max, bool onlyDecrease = false)
    {
        GUILayout.Label(name + result);
        // The slider returns a float, and the cast truncates, so 42.7 becomes 42.
        int temp = (int)GUILayout.HorizontalSlider(result, min, max);
        if (result != temp)
        {
            if (onlyDecrease && (temp >= result))
                return false;

            result = temp;
            return true;
        }

        return false;
    }


    bool HasSliderChanged(ref int result, int min, int max, bool onlyDecrease = false)
    {
        int temp = (int)GUILayout.HorizontalSlider(result, min, max);
        if (result != temp)
        {
            if (onlyDecrease && (temp >= result))
                return false;

            result = temp;
            return true;
        }

        return false;
    }

    /// <summary>
    /// On/off selector drawn as a label and a row of buttons. Index 0 means true and every other
    /// index means false, so the first label passed in is the true option.
    /// </summary>
    public class SelectionGrid
    {
        private string name;
        private GUIContent[] content;
        private int selected;

        public SelectionGrid(string name, bool defaultVal, params string[] vals)
        {
            this.name = name;

            content = new GUIContent[vals.Length];
            // true selects index 0 and false selects index 1.
            selected = (defaultVal == true) ? 0 : 1;
            for (int i = 0; i < vals.Length; ++i)
            {
                content[i] = new GUIContent(vals[i]);
            }
        }

        /// <summary>
        /// Draws the row and, only when the selection changed, updates output and returns true;
        /// otherwise output is left untouched.
        /// </summary>
        public bool OnGUI(ref bool output)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name);
            int temp = GUILayout.SelectionGrid(selected, content, content.Length);
            GUILayout.EndHorizontal();
            if (temp != selected)
            {
                selected = temp;
                output = (selected == 0) ? true : false;
                return true;
            }
            return false;
        }
    }
}
