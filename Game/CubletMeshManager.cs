using System.Linq;
using System.Runtime.InteropServices;
using CubeData.Algorithms;
using UnityEngine;

/// <summary>
/// Manages the CubeletMeshManager, and relative ViewData
/// </summary>
[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]

public class CubletMeshManager : MonoBehaviour
{
	public ViewData viewData;

	public int MaxMicrocubes;

	public ShaderManager shaderManager;

	private Mesh mesh;
	
	private const int vertsPerCube = 12;

	private bool vertsChanged;

	private int rows = 20;
	private int cols = 20;
	/// <summary>
	/// These starting offsets are replaced by the view data the first time BuildMesh runs.
	/// </summary>
	private int rOffset = 4096 - 6; //4090
	private int cOffset = 3074 - 2; //3072

	// texts
	private readonly string ImageTopText = "_ImageTop";

	private Renderer myRenderer;

	private Vector3 zero = Vector3.zero;
	private GCHandle vertsHandle;
	private GCHandle uvsHandle;
	private GCHandle colorHandle;
	private GCHandle normalsHandle;
	
	private Vector3[] verts;
	private Vector2[] colors;
	private Vector2[] uvs;
	private Vector3[] normals;

	// MonoBehaviour
	public void Awake()
	{
		MeshFilter meshFilter = GetComponent<MeshFilter>();
		meshFilter.mesh = new Mesh();
		mesh = meshFilter.sharedMesh;

		myRenderer = renderer; // caching for performance
		// Lower-power devices get a 20x20 grid of 400 cubes; the rest get 50x50, or 2500 cubes.
		// The buffers below are sized once from this.
		if (GameManager.DevicePowerLevel() < 5)
		{
			rows = 20;
			cols = 20;
		}
		else
		{
			rows = 50;
			cols = 50;
		}
		// This count fixes the buffer lengths. BuildMesh passes verts.Length so the plugin knows
		// the upper limit.
		MaxMicrocubes = rows * cols;

		SetupMesh();
	}

	public void Start()
	{
		shaderManager.InitMaterial(myRenderer.material);
	}

	public void OnEnable()
	{
		// The arrays are pinned so the native plugin can write into them through raw addresses.
		// They are allocated in Awake, which runs before OnEnable.
		vertsHandle = GCHandle.Alloc((object)verts, GCHandleType.Pinned);
		uvsHandle = GCHandle.Alloc((object)uvs, GCHandleType.Pinned);
		colorHandle = GCHandle.Alloc((object)colors, GCHandleType.Pinned);
		normalsHandle = GCHandle.Alloc((object)normals, GCHandleType.Pinned);
	}

	// When the app excits or level unloads
	public void OnDisable()
	{
		// Every enable pins the arrays again, so every disable has to free them, or the pinned
		// memory builds up.
		vertsHandle.Free();
		uvsHandle.Free();
		colorHandle.Free();
		normalsHandle.Free();
	}

	public void OnDestroy()
	{
		Destroy(mesh);
	}

	public void SetParent(Transform parent)
	{
		transform.parent = parent;
		transform.localPosition = GridHelper.zero;
		transform.localRotation = GridHelper.identity;
	}

	public void OnLodChange(LodState lod)
	{
		// After game over the mesh stays hidden and is never rebuilt.
		if (GameManager.Me.GameOverProcessed)
		{
			myRenderer.enabled = false;
			return;
		}

		switch (lod)
		{
			case LodState.Lod0:
				{
					if (!myRenderer.enabled)
					{
						myRenderer.enabled = true;
					}

					BuildMesh();
				}
				break;
			default:
				myRenderer.enabled = false;
				break;
		}
	}

