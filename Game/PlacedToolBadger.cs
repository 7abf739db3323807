/*
 * Places a tool marker on one grid cell of a cube face and keeps it there until it is removed.
 * Init caches the tool's texture in a static per-ID table and parents the object either to the
 * shared PlacedToolMeshManager for that tool or straight to the face. It then positions the object
 * from the cell and either builds a PlanePrim quad (IDs 7 and -1) or adds a quad element to the
 * shared mesh. UpdatePosition later moves, rotates, scales and re-UVs only the plane-based
 * markers, and RemoveFromFace hides whichever form Init made. ChangeColorOfDoodles swaps the
 * static texture for ID 6, which later Init calls then read.
 */
using UnityEngine;
using System.Collections.Generic;

public class PlacedToolBadger : MonoBehaviour {

	/// <summary>
	/// Shared by every instance and keyed by tool dataID; an entry is filled on first use, and
	/// nothing here removes one.
	/// </summary>
	private static Dictionary<int, Texture> toolTextures = new Dictionary<int, Texture>();
	
	public Tool tool;
	/// <summary>
	/// Grid cell given to Init; IsHit and IsAttemptToHit compare against it rather than against the
	/// transform.
	/// </summary>
	private int x, y;
	private PlanePrim plane;
	private bool isOnFace;
	/// <summary>
	/// World position passed to Init, kept apart from the transform; only IsAttemptToHit reads it,
	/// to measure distance.
	/// </summary>
	private Vector3 position;

    private int m_toolID;
    /// <summary>
    /// UV rectangle last sent to the plane, kept so UpdatePosition can skip SetUVs when the
    /// rectangle has not changed.
    /// </summary>
    private float m_currentU0;
    private float m_currentV0;
    private float m_currentU1;
    private float m_currentV1;
    public bool detonating = false;

    /// <summary>
    /// Element inside the shared mesh; it stays null for plane-based IDs, and also when AddElement
    /// returns null at capacity.
    /// </summary>
    private PlacedToolElement pte;
    private PlacedToolMeshManager pteMeshManager;
	
	public Tool Tool { get { return tool; } }
	public bool IsOnFace { get { return isOnFace; } }
	public int xPos { get { return x; } }
	public int yPos { get { return y; } }
	public Vector3 Position { get { return position; } }
	
	/// <summary>
	/// Has to run before any other member is used. A null tool is allowed and gives ID -1, so it
	/// takes the plane path and t.dataID is never read.
	/// </summary>
	public void Init(Tool t, int x, int y, Vector3 position, byte[] image, ViewData viewData, int numToExpandMeshBy = 1) {
		tool = t;
		this.x = x;
		this.y = y;
		this.position = position;

        m_toolID = tool == null ? -1 : tool.dataID;

        // Must come before the lookups below, which index toolTextures[m_toolID] directly.
        StoreToolTexture(m_toolID);

		Transform parent;
		// For non-plane IDs, every marker of the same tool shares one manager, which is created on
		// the first request.
		if (m_toolID != 7 && m_toolID != -1) {
			pteMeshManager = GameManager.Me.placedToolMeshManagers.GetMeshManagerForToolId(t.dataID, toolTextures[m_toolID], viewData.cubeFace);
			if (pteMeshManager == null) {
                pteMeshManager = GameManager.Me.placedToolMeshManagers.SetUpMeshManagerForTool(t.dataID, toolTextures[m_toolID], viewData.cubeFace);
			}

			parent = pteMeshManager.transform;
		} else {
			parent = viewData.cubeFace.transform;
		}
		if(transform.parent != parent)
			transform.parent = parent;
		// Runs after reparenting because it sets localPosition and localRotation relative to the
		// new parent.
		SetupThisTransform(x, y, viewData, m_toolID);
        if (m_toolID == 7 || m_toolID == -1) {
            // Doodles still use planes
            plane = gameObject.GetComponent<PlanePrim>();
            plane.SetMaterial(toolTextures[m_toolID]);
            plane.Build(0.01f, 0.01f);
        } else {
            PlacedToolElement pte = new PlacedToolElement();
            // transform.position is read here, so this has to follow SetupThisTransform. At 16000
            // slots AddElement returns null, and RemoveFromFace then skips the element.
            this.pte = pteMeshManager.AddElement<PlacedToolElement>(toolTextures[m_toolID], transform.position, 0.012f, pte, numToExpandMeshBy);
        }
		isOnFace = true;
        // Starts as the full 0..1 rectangle, so the first UpdatePosition call with any other
        // rectangle pushes new UVs.
        m_currentU0 = 0;
        m_currentV0 = 0;
        m_currentU1 = 1;
        m_currentV1 = 1;
	}

