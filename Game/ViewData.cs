using UnityEngine;

/// <summary>
/// One screen corner projected onto the cube face. It holds the world hit point and the grid row
/// and column it falls in.
/// </summary>
public struct Corner {

    public Vector2 screenPoint;
    public Vector3 worldPos;

    public int row;
    public int col;

    public int worldRow;
    public int worldCol;

    public bool ComputePosition(Camera camera, ref Plane plane, ref Matrix4x4 worldToLocal, int cubeSize) {
        Ray ray = camera.ScreenPointToRay(screenPoint);
        // Compute where are the corner in the world space.
        float dist;
        // If the ray misses the plane, the corner keeps its previous worldPos, row and col.
        // UpdateView ignores the result, so those old values are still used.
        if (plane.Raycast(ray, out dist)) {

            worldPos = ray.GetPoint(dist);

            // Moves the hit into face-local space so the grid lookup works in the face's own axes.
            Vector3 localPos = (Vector3)(worldToLocal * worldPos);

            col = GridHelper.GetCol(cubeSize, localPos.x);
            row = GridHelper.GetRow(cubeSize, localPos.y);

            return true;

        } else {
            return false;
        }
    }

    public void SetScreenX(int x) {
        screenPoint.x = x;
    }

    public void SetScreenXY(int x, int y) {
        screenPoint.x = x;
        screenPoint.y = y;
    }

    public void SetScreenY(int y) {
        screenPoint.y = y;
    }    

}

public class ViewData : MonoBehaviour {

	#region variables

    [HideInInspector]
	public int NumRowsInView;

    [HideInInspector]
    public int NumColsInView;

    [HideInInspector]
    public int iFaceIndex;

    [HideInInspector]
    public float DistanceFromCube;

    [HideInInspector]
    public Vector3 LastWorldFacePosition;

    public float LoDFactor;

    public float LoDFactorSmoothed;

    public LodState LastCalculatedLod;

    [HideInInspector]
    public CubeFace cubeFace;

    /// <summary>
    /// Plane for this current cube face
    /// </summary>
    [HideInInspector]
    public Plane CurrentFacePlane;

    /// <summary>
    /// Collider attached to the cube face
    /// </summary>
    [HideInInspector]
    public BoxCollider CurrentFaceCollider;

    /// <summary>
    /// Transform attached to the cube face
    /// </summary>
    [HideInInspector]
    public Transform CurrentFaceTransform;

    /// <summary>
    /// How the face of the cube is currently oriented.
    /// For example, the up direction is oriented when the cube face going to point up ( > 0)
    /// or down (< 0)
    /// </summary>
    [HideInInspector]
    public FaceOri currentFaceOri;

    /// <summary>
    /// Camera for this look up
    /// </summary>
    private Camera myCamera;

    /// <summary>
    /// Me transform for rotation...
    /// </summary>
    private Transform cameraTransform;

    /// <summary>
    /// World to local matrix for the current cube face
    /// </summary>
    private Matrix4x4 worldToLocal;

    /// <summary>
    /// Top Left corner of the current view
    /// </summary>
    [HideInInspector]
    public Corner cornerTL;

    /// <summary>
    /// Top Right corner of the current view
    /// </summary>
    [HideInInspector]
    public Corner cornerTR;

    /// <summary>
    /// Bottom Left corner of the current view
    /// </summary>
    [HideInInspector]
    public Corner cornerBL;

    /// <summary>
    /// Bottom Right corner of the current view
    /// </summary>
    [HideInInspector]
    public Corner cornerBR;

    /// <summary>
    /// Local rows of the current view
    /// </summary>
    [HideInInspector]
    public int rows;

    /// <summary>
    /// Local columns of the current view
    /// </summary>
    [HideInInspector]
    public int cols;

    /// <summary>
    /// Local bottom-left column of the current view
    /// </summary>
    [HideInInspector]
    public int localBLCol;

    /// <summary>
    /// Local bottom-left row of the current view
    /// </summary>
    [HideInInspector]
    public int localBLRow;

    /// <summary>
    /// Local top-right column of the current view
    /// </summary>
    [HideInInspector]
    public int localTRCol;

    /// <summary>
    /// Local top-right row of the current view
    /// </summary>
    [HideInInspector]
    public int localTRRow;