	private void BuildMesh()
	{
		cols = viewData.cols;
		rows = viewData.rows;
		cOffset = viewData.localBLCol;
		rOffset = viewData.localBLRow;
		// md2 is the largest cell index and hs is half the edge in world units. With a size of
		// 4096, md2 is 4095 and hs is 20.48.
		float md2 = CubeDataManager.size - 1;
		int ms = CubeDataManager.size;
		float hs = 0.01f * ms * 0.5f;
		myRenderer.material.mainTextureScale = viewData.cubeFace.textureScale;
		myRenderer.material.mainTexture = viewData.cubeFace.CurrentImage;

		if (myRenderer.material.HasProperty(ImageTopText))
		{
			myRenderer.material.SetFloat(ImageTopText, 1.0f);
		}

		MMapData data = viewData.cubeFace.Data;
		int stride = viewData.cubeFace.iFace.Raw.Stride;
		int numVisible = 0;

		// The plugin writes straight into the pinned arrays. The mesh only receives them in
		// CustomUpdate through the vertsChanged flag.
		CubePlugin.cpBuildMesh(
				this.vertsHandle.AddrOfPinnedObject(),
				this.normalsHandle.AddrOfPinnedObject(),
				this.uvsHandle.AddrOfPinnedObject(),
				this.colorHandle.AddrOfPinnedObject(),
				verts.Length,
				rOffset,
				cOffset,
				rows,
				cols,
				hs,
				md2,
				data,
				stride,
				viewData.LoDFactorSmoothed,
				ref numVisible);

		// if empty hide
		viewData.SetCubeletsVisible(numVisible > 0);
		// A count of zero hides the cubelets, so the view can fall back to the face planes.
		viewData.SetNumCubeletsVisible(numVisible);

		vertsChanged = true;
	}

	public void Clear()
	{
		for (int i = 0; i < verts.Length; i++)
		{
			verts[i] = zero;
		}

		// Clear only zeroes the positions; the other vertex data is left as it was.
		mesh.vertices = verts;
	}

	public void CustomUpdate()
	{
		if (GameManager.Me.GameOverProcessed)
		{
			myRenderer.enabled = false;
			return;
		}

		// We're using terrain on these, so explicitly set the scale and offset
		Vector2 defaultOffsetUV = Vector2.zero;
		Vector2 newTextureScale = Vector2.one;

		// Update the scaling (and this also manages our switching from Lod0-1)
		shaderManager.CustomUpdateMesh(renderer.material, ref newTextureScale, ref defaultOffsetUV, viewData.cubeFace.CurrentImage,
			viewData.cubeFace.CurrentImage, viewData.cubeFace.imageTop, true, false, false);

		BuildMesh();

		// The arrays are copied to the mesh only after a rebuild, because each assignment uploads
		// every vertex.
		if (vertsChanged)
		{
			mesh.uv = uvs;
			mesh.vertices = verts;
			mesh.uv1 = colors;
			mesh.normals = normals;
			vertsChanged = false;
		}
	}

	#region Setup and Biuld
	private void SetupMesh()
	{
		mesh.Clear();
		// Each microcube has its own 12 vertices, all placed at the origin. 2500 cubes give 30000
		// vertices.
		int numVerts = MaxMicrocubes * vertsPerCube;

		this.verts = new Vector3[numVerts];
		this.colors = new Vector2[numVerts];
		this.uvs = new Vector2[numVerts];

		// The vertices have to be on the mesh before the indices, which refer to them.
		BuildAndSetMicroCubes();
		CubletHelpers.SetupAndAsignIndices(mesh, MaxMicrocubes);
		BuildAndSetColors();
		BuildAndSetUVS();
		CubletHelpers.SetupAndAsignNormals(mesh, out normals, numVerts, MaxMicrocubes);

		// The bounds are very large so the mesh is never culled. The vertices sit at the origin
		// and only take their real positions later.
		float factor = 2048f;
		mesh.bounds = new Bounds(Vector3.zero, new Vector3(factor, factor, factor));
	}
	/// <summary>
	/// Builds the and setup vertices for the cubes.
	/// </summary>
	private void BuildAndSetMicroCubes()
	{
		int numberIndex = 0;
		for (int r = 0; r < rows; r++)
		{
			for (int c = 0; c < cols; c++)
			{
				// Six faces on a cube, twelve triangles - we must literally defined all the verts on another face
				// even if they come from the first face, we can not use an index, this we just give it a reference to its own vertex: position zero.
				// we then send it inside a shader to convert into a cube
				for (int i = 0; i < vertsPerCube; ++i)
				{
					verts[numberIndex] = zero;
					numberIndex++;
				}
			}
		}
		mesh.vertices = verts;
	}

	/// <summary>
	/// Builds the and set uv for each vertex.
	/// </summary>
	private void BuildAndSetUVS()
	{

		this.mesh.uv = this.uvs;
	}

	/// <summary>
	/// Initialize the colors array.
	/// </summary>
	private void BuildAndSetColors()
	{
		// Initialize the colors.
		Vector2 defaultColor = new Vector2(0.0f, 0.0f);
		for (int i = 0; i < colors.Length; ++i)
		{
			colors[i] = defaultColor;
		}

		this.mesh.uv1 = this.colors;
	}


	#endregion

}
