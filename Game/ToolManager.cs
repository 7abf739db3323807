/*
 * Manages the player's tools on the visible cube face. It loads tool definitions, tracks the
 * current tool and its timer, places and removes placeable tools and paint doodles on a grid keyed
 * by cell, and turns taps into TapPerformer routines that clear cubelets. Input entry points such
 * as ActionTool, RemoveDoodle and ProcessSingleDestroy go through AddToolToCubeFace,
 * RemoveToolFromCubeFace and TriggerPlacedTool, which keep placeableToolPositions,
 * numberToolsPlaced, the PlacedTool pool and the two doodle lists in step. Each frame Update moves
 * the badger marbles in the nested MarbleList, sends the cells they hit to tap routines using the
 * default tool, ages and expires the current tool, refreshes the HUD timer and detonates queued
 * doodles at a capped rate. OnEnable must run first, because it builds the pools, the default
 * tool, the position dictionary and the doodle lists.
 */
using System.Collections.Generic;
using UnityEngine;

public class ToolManager : MonoBehaviour
{
    #region CONSTANTS

    /// <summary>
    /// Marble radius in cell units. Two radii add up to 1.0, which is the contact distance
    /// MarbleList.Update uses for marble against marble and marble against touch. Marble.Intersects
    /// tests this radius against the half-size of a cell.
    /// </summary>
    private const float c_fMarbleRadius = 0.5f;
    #endregion

    #region PUBLIC MEMBERS DECLARATION

    public float MaxCubeFaceDistPlacedToolsDoodle = 3.0f; //Be aware ToolPurchase.cs has these variables also, they need to be updated/kept in sync
    /// <summary>
    /// Used by CurrentToolExpired: divided by gameManager.minCameraDistance, it gives the zoom-out
    /// ratio applied when a placeable tool runs out.
    /// </summary>
    public float MaxCubeFaceDistPlacedToolsTappable = 2.0f;
    public float MaxCubeFaceDistPlacedToolsPlaceable = 1.0f;
    public float OptimalCubeFaceDistPlacedToolsPlaceable = 0.2f;
    public float DistanceFromCubeFaceAllToolsUsable = 0.5f;

    /// <summary>
    /// placeableToolBonus is the clear value passed to ClearMicrocube when a placed tool is set off
    /// by something other than a finger. It is also shown as a floating number when it is nonzero.
    /// paintBonus is the clear value for each detonated doodle.
    /// </summary>
    public int placeableToolBonus = 1250;
    public int paintBonus = 10;
   
    public int doodlesToIgnore = 0;
    public int changingDoodleNumber = 0;
    /// <summary>
    /// Counts paint placements since RemoveLastTwoDoodles last ran. AddToolToCubeFace increments it
    /// before PlacedTool.Init is tried, and RemoveLastTwoDoodles always resets it to zero.
    /// </summary>
    public int cubeletsAddedSinceLastRemove = 0;
    /// <summary>
    /// DestroyDoodles scales this by frame time, so the count per frame follows the frame rate,
    /// with a floor of one doodle per frame.
    /// </summary>
    public int doodleDetonationsPerSecond = 50;

    #endregion

    #region PRIVATE MEMBERS DECLARATION

    public GameObject placeableObjectPrefab;
    public GameObject placeableObjectPrefabNoMesh;
    public ViewData viewData;
    public FXManager fxManager;
    public CubletMeshManager cubletMeshManager;
    public ChainingManager chainingManager;
    public CubeDataManager cubeDataManager;
    private GameManager gameManager;

    /// <summary>
    /// Holds PlacedTool objects for placed tools and doodles. Its release action does nothing, so
    /// items go back through FlagFreeItem. OnEnable creates the pool only when it is null, so it
    /// survives re-enabling.
    /// </summary>
    private Pool<PlacedTool> placeableToolObjects;
    /// <summary>
    /// Count of placed tools per dataID. AddToolToCubeFace increments it. RemoveToolFromCubeFace
    /// and TriggerDoodle decrement it. RemoveAllPlacedItems sets it to zero. NumberPlaced and
    /// PlacedToolExists read it.
    /// </summary>
    private Dictionary<int, int> numberToolsPlaced = new Dictionary<int, int>();
    /// <summary>
    /// Maps GenerateKey(x, y) to the tool occupying that cell. There is at most one per cell,
    /// because AddToolToCubeFace uses Dictionary.Add, which throws on a key that is already
    /// present. OnEnable replaces it with an empty dictionary.
    /// </summary>
    public Dictionary<int, PlacedTool> placeableToolPositions = null;
    private MarbleList m_marbleList = new MarbleList();

    [HideInInspector]
    public Tool[] tools;
    /// <summary>
    /// Created anew in each OnEnable. SwitchToDefault falls back to it, and IsDefaultTool compares
    /// the current tool to it by dataID rather than by reference.
    /// </summary>
    private ToolDefault defaultTool;

    private Tool currentTool;

    /// <summary>
    /// Pool of TapPerformer components added to this GameObject. Its release action destroys the
    /// component.
    /// </summary>
    private Pool<TapPerformer> tapPerformers;

    // Doodles are splatter/paint tools
    private LinkedList<PlacedTool> placedDoodles;
    /// <summary>
    /// placedDoodles keeps doodles in placement order, and RemoveLastTwoDoodles takes from its
    /// tail. detonatingDoodles is a first-in, first-out queue: StartDetonatingDoodles fills it and
    /// DestroyDoodles drains it from the front.
    /// </summary>
    private LinkedList<PlacedTool> detonatingDoodles;

    /// <summary>
    /// RemoveDoodle sets this when a paint stroke starts by erasing. While it is true,
    /// InternalActionTool places no paint. It goes back to false when a placeable tool other than
    /// paint is placed, or when other code resets it.
    /// </summary>
    public bool removingPaint = false;

    // Timer
    private bool timerShowing = false;

    #endregion

    #region EVENT REGISTRATION

    /// <summary>
    /// These events are static, so a handler receives them from every ToolManager. OnCubeTapped is
    /// raised only by FireCubeTappedEvent. OnFingerTappedCubeFace is raised by finger-triggered
    /// placed tools and by taps from non-placeable tools.
    /// </summary>
    public static event System.Action<GameEventType> OnCubeTapped;
    public static event System.Action<GameEventType> OnFingerTappedCubeFace;

    #endregion

    #region PROPERTIES
    /// <summary>
    /// Exposes the pool so other code can take performers. It is null until OnEnable has run.
    /// </summary>
    public Pool<TapPerformer> TapPerformers
    {
        get
        {
            return tapPerformers;
        }
    }

    #endregion

    #region LIFECYCLE

    /// <summary>
    /// On each enable, the position dictionary, TapPerformer pool, default tool, timer element and
    /// doodle lists are replaced, and the current tool goes back to the default. The PlacedTool
    /// pool is kept.
    /// </summary>
    void OnEnable()
    {
        gameManager = gameObject.GetComponent<GameManager>();

        if (placeableToolObjects == null)
        {
            placeableToolObjects = new Pool<PlacedTool>(() => new PlacedTool(), pTool =>
            {
            });
        }

        placeableToolPositions = new Dictionary<int, PlacedTool>();

        tapPerformers = new Pool<TapPerformer>(() =>
        {
            // Each new performer is a component added to this GameObject and bound to this manager
            // before the pool hands it out.
            TapPerformer newTapPerformer = gameObject.AddComponent<TapPerformer>();
            newTapPerformer.Init(this);
            return newTapPerformer;
        }
        , tPerf =>
        {
            Destroy(tPerf);
        });

        defaultTool = new ToolDefault();
        defaultTool.Init(this);
        currentTool = defaultTool;

        // timer - HUD toast setup for game timer
        HUDScript.timeCounter = new HUDTimeNumberElement(gameManager.hudManager, false, true);
        HUDScript.timeCounter.Origin = HUDElementSuper.OriginPosition.TopCenter;
        HUDScript.timeCounter.Size = 0.33f;
        // With Size 0.33 these give an element width of 2.145, a height of 0.99 and a background
        // width of 21.78. screenHeight is -2.6666 - 28 × 0.33 = -11.9066, so the offset works out
        // to about (-8.405, 9.873).
        float fElementWidth = HUDScript.timeCounter.Size * 6.5f;
        float fHeight = HUDScript.timeCounter.Size * 3.0f;
        float fWidth = fHeight * 22.0f;
        float screenHeight = -2.6666f - (4.0f + 24.0f) * HUDScript.timeCounter.Size; // bottom slide distance to bottom of screen (24.0f for the mask)
        HUDScript.timeCounter.Offset = new Vector2(1.0f - (4.0f + 24.0f + 0.5f) * HUDScript.timeCounter.Size, fWidth + screenHeight);
        HUDScript.timeCounter.Set(0.0f, false);
        HUDScript.timeCounter.BuildBackground(fElementWidth, fHeight, fWidth, 1.2f, 0.5f, 0.2f, 0.1f, screenHeight);
        // The element starts in the Out phase, which matches timerShowing being false.
        // UpdateToolTimer slides it in once a timed tool is current.
        HUDScript.timeCounter.StartTransition(HUDElementSuper.TransitionType.LinearSlideY, HUDElementSuper.TransitionPhase.Out, 0.0f, true);
        // The delegate queries TappingStateManager each time it is called, so the element follows
        // the GUI-disabled state as it changes.
        HUDScript.timeCounter.SetDisabledDelegate(delegate()
        {
            return TappingStateManager.Me.IsGuiDisabled;
        });

        detonatingDoodles = new LinkedList<PlacedTool>();
        placedDoodles = new LinkedList<PlacedTool>();
    }

