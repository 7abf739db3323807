/*
 * Maps positions on a cube face to cells of a grid of micro-cubes 0.01 units wide, and maps cells
 * back to the positions of their centres. Face coordinates are centred on zero, so a face of
 * `CubeDataManager.size` cells spans ±size·0.005. The row and column helpers turn a local point
 * into clamped indices. The position helpers do the reverse and write only the x and y of the
 * vector they are given. `ClampToCube` keeps a camera-sized window inside the face, and the
 * remaining helpers orient, count and index cells.
 */
using UnityEngine;

public static class GridHelper
{
    /// <summary>
    /// The literal factors of 100 below assume this 0.01 cell size, so the two must change
    /// together.
    /// </summary>
    public static readonly float MicroCubeSize = 0.01f;
    public static readonly float HalfMicroCubeSize = 0.005f;

    public static readonly Vector3 zero = Vector3.zero;
    public static readonly Quaternion identity = Quaternion.identity;

    /// <summary>
    /// Tests are made in the order Up, Down, Right, each needing a dot product of at least 0.8 with
    /// that axis. Any other vector returns Left, including one that lies near no axis, such as a
    /// forward vector.
    /// </summary>
    public static FaceOri GetCubeOrientation(Vector3 up)
    {
        float threshold = 0.8f;
        float something = Vector3.Dot(up, Vector3.up);
        bool isUp = something >= threshold;
        bool isDown = Vector3.Dot(up, -Vector3.up) >= threshold;
        bool isRight = Vector3.Dot(up, Vector3.right) >= threshold;

        if (isUp)
        {
            return FaceOri.Up;
        }
        else if (isDown)
        {
            return FaceOri.Down;
        }
        else if (isRight)
        {
            return FaceOri.Right;
        }

        return FaceOri.Left;
    }

    /// <summary>
    /// Shrinks the camera distance, works out how far the view reaches from its centre horizontally
    /// and vertically, and moves position.x and position.y so that this view stays inside the face
    /// bounds.
    /// </summary>
    public static void ClampToCube(ref Vector3 position, float distToCube, Camera camera)
    {
        float halfFaceSize = CubeDataManager.size * GridHelper.MicroCubeSize / 2f;
        // Lerp clamps its t to 0..1. For example, with size 100 the half face is 0.5, so a
        // distance of 2 gives t = 0.125 and an effective distance of 2 × 0.0875 = 0.175.
        distToCube *= Mathf.Lerp(0f, 0.7f, (halfFaceSize*0.5f) / distToCube);

        float halfVFOV = camera.fieldOfView / 2f;
        float halfHFOV;
        float vert_ext = distToCube * Mathf.Tan(Mathf.Deg2Rad * halfVFOV);
        // On landscape screens the vertical half-angle is divided by the aspect ratio; on every
        // other orientation it is multiplied by it.
        if (Screen.orientation == ScreenOrientation.LandscapeLeft ||
            Screen.orientation == ScreenOrientation.Landscape ||
            Screen.orientation == ScreenOrientation.LandscapeRight)
        {
            halfHFOV = distToCube * Mathf.Tan(Mathf.Deg2Rad * (halfVFOV / camera.aspect));
        }
        else
        {
            halfHFOV = distToCube * Mathf.Tan(Mathf.Deg2Rad * (halfVFOV * camera.aspect));
        }

        bool needToRepeat = false;
        if (position.x + halfHFOV > halfFaceSize)
        {
            position.x = halfFaceSize - halfHFOV;
            needToRepeat = true;
        }

        if (position.x - halfHFOV < -halfFaceSize)
        {
            // If the view overflowed on the right as well, it is wider than the face and is
            // centred at 0 instead.
            if (needToRepeat)
            {
                position.x = 0;
            }
            else
            {
                position.x = -halfFaceSize + halfHFOV;
            }
        }

        bool needToRepeatV = false;
        if (position.y + vert_ext > halfFaceSize)
        {
            position.y = halfFaceSize - vert_ext;
            needToRepeatV = true;
        }

        if (position.y - vert_ext < -halfFaceSize)
        {
            // As with x, a view that overflows both the top and the bottom is centred at 0.
            if (needToRepeatV)
            {
                position.y = 0;
            }
            else
            {
                position.y = -halfFaceSize + vert_ext;
            }
        }
    }

