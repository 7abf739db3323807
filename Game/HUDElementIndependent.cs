/*
 * Draws one image as a standalone quad with its own Mesh and material texture instead of a slot in
 * the HUDManager's shared arrays. InitWithImage creates the mesh, takes the texture, sizes the
 * element from the image's pixel size and builds the triangle indices. SetPosition then works out
 * the corners much as HUDElement does and uploads vertices, UVs, indices and colours to the mesh
 * on every call. Destroy and ClearMeshAndTexture release the mesh and the texture.
 */
using UnityEngine;

public class HUDElementIndependent : HUDElementSuper {
	
	protected enum Winding
	{
		clockwise,
		anticlockwise
	}
	
	/// <summary>
	/// Read only in InitWithImage, so it has to be set before that call.
	/// </summary>
	protected Winding winding = Winding.clockwise;
	protected Mesh mesh;
	protected Renderer myRenderer;
	protected int[] indices;	
	
	protected Vector3[] vertices = new Vector3[4];
	/// <summary>
	/// Whole-texture UVs in the order top-left, bottom-left, bottom-right, top-right.
	/// </summary>
	protected Vector2[] uvs = new Vector2[] {new Vector2(0,1), new Vector2(0,0), new Vector2(1,0), new Vector2(1,1)};
	private float imageWidth = 0.0f;
	private float imageHeight = 0.0f;
	
	public override float ZIndex 
	{
		get
		{
			return zIndex;
		}
		
		set
		{
			zIndex = value;
			UpdateVertexPositions();
		}
	}
	
	/// <summary>
	/// LoadImage replaces the empty 0 by 0 texture with the decoded image and its size.
	/// </summary>
	public void InitWithImage (HUDManager hudManager, byte[] image)
	{
		Texture2D texture = new Texture2D(0,0);
		texture.LoadImage(image);
		InitWithImage(hudManager, texture);
	}
	
	/// <summary>
	/// A textureWidth or textureHeight of 0 means the texture's own size is used: a 200 by 100
	/// image with sizeWidth and sizeHeight 1 and DPIScale 2 gives a 400 by 200 element.
	/// </summary>
	public void InitWithImage (HUDManager hudManager, Texture toolImage, int textureWidth = 0, int textureHeight = 0)
	{
		colors = new Color[4];
		
		MeshFilter mf = GetComponent<MeshFilter>();
		mf.mesh = new Mesh();
		
		mesh = mf.sharedMesh;
		
		renderer.material.mainTexture = toolImage;
		
		if(textureWidth == 0)	
			imageWidth = renderer.material.mainTexture.width;
		else
			imageWidth = textureWidth;
		
		elementWidth = sizeWidth * imageWidth * HUDManager.DPIScale();
		
		if (textureHeight == 0)
			imageHeight = renderer.material.mainTexture.height;
		else
			imageHeight = textureHeight;
			
		elementHeight = sizeHeight * imageHeight * HUDManager.DPIScale();
		
		int index = 0;
		indices = new int[6];
		
		// Both orders make two triangles over corners 0 top-left, 1 bottom-left, 2 bottom-right
		// and 3 top-right, sharing the 1-3 diagonal.
		switch(winding)
		{
		case Winding.anticlockwise:
			indices[index++] = 	0;
			indices[index++] = 	1;
			indices[index++] = 	3;
			indices[index++] = 	3;
			indices[index++] = 	1;
			indices[index++] = 	2;
			break;
			
		case Winding.clockwise:
			indices[index++] = 	0;		
		    indices[index++] = 	3;          
		    indices[index++] =	1;          
		
		    indices[index++] = 	3;          
		    indices[index++] = 	2;         
		    indices[index++] =	1;
			break;
		}
		
		colors = new Color[vertices.Length];
		
		for(int i = 0; i < colors.Length; i++)
			colors[i] = Color.white;
		
		this.hudManager = hudManager;
	}
	
	public virtual void OnScreenResolutionChanged()
	{
		UpdateVertexPositions();
	}
	
	/// <summary>
	/// Tints the material colour as well as the per-vertex colours.
	/// </summary>
	public override void SetNormalColor(Color c, float fadeTime = -1)
	{
		renderer.material.color = c;
		normalColor = c;
		UpdateColors(fadeTime);
	}
	
	/// <summary>
	/// The zeroed vertices stay in the array while hidden, because SetPosition's hidden branch
	/// leaves them alone but still uploads them to the mesh.
	/// </summary>
	public override void OnHiddenChanged ()
	{
		if(hidden || hudManager.allHidden)
		{
			vertices[0] = Vector3.zero;
			vertices[1] = Vector3.zero;
			vertices[2] = Vector3.zero;
			vertices[3] = Vector3.zero;
			
			UpdateVertexPositions();
		}
		else
			UpdateVertexPositions();
	}
	