    /// <summary>
    /// Manager which takes care of the rendering of the cubelets
    /// </summary>
    public CubletMeshManager cubletMeshManager;

    /// <summary>
    /// Number of cubelets which should be visible without occlusion
    /// </summary>
    private int numCubeletsVisible;

    /// <summary>
    /// Determines if any cubelets should be visible and thus
    /// if the mesh manager should render / re-render his damn cubelet meshes
    /// </summary>
    private bool cubeletsVisible = true;

	#endregion

	#region methods

    /// <summary>
    /// Determines if any cubelets should be visible and thus
    /// if the mesh manager should render / re-render his damn cubelet meshes
    /// </summary>
    public bool AreCubeletsVisible() {
        return cubeletsVisible;
    }


    /// <summary>
    /// Number of cubelets which should be visible without occlusion
    /// </summary>
    public int NumCubeletsVisible() {
        return numCubeletsVisible;
    }

    /// <summary>
    /// Determines if the specified row|column is currently part of the view
    /// </summary>
    public bool IsOnScreen(int x, int y) {
        // The bounds are exclusive, so cells on the edge row or column count as off screen.
        return x > localBLCol &&
               x < localTRCol &&
               y > localBLRow &&
               y < localTRRow;
    }

    public void Awake () {
        myCamera = Camera.main;
        cameraTransform = myCamera.transform;

        LastWorldFacePosition = Vector3.zero;
        LoDFactorSmoothed = 0f;
	}

    /// <summary>
    /// Update the cube's information about current face size in world space coordinates...
    /// </summary>
    public void UpdateCubeData (Vector3 cubePosition) {
        // Compute what is the orientation of the current face that is looking to the camera
        currentFaceOri = GridHelper.GetCubeOrientation(CurrentFaceTransform.up);

        // Compute the cube face world plan
        CurrentFacePlane = new Plane((CurrentFaceTransform.position - cubePosition).normalized, CurrentFaceTransform.position);

        // Local position of the corners of the face looking to the camera
        // Use to get the local row and col of the cubelets in the first frame.
        worldToLocal = CurrentFaceTransform.worldToLocalMatrix;
    }

    /// <summary>
    /// Update the cube's information about current face parameters...
    /// </summary>
    // call once when the face changes
    public void SetFace(CubeFace face) {
        // cant do anything if it's not set
        if (face == null) return;

        // what is the visible pont on the cube
        cubeFace = face;

        // get the collider for the cube face
        CurrentFaceCollider = face.bounds;

        // set the current face transform for the cube face
        CurrentFaceTransform = face.transform;
    }


