/*
 * PerformTapRoutine checks the tool and plays its firing sound, then builds one coroutine factory
 * per Affect cell and decides hit or miss from the nonzero cells. It consumes a use, and on a hit
 * it starts the extra blast ring for placeable tools and then every cell coroutine. The coroutines
 * share counters and flags that LateUpdate reads to hand the performer back to the tool manager's
 * pool. Init must set the tool manager before any tap.
 */
using UnityEngine;
using System;
using System.Collections;

/// <summary>
/// Plays one tool firing. Every cell of the Affect pattern becomes a coroutine; a nonzero cell
/// waits that many frames, then destroys the cell it maps to.
/// </summary>
public class TapPerformer : MonoBehaviour {

	//For offline performance
	private int cubletsToTap = 0;
	/// <summary>
	/// Counts delayed routines still running, including the blast-ring ones; LateUpdate frees the
	/// performer only when this is 0.
	/// </summary>
	private int routinesPerforming = 0;
	/// <summary>
	/// Becomes true after the first successful destroy of a tap and is passed to each later
	/// ProcessSingleDestroy call.
	/// </summary>
	private bool routineHasHit = false;

	/// <summary>
	/// Stops FlagFreeItem being called twice; each tap resets it so the performer can be freed
	/// again.
	/// </summary>
	private bool freed = false;

	private bool cubeTappedThisFrame = false;

	private ToolManager toolManager;
	private Tool toolFired;
    private bool templateTypeTool;

	public void Init(ToolManager tManager)
	{
		toolManager = tManager;
        cubeTappedThisFrame = false;
		freed = false;
        templateTypeTool = false;
	}

    /// <summary>
    /// If the tool is unusable, this returns after setting the fields and before ToolUsed, so no
    /// use is consumed. Any pattern whose length is not 1 counts as a template tool.
    /// </summary>
    public void PerformTapRoutine (int x, int y, ref Vector3 position, Tool tool, bool fingerTapped = false) {
		toolFired = tool;
        templateTypeTool = toolFired.Affect.Length != 1;
        freed = false;
		routineHasHit = false;
		bool isMiss = true;

		if(!toolFired.Usable() || toolFired.NeedSwitchToDefault())
            return;

		byte[] image = toolFired.Affect;
		int cols = toolFired.Cols;
		int rows = toolFired.Rows;

		// Starts at the cell count and ends the loop as the number of nonzero cells. Each nonzero
		// routine then lowers it once, so Affect {0, 2, 1, 0} gives 2 here, and the routines pass
		// 1 and then 0.
		cubletsToTap = image.Length;

        Func<Vector3, IEnumerator>[] routines = new Func<Vector3, IEnumerator>[image.Length];

        PlayToolSound(templateTypeTool, toolFired);

        // Find max and min grid bounds for secondary blasts
        int dMinX = int.MaxValue, dMaxX = int.MinValue, dMinY = int.MaxValue, dMaxY = int.MinValue;

		for(int i = 0; i < image.Length; i++)
		{
			byte framesToWait = image[i];
            // A for-loop variable is shared by every closure, so each lambda needs its own copy or
            // all of them would see the final i.
            int iIndex = i;
			routines[i] = (Vector3 pos) => { return TapRoutine(iIndex, x, y, framesToWait, pos, cols, rows, templateTypeTool, fingerTapped); };

            // Zero cells destroy nothing: they take no part in the bounds and do not affect the
            // miss test.
            if (framesToWait == 0) {
                cubletsToTap--;
                continue;
            }

            // Get position of index
            int newX = 0;
            int newY = 0;
            GetxyforIndex(i, x, y, cols, rows, ref newX, ref newY);

            dMinX = newX < dMinX ? newX : dMinX;
            dMaxX = newX > dMaxX ? newX : dMaxX;
            dMinY = newY < dMinY ? newY : dMinY;
            dMaxY = newY > dMaxY ? newY : dMaxY;

            // Stays true only if no nonzero cell lands on an existing cublet or a placed tool.
            // With no nonzero cells the bounds stay at their extremes but are never used, because
            // this stays true.
            isMiss = isMiss && !toolManager.viewData.cubeFace.iFace.CubletExists(newX, newY) && toolManager.PlacedToolAtLocation(newX, newY) == null;
		}

		// A use is consumed on both a hit and a miss.
		toolFired.ToolUsed();

        if (isMiss) {
            toolManager.chainingManager.CubeMissed(!(image.Length == 1), position);
        } else {
            if (!toolFired.Placeable) { 
                toolManager.chainingManager.CubletTapped(position, x, y, templateTypeTool, true);
            }
            // Fires a ring blastNum cells wide around the bounding box of the nonzero cells. Each
            // ring cell takes its delay from the nearest edge cell of the pattern, by clamping,
            // which is then mapped back to an Affect index; a zero there means nothing happens.
            if (toolFired.Placeable && toolFired.PlaceableExtraBlastCublets > 0) {
                int secondX = 0;
                int secondY = 0;
                int blastNum = toolFired.PlaceableExtraBlastCublets;
                // For bounds 4..6 on both axes and blastNum 1, i runs from 3 to 7. Columns 3 and 7
                // cover j 3..7 in full, and columns 4..6 take only j = 3 and j = 7, so 25 - 9 = 16
                // ring cells.
                for (int i = dMinX - blastNum; i <= dMaxX + blastNum; i++) {
                    secondX = i < dMinX ? dMinX : i > dMaxX ? dMaxX : i;
                    if (i < dMinX || i > dMaxX) {
                        for (int j = dMinY - blastNum; j <= dMaxY + blastNum; j++) {
                            secondY = j < dMinY ? dMinY : j > dMaxY ? dMaxY : j;
                            StartCoroutine(DelayedTriggerPlaceable(i, j, 
                                image[GetIndexforxy(x, y, cols, rows, secondX, secondY)], position));
                        }
                    } else {
                        for (int j = dMinY - blastNum; j < dMinY; j++) {
                            secondY = dMinY;
                            StartCoroutine(DelayedTriggerPlaceable(i, j, 
                                image[GetIndexforxy(x, y, cols, rows, secondX, secondY)], position));
                        }
                        for (int j = dMaxY + 1; j <= dMaxY + blastNum; j++) {
                            secondY = dMaxY;
                            StartCoroutine(DelayedTriggerPlaceable(i, j,
                                image[GetIndexforxy(x, y, cols, rows, secondX, secondY)], position));
                        }
                    }
                }
            }

            // Zero-cell routines start here too; for placeable tools they trigger any placed tool
            // on their own cell.
            foreach(Func<Vector3, IEnumerator> routine in routines)
            {
                if (routine != null)
                {
                    StartCoroutine(routine(position));
                }
            }
		}
	}

