/*
 * Shows a square window of the cube face's data on a quad that follows the view. At Lod1 it copies
 * that window into one of two Alpha8 textures, alternating between them. At other levels it pushes
 * the quad back and passes no texture. OnSizeChanged sets the window size from the face size and
 * must run before CustomUpdate, which Start does. CustomUpdate reads the view's bottom-left cell
 * each call, clamps the window to stay inside the face, hands shader parameters to the shader
 * manager and then repositions the quad.
 */
using UnityEngine;

[RequireComponent(typeof(Renderer))]
[RequireComponent(typeof(MeshFilter))]
public class ScrollTexture : MonoBehaviour
{
	/*--- Public Members ---------------------------------------------------------------------------------*/
	public ShaderManager shaderManager = null;
	public ViewData viewData = null;

	/*--- Private Members --------------------------------------------------------------------------------*/

	private Texture2D texture1;
	private Texture2D texture2;

	/// <summary>
	/// Two textures let each upload go to the texture that was not used in the previous call.
	/// </summary>
	private readonly int textureBufferSize = 2;
	private int textureBufferIndex = 0;

	private readonly int dataSize = 1024;
	
	public static int maxDimension = 1024;
	public static int dimension = maxDimension;
	private float size = 10.24f;

	private Vector2 mainTextureScale = Vector2.one;
	private Vector2 secondTextureScale = Vector2.one;
	private Vector2 secondTextureOffset = Vector2.zero;

	private PlanePrim planePrim;
	
	private Mesh mesh;
	private MeshFilter meshFilter;
	
	byte[] lodData;

	public void Awake()
	{
		myRenderer = renderer;
		planePrim = GetComponent<PlanePrim>();
	
		// One byte per cell for a full 1024 by 1024 window; the same buffer is reused for each
		// upload.
		lodData = new byte[dataSize * dataSize];

		// Point filtering and clamping keep each texel as one cell, with no blending across cells
		// or edges.
		texture1 = new Texture2D(dataSize, dataSize, TextureFormat.Alpha8, false);
		texture1.filterMode = FilterMode.Point;
		texture1.wrapMode = TextureWrapMode.Clamp;
		texture1.Apply(false,true);

		texture2 = new Texture2D(dataSize, dataSize, TextureFormat.Alpha8, false);
		texture2.filterMode = FilterMode.Point;
		texture2.wrapMode = TextureWrapMode.Clamp;
		texture2.Apply(false,true);
	}
	
	public void Start()
	{
		OnSizeChanged(true);

		shaderManager.InitMaterial(myRenderer.material);
	}

	public void OnDestroy()
	{
		Destroy(texture1);
		Destroy(texture2);
	}

	public void SetParent(Transform parent)
	{
		transform.parent = parent;

		transform.localPosition = GridHelper.zero;
		transform.localRotation = GridHelper.identity;
	}
	
	private LodState m_currentLod;

	private static float c_fMinPlanePushBack = 0.1f;

	private Renderer myRenderer;

	public void OnLodChange(LodState lod)
	{
		if(GameManager.Me.GameOverProcessed)
		{
			renderer.enabled = false;
			return;
		}

		m_currentLod = lod;

		// The renderer is visible only at Lod0 or Lod1; after game over it is always hidden.
		if(renderer.enabled)
		{
			if(lod != LodState.Lod1 && lod != LodState.Lod0)
			{
				renderer.enabled = false;
			}
		}
		else
		{
			if(lod == LodState.Lod1 || lod == LodState.Lod0)
			{
				renderer.enabled = true;
			}
		}
	}
	
	public void OnSizeChanged(bool initMesh = false)
	{
		// For example, a face size of 512 gives a dimension of 512, a quad 5.12 units wide and a
		// main texture scale of 0.5, so only the filled corner of the 1024 texture is sampled.
		dimension = Mathf.Min(dataSize, CubeDataManager.size);
		size = dimension/100.0f ;
		
		float scale = (float) dimension / (float) dataSize;
		mainTextureScale.x = scale;
		mainTextureScale.y = scale;
		
		if (initMesh)
		{	
			planePrim.Build(size);
		}
		else
		{
			planePrim.SetSize(size,0);
		}
	}

