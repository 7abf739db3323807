/*
 * One quad inside a PlacedToolMeshManager's shared mesh. The element does not own its arrays:
 * SetBuffers gives it the manager's vertex and UV arrays, and it writes its four entries starting
 * at index*4. After each write it raises the manager's dirty flags so the next LateUpdate uploads
 * the change. Hiding collapses the quad to the origin, and showing it again rebuilds the quad from
 * the stored corners.
 */
using UnityEngine;

public class PlacedToolElement {

    protected PlacedToolMeshManager placedToolManager;
    protected int vertIndex;
    /// <summary>
    /// These point at the manager's arrays and must be replaced whenever the manager allocates
    /// larger ones.
    /// </summary>
    private Vector3[] vertices;
    private Vector2[] uvs;
    protected bool screenPositionsSet;
    protected Vector3 blPosition;
    protected Vector3 trPosition;

    private int index;
    public int Index { get { return index; } }

    protected bool hidden;
    /// <summary>
    /// The setter acts only on a real change, so setting the same value twice does not touch the
    /// vertices.
    /// </summary>
    public bool Hidden {
        get {
            return hidden;
        }
        set {
            if (hidden != value) {
                hidden = value;
                OnHiddenChanged();
            }
        }
    }

    /// <summary>
    /// Must be called before Assign, UpdateVertices or any other method that writes to the arrays.
    /// </summary>
    public void SetBuffers(Vector3[] vertices, Vector2[] uvs) {
        this.vertices = vertices;
        this.uvs = uvs;
    }

    public void UpdateVertices(Vector3[] vertin, Vector2[] uvsin) {
        vertices[vertIndex] = vertin[0];
        vertices[vertIndex + 1] = vertin[1];
        vertices[vertIndex + 2] = vertin[2];
        vertices[vertIndex + 3] = vertin[3];

        uvs[vertIndex] = uvsin[0];
        uvs[vertIndex + 1] = uvsin[1];
        uvs[vertIndex + 2] = uvsin[2];
        uvs[vertIndex + 3] = uvsin[3];

        placedToolManager.UVsChanged = true;
        placedToolManager.VertsChanged = true;
    }

    /// <summary>
    /// Slot 3 writes vertices 12..15. Width 0.012 at pos (1, 2, 5) gives corners bl (0.994, 1.994,
    /// 0) and tr (1.006, 2.006, 0); z is always forced to 0.
    /// </summary>
    public void Assign(int index, Vector3 pos, float width, PlacedToolMeshManager ptem) {
        this.index = index;
        vertIndex = index * 4;
        blPosition = pos;
        blPosition.x -= width * 0.5f;
        blPosition.y -= width * 0.5f;
        blPosition.z = 0;
        trPosition = pos;
        trPosition.x += width * 0.5f;
        trPosition.y += width * 0.5f;
        trPosition.z = 0;
        placedToolManager = ptem;

        UpdateVertexPositions();
        CalculateUVs();
    }

    /// <summary>
    /// UVs follow the vertex order tl, bl, br, tr, which matches the triangle indices the manager
    /// builds.
    /// </summary>
    public void CalculateUVs() {
        uvs[vertIndex] = new Vector2(0, 1);
        uvs[vertIndex + 1] = new Vector2(0, 0);
        uvs[vertIndex + 2] = new Vector2(1, 0);
        uvs[vertIndex + 3] = new Vector2(1, 1);

        placedToolManager.UVsChanged = true;
    }

    public void OnHiddenChanged() {
        if (hidden) {
            // Collapse the quad to a point, it'll be cheaper to draw and it shouldn't matter whether the vertices are moved or not.
            vertices[vertIndex] = Vector3.zero;
            vertices[vertIndex + 1] = Vector3.zero;
            vertices[vertIndex + 2] = Vector3.zero;
            vertices[vertIndex + 3] = Vector3.zero;

            placedToolManager.VertsChanged = true;
        } else {
            UpdateVertexPositions();
        }
    }

    public Vector3 GetVertAtIndex(int index) {
        return vertices[vertIndex + index];
    }

    /// <summary>
    /// A hidden element keeps its collapsed vertices, yet the dirty flag is raised either way.
    /// </summary>
    protected void SetPosition(Vector3 tl, Vector3 tr, Vector3 bl, Vector3 br) {
        if (!hidden) {
            screenPositionsSet = true;
            vertices[vertIndex] = tl;
            vertices[vertIndex + 1] = bl;
            vertices[vertIndex + 2] = br;
            vertices[vertIndex + 3] = tr;
        }

        placedToolManager.VertsChanged = true;
    }

    public void UpdateVertexPositions() {
        Vector3 tr = trPosition;
        Vector3 bl = blPosition;
        // The two missing corners take their x and y from bl and tr, and z from tr, which Assign
        // set to 0.
        Vector3 tl = new Vector3(blPosition.x, trPosition.y, trPosition.z);
        Vector3 br = new Vector3(trPosition.x, blPosition.y, trPosition.z);
        SetPosition(tl, tr, bl, br);
    }
}