	/// <summary>
	/// A zero cell destroys nothing, but for a placeable tool it triggers the placed tool on its
	/// cell, with the extra flag only for the centre cell of a finger tap. A nonzero cell waits,
	/// maps its index to a grid cell and asks the tool manager to destroy that cell.
	/// </summary>
	private IEnumerator TapRoutine(int i, int x, int y, byte framesToWait, Vector3 position, int cols, int rows, bool templateToolType, bool fingerTapped)
	{
		//0 tiles mean no destroy so don't even bother going through all of the rest of this
		if(framesToWait == 0)
		{
			if(toolFired.Placeable) {
                int newXpl = 0;
                int newYpl = 0;
                GetxyforIndex(i, x, y, cols, rows, ref newXpl, ref newYpl);
                if (newXpl == x && newYpl == y && fingerTapped) {
                    toolManager.TriggerPlacedTool(newXpl, newYpl, ref position, true); // Trigger the doodle if there is one here
                } else {
			        toolManager.TriggerPlacedTool(newXpl, newYpl, ref position); // Trigger the doodle if there is one here
                }
			}
			yield break;
		}

		routinesPerforming++;

		// Waits framesToWait - 1 ends of frame. A value of 1 acts inside the StartCoroutine call,
		// and 3 acts after two frames.
		while(framesToWait > 1)
		{
			framesToWait--;
			yield return new WaitForEndOfFrame();
		}

        int newX = 0;
        int newY = 0;
        GetxyforIndex(i, x, y, cols, rows, ref newX, ref newY);

		// Lowered before the destroy call, so the last cell to resolve passes 0.
		cubletsToTap--;

		bool centreTapLocation =  (newX == x && newY == y);
		if(toolManager.ProcessSingleDestroy(toolFired, newX, newY, position, centreTapLocation, templateToolType, cubletsToTap, routineHasHit, fingerTapped))
		{
			toolManager.chainingManager.CubletDestroyed();
            toolManager.FireCubeTappedEvent();
			routineHasHit = true;
            // At most one tap sound per frame across all of this performer's routines: the big
            // chisel sound for chisel template tools, and the normal one otherwise.
            if (!cubeTappedThisFrame) {
                if (toolFired.IsChisel && templateTypeTool) {
                    // Big Bang
                    if (AudioManager.me != null) {
                        AudioManager.me.SoundEventOccurred(GameEventType.CUBE_TAP_BIG_CHISEL);
                    }
                } else { 
                    // Normal boom
			        if (AudioManager.me != null) {
			            AudioManager.me.SoundEventOccurred(GameEventType.CubeTap);
			        }
                }
                cubeTappedThisFrame = true;
            }
		}

		routinesPerforming--;
	}


