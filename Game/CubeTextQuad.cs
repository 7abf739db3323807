using UnityEngine;

/// <summary>
/// One node of a quadtree of label squares over a cube face; layer n splits the face into 2^n by
/// 2^n squares and each node fades its own text in around its optimal zoom distance.
/// </summary>
public class CubeTextQuad
{
    private float zoomInCutoff;
    private float zoomOutCutoff;

    private CubeFace face;

    private CubeTextQuad[] subQuads;
    private float optimalZoomPosition;

    private int layer;

    private bool childQuadShown;
    private bool quadShowingText;

    // get in init, values range from lvl 5 32x32 cube to 4096x4096
    // used to calculate the zoom values in and out that determines intensity
    private float zoomDistOver4096;
    
    private QuadText textHz;
    private QuadText textVrt;

    // quad size is 1 / number of quads in row
    private float quadLocalSize; 

    // reference to left bottom position of quad on face
    private Vector2 positionOnFace;

    // Lookup just to avoid lots of refs
    private CubeSurfaceTextManager cubeTextManager;

    // Reference for text quads to rent game objects from.
    private Pool<GameObject> gameObjectPool;

    public CubeFace Face { get { return face; } }
    public int Layer { get { return this.layer; } }
    public Vector2 PositionOnFace { get { return positionOnFace; } }

    /// <summary>
    /// Called when created by parent
    /// </summary>
    public void Init(CubeFace face, int layer, Vector2 positionOnFace,
                     CubeSurfaceTextManager cubeTextManager, Pool<GameObject> gameObjectPool)
    {
        this.face = face;
        this.layer = layer;
        this.gameObjectPool = gameObjectPool; 

        this.positionOnFace = positionOnFace;
        // Side length as a fraction of the face, e.g. layer 3 gives 1/8.
        this.quadLocalSize = 1f / (1 << this.layer);

        this.cubeTextManager = cubeTextManager;
        textHz = new QuadText(this.cubeTextManager, this.gameObjectPool, this, QuadText.QuadTextOrientation.HORIZONTAL);
        textVrt = new QuadText(this.cubeTextManager, this.gameObjectPool, this, QuadText.QuadTextOrientation.VERTICAL);
        
        // Scales the manager's 4096-cube distance to the actual cube size in GetOptimalZoomValue.
        zoomDistOver4096 = cubeTextManager.ZoomDistLevel0Optimal4096Cube / 4096f;
        optimalZoomPosition = GetOptimalZoomValue(this.layer);
        // The cutoffs come from the neighbouring layers, so layer n fades in at the distance where
        // layer n+1 is optimal and fades out at the distance where layer n-1 is optimal.
        zoomInCutoff = GetZoomInCutoff(this.layer);
        zoomOutCutoff = GetZoomOutCutoff(this.layer);
    }

    public override string ToString()
    {
        return string.Format("layer: {0}, position: {1}", this.layer, this.positionOnFace.ToString());
    }

    /// <summary>
    /// Returns true if any quad in branch is showing text, used to clean up in the parent
    /// </summary>
    public bool DisplayVisibleQuads(CubeFaceVisiblePosition cubeFaceVisible, float distanceFromCube, CubeFace visibleFace)
    {
        // Reset every pass; the return value tells the parent whether this branch still needs its
        // children.
        quadShowingText = false;

        // only recurse for the highest visible face, others shouldn't display
        if (layer >= cubeTextManager.DefaultLayers)
        {
            // Only layers at or past DefaultLayers are culled by face and view, so the coarse
            // layers keep recursing regardless.
            if (visibleFace != this.face || !IsInView(cubeFaceVisible))
            {
                FreeTextObjectsRecursively();
                DeleteChildQuads();

                return false;
            }
        }

        // zoomed out too far, cutoff
        if (distanceFromCube - optimalZoomPosition > zoomOutCutoff && layer != 0)
        {
            FreeTextObjectsRecursively();
            DeleteChildQuads();

            return false;
        }

        // zoomed in too close, cut off
        if (optimalZoomPosition - distanceFromCube < zoomInCutoff )
        {
            textHz.ShowText();
            textVrt.ShowText();
            SetTextAlphaIntensity(distanceFromCube);

            quadShowingText = true;
        }
        else
        {
            FreeTextObjects();
        }
    
        
        // Recomputed from the children below; FreeTextObjectsRecursively relies on it to know
        // which children hold objects.
        this.childQuadShown = false; 
        // go deeper only if there is another band to render.
        if (layer + 1 < cubeTextManager.MaxLayers)
        {
            // initialize children 
            if (subQuads == null)
            {
                CreateChildQuads();
            }

            if (subQuads != null)
            {
                foreach (CubeTextQuad subQuad in subQuads)
                {
                    // The recursive call comes first so every child is visited even once one
                    // already reported text.
                    childQuadShown = subQuad.DisplayVisibleQuads(cubeFaceVisible, distanceFromCube, visibleFace) || childQuadShown;
                }

                // Children are dropped when neither they nor this quad show text, and rebuilt on
                // the next pass if needed.
                if (!childQuadShown && !quadShowingText)
                {
                    DeleteChildQuads();
                }

            }
        }

        return quadShowingText || childQuadShown;
    }

    public void FreeTextObjectsRecursively()
    {
        textHz.FreeTextGameObjects();
        textVrt.FreeTextGameObjects();

        // Children are only walked when the last pass reported one showing, so freeing skips
        // branches that hold no objects.
        if (subQuads != null && childQuadShown)
        {
            foreach (CubeTextQuad subQuad in subQuads)
            {
                subQuad.FreeTextObjectsRecursively();
            }
        }


        this.childQuadShown = false;
    }