    /// <summary>
    /// Shows the timer only for tools whose TotalTimeToUse is neither -1 nor 0. Those two values
    /// mean untimed, and for them the element is slid out. The In and Out transitions are started
    /// only on a change, which timerShowing tracks, so they are not restarted every frame.
    /// </summary>
    private void UpdateToolTimer()
    {
        if (currentTool != null && currentTool.TotalTimeToUse() != -1.0f && currentTool.TotalTimeToUse() != 0)
        {
            // timer - show or hide toast
            if (HUDScript.timeCounter != null)
            {
                if (!timerShowing)
                {
                    HUDScript.timeCounter.StartTransition(HUDElementSuper.TransitionType.LinearSlideY, HUDElementSuper.TransitionPhase.In, 0.0f, false);
                    timerShowing = true;
                }
                if (HUDScript.timeCounter.FloatNumber != currentTool.TimeRemaining)
                {
                    // A gap larger than two frames of time jumps the display. For example, at
                    // deltaTime 0.016 the threshold is 0.032, so a 0.5 s gap ends any rolling and
                    // sets the value with true. Smaller gaps are set with false.
                    if (Mathf.Abs(HUDScript.timeCounter.FloatNumber - currentTool.TimeRemaining) > Time.deltaTime*2.0f)
                    {
                        HUDScript.timeCounter.ForceEndAllRolling();
                        HUDScript.timeCounter.Set(currentTool.TimeRemaining, true);
                    }
                    else
                    {
                        HUDScript.timeCounter.Set(currentTool.TimeRemaining, false);
                    }
                }
            }
        }
        else
        {
            if (HUDScript.timeCounter != null)
            {
                if (timerShowing)
                {
                    HUDScript.timeCounter.StartTransition(HUDElementSuper.TransitionType.LinearSlideY, HUDElementSuper.TransitionPhase.Out, 0.0f, false);
                    timerShowing = false;
                }
            }
        }
    }

    /// <summary>
    /// Dereferences currentTool, so a tool must be set, which OnEnable ensures. It always uses the
    /// jump form of Set.
    /// </summary>
    public void ForceRefreshTimerValue()
    {
        // timer - show or hide toast
        if (HUDScript.timeCounter != null)
        {
            HUDScript.timeCounter.Set(currentTool.TimeRemaining, true);
        }
    }

    /// <summary>
    /// Nulls each slot and then replaces the array with an empty one. After this, GetToolByID finds
    /// nothing, but it can still iterate.
    /// </summary>
    public void ClearItems()
    {
        if (tools != null)
        {
            for (int i = 0; i < tools.Length; i++)
            {
                if (tools[i] != null)
                {
                    tools[i] = null;
                }
            }
        }
        tools = new Tool[0];
    }

    /// <summary>
    /// Builds a ToolDataDriven for each item whose type has an entry in itemTypes, copies the
    /// type's image, flags and time into it, and stores the result in tools. If either argument is
    /// null it returns null and leaves tools as it was.
    /// </summary>
    public Tool[] LoadTools(Dictionary<int, CubeData.ItemType> itemTypes, List<CubeData.Item> items)
    {
        if (itemTypes == null || items == null)
        {
            return null;
        }

        // The array is sized from items whose ItemType is a key. The loop below skips by
        // tool.dataID, so the two counts agree only if Init sets dataID from the item's type.
        int missingToolCount = 0;
        foreach (CubeData.Item item in items)
        {
            if (!itemTypes.ContainsKey(item.ItemType))
            {
                missingToolCount++;
            }
        }

        tools = new Tool[items.Count - missingToolCount];

        int currentIndex = 0;
        foreach (CubeData.Item item in items)
        {
            ToolDataDriven tool = new ToolDataDriven();
            tool.Init(item, this);

            if (!itemTypes.ContainsKey(tool.dataID))
            {
                continue;
            }

            var template = itemTypes[tool.dataID].template;

            // A template holds rows, then columns, then rows × cols affect bytes. For example, a
            // 3×3 tool has a template of length 11, which gives an Affect array of 9 bytes.
            tool.Rows = template[0];
            tool.Cols = template[1];
            tool.Affect = new byte[template.Length - 2];

            tool.Image = itemTypes[tool.dataID].image;
            tool.IsChisel = itemTypes[tool.dataID].isChisel;
            tool.Placeable = itemTypes[tool.dataID].placeable;
            tool.TimeToUseSingleUnit = itemTypes[tool.dataID].timeToUse;

            System.Array.Copy(template, 2, tool.Affect, 0, template.Length - 2);

            tools[currentIndex++] = tool;
        }
        return tools;
    }

    public void FireCubeTappedEvent()
    {
        if (OnCubeTapped != null)
        {
            OnCubeTapped(GameEventType.CubeTap);
        }
    }

    public int CurrentToolID()
    {
        return currentTool.dataID;
    }