	/// <summary>
	/// Colours are uploaded to the mesh only when the base call reports a change.
	/// </summary>
	protected override bool SetColor(Color color, float fadeTime = -1)
	{
		if(base.SetColor(color, fadeTime))
		{	
			mesh.colors = colors;
			
			return true;
		}	
			
		return false;	
	}
	
	public Texture GetTexture()
	{
		return renderer.material.mainTexture;
	}
	
	protected override void SetStateColors(float fadeTime = -1)
	{
		SetColor(normalColor, fadeTime);
	}
	
	public override float GetImageWidth()
	{
		return imageWidth;
	}
	
	protected override float GetImageHeight()
	{
		return imageHeight;
	}
	
	public Vector3 GetVertAtIndex(int index)
	{
		return vertices[vertIndex + index];
	}
	
	/// <summary>
	/// Unlike HUDElement, the screen rectangle is first set from the incoming corners, so a dragged
	/// position keeps the current size; no cutoffs are applied.
	/// </summary>
	protected override void SetPosition(Vector3 tl, Vector3 tr, Vector3 bl, Vector3 br)
	{
		if(!hidden && !hudManager.allHidden)
		{
			screenTL = tl;
			screenBR = br;
			screenPositionsSet = true;
			
			if(draggedScreenPositiony != -1)
			{
				tl.y = draggedScreenPositiony + (screenTL - screenBR).y * 0.5f;
				tr.y = draggedScreenPositiony + (screenTL - screenBR).y * 0.5f;
				
				bl.y = draggedScreenPositiony - (screenTL - screenBR).y * 0.5f;
				br.y = draggedScreenPositiony - (screenTL - screenBR).y * 0.5f;
			}
			
			if (draggedScreenPositionx != -1)
			{
				tl.x = draggedScreenPositionx - (screenBR - screenTL).x * 0.5f;
				tr.x = draggedScreenPositionx + (screenBR - screenTL).x * 0.5f;
				
				bl.x = draggedScreenPositionx - (screenBR - screenTL).x * 0.5f;
				br.x = draggedScreenPositionx + (screenBR - screenTL).x * 0.5f;
			}
			
			
			Vector2 distFromPivot = (offset - pivotOffset + rollingOffset + m_TransitionOffset) * HUDManager.DPIScale();
			Vector3 v3DistFromPivot = distFromPivot;
			
			if(ignoreCanvasRotation)
			{
				tl -= v3DistFromPivot;
				tr -= v3DistFromPivot;
				bl -= v3DistFromPivot;
				br -= v3DistFromPivot;
			}
			
			HUDManager.ApplyCanvas(ref tl, ignoreCanvasRotation);
			HUDManager.ApplyCanvas(ref tr, ignoreCanvasRotation);
			HUDManager.ApplyCanvas(ref bl, ignoreCanvasRotation);
			HUDManager.ApplyCanvas(ref br, ignoreCanvasRotation);
			
			if(ignoreCanvasRotation)
			{
				tl += v3DistFromPivot;
				tr += v3DistFromPivot;
				bl += v3DistFromPivot;
				br += v3DistFromPivot;
			}
			
			screenTL = tl;
			screenBR = br;
			
			vertices[0] = hudManager.HUDCamera.ScreenToWorldPoint(tl);
			vertices[1] = hudManager.HUDCamera.ScreenToWorldPoint(bl);
			vertices[2] = hudManager.HUDCamera.ScreenToWorldPoint(br);
			vertices[3] = hudManager.HUDCamera.ScreenToWorldPoint(tr);
			
			if(snapToElement && elementSnappedTo != null)
				DoSnapToElement(vertices);
		}
		else
		{
			screenTL = Vector2.zero;
			screenBR = Vector2.zero;
		}
		
		// The mesh is rebuilt on every call, hidden or not.
		mesh.vertices 	= 	vertices;		
		mesh.uv 		= 	uvs;		
		mesh.triangles	=	indices;
		mesh.colors 	= 	colors;
		mesh.RecalculateBounds();
	}
	
	/// <summary>
	/// Releases the mesh and the texture, then leaves the rest to the base Destroy.
	/// </summary>
	public void ClearMeshAndTexture()
	{
		Destroy(mesh);
		mesh = null;
		
		Destroy(renderer.material.mainTexture);
		renderer.material.mainTexture = null;
		base.Destroy();
	}
	
	public override void Destroy()
	{
		Destroy(renderer.material.mainTexture);
		renderer.material.mainTexture = null;
		
		Destroy (renderer.material);
		renderer.material = null;
		
		Destroy(mesh);
		mesh = null;
		
		Destroy(gameObject);
		
		Destroy(renderer);
	}
}