    /// <summary>
    /// Loads each ID at most once. IDs -1, 7 and 6 come from Resources, and any other ID gets an
    /// instantiated copy of the HUD's texture for that ID.
    /// </summary>
    private void StoreToolTexture(int toolDataID) {
        if (!toolTextures.ContainsKey(toolDataID)) {
            Texture2D tex;
            if (toolDataID == -1) {
                tex = (Texture2D)Resources.Load("badger");
            } else if (toolDataID == 7) {
                tex = (Texture2D)Resources.Load("badger");
            } else if (toolDataID == 6) {
                tex = (Texture2D) Resources.Load("painted_cube");
            } else {
                tex = (Texture2D)Object.Instantiate(HUDScript.toolElementHolder.TextureForToolID(toolDataID));
            }
            toolTextures.Add(toolDataID, tex);
        }
    }

	/// <summary>
	/// Gets the cell's world position from GridHelper (y before x), moves it into the current
	/// face's local space, then rotates it by the face orientation. For example, with Right, local
	/// (px, py) becomes (py, -px) with a 90° roll. z = 0.001 lifts the marker just off the face.
	/// </summary>
	private void SetupThisTransform(int x, int y, ViewData viewData, int ID)
	{
        Vector3 position = Vector3.zero;

		GridHelper.GetPosition(CubeDataManager.size, ref position, y, x);

		position = viewData.CurrentFaceTransform.worldToLocalMatrix * position;
		
		float angle = 90;
        // Only plane IDs follow the view's orientation; mesh-element IDs always use the Up mapping
        // with no rotation.
        FaceOri faceOri = (ID == 7 || ID == -1) ? viewData.currentFaceOri : FaceOri.Up;

		switch(faceOri) {
            case FaceOri.Up:
                angle *= 0;
                transform.localPosition = new Vector3(position.x, position.y, 0.001f);
                break;
            case FaceOri.Right:
                angle *= 1;
                transform.localPosition = new Vector3(position.y, -position.x, 0.001f);
                break;
            case FaceOri.Down:
                angle *= 2;
                transform.localPosition = new Vector3(-position.x, -position.y, 0.001f);
                break;
            case FaceOri.Left:
                angle *= 3;
                transform.localPosition = new Vector3(-position.y, position.x, 0.001f);
                break;
		}

        if (ID == 6) {
			transform.localRotation = Quaternion.Euler(0, 0, 0);
		} else {
			transform.localRotation = Quaternion.Euler(0, 0, angle);
		}
	}

