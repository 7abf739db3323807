/*
 * Draws many quads of one tool with one texture as a single Mesh parented to a cube face. Each
 * element gets the next slot index, and each slot owns 4 vertices, 4 UVs and 6 triangle indices in
 * arrays that grow 64 slots at a time up to 16000. Elements write straight into these arrays and
 * set the public dirty flags; LateUpdate uploads only the arrays that changed, or rebuilds the
 * mesh after growth. Slots freed by RemoveElement are not reused until every element is gone, when
 * the next free index returns to 0.
 */
using UnityEngine;

[RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
public class PlacedToolMeshManager : MonoBehaviour {

    private bool m_inited = false;
    /// <summary>
    /// Holds whichever manager ran Init last, because each Init overwrites it.
    /// </summary>
    public static PlacedToolMeshManager Me;

    private int m_toolID;
    private Texture m_texture;
    public Texture CurrentTexture { get { return m_texture; } }
    public int ToolID { get { return m_toolID; } }
    public int NumElements { get { return elements.Length; } }
    private int nextFreeElementIndex;
    private int usedElements;
    public int NextFreeElementIndex { get { return nextFreeElementIndex; } }

    // mesh
    private Mesh mesh;

    // renderer
    private Renderer myRenderer;

    //buffers
    private enum Winding
    {
        clockwise,
        anticlockwise,
    }

    private Winding winding = Winding.anticlockwise;
    /// <summary>
    /// ExpandElements replaces these arrays instead of resizing them, which is why elements must
    /// receive SetBuffers again afterwards.
    /// </summary>
    Vector3[] vertices = new Vector3[0];
    int[] indices = new int[0];
    Vector2[] uvs = new Vector2[0];

    private PlacedToolElement[] elements = new PlacedToolElement[0];

    /// <summary>
    /// Parents the manager to the face with an identity local transform, creates a fresh mesh that
    /// OnDestroy later destroys, and caches the texture size. It also points any existing elements
    /// at the current arrays.
    /// </summary>
    public void Init(int toolID, Texture tex, CubeFace face) {
        m_toolID = toolID;

        transform.parent = face.transform;
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;

        m_texture = tex;
        renderer.material.mainTexture = m_texture;

        MeshFilter mf = GetComponent<MeshFilter>();
        mf.mesh = new Mesh();
        mesh = mf.sharedMesh;

        Texture tobj = renderer.material.mainTexture;
        textureWidth = tobj.width;
        textureHeight = tobj.height;

        Me = this;

        foreach (var e in elements) {
            if (e != null) {
                e.SetBuffers(vertices, uvs);
            }
        }

        m_inited = true;
    }

    public void OnDestroy() {
        if (mesh != null) {
            Destroy(mesh);
        }
    }

    private void Update() {
    }

    private void LateUpdate() {
        if (m_inited) {
            if (vertCountChanged) {
                // After growth the vertex count changes, so the mesh is cleared and vertices are
                // set before triangles; otherwise the triangles could index vertices that do not
                // yet exist.
                mesh.Clear();
                mesh.vertices = vertices;
                mesh.uv = uvs;
                mesh.triangles = indices;
                mesh.RecalculateBounds();

                vertCountChanged = false;

                UVsChanged = false;
                IndicesChanged = false;
            } else {
                if (VertsChanged) {
                    VertsChanged = false;
                    mesh.vertices = vertices;
                    mesh.RecalculateBounds();
                }
                if (UVsChanged) {
                    UVsChanged = false;
                    mesh.uv = uvs;
                }
                if (IndicesChanged) {
                    IndicesChanged = false;
                    mesh.triangles = indices;
                }
            }
        }
    }

    [HideInInspector]
    public float textureWidth;
    [HideInInspector]
    public float textureHeight;
    [HideInInspector]
    public bool VertsChanged;
    [HideInInspector]
    public bool UVsChanged;
    [HideInInspector]
    public bool IndicesChanged;

    /// <summary>
    /// Takes slot nextFreeElementIndex and grows the arrays once the following index reaches
    /// capacity. For an empty manager, slot 0 is taken and the arrays grow to 64 slots; slot 63
    /// later triggers growth to 128. Each call also sets the material texture to tex.
    /// </summary>
    public T AddElement<T>(Texture tex, Vector3 pos, float width, PlacedToolElement pte, int numToExpandMeshBy) where T : PlacedToolElement {
        int elementIndex = nextFreeElementIndex++;
        usedElements++;
        
        renderer.material.mainTexture = tex;

        // When capacity is already 16000 (250 growths of 64), the call returns null. The counters
        // have been advanced by then.
        if (nextFreeElementIndex >= elements.Length) {
            if (elements.Length >= 16000) {
                return null;
            }

            ExpandElements(64);
        }

        elements[elementIndex] = pte;
        PlacedToolElement e = elements[elementIndex];
        e.SetBuffers(vertices, uvs);
        e.Assign(elementIndex, pos, width, this);
        e.Hidden = false;

        return e as T;
    }

    /// <summary>
    /// Nulls the slot and hides the quad. When the used count falls to 0, slot numbering restarts
    /// at 0.
    /// </summary>
    public void RemoveElement(PlacedToolElement element) {
        elements[element.Index] = null;
        usedElements--;
        if (usedElements <= 0) {
            nextFreeElementIndex = 0;
            usedElements = 0;
        }
        element.Hidden = true;
    }
	
	/// <summary>
	/// Copies each old array into a larger new one and rebinds live elements, then writes triangle
	/// indices for the new slots only; new slot vertices stay at zero, so those quads are
	/// degenerate. It returns the old slot count, or Length - 1 when the amount is 0.
	/// </summary>
	private int ExpandElements(int expandAmount)
	{
        if (expandAmount == 0) { 
            return elements.Length - 1;
        }
		int oldElementCount = elements.Length;

        PlacedToolElement[] oldElements = elements;
        elements = new PlacedToolElement[elements.Length + expandAmount];
        oldElements.CopyTo(elements, 0);

        Vector3[] oldVerts = vertices;
        vertices = new Vector3[vertices.Length + expandAmount * 4];
        oldVerts.CopyTo(vertices, 0);

        Vector2[] oldUVs = uvs;
        uvs = new Vector2[uvs.Length + expandAmount * 4];
        oldUVs.CopyTo(uvs, 0);

        int[] oldIndices = indices;
        indices = new int[indices.Length + expandAmount * 6];
        oldIndices.CopyTo(indices, 0);

        for (int i = 0; i < elements.Length; i++)
        {
            PlacedToolElement e = elements[i];
            if (e != null)
            {
                elements[i].SetBuffers(vertices, uvs);
            }
        }

        // Anticlockwise slot 2 uses vertices 8..11 and indices 12..17 = 8, 9, 11 and 11, 9, 10,
        // that is triangles tl-bl-tr and tr-bl-br.
        for (int i = oldElementCount; i < elements.Length; i++)
		{
            int elemIndex = i * 6;
            switch (winding) {
                case Winding.anticlockwise:
                    indices[elemIndex++] = i * 4;
                    indices[elemIndex++] = i * 4 + 1;
                    indices[elemIndex++] = i * 4 + 3;

                    indices[elemIndex++] = i * 4 + 3;
                    indices[elemIndex++] = i * 4 + 1;
                    indices[elemIndex++] = i * 4 + 2;
                    break;
                case Winding.clockwise:
                    indices[elemIndex++] = i * 4;
                    indices[elemIndex++] = i * 4 + 3;
                    indices[elemIndex++] = i * 4 + 1;

                    indices[elemIndex++] = i * 4 + 3;
                    indices[elemIndex++] = i * 4 + 2;
                    indices[elemIndex++] = i * 4 + 1;
                    break;
            }
		}

		vertCountChanged = true;

		return oldElementCount;
	}

    /// <summary>
    /// Set only by ExpandElements; it makes LateUpdate do a full rebuild.
    /// </summary>
    bool vertCountChanged;
}