    /// <summary>
    /// Does nothing when the tool is already current. For a tool other than the default, it zooms
    /// to OptimalCameraDistance / minCameraDistance if the tool works at the current distance, and
    /// otherwise uses DoZoomForToolNonLod4. Switching to the default tool never zooms.
    /// </summary>
    public void SetCurrentTool(Tool t)
    {
        if (currentTool != t)
        {
            currentTool = t;

            if (CurrentToolWorksAtPos())
            {
                if (t.GetType() != typeof(ToolDefault))
                {
                    gameManager.StartCustomZoomOut(t.OptimalCameraDistance / gameManager.minCameraDistance, null);
                }
            }
            else
            {
                if (t.GetType() != typeof(ToolDefault))
                {
                    gameManager.DoZoomForToolNonLod4(null);
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 for non-placeable tools and for tools never placed.
    /// </summary>
    public int NumberPlaced(Tool tool)
    {
        if (tool.Placeable && numberToolsPlaced.ContainsKey(tool.dataID))
        {
            return numberToolsPlaced[tool.dataID];
        }
        return 0;
    }

    /// <summary>
    /// True if any dataID has a positive count.
    /// </summary>
    public bool PlacedToolExists()
    {
        foreach (KeyValuePair<int, int> pair in numberToolsPlaced)
        {
            if (pair.Value > 0)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsDefaultTool()
    {
        return currentTool.dataID == defaultTool.dataID;
    }

    /// <summary>
    /// Linear search by dataID that returns the first match, or null if there is none. It iterates
    /// tools, so ClearItems or LoadTools must have set it.
    /// </summary>
    public Tool GetToolByID(int id)
    {
        foreach (Tool t in tools)
        {
            if (t.dataID == id)
            {
                return t;
            }
        }
        return null;
    }

    public bool CurrentToolIsPlaceable()
    {
        return currentTool.Placeable;
    }

    public bool CurrentToolAlwaysFingerUp()
    {
        return currentTool.Placeable;
    }

    /// <summary>
    /// Asks every pooled PlacedTool whether the tap hits it and keeps the one with the smallest
    /// reported distance. On a tie the earlier item wins. It returns null when nothing reports a
    /// hit.
    /// </summary>
    public PlacedTool IsAttemptToTriggerPlacedTool(int x, int y, Vector3 position, float factMinDist)
    {
        float distance = float.MaxValue;
        float newDistance;
        PlacedTool placedToolToTriggerTool = null;

        foreach (PlacedTool placedTool in placeableToolObjects.Items)
        {
            if (placedTool.IsAttemptToHit(x, y, position, factMinDist, out newDistance) && (newDistance < distance))
            {
                placedToolToTriggerTool = placedTool;
                distance = newDistance;
            }
        }
        return placedToolToTriggerTool;
    }

    /// <summary>
    /// Packs a cell into one int. For example, (3, 2) gives 3 + 8192 = 8195. Keys are distinct only
    /// while x stays within 0..4095.
    /// </summary>
    public static int GenerateKey(int x, int y)
    {
        return x + (y * 4096);
    }

    /// <summary>
    /// Looks up the tool in the cell and triggers it unless it is paint (dataID 6). It returns true
    /// whether or not anything was triggered.
    /// </summary>
    public bool TriggerPlacedTool(int x, int y, ref Vector3 position, bool triggerByFinger = false)
    {
        PlacedTool placedTool = PlacedToolAtLocation(x, y);

        if (placedTool != null && placedTool.tool.dataID != 6)
        {
            return TriggerPlacedTool(x, y, placedTool, ref position, triggerByFinger);
        }

        return true;
    }

    /// <summary>
    /// Returns false only when pt is null. A finger trigger raises OnFingerTappedCubeFace before
    /// the tool is removed.
    /// </summary>
    public bool TriggerPlacedTool(int x, int y, PlacedTool pt, ref Vector3 position, bool triggeredByFinger)
    {
        if (pt != null)
        {
            if (triggeredByFinger && OnFingerTappedCubeFace != null)
            {
                OnFingerTappedCubeFace(GameEventType.FINGERTAPPEDCUBEFACE);
            }
            // The tool leaves the grid, its count and the pool before the tap routine starts, so
            // PlacedToolAtLocation no longer finds it at that cell during the routine.
            RemoveToolFromCubeFace(pt);

            TapPerformer tapPerformer = tapPerformers.GetFreeItem();
            tapPerformer.PerformTapRoutine(pt.xPos, pt.yPos, ref position, pt.Tool, triggeredByFinger);

            HUDScript.toolElementHolder.GenerateElements();

            // Only non-finger triggers of tools other than paint pay placeableToolBonus on the
            // tool's own cell.
            if (!triggeredByFinger && pt.tool.dataID != 6)
            {
                viewData.cubeFace.iFace.ClearMicrocube(x, y, placeableToolBonus, pt.Tool.CurrentPurchaseInstanceID);

                if (placeableToolBonus != 0)
                {
                    chainingManager.cubeletTextManager.ShowNumberAtPosition(pt.Position, placeableToolBonus, false, true);
                }
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns early if the pool was never built. Each pooled item is flagged free and taken off
    /// the face, then the pool, grid and both doodle lists are emptied and the HUD tool colours are
    /// refreshed.
    /// </summary>
    public void RemoveAllPlacedItems()
    {
        if (placeableToolObjects == null || placeableToolObjects.Items == null)
        {
            return;
        }

        foreach (PlacedTool p in placeableToolObjects.Items)
        {
            placeableToolObjects.FlagFreeItem(p);
            // Counts are reset only for the dataIDs of items in the pool. Other entries keep their
            // values.
            numberToolsPlaced[p.Tool.dataID] = 0;
            p.RemoveFromFace();
        }

        placeableToolObjects.Clear();
        placeableToolPositions.Clear();
        detonatingDoodles.Clear();
        placedDoodles.Clear();

        HUDScript.toolElementHolder.UpdateColors();
    }

    public void UpdateDoodleColors(Color32 color)
    {
        PlacedTool.ChangeColorOfDoodles(color);
    }

    /// <summary>
    /// Moves every placed doodle, in placement order, to the back of the detonation queue.
    /// Afterwards placedDoodles is empty, so RemoveLastTwoDoodles has nothing to undo.
    /// </summary>
    public void StartDetonatingDoodles()
    {
        while (placedDoodles.Count > 0)
        {
            detonatingDoodles.AddLast(placedDoodles.First.Value);
            placedDoodles.RemoveFirst();
        }
    }

    public void DestroyDoodles()
    {
        // Example: 50 × 0.0167 s rounds to 1, while 50 × 0.1 s gives 5. A very short frame that
        // rounds to 0 is raised to 1, so the queue always makes progress.
        int doodlesToTrigger = (int)System.Math.Round(doodleDetonationsPerSecond * Time.deltaTime);

        if (doodlesToTrigger == 0)
        {
            doodlesToTrigger++;
        }

        for (int i = 0; i < doodlesToTrigger; ++i)
        {
            if (detonatingDoodles.Count > 0)
            {
                TriggerDoodle(detonatingDoodles.First.Value);
                detonatingDoodles.RemoveFirst();
            }
            else
            {
                break; // we may be doing a batch of doodle detonations in one frame, but we need to stop once we run out of doodles so we don't loop forever
            }
        }

        HUDScript.toolElementHolder.GenerateElements();
    }

    /// <summary>
    /// Takes the doodle off the face and grid, runs a tap routine for it, clears its cell with
    /// paintBonus and returns it to the pool. It never touches detonatingDoodles, so DestroyDoodles
    /// removes the queue entry itself right after calling this. It returns true even for null.
    /// </summary>
    public bool TriggerDoodle(PlacedTool pt)
    {
        if (pt != null)
        {
            // The cell is cached before the doodle is released, so the four neighbours are found
            // from the cell it occupied.
            int cachedXPos = pt.xPos;
            int cachedYPos = pt.yPos;

            numberToolsPlaced[pt.Tool.dataID]--;

            if (placeableToolPositions.ContainsKey(GenerateKey(pt.xPos, pt.yPos)))
            {
                placeableToolPositions.Remove(GenerateKey(pt.xPos, pt.yPos));
            }

            pt.RemoveFromFace();
            placedDoodles.Remove(pt);

            TapPerformer tapPerformer = tapPerformers.GetFreeItem();
            Vector3 position = Vector3.zero;
            tapPerformer.PerformTapRoutine(pt.xPos, pt.yPos, ref position, pt.Tool);
            viewData.cubeFace.iFace.ClearMicrocube(pt.xPos, pt.yPos, paintBonus, pt.Tool.CurrentPurchaseInstanceID);
            placeableToolObjects.FlagFreeItem(pt);

            PlacedTool placedTool;
            if (placeableToolPositions.TryGetValue(GenerateKey(cachedXPos - 1, cachedYPos), out placedTool))
            {
                placedTool.UpdateUVs();
            }

            if (placeableToolPositions.TryGetValue(GenerateKey(cachedXPos + 1, cachedYPos), out placedTool))
            {
                placedTool.UpdateUVs();
            }

            if (placeableToolPositions.TryGetValue(GenerateKey(cachedXPos, cachedYPos - 1), out placedTool))
            {
                placedTool.UpdateUVs();
            }

            if (placeableToolPositions.TryGetValue(GenerateKey(cachedXPos, cachedYPos + 1), out placedTool))
            {
                placedTool.UpdateUVs();
            }
        }

        return true;
    }

    /// <summary>
    /// Hands the cell and face to MarbleList together with the tool whose dataID is 7, which may be
    /// null. It returns false when all marble slots are in use.
    /// </summary>
    public bool AddBadger(int x, int y, int face, int type)
    {
        Tool marbleTool = GetToolByID(7);  // 7 is badger
        return m_marbleList.Add(x, y, face, type, ref marbleTool);
    }

    /// <summary>
    /// Erases a paint doodle under the finger only while the paint tool is current and the stroke
    /// is either already erasing or has just begun. Setting removingPaint here makes the rest of
    /// the stroke erase rather than paint.
    /// </summary>
    public void RemoveDoodle(int x, int y)
    {
        if (placeableToolPositions.ContainsKey(GenerateKey(x, y)))
        {
            PlacedTool placedTool = placeableToolPositions[GenerateKey(x, y)];
            if (placedTool.IsOnFace & placedTool.IsHit(x, y))
            {
                if (CurrentToolID() == 6 && (removingPaint || gameManager.justStartedPainting))
                {
                    RemoveToolFromCubeFace(placedTool, true);
                    removingPaint = true;
                }
            }
        }
    }

    /// <summary>
    /// Forwards to InternalActionTool. paintPlaced reports whether a paint doodle was added.
    /// </summary>
    public void ActionTool(int x, int y, ref Vector3 position, out bool paintPlaced, bool drawing, int numToExpandMeshBy)
    {
        this.InternalActionTool(x, y, ref position, out paintPlaced, drawing, numToExpandMeshBy);
    }

    /// <summary>
    /// Same as above, with drawing false, a mesh expansion of 1 and the paint result discarded.
    /// </summary>
    public void ActionTool(int x, int y, ref Vector3 position)
    {
        bool waste;
        this.InternalActionTool(x, y, ref position, out waste, false, 1);
    }
    
    /// <summary>
    /// Order of checks for a placeable tool: a tool already on the tapped cell is triggered, unless
    /// the current tool is paint. Otherwise the badger adds a marble, paint adds a doodle, and any
    /// other placeable is added to the face. Non-placeable tools run a tap routine at once.
    /// </summary>
    private void InternalActionTool(int x, int y, ref Vector3 position, out bool paintingPaint, bool drawing, int numToExpandMeshBy)
    {
        paintingPaint = false;
        if (currentTool == null)
        {
            return;
        }

        if (currentTool.Placeable)
        {
            // Returning here means a cell that already holds a hit tool is never placed over, even
            // when the paint tool leaves it untouched.
            if (placeableToolPositions.ContainsKey(GenerateKey(x, y)))
            {
                PlacedTool placedTool = placeableToolPositions[GenerateKey(x, y)];
                if (placedTool.IsOnFace & placedTool.IsHit(x,y))
                {
                    if (CurrentToolID() != 6)
                    {
                        TriggerPlacedTool(x, y, placedTool, ref position, true);
                    }
                    return;
                }
            }
            
            if (currentTool.dataID == 7)  // 7 is badger
            {
                if (AddBadger(x, y, gameManager.viewData.iFaceIndex, 0))
                {
                    // Usage is charged only when a free marble slot was found.
                    currentTool.ToolUsed();
                }
                return;
            }

            if (CurrentToolID() == 6)
            {
                gameManager.justStartedPainting = false;

                // Paint is laid only on an existing cubelet and only while the stroke is not
                // erasing. Tapping off the cube breaks the continuous painting sound instead.
                if (removingPaint == false && currentTool.NeedSwitchToDefault() == false)
                {
                    if (gameManager.cubeDataManager.cubeData.GetFace(viewData.iFaceIndex).CubletExists(x, y))
                    {
                        if (AddToolToCubeFace(currentTool, position, x, y, numToExpandMeshBy, drawing))
                        {
                            paintingPaint = true;
                        }
                    }
                    else
                    {
                        AudioManager.me.BreakHoldingSoundEvent(GameEventType.PAINTING_CONTINUOUS);
                    }
                }
            }
            else
            {
                // The result is ignored, and placing such a tool ends any erasing state.
                AddToolToCubeFace(currentTool, position, x, y, numToExpandMeshBy);
                removingPaint = false;
            }
        }
        else
        {
            TapPerformer tapPerformer = tapPerformers.GetFreeItem();
            if (OnFingerTappedCubeFace != null)
            {
                OnFingerTappedCubeFace(GameEventType.FINGERTAPPEDCUBEFACE);
            }
            tapPerformer.PerformTapRoutine(x, y, ref position, currentTool);
        }
    }

    public float OptimalCameraDistanceUsableCurrentTool()
    {
        return currentTool.OptimalCameraDistance;
    }

    /// <summary>
    /// True at zero and also when the quantity has gone negative.
    /// </summary>
    public bool CurrentToolCannotPlaceAnyMore()
    {
        return currentTool.QuantityAvailable <= 0;
    }

    public float MaxCameraDistanceUsableCurrentTool()
    {
        return currentTool.MaxCameraDistance;
    }

    /// <summary>
    /// Undoes at most two of the most recent doodles, as allowed by the counter. For example, a
    /// counter of 1 removes one doodle, while a counter of 3 removes two. Removal is silent, and
    /// the counter always ends at zero.
    /// </summary>
    public void RemoveLastTwoDoodles()
    {
        if (cubeletsAddedSinceLastRemove > 0)
        {
            if (placedDoodles.Count > 0)
            {
                RemoveToolFromCubeFace(placedDoodles.Last.Value, false);
                cubeletsAddedSinceLastRemove--;
            }
            if (cubeletsAddedSinceLastRemove > 0)
            {
                if (placedDoodles.Count > 0)
                {
                    RemoveToolFromCubeFace(placedDoodles.Last.Value, false);
                }
            }
        }
        cubeletsAddedSinceLastRemove = 0;
    }

    /// <summary>
    /// Takes a pooled PlacedTool and initialises it with the current tool's image. If that
    /// succeeds, the tool is registered in the grid, the doodle list for paint, and the per-tool
    /// count. It then refreshes UVs on the new tool and its four orthogonal neighbours and plays a
    /// sound.
    /// </summary>
    private bool AddToolToCubeFace(Tool t, Vector3 position, int x, int y, int numToExpandMeshBy, bool drawing = false)
    {
        PlacedTool placedTool = placeableToolObjects.GetFreeItem();

        if (t.dataID == 6)
        {
            cubeletsAddedSinceLastRemove++;
        }

        // When Init fails, nothing is registered and the caller receives false.
        if (!placedTool.Init(t, x, y, position, currentTool.Image, viewData, numToExpandMeshBy))
        {
            return false;
        }

        // Throws if the cell already holds a tool, so callers must reach here only for an empty
        // cell.
        placeableToolPositions.Add(GenerateKey(x, y), placedTool);

        if (placedTool.Tool.dataID == 6)
        {
            placedDoodles.AddLast(placedTool);
        }

        // The new tool and each occupied neighbour recompute their UVs, since their neighbourhood
        // has changed.
        placedTool.UpdateUVs();

        PlacedTool placedToolAffected;
        if (placeableToolPositions.TryGetValue(GenerateKey(x - 1, y), out placedToolAffected))
        {
            placedToolAffected.UpdateUVs();
        }

        if (placeableToolPositions.TryGetValue(GenerateKey(x + 1, y), out placedToolAffected))
        {
            placedToolAffected.UpdateUVs();
        }

        if (placeableToolPositions.TryGetValue(GenerateKey(x, y - 1), out placedToolAffected))
        {
            placedToolAffected.UpdateUVs();
        }

        if (placeableToolPositions.TryGetValue(GenerateKey(x, y+ 1), out placedToolAffected))
        {
            placedToolAffected.UpdateUVs();
        }

        if (!numberToolsPlaced.ContainsKey(placedTool.Tool.dataID))
        {
            numberToolsPlaced.Add(placedTool.Tool.dataID, 0);
        }

        numberToolsPlaced[placedTool.Tool.dataID]++;

        if (AudioManager.me != null)
        {
            if (t.dataID == 6)
            {
                // Paint placed during a drag stays silent. Only a single paint tap plays
                // PAINT_PLACED.
                if (!drawing)
                {
                    AudioManager.me.SoundEventOccurred(GameEventType.PAINT_PLACED);
                }
            }
            else
            {
                AudioManager.me.SoundEventOccurred(GameEventType.TOOLPLACED);
            }
        }

        return true;
    }

    /// <summary>
    /// Reverses AddToolToCubeFace. It drops the grid key and any doodle list entries, takes the
    /// tool off the face, decrements its count, returns it to the pool and refreshes the four
    /// neighbours' UVs.
    /// </summary>
    private void RemoveToolFromCubeFace(PlacedTool t, bool playSound = true)
    {
        if (placeableToolPositions.ContainsKey(GenerateKey(t.xPos, t.yPos)))
        {
            placeableToolPositions.Remove(GenerateKey(t.xPos, t.yPos));
        }

        if (t.Tool.dataID == 6)
        {
            // A doodle is removed from both lists, so it cannot later be detonated or undone.
            detonatingDoodles.Remove(t);
            placedDoodles.Remove(t);
        }

        // The cell is cached before the item is taken off the face and freed, so the neighbour
        // lookups use the cell it occupied.
        int cachedXPos = t.xPos;
        int cachedYPos = t.yPos;

        t.RemoveFromFace();
        numberToolsPlaced[t.Tool.dataID]--;
        placeableToolObjects.FlagFreeItem(t);

        PlacedTool placedTool;
        if (placeableToolPositions.TryGetValue(GenerateKey(cachedXPos - 1, cachedYPos), out placedTool))
        {
            placedTool.UpdateUVs();
        }

        if (placeableToolPositions.TryGetValue(GenerateKey(cachedXPos + 1, cachedYPos), out placedTool))
        {
            placedTool.UpdateUVs();
        }

        if (placeableToolPositions.TryGetValue(GenerateKey(cachedXPos, cachedYPos - 1), out placedTool))
        {
            placedTool.UpdateUVs();
        }

        if (placeableToolPositions.TryGetValue(GenerateKey(cachedXPos, cachedYPos + 1), out placedTool))
        {
            placedTool.UpdateUVs();
        }

        if (AudioManager.me != null && playSound)
        {
            if (t.Tool.dataID == 6)
            {
                AudioManager.me.SoundEventOccurred(GameEventType.PAINT_REMOVED);
            }
            else
            {
                // Removing a tool that is not paint plays the same TOOLPLACED event as placing
                // one.
                AudioManager.me.SoundEventOccurred(GameEventType.TOOLPLACED);
            }
        }
    }

    public void SwitchToDefault()
    {
        SetCurrentTool(defaultTool);
    }

    //can't switch tools if one is running
    public bool CanSwitchTool()
    {
        // True for untimed tools (-1), for timed tools whose remaining time still equals their
        // total, and for chisels.
        return ((currentTool.TotalTimeToUse() == -1.0f) || (currentTool.TimeRemaining == currentTool.TotalTimeToUse()) || currentTool.IsChisel);
    }


    /// <summary>
    /// Runs the marbles first and taps every cell they hit. It then charges the current tool for
    /// equipped time, expires it when needed, updates the timer, and finally detonates queued
    /// doodles.
    /// </summary>
    private void Update()
    {
        m_marbleList.SetupGameObjects(this.placeableObjectPrefab, this.transform);
        m_marbleList.Update(Time.deltaTime, ref gameManager);
        for (int n = m_marbleList.HitListCount, i = 0; i < n; i++)
        {
            int e = m_marbleList.HitListEntry(i);
            // Hit entries pack x in bits 0–11, y in bits 12–23 and face from bit 24 up. For
            // example, 33566725 decodes to x 5, y 3, face 2.
            int exyz = e & 4095;
            int eyz = (e >> 12) & 4095;
            int ez = e >> 24;

            // Hits on faces other than the one shown are dropped.
            if (ez != gameManager.viewData.cubeFace.iFace.FaceIndex)
                continue;
            TapPerformer tapPerformer = tapPerformers.GetFreeItem();
            Vector3 position = Vector3.zero;
            GridHelper.GetPositionFloat(CubeDataManager.size, ref position, eyz, exyz);
            // z is set from the signed distance to the current face plane, taken negative.
            position.z = -gameManager.viewData.CurrentFacePlane.GetDistanceToPoint(position);
            tapPerformer.PerformTapRoutine(exyz, eyz, ref position, this.defaultTool, false);
        }

        if (currentTool != null)
        {
            // Time is charged only while the camera distance suits the tool.
            if (CurrentToolWorksAtPos())
            {
                currentTool.ToolEquippedForTime(Time.deltaTime);
            }

            // Paint expires only when it is both unusable and flagged to switch. Every other tool
            // expires on either condition.
            if (currentTool.dataID == 6) // if doodle
            {
                if (!currentTool.Usable() && currentTool.NeedSwitchToDefault())
                {
                    CurrentToolExpired();
                }
            }
            else
            {
                if (!currentTool.Usable() || currentTool.NeedSwitchToDefault())
                {
                    CurrentToolExpired();
                }
            }

            UpdateToolTimer();
        }

        if (detonatingDoodles.Count > 0)
        {
            DestroyDoodles();
        }
    }

    /// <summary>
    /// A placeable tool first zooms out to the tappable distance ratio. The switch itself goes
    /// through gameManager rather than SwitchToDefault here.
    /// </summary>
    private void CurrentToolExpired()
    {
        if (currentTool.Placeable)
        {
            gameManager.StartCustomZoomOut(MaxCubeFaceDistPlacedToolsTappable / gameManager.minCameraDistance, null);
        }
        gameManager.SwitchToDefaultTool();

        if (AudioManager.me != null)
        {
            AudioManager.me.SoundEventOccurred(GameEventType.CURRENT_TOOL_EXPIRED);
        }
    }

    public bool CurrentToolWorksAtPos()
    {
        return currentTool.WorksAtPos(viewData.DistanceFromCube);
    }

    /// <summary>
    /// Returns null for an empty cell.
    /// </summary>
    public PlacedTool PlacedToolAtLocation(int x, int y)
    {
        if (placeableToolPositions.ContainsKey(GenerateKey(x, y)))
        {
            return placeableToolPositions[GenerateKey(x, y)];
        }

        return null;
    }

    /// <summary>
    /// Clears one cell of a tool's footprint. Cells off the grid return false before anything else
    /// runs. It can award the golden badger bonus, sets off any placed tool in the cell and clears
    /// the cubelet with the current chaining level. It returns true only when a cubelet was hit, in
    /// which case shard FX play.
    /// </summary>
    public bool ProcessSingleDestroy(Tool toolFired, int x, int y, Vector3 position, bool centreTapLocation, bool templateToolType, int cubeletsLeftInRoutine, bool sucessfulTapsInThisRoutine, bool fingerTapped)
    {
        if (x < 0 || y < 0 || x >= CubeDataManager.size || y >= CubeDataManager.size)
        {
            return false;
        }

        // The golden badger is checked only for finger taps, on the face currently shown.
        if (fingerTapped && GameManager.Me.CheckGoldenBadger(x, y, GameManager.Me.viewData.iFaceIndex))
        {
            GameManager.Me.cubeDataManager.cubeData.GiveClearScreenBonus(-1, -1, 100000);
            StartCoroutine(HUDScript.ShowVignetteFlash());
            AudioManager.me.SoundEventOccurred(GameEventType.GOLDEN_BADGER_FOUND);
        }

        // THIS is CALLED IN LOOP for Each cublet in hit location, need to know if
        // target location is under a placedTool before removing cublets
        if (centreTapLocation && fingerTapped)
        {
            // Only the centre cell of a finger tap counts as a finger trigger. Every other cell
            // triggers as a non-finger hit, which pays placeableToolBonus.
            TriggerPlacedTool(x, y, ref position, true);
        }
        else
        {
            TriggerPlacedTool(x, y, ref position, false);
        }

        int clearValue = chainingManager.CurrentLevel;

        CubeData.FaceHit? hit = viewData.cubeFace.iFace.ClearMicrocube(x, y, clearValue, toolFired.CurrentPurchaseInstanceID, false, false);
        if (hit != null)
        {
            AddShards(clearValue);

            CubletFX fx = fxManager.GetNextAvailableFX();
            fx.PlayFX(viewData.cubeFace.transform, cubletMeshManager.renderer.sharedMaterial, hit.Value.Point.X, hit.Value.Point.Y, viewData, true);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Clears a cell with value 0 and purchase ID -1, passing true as the last flag. Sound and FX
    /// play only if the hit point is on screen, but the result is true for any hit.
    /// </summary>
    public bool PerformDelayDiffTap(int x, int y)
    {
        if (x < 0 || y < 0 || x >= CubeDataManager.size || y >= CubeDataManager.size)
        {
            return false;
        }
        
        CubeData.FaceHit? hit = viewData.cubeFace.iFace.ClearMicrocube(x, y, 0, -1, false, true);
        if (hit != null)
        {
            ViewData vd = gameManager.viewData;
            if (vd.IsOnScreen(hit.Value.Point.X, hit.Value.Point.Y))
            {
                AudioManager.me.SoundEventOccurred(GameEventType.OTHER_PLAYER_SHATTER);

                CubletFX fx = fxManager.GetNextAvailableFX();
                fx.PlayFX(viewData.cubeFace.transform, cubletMeshManager.renderer.sharedMaterial, hit.Value.Point.X, hit.Value.Point.Y, viewData, false);
            }

            return true;
        }

        return false;
    }

    private void AddShards(int quantity)
    {
    }

    /// <summary>
    /// Builds an affect mask from a texture. Pixels with grayscale below 0.5 become 1 and the rest
    /// 0. Rows come from the height and columns from the width. The texture is destroyed
    /// afterwards, so the caller must not use it again.
    /// </summary>
    private void ProcessImage(Texture2D image, ref Tool tool)
    {
        tool.Cols = image.width;
        tool.Rows = image.height;
        tool.Affect = new byte[image.width * image.height];

        for (int y = 0; y < image.height; y++)
        {
            for (int x = 0; x < image.width; x++)
            {
                // Row-major index. For example, in a 4-wide image, pixel (1, 2) goes to slot 9.
                tool.Affect[tool.Cols * y + x] = (byte)((image.GetPixel(x, y).grayscale < .5f) ? 1 : 0);
            }
        }
        Destroy(image);
    }

    public void OnSizeChanged()
    {
        RemoveAllPlacedItems();
    }

    /// <summary>
    /// Fixed pool of up to 32 badger marbles that roll across the face under device tilt. They
    /// bounce off cubelets, touches and each other, and record the cells they hit in m_HitList for
    /// ToolManager.Update to tap.
    /// </summary>
    class MarbleList
    {
        private const int c_nMaxMarbles = 32;

        private Pool<PlacedToolBadger> m_displayItems;
        private Marble[] m_list;
        private int m_listLen;
        private System.Random m_rnd;
        public Tool m_marbleTool;
        private int m_nNumTouches;
        /// <summary>
        /// Refilled each Update with packed cell entries from every active marble.
        /// </summary>
        public List<int> m_HitList = new List<int>();
        /// <summary>
        /// Touch positions for this frame in cell coordinates. m_nNumTouches says how many of the
        /// 64 slots are valid.
        /// </summary>
        private Vector2[] m_touches = new Vector2[64];

        public MarbleList()
        {
            m_rnd = new System.Random();
            m_list = new Marble[MarbleList.c_nMaxMarbles];
            m_listLen = 0;
        }

        /// <summary>
        /// Runs every frame, but builds the display pool and the 32 Marble objects only once.
        /// m_list slots stay null until the first run, so Add relies on Update having run at least
        /// once.
        /// </summary>
        public void SetupGameObjects(GameObject placeableObjectPrefab, Transform transform)
        {
            if (m_displayItems != null)
                return;
            this.m_displayItems = new Pool<PlacedToolBadger>(() =>
            {
                GameObject newChild = (GameObject)GameObject.Instantiate(placeableObjectPrefab);
                newChild.transform.parent = transform;
                return newChild.GetComponent<PlacedToolBadger>();
            }, pTool =>
            {
                Destroy(pTool.gameObject);
            });
            for (int i = 0; i < MarbleList.c_nMaxMarbles; ++i)
            {
                m_list[i] = new Marble(ref GameManager.Me, ref this.m_displayItems);
            }
        }

        /// <summary>
        /// Returns the first slot whose marble has no life left, or -1 when all 32 are active.
        /// </summary>
        private int FindSlot()
        {
            int nSlot = 0;
            for (; nSlot < MarbleList.c_nMaxMarbles; ++nSlot)
                if (m_list[nSlot].IsFree())
                    break;
            if (nSlot == MarbleList.c_nMaxMarbles)
                return -1;
            return nSlot;
        }

        /// <summary>
        /// Fills a free slot and plays the start sound. With no free slot it returns false and
        /// nothing plays.
        /// </summary>
        public bool Add(int x, int y, int f, int type, ref Tool marbleTool)
        {
            int nSlot = FindSlot();
            if (nSlot == -1)
                return false;
            if (AudioManager.me != null)
            {
                AudioManager.me.SoundEventOccurred(GameEventType.BADGER_BEGUN);
            }
            m_list[nSlot].Set(x, y, f, type, ref marbleTool);
            return true;
        }

        /// <summary>
        /// First collects active touches and a gravity vector. It then moves every live marble,
        /// which fills m_HitList. If the game is running at normal speed, it resolves touch and
        /// marble-to-marble contacts.
        /// </summary>
        public void Update(float dt, ref GameManager gm)
        {
            m_nNumTouches = 0;
            for (int i2 = 0; i2 < GestureSystem.Instance.MaxInputs; ++i2)
            {
                GSInput input = GestureSystem.Instance.GetInput(i2);
                if (input.IsActive)
                {
                    switch (input.Phase)
                    {
                        case InputPhase.BEGAN:
                        case InputPhase.MOVED:
                        case InputPhase.STATIONARY:
                            // Only touches that are beginning, moving or resting are counted.
                            // Ended touches do not push marbles.
                            Ray ray = Camera.main.ScreenPointToRay(new Vector2(input.Position.x, input.Position.y));
                            float distn;

                            GameManager.Me.viewData.CurrentFacePlane.Raycast(ray, out distn);
                            Vector2 newPos = ray.GetPoint(distn);
                            // The face-plane hit is scaled by 100, centred and mirrored in x. For
                            // example, with size 64, a plane x of 0.1 becomes 10, then 42, then 64
                            // − 42 = 22.
                            newPos *= 100.0f;
                            newPos.x += CubeDataManager.size / 2;
                            newPos.x = CubeDataManager.size - newPos.x;
                            newPos.y += CubeDataManager.size / 2;
                            m_touches[m_nNumTouches++] = newPos;
                            break;
                        default:
                            break;
                    }
                }
            }

            Vector3 accel;
            // In the Mac editor gravity is always straight down. On a device, a tilt with z above
            // 0.7 also falls back to straight down. Otherwise z is dropped and the vector is
            // normalised.
            if (Application.platform == RuntimePlatform.OSXEditor) accel = new Vector3(0, -1, 0);
            else
            {
                accel = Input.acceleration;

                if (accel.z > 0.7f)
                {
                    accel = new Vector3(0, -1, 0);
                }
                else
                {
                    accel.z = 0;
                    accel.Normalize();
                }

                // Rotates gravity into the face's view. LEFT turns (1, 0) into (0, 1), RIGHT turns
                // (1, 0) into (0, −1), and DOWN negates it.
                switch (gm.viewData.GetViewDirection())
                {
                    case ViewDirection.UP:
                        break;
                    case ViewDirection.DOWN:
                        accel = -accel;
                        break;
                    case ViewDirection.LEFT:
                        {
                            float ax = accel.x;
                            accel.x = -accel.y;
                            accel.y = ax;
                            break;
                        }
                    case ViewDirection.RIGHT:
                        {
                            float ax = accel.x;
                            accel.x = accel.y;
                            accel.y = -ax;
                            break;
                        }
                }
            }
            // Android gets an extra quarter turn, the same rotation as LEFT, applied after the
            // view rotation.
            if (Application.platform == RuntimePlatform.Android)
            {
                float ax = accel.x;
                accel.x = -accel.y;
                accel.y = ax;
            }

            m_HitList.Clear();

            for (int nSlot = 0; nSlot < MarbleList.c_nMaxMarbles; ++nSlot)
            {
                if (m_list[nSlot].IsFree())
                    continue;
                m_list[nSlot].Update(dt, accel.x, accel.y, ref gm, ref m_HitList, ref m_rnd);
            }
            // Below 0.1 time scale, touch and collision response is skipped for the frame. The
            // marbles also freeze themselves in Marble.Update.
            if (Time.timeScale < 0.1f)
            {
                return;
            }
            for (int nSlot = 0; nSlot < MarbleList.c_nMaxMarbles; ++nSlot)
            {
                if (m_list[nSlot].IsFree())
                    continue;
                for (int nTouch = 0; nTouch < m_nNumTouches; ++nTouch)
                {
                    Vector2 touchAdjust = m_list[nSlot].Pos - m_touches[nTouch];
                    if (touchAdjust.sqrMagnitude < 1.0f)
                    {
                        Vector2 vel = m_list[nSlot].Vel;
                        Vector2 delta = touchAdjust.normalized;
                        // Removes 2.1 times the velocity component into the touch. A factor of 2.0
                        // would be a pure mirror, so the rebound is slightly stronger than the
                        // approach.
                        vel -= delta * (Vector2.Dot(vel, delta) * 2.1f);
                        m_list[nSlot].Vel = vel;
                        Vector2 deltadis = touchAdjust.normalized * 1.0f;
                        // Moves the marble out to exactly one cell from the touch. For example, an
                        // offset of (0.6, 0) gives a push of (0.2, 0) × 2, ending at (1, 0).
                        Vector2 deltaDisp = (deltadis - touchAdjust) * 0.5f;
                        m_list[nSlot].Pos += deltaDisp * 2.0f;
                        m_list[nSlot].Bump();
                    }
                }
                // Each pair is visited once, because only later slots are checked.
                for (int m2Slot = nSlot + 1; m2Slot < MarbleList.c_nMaxMarbles; ++m2Slot)
                {
                    if (m_list[m2Slot].IsFree())
                        continue;
                    Vector2 circAdjust = m_list[nSlot].Pos - m_list[m2Slot].Pos;
                    if (circAdjust.sqrMagnitude < 1.0f)
                    {
                        // Collision
                        Vector2 vel1 = m_list[nSlot].Vel;
                        Vector2 vel2 = m_list[m2Slot].Vel;
                        Vector2 delta1 = vel1.normalized;
                        Vector2 delta2 = vel2.normalized;
                        // Both velocities are reflected across the line perpendicular to the
                        // pair's mean heading, with the same 2.1 factor.
                        Vector2 delta = (delta1 + delta2).normalized;
                        Vector2 deltaPerp = new Vector2(delta.y, -delta.x);
                        vel1 -= deltaPerp * (Vector2.Dot(vel1, deltaPerp) * 2.1f);
                        vel2 -= deltaPerp * (Vector2.Dot(vel2, deltaPerp) * 2.1f);
                        m_list[nSlot].Vel = vel1;
                        m_list[m2Slot].Vel = vel2;
                        Vector2 deltadis = circAdjust.normalized * 1.0f;
                        // Each marble moves half the overlap. For example, a separation of 0.6
                        // becomes 1.0 after pushes of +0.2 and −0.2.
                        Vector2 deltaDisp = (deltadis - circAdjust) * 0.5f;

                        m_list[nSlot].Pos += deltaDisp;
                        m_list[m2Slot].Pos -= deltaDisp;
                        m_list[nSlot].Bump();
                        m_list[m2Slot].Bump();
                    }
                }
            }
        }

        public int HitListCount { get { return m_HitList.Count;  } } 
        public int HitListEntry(int n) { return m_HitList[n]; }

        /// <summary>
        /// One marble. It holds position and velocity in cells, remaining life, a spin angle, a
        /// 16-entry position history for its tail, and the scream audio that plays after a long
        /// stretch with no bump. Its display pieces come from MarbleList's shared pool.
        /// </summary>
        public class Marble
        {
            private float x;
            private float y;
            private float[] historyX = new float[16];
            private float[] historyY = new float[16];
            private int historyPos = 0;
            private float vx;
            private float vy;
            private float ex;
            private float life;
            private float angle;
            private float dAngle;
            private int f;
            /// <summary>
            /// bump is set to 10 on each contact and counts down by one per Update.
            /// </summary>
            private int bump;
            private int type;
            PlacedToolBadger[] tail = new PlacedToolBadger[4];
            PlacedToolBadger image;
            private Pool<PlacedToolBadger> m_displayItems;
            private const float c_fMaxExcitement = 5.0f;
            private const float c_fGridHalfSize = 0.5f; // this should not be there, but if we want a badger that moves across multiple cublets
            private const float c_fMarbleLife = 30.0f; //seconds
            private GameManager gm;
            private float lastBumpTime;
            private FadingAudioSource screamAudioSource = null;
            private const float timeToStartScreaming = 1.5f;
            private const float maxScreamLength = 2.0f;
            private const float maxScreamExtent = 0.6f;
            private const float c_minBadgerPitchAtTime = 2.0f;
            private const float c_VolAtEndOfFall = 0.1f;
            /// <summary>
            /// A marble starts with zero life, so IsFree reports it available until Set gives it
            /// life.
            /// </summary>
            public Marble(ref GameManager g, ref Pool<PlacedToolBadger> dispItems)
            {
                life = 0;
                this.m_displayItems = dispItems;
                gm = g;
            }

            /// <summary>
            /// Resets motion and gives the marble 30 seconds of life. It fills the history with the
            /// start cell so the tail starts collapsed, then takes a head and four tail pieces from
            /// the pool.
            /// </summary>
            public void Set(int _x, int _y, int _face, int _type, ref Tool marbleTool)
            {
                x = _x;
                y = _y;
                f = _face;
                type = _type;
                vx = vy = 0.0f;
                ex = 0.0f;
                angle = 0.0f;
                dAngle = 0.0f;
                life = c_fMarbleLife;
                for (int n = 0; n < 16; ++n)
                {
                    historyX[n] = x;
                    historyY[n] = y;
                }
                historyPos = 0;
                bump = 0;
                image = this.m_displayItems.GetFreeItem();
                image.Init(marbleTool, _x, _y, new Vector3(x, y, 0.0f), null, gm.viewData, 1);
                for (int j = 0; j < 4; j++)
                {
                    tail[j] = this.m_displayItems.GetFreeItem();
                    tail[j].Init(marbleTool, _x, _y, new Vector3(x, y, 0.0f), null, gm.viewData, 1);
                    // Each tail piece is switched to the shader named here, looked up by name at
                    // run time.
                    tail[j].gameObject.renderer.material.shader = Shader.Find("Custom/UnlitTransparentZTestOffColoured");
                }
                // ensure scream cancels
                lastBumpTime = Time.time;
                if (screamAudioSource != null)
                {
                    screamAudioSource.FadeOut(0.3f);
                    screamAudioSource.RemovePitchShiftDelegate();
                    screamAudioSource.RemoveVolumeDelegate();
                    screamAudioSource = null;
                }
            }

            /// <summary>
            /// Plays the bump sound, cuts any scream, and restarts the scream delay from now.
            /// </summary>
            public void Bump()
            {
                if (AudioManager.me != null)
                {
                    AudioManager.me.SoundEventOccurred(GameEventType.BADGER_BUMPED);
                }

                if (screamAudioSource != null)
                {
                    screamAudioSource.FadeOut(0.3f);
                    screamAudioSource.RemovePitchShiftDelegate();
                    screamAudioSource.RemoveVolumeDelegate();
                    screamAudioSource = null;
                }

                lastBumpTime = Time.time;
                bump = 10;
            }

            public float X { get { return x; } }
            public float Y { get { return y; } }
            public float Life { get { return life; } }

            public Vector2 Pos
            {
                get
                {
                    return new Vector2(x, y);
                }

                set
                {
                    x = value.x;
                    y = value.y;
                }
            }

            public Vector2 Vel
            {
                get
                {
                    return new Vector2(vx, vy);
                }

                set
                {
                    vx = value.x;
                    vy = value.y;
                }
            }

            /// <summary>
            /// Circle-against-square test for a cell centred on (rectCX, rectCY). For example, a
            /// marble at (1.8, 1.9) against cell (1, 1) leaves corner gaps of 0.3 and 0.4. That is
            /// a squared distance of 0.25, exactly the radius squared, so it counts as a hit.
            /// </summary>
            private bool Intersects(float rectCX, float rectCY)
            {
                float fAdjDistX = Mathf.Abs(x - rectCX);
                float fAdjDistY = Mathf.Abs(y - rectCY);
                if (fAdjDistX > c_fMarbleRadius + c_fGridHalfSize)
                    return false;
                if (fAdjDistY > c_fMarbleRadius + c_fGridHalfSize)
                    return false;
                if (fAdjDistX <= c_fGridHalfSize)
                    return true;
                if (fAdjDistY <= c_fGridHalfSize)
                    return true;
                float fDistX = fAdjDistX - c_fGridHalfSize;
                float fDistY = fAdjDistY - c_fGridHalfSize;
                float fDistSQ = fDistX * fDistX + fDistY * fDistY;
                return (fDistSQ <= c_fMarbleRadius * c_fMarbleRadius);
            }

            /// <summary>
            /// Writes up to nine packed candidates from the 3×3 cells around the marble into
            /// checks, clipped to the grid. It returns what FindCubelets gives for them, which
            /// Update then treats as the number of valid leading entries.
            /// </summary>
            public int CheckCubelets(ref GameManager gm, ref int[] checks)
            {
                int count = 0;
                // Adding 0.5 and truncating rounds non-negative coordinates to the nearest cell.
                // For example, 2.6 becomes cell 3.
                int xs = (int)(x + c_fGridHalfSize);
                int ys = (int)(y + c_fGridHalfSize);
                for (int yy = -1; yy <= 1; ++yy)
                {
                    int iy = ys + yy;
                    if (iy < 0) continue;
                    if (iy >= CubeDataManager.size) continue;

                    for (int xx = -1; xx <= 1; ++xx)
                    {
                        int ix = xs + xx;
                        if (ix < 0) continue;
                        if (ix >= CubeDataManager.size) continue;
                        if (Intersects(ix, iy))
                        {
                            // Packs the entry in the same layout that ToolManager.Update decodes.
                            // For example, cell (5, 3) on face 2 gives 33566725.
                            checks[count++] = ix + (iy << 12) + (f << 24);
                        }
                    }
                }
                return gm.cubeDataManager.cubeData.FindCubelets(count, ref checks);
            }

            /// <summary>
            /// Does nothing unless the marble's face is the one shown. It moves the marble, expires
            /// it, records history and bounces off hit cubelets, reporting them in hits. It then
            /// updates spin, fade, head and tail display, and handles the falling scream.
            /// </summary>
            public void Update(float dt, float gx, float gy, ref GameManager gm, ref List<int> hits, ref System.Random rnd)
            {
                if (f != gm.viewData.cubeFace.iFace.FaceIndex)
                    return;
                // At very low time scale the marble freezes and any scream is cut. Life does not
                // count down meanwhile.
                if (Time.timeScale <= c_VolAtEndOfFall) // superMegaHack - we use time scale as a convenient global way to slow down all items during fall
                {
                    // ensure scream cancels
                    if (screamAudioSource != null)
                    {
                        screamAudioSource.FadeOut(0.3f);
                        screamAudioSource.RemovePitchShiftDelegate();
                        screamAudioSource.RemoveVolumeDelegate();
                        screamAudioSource = null;
                    }
                    return;
                }
                // Life drops by the full frame time, but motion uses half of it.
                life -= dt;
                dt *= 0.5f;
                vx += gx * dt;
                vy += gy * dt;
                // Velocity is added once per Update without scaling by dt, so it is in cells per
                // update.
                x += vx;
                y += vy;
                ex += dt;
                // On expiry the display pieces leave the face. IsFree then reports the slot
                // available, since life is at or below zero.
                if (life < 0.0f)
                {
                    if (screamAudioSource != null)
                    {
                        screamAudioSource.FadeOut(0.3f);
                        screamAudioSource.RemovePitchShiftDelegate();
                        screamAudioSource.RemoveVolumeDelegate();
                        screamAudioSource = null;
                    }
                    if (AudioManager.me != null)
                    {
                        AudioManager.me.SoundEventOccurred(GameEventType.CURRENT_TOOL_EXPIRED);
                    }
                    image.RemoveFromFace();
                    for (int j = 0; j < 4; j++)
                    {
                        tail[j].RemoveFromFace();
                    }
                    return;
                }
                historyX[historyPos] = x;
                historyY[historyPos] = y;
                // Ring index wraps at 16. For example, after slot 15 it returns to 0.
                historyPos = (historyPos + 1) & 15; 
                if (ex > c_fMaxExcitement)
                {
                    ex = c_fMaxExcitement;
                }

                int[] cl = new int[9];
                int ncl = CheckCubelets(ref gm, ref cl);
                if (ncl > 0)
                {
                    // Reflects the velocity away from the mean centre of every cell hit this
                    // update, with the 2.1 factor.
                    Vector2 bounceCentre = new Vector2(0.0f, 0.0f);
                    for (int c = 0; c < ncl; c++)
                    {
                        int exyz = cl[c] & 4095;
                        int eyz = (cl[c] >> 12) & 4095;
                        bounceCentre.x += exyz;
                        bounceCentre.y += eyz;
                        hits.Add(cl[c]);
                    }
                    bounceCentre.x /= ncl;
                    bounceCentre.y /= ncl;

                    Vector2 p = new Vector2(x, y);
                    Vector2 bounceDel = bounceCentre - p;
                    bounceDel.Normalize();
                    Vector2 v = new Vector2(vx, vy);
                    v -= bounceDel * (Vector2.Dot(v, bounceDel) * 2.1f);
                    // Speeds above 0.5 cells per update are capped at 0.5.
                    if (v.sqrMagnitude > 0.25f)
                    {
                        v.Normalize();
                        v *= 0.5f;
                    }

                    // After a 5% damping, the new velocity is rotated by a random angle between
                    // −20 and +20 degrees, so bounces do not repeat exactly.
                    float angleAdjust = (float)((rnd.NextDouble() * 40f - 20f) * Mathf.Deg2Rad);

                    float sinRF = Mathf.Sin(angleAdjust);
                    float cosRF = Mathf.Cos(angleAdjust);

                    v *= 0.95f;
                    vx = v.x * cosRF + v.y * sinRF;
                    vy = v.x * -sinRF + v.y * cosRF;

                    // The new spin rate is random between −720 and +720 degrees per unit of halved
                    // time.
                    dAngle = ((float)rnd.NextDouble()) * 360.0f * 4.0f - 720.0f;
                    Bump();
                }
                if (bump > 0)
                {
                    bump--;
                }
                angle += dAngle * dt;
                // Keeps the displayed angle between −180 and 180 degrees.
                if (angle > 180.0f) angle -= 360.0f;
                if (angle < -180.0f) angle += 360.0f;
                float fade = 1.0f;
                // Fades out over the last half second of life. For example, a life of 0.25 gives a
                // fade of 0.5.
                if (life < 0.5f)
                {
                    fade = life * 2.0f;
                }
                // we need to offset the portion of the texture we're using based on which type this marble is
                float bu = (type == 0) ? 0.0f : 0.5f;
                float bv = (bump > 0) ? 0.0f : 0.0f;

                // Type 0 uses the left half of the texture and other types the right half. The
                // last argument is 10 for the head, 11 for tail[3] and 9, 8, 7 for the history
                // tail pieces.
                image.UpdatePosition(x, y, 0.0f, angle, fade, gm.viewData, bu + bv + 0.000f, 0.5f, 0.25f, 0.5f, 10);

                tail[3].UpdatePosition(x, y, 0.0f, 90, fade, gm.viewData, bu + bv + 0.00f + 0.25f, 0.5f, 0.25f, 0.5f, 11);

                for (int h = 0; h < 3; h++)
                {
                    // historyPos is the next write slot, so h = 0 reads slots 3 and 4 back, up to
                    // slots 5 and 6 for h = 2. The mask wraps negatives. For example, with
                    // historyPos 1, slot 1 − 3 = −2 becomes 14.
                    int h1 = (historyPos - 1 - (1 + 1 * (h + 1))) & 15;
                    int h2 = (historyPos - 1 - (1 + 1 * (h + 2))) & 15;
                    float fHistX1 = historyX[h1];
                    float fHistX2 = historyX[h2];
                    float fHistY1 = historyY[h1];
                    float fHistY2 = historyY[h2];
                    float fDistX = fHistX2 - fHistX1;
                    float fDistY = fHistY2 - fHistY1;
                    float fTailAngle = 90.0f + Mathf.Atan2(fDistY, fDistX) * Mathf.Rad2Deg;

                    // Tail pieces fade to 0.9, 0.75 and 0.6 of the head. Their material alpha runs
                    // 0.3, 0.2 and 0.1.
                    float newfade = 0.9f - ((float)h) * 0.15f;
                    float u = bu;
                    float v = 0.000f;
                    tail[h].UpdatePosition(fHistX1, fHistY1, -0.001f * (1 + h) * 0, -fTailAngle, fade * newfade, gm.viewData, u, v, 0.25f, 0.5f, 9 - h);
                    tail[h].gameObject.renderer.material.color = new Color(1f, 1f, 1f, 0.3f - (float)h * c_VolAtEndOfFall);
                }
                // The scream starts 1.5 s after the last bump and only within the following 2 s
                // window. It fades out once 3.5 s have passed since the bump. A marble whose
                // window has already passed never starts one.
                if ((screamAudioSource == null) && (Time.time - lastBumpTime) > timeToStartScreaming)
                {
                    if ((Time.time - lastBumpTime - timeToStartScreaming) < maxScreamLength)
                    {
                        List<FadingAudioSource> bq = AudioManager.me.SoundEventOccurredReturnAudioSources(GameEventType.BADGER_FALLING);
                        if (bq.Count > 0)
                        {
                            screamAudioSource = bq[0];
                            if (screamAudioSource != null)
                            {
                                screamAudioSource.SetPitchShiftDelegate(AudioPitchFromFallProgression);
                                screamAudioSource.SetVolumeDelegate(VolumeFractFromFallProgression);
                            }
                        }
                    }
                }
                else if ((screamAudioSource != null) && (Time.time - lastBumpTime - timeToStartScreaming) > maxScreamLength)
                {
                    // Ends the scream once its 2 s window is over.
                    screamAudioSource.FadeOut(0.3f);
                    screamAudioSource.RemovePitchShiftDelegate();
                    screamAudioSource.RemoveVolumeDelegate();
                    screamAudioSource = null;
                }
            }

            public bool IsFree()
            {
                return life <= 0.0f;
            }

            /// <summary>
            /// Pitch falls from 1 to 1 / 1.6 = 0.625 across the scream window. For example, 2.5 s
            /// after a bump the progress is 0.5 and the pitch is 1 / 1.3 ≈ 0.77.
            /// </summary>
            public float AudioPitchFromFallProgression()
            {
                return 1.0f / (1.0f + (maxScreamExtent * (Mathf.Min(Time.time - lastBumpTime - timeToStartScreaming, maxScreamLength) / maxScreamLength)));
            }

            /// <summary>
            /// Volume falls linearly from 1 to 0.1 across the same window. For example, at half
            /// progress it is 0.55.
            /// </summary>
            public float VolumeFractFromFallProgression()
            {
                return 1.0f - (0.9f * (Mathf.Min(Time.time - lastBumpTime - timeToStartScreaming, maxScreamLength) / maxScreamLength));
            }
        }
    }
}
#endregion