    /// <summary>
    /// Uses the same delay scheme as TapRoutine but only triggers a placed tool on a blast-ring
    /// cell; it is counted in routinesPerforming while it waits.
    /// </summary>
    private IEnumerator DelayedTriggerPlaceable(int x, int y, byte framesToWait, Vector3 position) {
        //0 tiles mean no destroy so don't even bother going through all of the rest of this
        if(framesToWait == 0)
        {
            // Nothing to do
            yield break;
        }

        routinesPerforming++;

        while (framesToWait > 1)
        {
            framesToWait--;
            yield return new WaitForEndOfFrame();
        }

        // Find and trigger the overlapping doodle or placeable
        toolManager.TriggerPlacedTool(x, y, ref position);

        routinesPerforming--;
    }


    /// <summary>
    /// Reads the row-major index as row i / col and column i % col, and centres the pattern on the
    /// start cell, turned to the face orientation. For Up with 3×3 at (10, 10), index 0 maps to (9,
    /// 11) and index 8 maps to (11, 9).
    /// </summary>
    private void GetxyforIndex(int imageIndex, int startX, int startY, int col, int row, ref int newX, ref int newY) {
        int currIndexRow = imageIndex / col;
        int currIndexCol = imageIndex % col;
        switch (toolManager.viewData.currentFaceOri) {
            case FaceOri.Up:
                newY = startY + (row / 2) - currIndexRow;
                newX = startX - (col / 2) + currIndexCol;
                break;
            case FaceOri.Down:
                newY = startY - (row / 2) + currIndexRow;
                newX = startX - (col / 2) + currIndexCol;
                break;
            case FaceOri.Left:
                newY = startY - (row / 2) + currIndexCol;
                newX = startX - (col / 2) + currIndexRow;
                break;
            case FaceOri.Right:
                newY = startY - (row / 2) + currIndexCol;
                newX = startX + (col / 2) - currIndexRow;
                break;
        }
    }

    /// <summary>
    /// The inverse of GetxyforIndex for each orientation. For Up with 3×3 at (10, 10), cell (9, 11)
    /// gives row 0, column 0, index 0.
    /// </summary>
    private int GetIndexforxy(int startX, int startY, int col, int row, int newX, int newY) {
        int currIndexRow = 0;
        int currIndexCol = 0;
        switch (toolManager.viewData.currentFaceOri) {
            case FaceOri.Up:
                currIndexRow = -newY + startY + (row / 2);
                currIndexCol = newX - startX + (col / 2);
                break;
            case FaceOri.Down:
                currIndexRow = newY - startY + (row / 2);
                currIndexCol = newX - startX + (col / 2);
                break;
            case FaceOri.Left:
                currIndexCol = newY - startY + (row / 2);
                currIndexRow = newX - startX + (col / 2);
                break;
            case FaceOri.Right:
                currIndexRow = -newX + startX + (col / 2);
                currIndexCol = newY - startY + (row / 2);
                break;
        }
        return currIndexCol + (col * currIndexRow);
    }

    /// <summary>
    /// Only template tools get a firing sound here; single-cell tools make a sound only when
    /// TapRoutine hits.
    /// </summary>
    private void PlayToolSound(bool isTemplateTool, Tool toolFired) {
        if (isTemplateTool) {
            if (toolFired.Placeable) {
		        if (AudioManager.me != null) {
		            AudioManager.me.SoundEventOccurred(GameEventType.PLACEABLE_TOOL_FIRED);
                }
            } else {
		        if (toolFired.IsChisel) {
		            if (AudioManager.me != null) {
		                AudioManager.me.SoundEventOccurred(GameEventType.CHISEL_TEMPLATE_TOOL_FIRED);
		            }
		        } else {
		            if (AudioManager.me != null) {
		                AudioManager.me.SoundEventOccurred(GameEventType.NON_CHISEL_TEMPLATE_TOOL_FIRED);
		            }
		        }
            }
		}
    }

	void LateUpdate()
	{
		//Lets us know that no tiles this controller destroyed will be destroyed again this frame. Therefore the controller is free to destroy in a different order next frame
		if(routinesPerforming == 0 && !freed)
		{
			toolManager.TapPerformers.FlagFreeItem(this);
			freed = true;
		}

		// Cleared every frame, so the tap sound can play again next frame.
		cubeTappedThisFrame = false;
	}
}