	public void SetPosition(int c, int r, float fZ)
	{
		Vector3 pos = transform.position;
		GridHelper.GetPosition(CubeDataManager.size, ref pos, r, c);

		// Shifts the quad centre by half its size minus half a cell in −x and +y, so the given
		// cell lands in the quad's +x, −y corner cell.
		float offset = size / 2 - GridHelper.HalfMicroCubeSize;
		pos.x -= offset;
		pos.y += offset;

		// The position is converted with the parent's matrix, and then the local z is set
		// separately to fZ.
		pos = transform.parent.localToWorldMatrix * pos;
		transform.position = pos;

		pos = transform.localPosition;
		pos.z = 0 + fZ;
		transform.localPosition = pos;
	}

	public void CustomUpdate()
	{
		if(GameManager.Me.GameOverProcessed)
		{
			renderer.enabled = false;
			return;
		}

		int c = viewData.localBLCol;
		int r = viewData.localBLRow;
		int texCol = 0; // 0...4095
		int texRow = 0; // 0... 4095

		int dimMinusOne = dimension-1;

		int cubeSizeMinusOne = viewData.cubeFace.size - 1;

		// Keeps the window inside the face: the largest start is the face size minus dimension.
		// For example, with a face of 4096, dimension 1024 and a column of 3500, texCol becomes
		// 3072.
		texRow = Mathf.Min(cubeSizeMinusOne - dimMinusOne,r);
		texCol = Mathf.Min(cubeSizeMinusOne - dimMinusOne,c);

		r = Mathf.Min(cubeSizeMinusOne - dimMinusOne,r);
		c = Mathf.Min(cubeSizeMinusOne - dimMinusOne,c);

		float texFacScale = dimension / 4096.0f;

		// The scale and offset are expressed in a 4096 space: a window of 1024 starting at 3072
		// gives a scale of 0.25 and an offset of 0.75.
		secondTextureScale = new Vector2(texFacScale,texFacScale);

		secondTextureOffset.x = texCol/4096.0f; // 4096 == 4 * 1024
		secondTextureOffset.y = texRow/4096.0f; // 4096 == 4 * 1024

		float offsetZ = 0;

		if (m_currentLod == LodState.Lod1) 
		{

			if(texCol > -1 &&
				texRow > -1 &&
				texCol < CubeDataManager.size &&
				texRow < CubeDataManager.size)
			{

				// pingpong
				textureBufferIndex = (textureBufferIndex + 1) % textureBufferSize;

				var Data = viewData.cubeFace.Data;
				var stride = viewData.cubeFace.iFace.Raw.Stride;

				switch (textureBufferIndex)
				{
					case 0:

						// The texture is passed to the shader manager and then filled in the same
						// call, so the data drawn this frame comes from this upload.
						shaderManager.CustomUpdate(myRenderer.material, ref mainTextureScale, ref secondTextureScale, ref secondTextureOffset, texture1, viewData.cubeFace.CurrentImage, viewData.cubeFace.imageTop, false, false, 1.0f);

						CubePlugin.CopyLOD0ToAlpha8(Data, texCol, texRow, dimension,dimension, stride, lodData, 0, 0, dataSize);
										
						CubePlugin.UploadAlpha8ToTexture(texture1.GetNativeTextureID(), lodData, dataSize, dataSize);
						break;


					case 1:
						
						shaderManager.CustomUpdate(myRenderer.material, ref mainTextureScale, ref secondTextureScale, ref secondTextureOffset, texture2, viewData.cubeFace.CurrentImage, viewData.cubeFace.imageTop, false, false, 1.0f);

						CubePlugin.CopyLOD0ToAlpha8(Data, texCol, texRow, dimension,dimension, stride, lodData, 0, 0, dataSize);
						
						CubePlugin.UploadAlpha8ToTexture(texture2.GetNativeTextureID(), lodData, dataSize, dataSize);

						break;
				}
			}
		}
		else 
		{

			// Maps a smoothed level of detail factor from 0.2..0.4 onto 0..1, clamped to 0.1..1.
			// For example, 0.3 gives 0.5 and pushes the quad half a cell back in z.
			float xScale = (viewData.LoDFactorSmoothed - 0.2f) / 0.2f;

			if(xScale < c_fMinPlanePushBack)
			{
				xScale = c_fMinPlanePushBack;
			}
			else if(xScale > 1)
			{
				xScale = 1;
			}

			offsetZ = xScale * -GridHelper.MicroCubeSize;

			shaderManager.CustomUpdate(myRenderer.material, ref mainTextureScale, ref secondTextureScale, ref secondTextureOffset, null, viewData.cubeFace.CurrentImage, viewData.cubeFace.imageTop, false, true, xScale);
		}

		// This runs at every level of detail, using the clamped row and column.
		SetPosition(c, r, offsetZ);
	}
}
