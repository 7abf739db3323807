/*
 * Tracks one tool placed on a grid cell of a cube face, together with its on-screen marker. Init
 * records the cell and caches the tool's texture in a dictionary shared by all instances. It then
 * computes a face-local position and rotation from the face's orientation. For ordinary tools it
 * adds a sprite element to a mesh manager shared per tool id under the face; doodle tools and a
 * null tool (id -1) get no element. RemoveFromFace takes the marker away again, IsHit and
 * IsAttemptToHit test clicks against the cell, and ChangeColorOfDoodles replaces the cached
 * paint-can texture with a recoloured one.
 */
using UnityEngine;
using System.Collections.Generic;
using CubeData;

public class PlacedTool
{

    public Tool tool = null;
    int x;
    int y;
    PlanePrim plane;
    bool isOnFace = false;
    Vector3 position;
    /// <summary>
    /// Tool dataID, or -1 when Init got a null tool; it selects the texture, the mesh path and the
    /// removal path.
    /// </summary>
    int m_toolID;
    /// <summary>
    /// Position and rotation in the face's local space after the face orientation is undone; the
    /// position places the element.
    /// </summary>
    Vector3 pseudoLocalPosition;
    Quaternion pseudoLocalRotation;
    float m_currentU0;
    float m_currentV0;
    float m_currentU1;
    float m_currentV1;
    public bool detonating = false;

    /// <summary>
    /// Texture per tool id, shared by every PlacedTool and never emptied.
    /// </summary>
    static Dictionary<int, Texture> toolTextures = new Dictionary<int, Texture>();
    /// <summary>
    /// Element handle kept so that RemoveFromFace can remove exactly this marker from its manager.
    /// </summary>
    private PlacedToolElement pte;
    PlacedToolMeshManager pteMeshManager;

    public Tool Tool
    {
        get { return this.tool; }
    }
    public bool IsOnFace
    {
        get { return this.isOnFace; }
    }
    public int xPos
    {
        get { return this.x; }
    }
    public int yPos
    {
        get { return this.y; }
    }

    public Vector3 Position
    {
        get { return this.position; }
    }

    /// <summary>
    /// Places the tool and returns false only when the shared mesh manager is full. In that case no
    /// element is added and IsOnFace stays false, though the manager may already have been created
    /// or reparented. numToExpandMeshBy is passed through to AddElement.
    /// </summary>
    public bool Init(Tool t, int x, int y, Vector3 position, byte[] image, ViewData viewData, int numToExpandMeshBy = 1)
    {
        tool = t;
        this.x = x;
        this.y = y;
        this.position = position;

        // A null tool becomes id -1, so the rest of Init never dereferences it.
        m_toolID = (tool == null) ? -1 : tool.dataID;
        StoreToolTexture(m_toolID);

        Transform parent;
        if (m_toolID != (int)ToolID.TOOLID_DOODLE && m_toolID != -1)
        {
            // Reuses the manager for this tool id, texture and face, creating one on first use.
            pteMeshManager = GameManager.Me.placedToolMeshManagers.GetMeshManagerForToolId(t.dataID, toolTextures[m_toolID], viewData.cubeFace);
            if (pteMeshManager == null)
            {
                pteMeshManager = GameManager.Me.placedToolMeshManagers.SetUpMeshManagerForTool(t.dataID, toolTextures[m_toolID], viewData.cubeFace);
            }
            // Keeps the manager attached to the current face with an identity local transform, so
            // element positions given in face space land correctly.
            if (pteMeshManager.transform.parent != viewData.cubeFace)
            {
                pteMeshManager.transform.parent = viewData.cubeFace.transform;
                pteMeshManager.transform.localPosition = Vector3.zero;
                pteMeshManager.transform.localRotation = Quaternion.identity;
            }
            parent = pteMeshManager.transform;
        }
        else
        {
            parent = viewData.cubeFace.transform;
        }

        // Must run before AddElement, which reads pseudoLocalPosition.
        SetupThisTransform(x, y, viewData, m_toolID);

        // Capacity check: 16000 or more elements with the next free slot at 15999 or beyond counts
        // as full.
        if (pteMeshManager != null && pteMeshManager.NumElements >= 16000 && pteMeshManager.NextFreeElementIndex >= 15999)
        {
            return false;
        }

        if (m_toolID != (int)ToolID.TOOLID_DOODLE && m_toolID != -1)
        {
            PlacedToolElement element = new PlacedToolElement();
            // Paint cans are 1.2 times larger: 0.012 against 0.010.
            float elemSize = 0.010f * ((m_toolID == (int)ToolID.TOOLID_PAINT_CAN)?(1.2f):(1.0f));
            pte = pteMeshManager.AddElement<PlacedToolElement>(toolTextures[m_toolID], pseudoLocalPosition, elemSize, element, numToExpandMeshBy);
        }

        this.isOnFace = true;
        m_currentU0 = 0;
        m_currentV0 = 0;
        m_currentU1 = 1;
        m_currentV1 = 1;
        return true;
    }

