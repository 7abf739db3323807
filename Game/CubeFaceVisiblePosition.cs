/*
 * Turns a view's four corner cells into a normalized, axis-aligned rectangle on a cube face and
 * works out which way the view is turned. The ViewData constructor scales each corner's column and
 * row into [0,1] and then takes the min and max over all four corners. Static fields hold the last
 * direction and face across all instances, so OnViewDirectionChanged is raised only when either
 * one differs from what was last recorded.
 */
using UnityEngine;
using System;

public class CubeFaceVisiblePosition
{
    public enum ViewDirection
    {
        UP, DOWN, LEFT, RIGHT
    }

    public static event Action<ViewDirection> OnViewDirectionChanged;

    private Vector2 topLeft;
    private Vector2 bottomRight;
    private ViewDirection viewDirection;
    private static ViewDirection? oldViewDirection;
    private static Face? prevFace;

    public Vector2 TopLeft { get { return topLeft; } }
    public Vector2 BottomRight { get { return bottomRight; } }
    public ViewDirection ViewDir { get { return viewDirection; } }

    public CubeFaceVisiblePosition(Vector2 topLeft, Vector2 bottomRight)
    {
        this.topLeft = topLeft;
        this.bottomRight = bottomRight;
    }

    public CubeFaceVisiblePosition(ViewData viewData)
    {
        // Column and row are divided by CubeDataManager.size, and the row is flipped so y grows
        // upward; with size 32, a corner at col 8, row 8 becomes (0.25, 0.75).
        Vector2 tlPos = new Vector2((float)viewData.cornerTL.col / CubeDataManager.size, 1f - (float)viewData.cornerTL.row / CubeDataManager.size);
        Vector2 brPos = new Vector2((float)viewData.cornerBR.col / CubeDataManager.size, 1f - (float)viewData.cornerBR.row / CubeDataManager.size);
        Vector2 trPos = new Vector2((float)viewData.cornerTR.col / CubeDataManager.size, 1f - (float)viewData.cornerTR.row / CubeDataManager.size);
        Vector2 blPos = new Vector2((float)viewData.cornerBL.col / CubeDataManager.size, 1f - (float)viewData.cornerBL.row / CubeDataManager.size);

        float minX = GetMin(tlPos.x, brPos.x, trPos.x, blPos.x);
        float minY = GetMin(tlPos.y, brPos.y, trPos.y, blPos.y);
        float maxX = GetMax(tlPos.x, brPos.x, trPos.x, blPos.x);
        float maxY = GetMax(tlPos.y, brPos.y, trPos.y, blPos.y);

        // figure out view direction
        Vector2 dirVec = (tlPos - blPos).normalized;
        // The larger component of the bottom-left to top-left vector decides the direction, and a
        // tie counts as vertical; for example (0, 1) gives DOWN and (-1, 0) gives LEFT.
        if (Mathf.Abs(dirVec.x) <= Mathf.Abs(dirVec.y))
        {
            this.viewDirection = dirVec.y > 0 ? ViewDirection.DOWN : ViewDirection.UP;
        }
        else
        {
            this.viewDirection = dirVec.x < 0 ? ViewDirection.LEFT : ViewDirection.RIGHT;
        }

        if (viewData != null && viewData.cubeFace != null)
        {
            if (this.viewDirection != oldViewDirection || !oldViewDirection.HasValue
                 || viewData.cubeFace.faceID != prevFace || !prevFace.HasValue)
            {
                oldViewDirection = this.viewDirection;
                prevFace = viewData.cubeFace.faceID;
                if (OnViewDirectionChanged != null) OnViewDirectionChanged(this.viewDirection);
            }
        }

        // TopLeft holds the minimum x and y and BottomRight the maximum, so the pair works as a
        // min/max box for overlap tests.
        this.topLeft = new Vector2(minX, minY);
        this.bottomRight = new Vector2(maxX, maxY);
    }


    // small helpers
    private float GetMin(float one, float two, float three, float four)
    {
        one = Mathf.Min(one, two);
        one = Mathf.Min(one, three);
        return Mathf.Min(one, four);
    }
    private float GetMax(float one, float two, float three, float four)
    {
        one = Mathf.Max(one, two);
        one = Mathf.Max(one, three);
        return Mathf.Max(one, four);
    }

}
