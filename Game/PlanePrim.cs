/*
 * Builds and resizes a single quad mesh centred on its object, with vertex positions, UVs and
 * triangles kept in arrays owned by this component. Awake must run first to create the mesh and
 * arrays. Build then fills the vertices, UVs, normals and triangles, and later calls update the
 * size or UVs in place. SetSizeOnly changes only the arrays; SetSize, UpdateVerts and UpdateUVs
 * push them to the mesh.
 */
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public class PlanePrim : MonoBehaviour
{
	private Material material;
	private Mesh mesh;
	private MeshFilter meshFilter;

	public Vector3[] verts;
	private int[] indices;
	public Vector2[] uvs;

	float width;
	float height;
	float z = 0;
	
	public void Awake()
	{
		material = renderer.material;

		mesh = new Mesh();
		mesh.Clear();

		meshFilter = GetComponent<MeshFilter>();
		meshFilter.mesh = mesh;

		verts = new Vector3[4];
		indices = new int[6];
		uvs = new Vector2[4];
	}

	public void OnDestroy()
	{
		if(mesh == null)
		{
			return;
		}

		// The mesh was created in code, so it is destroyed here explicitly.
		Destroy(mesh);
	}

	public void Build(float size)
	{
		Build(size, size);
	}

	public void Build(float width, float height)
	{
		this.width = width;
		this.height = height;

		// Passing z 0 means a new build always sits in the object's local plane.
		SetSizeOnly(width, height, 0);

		BuildDefaultMesh();
	}

	public void SetMaterial(Texture2D texture)
	{
		material.mainTexture = texture;
	}

	public void SetMaterial(Texture texture)
	{
		material.mainTexture = texture;
	}

	public void SetSize(float dimension,float z)
	{
		// Skips the mesh upload when the size and depth are unchanged.
		if (width == dimension && height == dimension && this.z == z)
			return;
		width = dimension;
		height = dimension;
		this.z = z;
		SetSize(width, height, z);
	}

	public void SetSizeOnly(float width, float height, float z)
	{
		this.width = width;
		this.height = height;
		this.z = z;

		// Guards calls made before Awake has created the arrays.
		if (verts== null || verts.Length < 3)
			return;

		// Vertex order: 0 top-right, 1 top-left, 2 bottom-right, 3 bottom-left. The triangle and
		// UV code depends on this order.
		verts[0].x = width / 2; verts[0].y = height /2;   verts[0].z = z;
		verts[1].x = -width/ 2; verts[1].y = height/2;   verts[1].z = z;
		verts[2].x = width/ 2; verts[2].y = -height/2;   verts[2].z = z;
		verts[3].x = -width/ 2; verts[3].y = -height/2;   verts[3].z = z;
	}

	public void SetSize(float width, float height, float z)
	{
		SetSizeOnly(width,height,z);

		mesh.vertices = verts;
		
		mesh.RecalculateBounds();
	}

	public void SetUVs(float u0, float v0, float u1, float v1)
	{
		// Vertex 0 gets u0 and vertex 1 gets u1. Because vertex 0 lies at +x, u increases toward
		// −x.
		uvs[0].x = u0; uvs[0].y = v0;
		uvs[1].x = u1; uvs[1].y = v0;
		uvs[2].x = u0; uvs[2].y = v1;
		uvs[3].x = u1; uvs[3].y = v1;

		mesh.uv = this.uvs; // uv1 is 2nd Texture UVs
	}

	public void UpdateUVs()
	{
		mesh.uv = this.uvs;
	}

	public void UpdateVerts()
	{
		mesh.vertices = verts;
		
		mesh.RecalculateBounds();
	}

	public void ComputeUVs(float widthPer, float heightPer)
	{
		// Maps 0..widthPer and 0..heightPer across the quad, with v 0 on the bottom row. With both
		// set to 1, the whole texture is used.
		uvs[0].x = 0; uvs[0].y = 1 * heightPer;
		uvs[1].x = 1 * widthPer; uvs[1].y = 1 * heightPer;
		uvs[2].x = 0; uvs[2].y = 0;
		uvs[3].x = 1 * widthPer; uvs[3].y = 0;

		mesh.uv = this.uvs; // uv1 is 2nd Texture UVs
	}

	private void ComputeTris()
	{
		// Runs once and fills the six indices of one quad as two triangles, 0-1-3 and 0-3-2.
		for(int i = 0; i < 1; ++i)
		{
			int off = i * 6;
			indices[off++] = 0;
			indices[off++] = 1;
			indices[off++] = 3;
			indices[off++] = 0;
			indices[off++] = 3;
			indices[off++] = 2;
		}

		mesh.triangles = indices;
	}

	private void BuildDefaultMesh()
	{
		mesh.vertices = verts;
		ComputeUVs(1,1);

		// The second UV set is filled with zeros so the mesh has it.
		Vector2[] uv1 = new Vector2[4];
		for (int i = 0; i < uv1.Length; ++i)
			uv1[i] = Vector2.zero;
		mesh.uv1 = uv1;

		Vector3[] normals = new Vector3[4];
		// All normals point along local +z.
		for (int i = 0; i < normals.Length; ++i)
			normals[i] = Vector3.forward;
		mesh.normals = normals;
		
		ComputeTris();
		mesh.RecalculateBounds();
	}
}