    /// <summary>
    /// Fills the shared cache on the first use of an id. Ids -1 and doodle load the same resource
    /// texture, paint cans load their own, and any other tool gets a copy of its HUD texture made
    /// by Object.Instantiate.
    /// </summary>
    private void StoreToolTexture(int toolDataID)
    {
        if (!toolTextures.ContainsKey(toolDataID))
        {
            Texture2D t;
            if (toolDataID == -1)
            {
                t = (Texture2D)Resources.Load("badger");
            }
            else if (toolDataID == (int)ToolID.TOOLID_DOODLE)
            {
                t = (Texture2D)Resources.Load("badger");
            }
            else if (toolDataID == (int)ToolID.TOOLID_PAINT_CAN)
            {
                t = (Texture2D)Resources.Load("painted_cube");
            }
            else
            {
                t = (Texture2D)UnityEngine.Object.Instantiate(HUDScript.toolElementHolder.TextureForToolID(toolDataID));
            }
            toolTextures.Add(toolDataID, t);
        }
    }  

    /// <summary>
    /// Converts grid cell (x, y) into pseudoLocalPosition and pseudoLocalRotation. The cell
    /// position is moved into the face's local space and then rotated by the current face
    /// orientation in quarter turns. z is set to 0.001 so the marker sits just in front of the
    /// face.
    /// </summary>
    private void SetupThisTransform(int x, int y, ViewData viewData, int ID)
    {
        Vector3 pos = Vector3.zero;
        // GridHelper takes the row (y) before the column (x).
        GridHelper.GetPosition(CubeDataManager.size, ref pos, y, x);
        pos = viewData.CurrentFaceTransform.worldToLocalMatrix * pos;   // put in same space as map, so wont get scaled
        // Only transform the image.  We don't want the chunks on other faces showing on this one.
        float mult = 90;
        // Each orientation adds a quarter turn: Right maps (px, py) to (py, -px) with 90 degrees,
        // Down negates both with 180, and Left gives (-py, px) with 270.
        switch (viewData.currentFaceOri)
        {
            case FaceOri.Up:
                mult *= 0;
                pseudoLocalPosition = new Vector3(pos.x, pos.y, 0.001f);
                break;
            case FaceOri.Right:
                mult *= 1;
                pseudoLocalPosition = new Vector3(pos.y, -pos.x, 0.001f);
                break;
            case FaceOri.Down:
                mult *= 2;
                pseudoLocalPosition = new Vector3(-pos.x, -pos.y, 0.001f);
                break;
            case FaceOri.Left:
                mult *= 3;
                pseudoLocalPosition = new Vector3(-pos.y, pos.x, 0.001f);
                break;
        }
        // Paint cans are never rotated.
        if (ID == (int)ToolID.TOOLID_PAINT_CAN)
            pseudoLocalRotation = Quaternion.Euler(0, 0, 0);
        else
            pseudoLocalRotation = Quaternion.Euler(0, 0, mult);
    }

    /// <summary>
    /// Builds a solid recoloured copy of the paint-can texture and stores it in the cache under the
    /// paint-can id. The hue of color is rotated by 120 degrees at full saturation and value, so a
    /// hue of 300 becomes 60. Each pixel takes that colour with the source pixel's alpha.
    /// </summary>
    public static void ChangeColorOfDoodles(Color32 color)
    {
        if (!toolTextures.ContainsKey((int)ToolID.TOOLID_PAINT_CAN))
        {
            Texture2D t = (Texture2D)Resources.Load("painted_cube");
            toolTextures.Add((int)ToolID.TOOLID_PAINT_CAN, t);
        }
        Texture2D doodle = (Texture2D)toolTextures[(int)ToolID.TOOLID_PAINT_CAN];
        Color32 colorWheel = (Color32)HSV.hsv2rgb(new HSV((HSV.GetHueFromColor(color) + 120) % 360, 1, 1));
        Texture2D newTex = new Texture2D(doodle.width, doodle.height);
        newTex.wrapMode = TextureWrapMode.Clamp;
        newTex.filterMode = FilterMode.Point;
        for (int i = 0; i < doodle.width; i++)
        {
            for (int j = 0; j < doodle.height; j++)
            {
                Color newPixel = new Color((float)colorWheel.r / 255, (float)colorWheel.g / 255, (float)colorWheel.b / 255, doodle.GetPixel(i, j).a);
                newTex.SetPixel(i, j, newPixel);
            }
        }
        // true generates mipmaps for the new texture.
        newTex.Apply(true);

        if (!toolTextures.ContainsKey((int)ToolID.TOOLID_PAINT_CAN))
        {
            toolTextures.Add((int)ToolID.TOOLID_PAINT_CAN, newTex);
        }
        else
        {
            toolTextures[(int)ToolID.TOOLID_PAINT_CAN] = newTex;            
        }
    }

