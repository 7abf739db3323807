using CubeData;
using CubeData.Algorithms;
using UnityEngine;

/// <summary>
/// Cube face components for CubeManager
/// </summary>
[RequireComponent(typeof(BoxCollider), typeof(MeshRenderer))]
public class CubeFace : MonoBehaviour
{
	[HideInInspector]
	public Vector2 textureScale = Vector2.one;
	[HideInInspector]
	public bool imageTop = true;

	[HideInInspector]
	public Texture2D CurrentImage;

	[HideInInspector]
	public Texture2D Image;

	[HideInInspector]
	public IFace iFace;
	public Face faceID;
	public BoxCollider bounds;
	public ShaderManager shaderManager;
	public CubeDataManager cubeDataManager;


	[HideInInspector]
	public Transform UpFace;
	[HideInInspector]
	public Transform RightFace;
	[HideInInspector]
	public MMapData Data;
	[HideInInspector]
	public int size;


	// Arranged in FWD, BCK, LFT, RGT, TOP and  BTM
	private static readonly Vector3[] positionOffsetMatrix = new Vector3[]
	{
		Vector3.forward, Vector3.left, Vector3.right, Vector3.back, Vector3.up, Vector3.down 
	};

	// Arranged in FWD, BCK, LFT, RGT, TOP and  BTM
	private static readonly Face[] upMatrix = new Face[]
	{
		Face.Top, Face.Top, Face.Top, Face.Bottom, Face.Back, Face.Forward 
	};

	// Arranged in FWD, BCK, LFT, RGT, TOP and  BTM
	private static readonly Face[] rightMatrix = new Face[]
	{
		Face.Right, Face.Forward, Face.Back, Face.Right, Face.Right, Face.Right 
	};

	private Vector2 lod4Scale;

	private Vector2 lod2Scale;

	private bool isLowerPlane;
	private float lastLODFade = 0;

	private PlanePrim planePrim;
	private PrevCubeFace prevCubeFace;
	private bool dirty;

	private Renderer myRenderer;

	/// <summary>
	/// Init some unity stuff
	/// </summary>
	public void Awake()
	{
		myRenderer = GetComponent<Renderer>();
		// The offset tables are indexed by the Face enum value, so their order has to match the
		// enum.
		int i = (int)faceID;
		// The faces array of the CubeDataManager has to be assigned before this Awake runs; faces
		// with an index beyond the tables get no neighbours.
		foreach (CubeFace cf in cubeDataManager.faces)
		{
			if (i < upMatrix.Length && cf.faceID == upMatrix[i])
			{
				UpFace = cf.transform;
			}
			if (i < rightMatrix.Length && cf.faceID == rightMatrix[i])
			{
				RightFace = cf.transform;
			}
		}
	}


	public void Start()
	{
		// This uses the static size, which is set in the manager's OnEnable, so the manager has to
		// be enabled before this Start.
		SetSize(CubeDataManager.size, true);
		shaderManager.InitMaterial(myRenderer.material);
	}

	/// <summary>
	/// Called once the opengl has a new texture ready
	/// </summary>
	public void OnTextureChanged(Texture2D texture, bool isTop)
	{
		CurrentImage = texture;
		imageTop = isTop;
		UpdateTextureScale();
	}

	private void UpdateTextureScale()
	{
	}

	/// <summary>
	/// Sets the size in MicroCubes for this face.
	/// </summary>
	/// <param name="size">Size in MicroCubes.</param>
	public void SetSize(int size, bool init = false)
	{
		lod2Scale.x = iFace.LOD2.TextureScale;
		lod2Scale.y = iFace.LOD2.TextureScale;
		lod4Scale.x = iFace.LOD4.TextureScale;
		lod4Scale.y = iFace.LOD4.TextureScale;

		this.size = size;

		// Calculate normalized size
		float regSize = size / 100.0f;

		if (init)
		{
			planePrim = GetComponent<PlanePrim>();

			planePrim.Build(regSize);
		}

		// Prev plane
		float minSize = 4096 - size;
		prevCubeFace = GetComponentInChildren<PrevCubeFace>();
		prevCubeFace.InitWithMinSize(regSize, minSize);	

		// Position it properly in the local space
		int i = (int)faceID;
		// The face sits half the edge out from the centre along its own axis, which closes the
		// cube.
		transform.localPosition = positionOffsetMatrix[i] * (regSize / 2);

		// Adjust collider to match. We want a z coordinate here as well so that
		// UI elements can be attached here in the future without knowing size
		Vector3 size2 = (collider as BoxCollider).size;
		size2.x = regSize;
		size2.y = regSize;
		(collider as BoxCollider).size = size2;


		// This is the same size ratio used for the spin multiplier. It reads the static size, not
		// the size parameter.
		float s = ((float)CubeDataManager.size / (float)4096);

		textureScale.x = s;
		textureScale.y = s;

		dirty = true;
	}

	private void SetIsUnderPlane(bool isLowerPlane, float lodFade)
	{
		// Don't do any work if we don't have to. Plane meshes need generating for a lot of verts
		if (this.isLowerPlane == isLowerPlane && !dirty)
		{
			if (lodFade == lastLODFade)
			{
				return;
			}
		}

		this.isLowerPlane = isLowerPlane;
		lastLODFade = lodFade;

		if (isLowerPlane)
		{
			// We must move the previous LoD cube face closer to or farther from the current as required.
			const float runup = 0.1f;
			const float rundown = 0.3f;
			const float range = rundown - runup;

			// Calculate necessary distance
			float f = (lodFade - runup) / range;
			if (f < 0.02f)
			{
				// Don't allow less than a min distance
				f = 0.02f;
			}
			else if (f > 1)
			{
				// Don't allow any more distance than a max
				f = 1;
			}

			// Some offset to cover faces loaded in the next lod dever completely the same
			int val = CubeDataManager.size - 2;
			
			// And finally convert that factor into a measurement centered around the current plane.
			float depth = -GridHelper.MicroCubeSize * f;

			planePrim.SetSize(val/100f, depth);
		}
		else
		{
			planePrim.SetSize(size / 100f, 0);
		}

		dirty = false;
	}

	/// <summary>
	/// Update texture scaling by the new specified LOD
	/// </summary>
	/// <param name="lod">LODState to get texture from.</param>
	public void SetTexture(LodState lod, float lodFade)
	{
		Vector2 defaultOffsetUV = Vector2.zero;
		float alpha = 1;

		switch (lod)
		{
			// Only Lod4 and Lod2 set a texture here; any other state leaves the material
			// unchanged.
			case LodState.Lod4:	// Use Solid Colour with LOD4 manually chosen if user wants this
				shaderManager.CustomUpdate(myRenderer.material, ref lod4Scale, ref textureScale, ref defaultOffsetUV, iFace.LOD4.Texture, CurrentImage, imageTop,false,false,alpha);
				SetIsUnderPlane(false, 0);
				break;

			case LodState.Lod2:
				shaderManager.CustomUpdate(myRenderer.material, ref lod2Scale, ref textureScale, ref defaultOffsetUV, iFace.LOD2.Texture, CurrentImage, imageTop,false,false,alpha);
				SetIsUnderPlane(false, 0);
				break;
		}
	}
}