    /// <summary>
    /// Returns the index of the quad based on the current side
    /// </summary>
    public int GetSubBand(QuadText.QuadTextOrientation orientation)
    {
        PositionSide posSide = orientation == QuadText.QuadTextOrientation.HORIZONTAL ? textHz.PositionSide : textVrt.PositionSide;

        // take position on face, [0,1] multiple by number of tiles then position into quad, POF * tilecount - POFint = posInQuad
        float positionOnAxis = orientation == QuadText.QuadTextOrientation.HORIZONTAL ? positionOnFace.y : positionOnFace.x;
        // E.g. position 0.375 at layer 2 gives (int)(0.375*4) = 1; on BOTTOM this flips to 4-1-1 =
        // 2.
        int subQuadIdx = (int)(positionOnAxis * System.Math.Pow(2, layer));

        if (posSide == PositionSide.BOTTOM)
        {
            subQuadIdx = ((int)System.Math.Pow(2, layer) - 1) - subQuadIdx;
        }

        return subQuadIdx;
    }

    public void ClearTextObjects()
    {
        if (textHz != null)
            textHz.RemoveTextObjectRef();
        if (textVrt != null)
            textVrt.RemoveTextObjectRef();

        if (subQuads != null)
        {
            foreach (CubeTextQuad subQuad in subQuads)
            {
                subQuad.ClearTextObjects();
            }
        }

    }

    public void DeleteChildQuads()
    {
        if (subQuads != null)
        {
            // Child quads are only dereferenced here; their pooled text objects have to be freed
            // before this is called.
            subQuads = null;
        }
    }

    /// <summary>
    /// Creates the quads on layer + 1 with the correct positioning offset
    /// </summary>
    private void CreateChildQuads()
    {
        // Same depth limit as DisplayVisibleQuads, so subQuads stays null at the deepest layer.
        if (layer + 1 < cubeTextManager.MaxLayers)
        {
            this.subQuads = new CubeTextQuad[4];


            for (int i = 0; i < this.subQuads.Length; i++)
            {
                // each axis is split in half
                float newQuadSize = 1f / (1 << (this.layer + 1));

                // positions for the four new quads
                Vector2 positionOnFace;
                switch (i)
                {
                case 0:
                        positionOnFace = new Vector2(
                            this.positionOnFace.x,
                            this.positionOnFace.y);
                        break;
                    case 1:
                        positionOnFace = new Vector2(
                            this.positionOnFace.x + newQuadSize,
                            this.positionOnFace.y);
                        break;
                    case 2:
                        positionOnFace = new Vector2(
                            this.positionOnFace.x,
                            this.positionOnFace.y + newQuadSize);
                        break;
                    case 3:
                        positionOnFace = new Vector2(
                            this.positionOnFace.x + newQuadSize,
                            this.positionOnFace.y + newQuadSize);
                        break;
                    default:
                        positionOnFace = new Vector2(
                            this.positionOnFace.x,
                            this.positionOnFace.y);
                        break;
                }

                this.subQuads[i] = new CubeTextQuad();
                this.subQuads[i].Init(this.face, this.layer + 1, positionOnFace,
                                this.cubeTextManager, this.gameObjectPool);
            }
        }
    }

    private void FreeTextObjects()
    {
        textHz.FreeTextGameObjects();
        textVrt.FreeTextGameObjects();

    }

    /// <summary>
    /// Full intensity at the optimal distance, falling to zero at either cutoff through the
    /// smoothstep 3s^2-2s^3.
    /// </summary>
    private void SetTextAlphaIntensity(float distFromCube)
    {
        float intensity = 0f;

        float zoomDelta = distFromCube - optimalZoomPosition;
        if (zoomDelta > 0)
        {
            // inverse smooth step zooming out
            float s = 1f - (zoomDelta / zoomOutCutoff);
            intensity = s * s * (3 - s - s);
            if (layer == 0)
            {
                intensity = 1f;
            }
        }
        else
        {
            // smooth step zooming in
            float s = 1f - ((-zoomDelta) / zoomInCutoff);
            intensity = s * s * (3 - s - s);
        }
        intensity *= cubeTextManager.CurrentMaxIntensity;
        textHz.SetIntensity(intensity);
        textVrt.SetIntensity(intensity);
    }

    /// <summary>
    /// returns the cubelengths away the camera would need to be for this quad to be the only one
    /// shown (not exact due to how we create quad)
    /// </summary>
    private float GetOptimalZoomValue(int layer)
    {
        // Halves with each layer, e.g. for size 4096 layer 2 is optimal at a quarter of the level
        // 0 distance.
        return zoomDistOver4096 * CubeDataManager.size / (1 << layer);
    }

    private float GetZoomOutCutoff(int layer)
    {
        return GetOptimalZoomValue(layer - 1);
    }

    private float GetZoomInCutoff(int layer)
    {
        return GetOptimalZoomValue(layer + 1);
    }

    private bool IsInView(CubeFaceVisiblePosition cubeFaceVisible)
    {
        // Overlap test for the quad's square against the visible rectangle; touching edges count
        // as in view.
        if (positionOnFace.x <= cubeFaceVisible.BottomRight.x)
        {
            if (positionOnFace.y <= cubeFaceVisible.BottomRight.y)
            {
                if (positionOnFace.x + quadLocalSize >= cubeFaceVisible.TopLeft.x)
                {
                    if (positionOnFace.y + quadLocalSize >= cubeFaceVisible.TopLeft.y)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }
}