    /// <summary>
    /// Works only for paint cans: builds a quad of half-size 0.005 and adjusts each edge by whether
    /// the neighbouring cell holds a placed tool. A neighbour crops that side of the texture by
    /// 0.125, and a missing neighbour pushes that edge outward by 0.00125. An isolated cell spans
    /// plus or minus 0.00625 with full UVs; a fully surrounded one spans plus or minus 0.005 with
    /// UVs from 0.125 to 0.875.
    /// </summary>
    public void UpdateUVs()
    {
        if (m_toolID != (int)ToolID.TOOLID_PAINT_CAN)
            return;

        float offset = 0.125f;

        Vector2[] tempUVs = new Vector2[4];
        Vector3[] tempVerts = new Vector3[4];

        tempUVs[0].x = 0.0f;
        tempUVs[0].y = 1.0f;
        tempUVs[1].x = 1.0f;
        tempUVs[1].y = 1.0f;
        tempUVs[2].x = 0.0f;
        tempUVs[2].y = 0.0f;
        tempUVs[3].x = 1.0f;
        tempUVs[3].y = 0.0f;

        tempVerts[0].x = 0.005f;
        tempVerts[0].y = 0.005f;
        tempVerts[0].z = 0.0f;
        tempVerts[1].x = -0.005f;
        tempVerts[1].y = 0.005f;
        tempVerts[1].z = 0.0f;
        tempVerts[2].x = 0.005f;
        tempVerts[2].y = -0.005f;
        tempVerts[2].z = 0.0f;
        tempVerts[3].x = -0.005f;
        tempVerts[3].y = -0.005f;
        tempVerts[3].z = 0.0f;

        if (GameManager.Me.toolManager.PlacedToolAtLocation(x - 1, y) != null)
        {
            tempUVs[0].x += offset;
            tempUVs[2].x += offset;
        }
        else
        {
            tempVerts[0].x += (offset / 100);
            tempVerts[2].x += (offset / 100);
        }
        if (GameManager.Me.toolManager.PlacedToolAtLocation(x + 1, y) != null)
        {
            tempUVs[1].x -= offset;
            tempUVs[3].x -= offset;
        }
        else
        {
            tempVerts[1].x -= (offset / 100);
            tempVerts[3].x -= (offset / 100);
        }
        if (GameManager.Me.toolManager.PlacedToolAtLocation(x, y - 1) != null)
        {
            tempUVs[2].y += offset;
            tempUVs[3].y += offset;
        }
        else
        {
            tempVerts[2].y -= (offset / 100);
            tempVerts[3].y -= (offset / 100);
        }
        if (GameManager.Me.toolManager.PlacedToolAtLocation(x, y + 1) != null)
        {
            tempUVs[0].y -= offset;
            tempUVs[1].y -= offset;
        }
        else
        {
            tempVerts[0].y += (offset / 100);
            tempVerts[1].y += (offset / 100);
        }

        // The computed quad is written to plane only for doodle and id -1 markers.
        if (m_toolID == (int)ToolID.TOOLID_DOODLE || m_toolID == -1)
        {
            plane.verts = tempVerts;
            plane.uvs = tempUVs;

            plane.UpdateVerts();
            plane.UpdateUVs();
        }
        else
        {
        }
    }

    /// <summary>
    /// Exact cell match.
    /// </summary>
    public bool IsHit(int xParam, int yParam)
    {
        return x == xParam && y == yParam;
    }

    /// <summary>
    /// Tests whether the tool's cell lies in a square window around (xParam, yParam). The window's
    /// half-width is factMinDist truncated and, when positive and even, reduced by one. For
    /// factMinDist 4.7 and xParam 10 the half-width is 3, accepting x from 7 to 13. dist is always
    /// the distance from position to hitPosition, whatever the result.
    /// </summary>
    public bool IsAttemptToHit(int xParam, int yParam, Vector3 hitPosition, float factMinDist, out float dist)
    {
        int factMinDistI = (int)factMinDist;

        // make factMinDistI odd if it is positive.
        if (factMinDistI > 0)
            factMinDistI = ((factMinDistI & 1) == 0) ? (factMinDistI - 1) : factMinDistI;

        dist = (position - hitPosition).magnitude;

        // x and y are the coordinates of the tool on the face.
        return x >= xParam - factMinDistI && x <= xParam + factMinDistI &&
               y >= yParam - factMinDistI && y <= yParam + factMinDistI;
    }

    public void RemoveFromFace()
    {
        // Doodle and null markers get no plane from Init, so there is nothing to size to zero.
        // Batched markers are removed from their manager only when an element was created.
        if (m_toolID == (int)ToolID.TOOLID_DOODLE ||
            m_toolID == -1/* hidden */)
        {
            if (plane != null)
                plane.SetSize(0, 0);
        }
        else if (pteMeshManager != null && pte != null)
        {
            pteMeshManager.RemoveElement(pte);
        }
        // Cleared on every path, even when no element or plane was removed.
        this.isOnFace = false;            
    }

}