    /// <summary>
    /// Builds a same-size texture in which every pixel is a single colour carrying the base
    /// texture's alpha. The hue is shifted by 120 and wrapped, so a hue of 300 gives (300 + 120) %
    /// 360 = 60. Only alpha is kept from the base, so a later call that uses the recoloured texture
    /// as its base gets the same shape.
    /// </summary>
    public static void ChangeColorOfDoodles(Color32 color)
    {
        if (!toolTextures.ContainsKey(6))
        {
            Texture2D tex = (Texture2D)Resources.Load("painted_cube");
            toolTextures.Add(6, tex);
        }

        Texture2D baseDoodle = (Texture2D)toolTextures[6];

        Color32 recolor = HSV.hsv2rgb(new HSV((HSV.GetHueFromColor(color) + 120) % 360, 1, 1));
        Texture2D doodleImg = new Texture2D(baseDoodle.width, baseDoodle.height);
        doodleImg.wrapMode = TextureWrapMode.Clamp;
        doodleImg.filterMode = FilterMode.Point;
        
        for (int x = 0; x < baseDoodle.width; x++)
        {
            for (int y = 0; y < baseDoodle.height; y++)
            {
                Color c = new Color(recolor.r / 255f, recolor.g / 255f, recolor.b / 255f, baseDoodle.GetPixel(x, y).a);
                doodleImg.SetPixel(x, y, c);
            }
        }
        // Rebuilds mipmaps and leaves the texture readable, which the GetPixel calls of a later
        // recolour need.
        doodleImg.Apply(true, false);

        if (!toolTextures.ContainsKey(6))
        {
            toolTextures.Add(6, doodleImg);
        }
        else
        {
            toolTextures[6] = doodleImg;
        }
    }

	
	/// <summary>
	/// Returns at once for mesh-element IDs. For plane IDs it places the marker at a fractional
	/// grid position, lifted by dz, and sets the UV rectangle from u, v, du and dv: for example u =
	/// 0.25, du = 0.5 gives U from 0.25 to 0.75.
	/// </summary>
	public void UpdatePosition(float x, float y, float dz, float rotate, float scale, ViewData viewData, float u, float v, float du, float dv, int nDrawOrder) {
        if (m_toolID != 7 && m_toolID != -1) {
            // Doodle-specific
            return;
        }

        // Generic Doodle and Token placement
		Vector3 cubeFaceUp = Vector3.zero;
		GridHelper.GetPositionFloat(CubeDataManager.size, ref cubeFaceUp, y, x);
		cubeFaceUp = viewData.CurrentFaceTransform.worldToLocalMatrix * cubeFaceUp;

        float newU0 = u;
        float newV0 = v;
        float newU1 = u + du;
        float newV1 = v + dv;

		float angle = 90;

        transform.localScale = new Vector3(1, 1, 1);
		switch(viewData.currentFaceOri) {
            case FaceOri.Up:
                angle *= 0;
                transform.localPosition = new Vector3(cubeFaceUp.x, cubeFaceUp.y, 0.001f + dz);
                break;
            case FaceOri.Right:
                angle *= 1;
                transform.localPosition = new Vector3(cubeFaceUp.y, -cubeFaceUp.x, 0.001f + dz);
                break;
            case FaceOri.Down:
                angle *= 2;
                transform.localPosition = new Vector3(-cubeFaceUp.x, -cubeFaceUp.y, 0.001f + dz);
                break;
            case FaceOri.Left:
                angle *= 3;
                transform.localPosition = new Vector3(-cubeFaceUp.y, cubeFaceUp.x, 0.001f + dz);
                break;
		}
        // The orientation angle from the switch is replaced by 0 here, so the final roll is just
        // rotate.
        angle = 0;
        transform.localRotation = Quaternion.Euler(0, 0, angle + rotate);
        transform.localScale = new Vector3(scale, scale, scale);

        // Doodle-specific
        if (m_currentU0 != newU0 || m_currentV0 != newV0 || m_currentU1 != newU1 || m_currentV1 != newV1) {
            m_currentU0 = newU0;
            m_currentV0 = newV0;
            m_currentU1 = newU1;
            m_currentV1 = newV1;
            plane.SetUVs(newU0, newV0, newU1, newV1);
        }

        // Each plane draws in queue 4000 + nDrawOrder, so a higher draw order renders later;
        // reading renderer.material gives this renderer its own material copy.
        plane.gameObject.renderer.material.renderQueue = 4000 + nDrawOrder;
	}
	
	public bool IsHit(int xParam, int yParam) {
		if (x == xParam && y == yParam) {
			return true;
		} else {
			return false;
		}
	}
	
	public bool IsAttemptToHit(int xParam, int yParam, Vector3 hitPosition, float factMinDist, out float dist) {
		// Truncates factMinDist and drops an even positive radius by one. For example, 4.7 gives
		// 4, then 3, so the test covers a 7×7 block of cells. A radius of 0 matches only the exact
		// cell, and a negative one matches nothing. dist is always set to the world distance from
		// the stored position.
		int radius = (int)factMinDist;
		if(radius > 0)
			radius = (radius & 0x1) == 0 ? radius - 1 : radius;//to make odd
		
		dist = (position - hitPosition).magnitude;
		if (x >= xParam - radius && x <= xParam + radius && y >= yParam - radius && y <= yParam + radius) {
			return true;
		} else {
			return false;
		}
	}
	
	/// <summary>
	/// Plane markers are shrunk to zero size but keep their object, while mesh elements are handed
	/// back to their manager, which collapses the quad.
	/// </summary>
	public void RemoveFromFace() {
        if (m_toolID == 7 || m_toolID == -1) {
            plane.SetSize(0, 0);
        } else if (pteMeshManager != null && pte != null) {
            pteMeshManager.RemoveElement(pte);
        }
		isOnFace = false;
	}
}