    public LodState UpdateView() {

        int size = CubeDataManager.size;

        // compute how many cubelets are on screen
        // Set the 4 corners with the max resoltion of the screen
        cornerBL.SetScreenXY(0, 0);
        // Screen coordinates start at the bottom left, so y = Screen.height is the top edge.
        cornerTL.SetScreenXY(0, Screen.height);
        cornerTR.SetScreenXY(Screen.width, Screen.height);
        cornerBR.SetScreenXY(Screen.width, 0);

        // Set the plane on the face of the cube.
        // Add a small offset in case the face is on the negative axis.

        Plane offsetCubeFacePlane = new Plane(CurrentFacePlane.normal, CurrentFaceTransform.position + CurrentFacePlane.normal * -0.01f);

        // Update the corners
        cornerTL.ComputePosition(myCamera, ref offsetCubeFacePlane, ref worldToLocal, size);
        // All four corners must be updated before taking the min and max below.
        cornerTR.ComputePosition(myCamera, ref offsetCubeFacePlane, ref worldToLocal, size);
        cornerBL.ComputePosition(myCamera, ref offsetCubeFacePlane, ref worldToLocal, size);
        cornerBR.ComputePosition(myCamera, ref offsetCubeFacePlane, ref worldToLocal, size);

        // Compute the bounds of the view
        localBLCol = GetMin(cornerTL.col, cornerTR.col, cornerBL.col, cornerBR.col);
        // Taking min and max over all corners keeps the bounds correct when the face is rotated
        // relative to the screen.
        localTRCol = GetMax(cornerTL.col, cornerTR.col, cornerBL.col, cornerBR.col);
        localBLRow = GetMin(cornerTL.row, cornerTR.row, cornerBL.row, cornerBR.row);
        localTRRow = GetMax(cornerTL.row, cornerTR.row, cornerBL.row, cornerBR.row);

        // Rows and cols currently visibles
        cols = Mathf.Abs(localBLCol - localTRCol) + 1;
        // The range is inclusive. Columns 3 to 7 give 5.
        rows = Mathf.Abs(localBLRow - localTRRow) + 1;

        // Now compute the world bounds.
        float worldBLx = GetMin(cornerTL.worldPos.x, cornerTR.worldPos.x, cornerBL.worldPos.x, cornerBR.worldPos.x);
        float worldTRx = GetMax(cornerTL.worldPos.x, cornerTR.worldPos.x, cornerBL.worldPos.x, cornerBR.worldPos.x);
        float worldBLy = GetMin(cornerTL.worldPos.y, cornerTR.worldPos.y, cornerBL.worldPos.y, cornerBR.worldPos.y);
        float worldTRy = GetMax(cornerTL.worldPos.y, cornerTR.worldPos.y, cornerBL.worldPos.y, cornerBR.worldPos.y);

        // 0.0001 for the world, 0.01 for the local coordinate
        float numCol = Mathf.Abs(worldTRx - worldBLx) * 100;
        // One world unit holds 100 cubelets, so a span of 1.5 units gives 150.
        float numRows = Mathf.Abs(worldTRy - worldBLy) * 100;
        NumColsInView = (int)numCol;
        NumRowsInView = (int)numRows;

        // cubeFace must have been set through SetFace before the first call, or this line throws.
        iFaceIndex = cubeFace.iFace.FaceIndex;

        // get distance rounded what we we can go down in aggregation...
        DistanceFromCube = ((100 * CurrentFacePlane.GetDistanceToPoint(cameraTransform.position)) / 100);

        // compute max cubelets in view
        float fMaxInView = Mathf.Max(numCol, numRows);
        // The larger axis decides the LOD, so a wide but short view still counts its full width.
        LastCalculatedLod = LodStateForMaxCubeletsInView(fMaxInView, ref LoDFactor);

        // for the data is smoothed, and only set when we are exactly running at LOD0
        if(LastCalculatedLod == LodState.Lod0)
            LoDFactorSmoothed = LoDFactor;
        else
            LoDFactorSmoothed = 0;

        // do not check the cubelets for high LODs, 0 cubies for LOD 0
        if (LastCalculatedLod != LodState.Lod0 && LastCalculatedLod != LodState.Lod0)
        {
            // get where we should compare from, the x/y units of where this camera position starts
            int cameraX = localBLCol;
            // The visibility check starts from the bottom-left cell and covers rows by cols cells.
            int cameraY = (int)(localBLRow);

            // various other params
            float halfBox = (size * (1.0f / 100) * 0.5f);
            float maxSize = (CubeDataManager.size - 1);

            // The motion of the camera is along the Y axis,
            // so we need to find if what is in the center is on screen or not
            CubeData.Algorithms.MMapData MMap = cubeFace.Data;
            int stride = cubeFace.iFace.Raw.Stride;

            // The plugin result replaces cubeletsVisible. In branches that skip the check, the
            // last value is kept.
            SetCubeletsVisible(CubePlugin.cpCheckCubletsVisible(cameraY, cameraX,
                                        rows, cols, halfBox, maxSize, MMap, stride));
        }


        return LastCalculatedLod;
    }

