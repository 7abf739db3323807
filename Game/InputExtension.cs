/*
 * Routes touch gestures to a GameManager through extension methods, using static state that lasts
 * across calls and frames. A drag must run OnDragBegin, then OnDrag calls, then DragEnd. Begin
 * records the start point and grid cell. Each move either paints with the pencil from the last
 * cell to the new one, or swipes the camera. The end stores a smoothed drag amount and returns to
 * Ready. Two-finger input runs OnMultiBegin, OnMultiAction and OnMultiEnd, capturing the start
 * spread and camera, then zooming by the change in spread. OnTap records whether a down tap was
 * taken by the HUD, so the matching release can be ignored.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public static class InputExtension
{
    /// <summary>
    /// Set by DragEnd from the averaged swipe offsets, and cleared at each drag begin.
    /// </summary>
    public static Vector3 lastDragAmount = Vector3.zero;
    public static float lastRotateAmount = 0.0f;
    public static float lastPinchAmount = 0.0f;
    public static float startAngle = 0.0f;
    public static bool startPinch = true;
    /// <summary>
    /// Set once a pinch has moved the camera by at least 0.3 in total; it stops DragEnd from
    /// overwriting lastDragAmount.
    /// </summary>
    public static bool lastFrameWasMultiPinch = false;
    /// <summary>
    /// Set to 10 frames after that pinch threshold is crossed.
    /// </summary>
    public static int clearFrame = 0;
    public static float pinchAccumulator = 0.0f;
    /// <summary>
    /// Counts the OnTap calls made within the same Time.frameCount.
    /// </summary>
    public static int numTapsLastFrame = 0;
    public static int lastTapFrame = -1;
    public static bool doingMultiTouch = false;
    /// <summary>
    /// Set only by a finger-down tap with the pencil. It gates drawing in OnDragBegin and is
    /// cleared by a finger-up tap and by any two-finger gesture.
    /// </summary>
    public static bool shouldDoDraw = false;

    /// <summary>
    /// The last grid cell drawn or touched, passed to DoDraw so that a stroke joins the previous
    /// cell to the new one.
    /// </summary>
    private static int old_x = 0;
    private static int old_y = 0;
    private static Vector2 start_painting_position = Vector2.zero;

    /// <summary>
    /// World point on the face plane that swipe offsets are measured from.
    /// </summary>
    private static Vector3 startPos = Vector3.zero;
    /// <summary>
    /// World point from the previous drag event, used for frame-to-frame swipes at Lod4.
    /// </summary>
    private static Vector3 lastPos = Vector3.zero;

    private static int index = 0;
    private static int rotationIndex = 0;
    private static int pinchIndex = 0;

    /// <summary>
    /// Three-sample windows with their fill counts in index, rotationIndex and pinchIndex.
    /// </summary>
    private static Vector3[] lastPositions = new Vector3[3];
    private static float[] lastRotations = new float[3];
    private static float[] lastPinches = new float[3];

    private static float startPinchDistance = 0.0f;
    private static float startCameraZ = 0.0f;
    private static float startCameraDist = 0.0f;

    private static Vector2 oldOne = Vector2.zero;
    private static Vector2 oldTwo = Vector2.zero;

    /// <summary>
    /// Seconds without a newly placed paint cell before the looping paint sound is stopped.
    /// </summary>
    static float c_timeStopPaintLoop = 0.2f;

    /// <summary>
    /// Tap-down outcome kept until the matching tap-up.
    /// </summary>
    private static bool tapDownHandledByHud = false;
    private static bool tapDownAllowedTapThrough = false;

    private static void ResetAverageOffset()
    {
        index = 0;
        for (int i = 0; i < lastPositions.Length; ++i)
        {
            lastPositions[i] = Vector3.zero;
        }
    }

    /// <summary>
    /// The index counts the filled slots, so unfilled slots are never averaged. If one sample was
    /// added, index is 1 and only slot 0 is used.
    /// </summary>
    private static Vector3 GetAverageOffset()
    {
        Vector3 average = Vector3.zero;
        int k = index;

        if (k == 0)
        {
            return average;
        }

        for (int i = 0; i < k; ++i)
        {
            average += lastPositions[i];
        }

        average /= k;
        return average;
    }

    /// <summary>
    /// Fills the window first, then drops the oldest sample by shifting left. For example, a full
    /// [a, b, c] plus d becomes [b, c, d], while index stays 3.
    /// </summary>
    private static void AddPositionAverageOffset(Vector3 pos)
    {
        if (index < lastPositions.Length)
        {
            lastPositions[index] = pos;
            index++;
        }
        else
        {
            for (int i = 0; i < index - 1; ++i)
            {
                lastPositions[i] = lastPositions[i + 1];
            }

            lastPositions[index - 1] = pos;
        }
    }

    /// <summary>
    /// Shared by the rotation and pinch windows; the counter is passed by ref so that each window
    /// keeps its own fill count.
    /// </summary>
    private static void ResetFloatOffset(float[] itemArray, ref int index)
    {
        index = 0;
        for (int i = 0; i < itemArray.Length; ++i)
        {
            itemArray[i] = 0.0f;
        }
    }

    private static float GetAverageFloatOffset(float[] itemArray, int index)
    {
        float average = 0.0f;
        int k = index;

        if (k == 0)
        {
            return average;
        }

        for (int i = 0; i < k; ++i)
        {
            average += itemArray[i];
        }

        average /= k;
        return average;
    }

    /// <summary>
    /// Same sliding window as AddPositionAverageOffset, for floats.
    /// </summary>
    private static void AddFloatAverageOffset(float newValue, float[] itemArray, ref int index)
    {
        if (index < itemArray.Length)
        {
            itemArray[index] = newValue;
            index = index + 1;
        }
        else
        {
            for (int i = 0; i < index - 1; ++i)
            {
                itemArray[i] = itemArray[i + 1];
            }

            itemArray[index - 1] = newValue;
        }
    }

    public static void OnDragBegin(this GameManager mc, bool isForUI, Vector2 position)
    {
        if (isForUI)
        {
            mc.hudManager.ProcessDragBegin(position);
            return;
        }

        // UI blocking is checked before any state changes, so a blocked drag leaves IState
        // unchanged and later OnDrag calls only swipe if a drag is already under way.
        if (mc.hudManager.UIBlocksTap(position, true))
        {
            return;
        }

        if (!mc.CanProcessInput())
        {
            return;
        }
        if (mc.hudManager.IsDragging())
        {
            return;
        }

        // Only Ready or Dragging can start a drag, so a pinch that is in progress is not
        // interrupted.
        if (mc.IState != InputState.Ready && mc.IState != InputState.Dragging)
        {
            return;
        }

        Ray ray = Camera.main.ScreenPointToRay(position);
        float distance;
        mc.viewData.CurrentFacePlane.Raycast(ray, out distance);
        lastPos = ray.GetPoint(distance);

        Vector3 localCubePos = GridHelper.zero;
        // The face hit point is moved into face-local space so that GridHelper can map it to a
        // cell.
        localCubePos = mc.viewData.CurrentFaceTransform.worldToLocalMatrix * lastPos;


        int cubeSize = CubeDataManager.size;
        int x = GridHelper.GetCol(cubeSize, localCubePos.x);
        int y = GridHelper.GetRow(cubeSize, localCubePos.y);

        // Draws only when a finger-down pencil tap armed shouldDoDraw and no second finger is
        // down. On the first cell, old_x and old_y still hold the cell recorded by that tap.
        if (mc.toolManager.CurrentToolID() == ToolID.PENCIL && shouldDoDraw && !doingMultiTouch && mc.toolManager.CurrentToolWorksAtPos())
        {
            bool didPlay;
            bool playingMusicFlag;
            mc.DoDraw(x, y, old_x, old_y, ref localCubePos, true, out didPlay, out playingMusicFlag);
        }

        old_x = x;
        old_y = y;
        // Resets the swipe origin and the averaging window so that offsets from an earlier drag do
        // not carry over.
        startPos = lastPos;
        mc.IState = InputState.Dragging;
        lastDragAmount = Vector3.zero;
        ResetAverageOffset();
    }

    /// <summary>
    /// Screen position and time of the last two pencil drag samples, read by
    /// PaintPitchFromDragSpeed to estimate the drag speed.
    /// </summary>
    static float lastPositiontime;
    static Vector2 lastPosition;
    static Vector2 currPosition;
    static float currPositiontime;
    static float lastPaintPlaceTime;


    static readonly float maxPitch = 5.0f;
    static readonly float minSpeed = 100.0f;
    static readonly float maxSpeed = 1000.0f;
    static readonly int maxRandPitchShift = 2;

    static readonly System.Random rnd = new System.Random();

    /// <summary>
    /// With the pencil active, each move paints between the previous and current cells and drives
    /// the paint sound. Otherwise, while Dragging, the move becomes a camera swipe.
    /// </summary>
    public static void OnDrag(this GameManager mc, bool isForUI, Vector2 position)
    {
        if (isForUI)
        {
            mc.hudManager.ProcessDrag(position);
            return;
        }

        if (mc.hudManager.UIBlocksTap(position, true))
        {
            return;
        }

        if (!mc.CanProcessInput())
        {
            return;
        }

        Ray ray = Camera.main.ScreenPointToRay(position);
        float distance;
        mc.viewData.CurrentFacePlane.Raycast(ray, out distance);
        Vector3 currentPos = ray.GetPoint(distance);


        if (mc.toolManager.CurrentToolID() == ToolID.PENCIL && !doingMultiTouch && mc.toolManager.CurrentToolWorksAtPos() && !mc.toolManager.CurrentToolCannotPlaceAnyMore())
        {
            Vector3 localCubePos = GridHelper.zero;
            localCubePos = mc.viewData.CurrentFaceTransform.worldToLocalMatrix * currentPos;

            int cubeSize = CubeDataManager.size;
            int x = GridHelper.GetCol(cubeSize, localCubePos.x);
            int y = GridHelper.GetRow(cubeSize, localCubePos.y);

            // Only the first returned source has its pitch tied to the drag speed.
            List<FadingAudioSource> sources = AudioManager.me.SoundEventOccurredReturnAudioSources(GameEventType.PAINTING_CONTINUOUS);
            if (sources != null && sources.Count > 0)
            {
                sources[0].SetPitchShiftDelegate(PaintPitchFromDragSpeed);
            } 



            bool didPlay;
            bool playingMusicFlag;
            mc.DoDraw( x, y, old_x, old_y, ref localCubePos, true, out didPlay, out playingMusicFlag);
            if (didPlay)
            {
                AudioManager.me.BreakHoldingSoundEvent(GameEventType.PAINTING_CONTINUOUS);
            }

            if (playingMusicFlag)
            {
                lastPaintPlaceTime = Time.time;
            }

            // If DoDraw reported no placed paint for more than 0.2 s, the held paint loop is
            // stopped even though the finger is still moving.
            if(Time.time - lastPaintPlaceTime > c_timeStopPaintLoop)
            {
                AudioManager.me.BreakHoldingSoundEvent(GameEventType.PAINTING_CONTINUOUS);
            }

            old_x = x;
            old_y = y;

            // Shifts the sample pair used for speed: the previous current sample becomes the last
            // one.
            lastPositiontime = currPositiontime;
            lastPosition = currPosition;
            currPosition = position;
            currPositiontime = Time.time;
        }
        else if (mc.IState == InputState.Dragging)
        {
            // At Lod4, the swipe is the move since the previous event. At other levels, it is the
            // total move since startPos, which is reset at drag begin or, below, after a cubelet
            // tap.
            if (mc.lodState == LodState.Lod4)
            {
                mc.ProcessSwipe(lastPos - currentPos);
                startPos = currentPos;
            }
            else
            {
                // After a cubelet tap with an average tap count of 2 or more, the origin follows
                // the finger, so no swipe builds up.
                if (mc.lastActionWasCubeletTapForDrag && mc.averageTapCount >= 2)
                {
                    startPos = currentPos;
                    lastDragAmount = Vector3.zero;
                    ResetAverageOffset();
                }
                else
                {
                    Vector3 moveAmount = (startPos - currentPos);
                    mc.ProcessSwipe(moveAmount);
                    AddPositionAverageOffset(moveAmount);
                }
            }
            lastPos = currentPos;
        }
    }

    /// <summary>
    /// Maps drag speed in screen units per second to a pitch factor. For example, a speed of 600
    /// gives 1 + (500 / 1000) × 4 = 3, clamped to 1..5. A random shift within ±2 is added after the
    /// clamp, so the result ranges from −1 to 7.
    /// </summary>
    public static float PaintPitchFromDragSpeed()
    {
        float deltaTime = currPositiontime - lastPositiontime ;
        // A gap above 0.5 s or of exactly zero gives a flat pitch of 1 and avoids dividing by
        // zero.
        if(deltaTime > 0.5f || deltaTime == 0)
        {
            return 1.0f;
        }

        float speed = (currPosition - lastPosition).magnitude / deltaTime;
        float poshPitch =  1 + ((speed - minSpeed )/ maxSpeed) * (maxPitch - 1);
        poshPitch = Mathf.Clamp(poshPitch, 1.0f, maxPitch);
        float shift = (((float)rnd.NextDouble() * 2) - 1) * maxRandPitchShift;
        poshPitch = poshPitch + shift;

        return poshPitch;
    }

    /// <summary>
    /// Ends a drag. The final offset is averaged only when no pinch took over. IState returns to
    /// Ready whenever the state was Dragging, even if the UI or CanProcessInput blocked the rest of
    /// the work.
    /// </summary>
    public static void DragEnd(this GameManager mc, bool isForUI, Vector2 position)
    {
        if (isForUI)
        {
            mc.hudManager.ProcessDragEnd(position);
            return;
        }

        if (mc.IState == InputState.Dragging)
        {
            if (!mc.hudManager.UIBlocksTap(position, true))
            {
                if (mc.CanProcessInput())
                {
                    Ray ray = Camera.main.ScreenPointToRay(position);
                    float distance;
                    mc.viewData.CurrentFacePlane.Raycast(ray, out distance);
                    Vector3 currentPos = ray.GetPoint(distance);

                    if (mc.lodState == LodState.Lod4)
                    {
                        mc.ProcessSwipe(lastPos - currentPos);
                    }


                    // The average of up to three recent swipe offsets smooths the drag amount used
                    // after release.
                    if (!lastFrameWasMultiPinch)
                    {
                        lastDragAmount = GetAverageOffset();
                    }
                    mc.ClearState(GameManager.ClearType.EndOfFrame);

                    // The removal sound plays only if paint was placed within the last 0.2 s and
                    // the pencil was adding, not removing.
                    if(mc.toolManager.CurrentToolID() == ToolID.PENCIL && !mc.toolManager.removingPaint 
                        && !mc.toolManager.CurrentToolCannotPlaceAnyMore()  && Time.time - lastPaintPlaceTime < c_timeStopPaintLoop)
                    {
                        AudioManager.me.SoundEventOccurred(GameEventType.PAINTING_CONTINUOUS_REMOVED);
                    }
                }
            }

            mc.IState = InputState.Ready;
        }

        // Runs for every non-UI drag end with the pencil, so the next stroke starts fresh in add
        // mode.
        if (mc.toolManager.CurrentToolID() == ToolID.PENCIL)
        {
            mc.justStartedPainting = true;
            mc.toolManager.removingPaint = false;
        }
    }

    public static void OnDragFailed(this GameManager mc, bool isForUI)
    {
        if (isForUI)
        {
            mc.hudManager.ProcessDragFailed();
            return;
        }
    }

    /// <summary>
    /// Handles both finger-down and finger-up taps. The HUD sees the tap first; a finger-down tap
    /// it handled can suppress the matching finger-up one. The world only gets the tap if the HUD
    /// passes it on and input is allowed. With the pencil, a finger-down tap records the start cell
    /// and arms drawing.
    /// </summary>
    public static void OnTap(this GameManager mc, int id, Vector2 position, bool fingerDownTap)
    {
        if (Time.frameCount != lastTapFrame)
        {
            numTapsLastFrame = 1;
        }
        else
        {
            numTapsLastFrame++;
        }
        lastTapFrame = Time.frameCount;
        bool removedCutSceneFlag = false;
        if (mc.hudManager.ProcessClick(position, fingerDownTap, ref removedCutSceneFlag))
        {
            if(fingerDownTap)
            {
                tapDownHandledByHud = true;
                tapDownAllowedTapThrough = removedCutSceneFlag;
            }

            // A HUD-handled tap reaches the world only if it removed a cutscene and the game
            // allows tapping through the HUD.
            if (!removedCutSceneFlag || !mc.CanTapThroughHud())
            {
                return;
            }
        }
        else if(fingerDownTap)
        {
            tapDownHandledByHud = false;
            tapDownAllowedTapThrough = false;
        }
        if (!mc.CanProcessInput())
        {
            return;
        }
        // A finger-up tap is dropped when its finger-down tap was taken by the HUD, unless that
        // down tap was allowed through and tapping through is still allowed.
        if (tapDownHandledByHud 
            && !fingerDownTap && (!tapDownAllowedTapThrough || !mc.CanTapThroughHud()))
        {
            return;
        }

        if (mc.toolManager.CurrentToolID() == ToolID.PENCIL)
        {
            if (fingerDownTap)
            {
                Ray ray = Camera.main.ScreenPointToRay(position);
                float distance;
                mc.viewData.CurrentFacePlane.Raycast(ray, out distance);
                Vector3 currentPos = ray.GetPoint(distance);

                Vector3 localCubePos = GridHelper.zero;
                localCubePos = mc.viewData.CurrentFaceTransform.worldToLocalMatrix * currentPos;


                int cubeSize = CubeDataManager.size;
                int x = GridHelper.GetCol(cubeSize, localCubePos.x);
                int y = GridHelper.GetRow(cubeSize, localCubePos.y);

                // Seeds the previous cell so that the first drawn segment in OnDragBegin starts at
                // the tapped cell.
                old_x = x;
                old_y = y;
                shouldDoDraw = true;
            }
            else
            {
                shouldDoDraw = false; 
            }
        }
        mc.ProcessClick(ref position, fingerDownTap);


    }

    public static void OnHeld(this GameManager mc, int id, Vector2 position)
    {
        if (mc.hudManager.ProcessHold(position) || !mc.CanProcessInput())
        {
            return;
        }
        mc.ProcessHold(ref position);
    }

    public static void OnHeldEnd(this GameManager mc, int id, Vector2 position)
    {
        if (mc.hudManager.ProcessHoldEnd(position) || !mc.CanProcessInput())
        {
            return;
        }
        mc.ProcessHoldEnd(ref position);
    }


    /// <summary>
    /// Returns the Mathf.Atan2 result for lhs minus rhs unchanged.
    /// </summary>
    public static float GetSignedAngleInDeg(Vector2 lhs, Vector2 rhs)
    {
        float xDiff = lhs.x - rhs.x;
        float yDiff = lhs.y - rhs.y;
        float radians = Mathf.Atan2(yDiff, xDiff);
        return radians;
    }

    /// <summary>
    /// Starts a two-finger gesture. It stores the finger spread scaled by DPI, the camera z and the
    /// distance from the cube as references for OnMultiAction, and clears the averaging windows and
    /// pinch flags.
    /// </summary>
    public static void OnMultiBegin(this GameManager gm, Vector2 one, Vector2 two)
    {
        if (!gm.CanProcessInput())
        {
            return;
        }

        doingMultiTouch = true;

        // While the pencil adds paint, starting a second finger calls RemoveLastTwoDoodles.
        if(gm.toolManager.CurrentToolID() == ToolID.PENCIL && !gm.toolManager.removingPaint)
        {
            gm.toolManager.RemoveLastTwoDoodles();
        }

        startPinchDistance = (two - one).magnitude / HUDManager.DPIScale();
        startAngle = GetSignedAngleInDeg(one, two);

        startCameraZ = Camera.main.transform.position.z;
        startCameraDist = gm.viewData.DistanceFromCube;

        ResetFloatOffset(lastRotations, ref rotationIndex);
        ResetFloatOffset(lastPinches, ref pinchIndex);

        startPinch = true;

        oldOne = one;
        oldTwo = two;
        lastFrameWasMultiPinch = false;
        pinchAccumulator = 0.0f;

        shouldDoDraw = false;
    }

    /// <summary>
    /// Zooms from the two-finger spread. Each finger is first averaged with its previous raw
    /// position. At Lod4 the zoom runs only when GSHelpers.MoveDirection of the two fingers'
    /// normalized movements is below −0.65, and never after a cubelet-drag tap or with an average
    /// tap count of 3 or more.
    /// </summary>
    public static void OnMultiAction(this GameManager gm, Vector2 one, Vector2 two)
    {
        if (!gm.CanProcessInput())
        {
            return;
        }
        // Halves jitter by blending each raw touch with the previous raw touch; oldOne and oldTwo
        // keep the raw values.
        Vector2 newOne = (one + oldOne) / 2.0f;
        Vector2 newTwo = (two + oldTwo) / 2.0f;

        oldOne = one;
        one = newOne;

        oldTwo = two;
        two = newTwo;

        float currentDistance = (two - one).magnitude  / HUDManager.DPIScale();
        float percentageDiff = currentDistance / startPinchDistance;

        Vector3 newCameraPosition = gm.cameraTransform.position;

        float cameraZ = newCameraPosition.z;
        // The start distance scales inversely with the spread ratio. For example, with
        // startCameraZ −5, startCameraDist 3 and fingers twice as far apart, z becomes (−5 − 3) +
        // 3 / 2 = −6.5.
        newCameraPosition.z = (startCameraZ - startCameraDist) + startCameraDist / percentageDiff;
        newCameraPosition.z -= gm.ClampToZLimits(newCameraPosition);


        // When z increases at Lod4, x and y are scaled by the ratio of the new to the old z gap
        // from CameraOriginPos, which pulls them toward 0.
        if ((gm.lodState == LodState.Lod4 && cameraZ < newCameraPosition.z))
        {
            newCameraPosition.x = (newCameraPosition.x * (gm.CameraOriginPos.z - newCameraPosition.z)) / (gm.CameraOriginPos.z - cameraZ);
            newCameraPosition.y = (newCameraPosition.y * (gm.CameraOriginPos.z - newCameraPosition.z)) / (gm.CameraOriginPos.z - cameraZ);
        }

        // After game over the zoom is not applied, but the smoothing state above is still updated.
        if (gm.GameOverProcessed)
        {
            return;
        }

        if (gm.lodState != LodState.Lod4 || GSHelpers.MoveDirection((oldOne - one).normalized, (oldTwo - two).normalized) < -0.65f)
        {
            if (!gm.lastActionWasCubeletTapForDrag && gm.averageTapCount < 3)
            {
                // Only the first action frame passes the midpoint of the fingers as the zoom
                // focus; later frames pass zero.
                if (startPinch)
                {
                    Vector2 pinchNorm = (two - one).normalized;
                    float length = (two - one).magnitude / 2f;
                    pinchNorm *= length;
                    pinchNorm = one + pinchNorm;
                    gm.UpdateManualZoom(cameraZ - newCameraPosition.z, pinchNorm);
                }
                else
                {
                    gm.UpdateManualZoom(cameraZ - newCameraPosition.z, Vector3.zero);
                }

                float amount = newCameraPosition.z - cameraZ;
                AddFloatAverageOffset(amount, lastPinches, ref pinchIndex);

                gm.cameraTransform.position = newCameraPosition;
                startPinch = false;

                // The signed z moves are added up until they reach 0.3, which then marks the
                // gesture as a pinch for DragEnd.
                if (!lastFrameWasMultiPinch && pinchAccumulator >= 0.3f)
                {
                    lastFrameWasMultiPinch = true;
                    clearFrame = Time.frameCount + 10;
                    pinchAccumulator = 0.0f;
                }
                else
                {
                    pinchAccumulator += amount;
                }

                // When z decreases at Lod4, the camera also drifts 5% of the way toward
                // LastWorldFacePosition each frame.
                if (gm.lodState == LodState.Lod4 && cameraZ > newCameraPosition.z)
                {
                    Vector3 polePosition = gm.viewData.LastWorldFacePosition;
                    newCameraPosition.x += (polePosition.x - newCameraPosition.x) * 0.05f;
                    newCameraPosition.y += (polePosition.y - newCameraPosition.y) * 0.05f;
                    gm.cameraTransform.position = newCameraPosition;
                }

            }
        }
    }

    public static void OnMultiEnd(this GameManager gm, Vector2 one, Vector2 two)
    {
        if (!gm.CanProcessInput())
        {
            return;
        }

        doingMultiTouch = false;
        lastRotateAmount = 0;
        // The pinch amount left after release is the average of up to three recent z moves,
        // limited to ±0.8.
        lastPinchAmount = Mathf.Clamp(GetAverageFloatOffset(lastPinches, pinchIndex), -0.8f, 0.8f);
        shouldDoDraw = false;
        gm.ClearState(GameManager.ClearType.Instant);
    }

    /// <summary>
    /// Returns how far cameraPos.z is out of bounds, for the caller to subtract from z, or 0 when
    /// it is in range. For example, with minCameraDistance 0.5 and a plane distance of 0.3, it
    /// returns −0.2. When z is beyond CameraOriginPos.z, it returns the excess, so subtracting it
    /// puts z back on the origin.
    /// </summary>
    public static float ClampToZLimits(this GameManager gm, Vector3 cameraPos)
    {
        float a = 100f * gm.viewData.CurrentFacePlane.GetDistanceToPoint(cameraPos) / 100f;
        if (a < gm.minCameraDistance)
        {
            return a - gm.minCameraDistance;
        }
        else if (cameraPos.z > gm.CameraOriginPos.z)
        {
            return cameraPos.z - gm.CameraOriginPos.z;
        }
        return 0;
    }

    /// <summary>
    /// Only sets startPinch when shouldOrient is false.
    /// </summary>
    public static void OnPinchBegin(this GameManager mc, Vector2 position)
    {
        if (!mc.CanProcessInput())
        {
            return;
        }

        mc.IState = InputState.Pinching;
        if (!mc.shouldOrient)
        {
            startPinch = true;
        }
        mc.SetCameraTarget(ref position);
            
    }

    /// <summary>
    /// Moves the camera z by −amount, pulls it back within the z limits, and at Lod4 scales x and y
    /// as OnMultiAction does when z increases.
    /// </summary>
    public static void OnPinch(this GameManager mc, float amount)
    {
        if (!mc.CanProcessInput())
        {
            return;
        }

        if (mc.GameOverProcessed)
        {
            return;
        }
        mc.UpdateManualZoom(amount, Input.mousePosition);
        Vector3 cameraPos = mc.cameraTransform.position;
        float cameraZ = cameraPos.z;
        cameraPos.z -= amount;

        cameraPos.z -= mc.ClampToZLimits(cameraPos);

        mc.cameraTransform.position = cameraPos;

        if ((mc.lodState == LodState.Lod4 && cameraZ < cameraPos.z))
        {
            cameraPos.x = (cameraPos.x * (mc.CameraOriginPos.z - cameraPos.z)) / (mc.CameraOriginPos.z - cameraZ);
            cameraPos.y = (cameraPos.y * (mc.CameraOriginPos.z - cameraPos.z)) / (mc.CameraOriginPos.z - cameraZ);
        }
        mc.cameraTransform.position = cameraPos;

        startPinch = false;
    }

    /// <summary>
    /// Returns to Ready only from Pinching, so a pinch stop cannot cancel a drag.
    /// </summary>
    public static void OnPinchStop(this GameManager mc )
    {
        if (mc.IState != InputState.Pinching || !mc.CanProcessInput())
        {
            return;
        }        
        mc.IState = InputState.Ready;
        mc.ClearState(GameManager.ClearType.Instant);
    }
}