    /// <summary>
    /// Row 0 is the bottom edge. With cubeSize 100 and y = 0.123, floor(12.3) is 12, so the row is
    /// 100 − (50 − 12) = 62; results are clamped to 0..cubeSize−1.
    /// </summary>
    public static int GetRow(int cubeSize, float y)
    {
        int v3 = Mathf.FloorToInt(y * 100f);
        int v4 = cubeSize - (cubeSize / 2 - v3);
        return Mathf.Clamp(v4, 0, cubeSize - 1);
    }

    /// <summary>
    /// Columns run from right to left. With cubeSize 100 and x = 0.123, ceil(12.3) is 13, so the
    /// column is 50 − 13 = 37.
    /// </summary>
    public static int GetCol(int cubeSize, float x)
    {
        int v4 = Mathf.CeilToInt(x * 100f);
        int v3 = cubeSize / 2 - v4;
        return Mathf.Clamp(v3, 0, cubeSize - 1);
    }

	/// <summary>
	/// Returns the centre of cell (r, c), the inverse of GetRow and GetCol. With cubeSize 100, c =
	/// 37 and r = 62, this gives x = 0.5 − 0.37 − 0.005 = 0.125 and y = 0.62 − 0.5 + 0.005 = 0.125.
	/// </summary>
	public static void GetPosition(int cubeSize, ref Vector3 position, int r, int c)
    {
        float size = cubeSize / 100f / 2f;
        position.x = size - c * MicroCubeSize - HalfMicroCubeSize;
        position.y = r *  MicroCubeSize - size + HalfMicroCubeSize;
    }

    public static void GetPositionFloat(int cubeSize, ref Vector3 position, float r, float c)
    {
        float size = cubeSize / 100f / 2f;
        position.x = size - c * MicroCubeSize - HalfMicroCubeSize;
        position.y = r * MicroCubeSize - size + HalfMicroCubeSize;
    }

    /// <summary>
    /// Same as GetPosition, but the caller passes the half face size, which is cubeSize / 200.
    /// </summary>
    public static void GetPositionFaster(float halfFaceSize, ref Vector3 position, int r, int c)
    {
        position.x = halfFaceSize - c * MicroCubeSize - HalfMicroCubeSize;
        position.y = r * MicroCubeSize - halfFaceSize + HalfMicroCubeSize;
    }

    public static void GetFlippedRowsCols(ref int rows, ref int cols, FaceOri ori)
    {
        // Rows and columns swap only when every bit set in ori also lies within the Left and Right
        // bits.
        if ((((int)FaceOri.Left | (int)FaceOri.Right) & (int)ori) == (int)ori)
        {
            int temp = rows;
            rows = cols;
            cols = temp;
        }
    }

    public static int GetMicroCubeRowCount(float first, float second)
    {
        // Counts the whole cells between two coordinates in either order. For 0.012 and 0.057,
        // this gives 5 − 2 = 3.
        int count = Mathf.FloorToInt(second * 100) - Mathf.CeilToInt(first * 100);
        if ( count < 0 )
        {
            count = -count;
        }
        return count;
    }

    public static int GetMicroCubeColCount(float first, float second)
    {
        int count = Mathf.FloorToInt(second * 100) - Mathf.CeilToInt(first * 100);
        if (count < 0)
        {
            count = -count;
        }
        return count;
    }

    /// <summary>
    /// Row-major index; cols must be the row length of the flat array.
    /// </summary>
    public static int GetIndex(int r, int c, int cols)
    {
        return r * cols + c;
    }
}