    /// <summary>
    /// Maps the larger visible cubelet count to a LOD and writes a blend factor in [0, 1] to
    /// lodFactorRef. The factor is 1 at the fine end of each band.
    /// </summary>
    public LodState LodStateForMaxCubeletsInView(float fMaxInView, ref float lodFactorRef)
    {
        // 3x3 micro cube cubes per pixel tile...
        float      pixelPadSize   = 2;
        float      cubeSize       = CubeDataManager.size;
        float      lod1UpperLimit = ScrollTexture.maxDimension - pixelPadSize; // we extend pixel bounds by 3 x 3 microcube squares around where face edges touch pixels
        // pixelSize is the square root of MaxMicrocubes. At 10000 it is 100, and LOD0 blending
        // starts at 70.
        float      pixelSize      = Mathf.Sqrt(cubletMeshManager.MaxMicrocubes);

        // get real transition point to LOD1
        float lod0LowerLimitReal = pixelSize * 0.7f;

        if (fMaxInView < lod0LowerLimitReal)
        {
            lodFactorRef = 1;
            return LodState.Lod0;
        }
        else if (fMaxInView < pixelSize)  // LOD0 on lower to making it 
        {
            // This blends LOD0 toward LOD1. With pixelSize 100 and fMaxInView 85, the factor is 1
            // - 15 / 30 = 0.5.
            lodFactorRef = 1 - ((fMaxInView - lod0LowerLimitReal) / (pixelSize - lod0LowerLimitReal));
            return LodState.Lod0;
        }
        else if (fMaxInView < lod1UpperLimit)  // LOD1
        {
            // The factor falls linearly from 1 at pixelSize to 0 at lod1UpperLimit.
            float lodStep = 1 - ((fMaxInView - pixelSize) / (lod1UpperLimit - pixelSize));
            lodFactorRef = lodStep; // 50% from 3x3 to 2x2 - lets call this 0, and tItle face maxes out at 0.5 for this step
            return LodState.Lod1;
        }
        else
        {
            // see of the amount of cubies we see is greater then the amount of pixels we have...

            if (cameraTransform.position.z >= Lod4Distance())
            {
                lodFactorRef = 0;
                return LodState.Lod4;
            }

            // LOD2 -    // from 3 to 2  
            lodFactorRef = 1 - ((fMaxInView - lod1UpperLimit) / (cubeSize - lod1UpperLimit));
            // When more cubelets are in view than the cube size, the ratio goes above 1, so the
            // factor is clamped at 0.
            if (lodFactorRef < 0)
                lodFactorRef = 0; // sheesh... out of bounds

            return LodState.Lod2;
        }
    }

    // if canera is this far away, we want LOD4
    public float Lod4Distance()
    {
        // The threshold is compared with the camera's z position. For a size of 1000 it is 10 + 10
        // = 20.
        return (CubeDataManager.size / 100f) + 10;
    }

    /// <summary>
    /// Get the direction the user is looking to.
    /// </summary>
    /// <returns></returns>
    public ViewDirection GetViewDirection() {

        // The direction from the bottom-left corner's cell to the top-left corner's cell shows
        // which grid axis is screen-up.
        Vector2 direction = new Vector2(cornerTL.col - cornerBL.col, cornerTL.row - cornerBL.row).normalized;

        // Check if we look to the x or y directions.
        if (Mathf.Abs(direction.x) <= Mathf.Abs(direction.y)) {
            // A tie on |x| = |y|, or a zero vector, falls to the UP/DOWN result.
            return direction.y < 0 ? ViewDirection.DOWN : ViewDirection.UP;
        } else {
            return direction.x < 0 ? ViewDirection.LEFT : ViewDirection.RIGHT;
        }
    }

    public void SetCubeletsVisible(bool vis)
    {
        cubeletsVisible = vis;
    }
    public void SetNumCubeletsVisible(int numVis)
    {
        numCubeletsVisible = numVis;
    }

    /// <summary>
    /// Get the minimal value among the ones given
    /// </summary>
    private int GetMin(int one, int two, int three, int four) {
        // The comparisons are chained, so each call does three comparisons and any argument order
        // gives the same result.
        one = Mathf.Min(one, two);
        one = Mathf.Min(one, three);
        return Mathf.Min(one, four);
    }

    /// <summary>
    /// Get the maximal value among the ones given
    /// </summary>
    private int GetMax(int one, int two, int three, int four) {
        one = Mathf.Max(one, two);
        one = Mathf.Max(one, three);
        return Mathf.Max(one, four);
    }

    /// <summary>
    /// Get the minimal value among the ones given
    /// </summary>
    private float GetMin(float one, float two, float three, float four) {
        one = Mathf.Min(one, two);
        one = Mathf.Min(one, three);
        return Mathf.Min(one, four);
    }

    /// <summary>
    /// Get the maximal value among the ones given
    /// </summary>
    private float GetMax(float one, float two, float three, float four) {
        one = Mathf.Max(one, two);
        one = Mathf.Max(one, three);
        return Mathf.Max(one, four);
    }

	#endregion
    
}
