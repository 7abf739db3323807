/*
 * Shows one cell from HUDElement.uvData on a standalone mesh that uses the HUDManager's own
 * texture; the cell can be swapped but not rolled.
 */
using UnityEngine;

public class HUDElementIndependentSpriteSheet : HUDElementIndependent, ISpriteSheetHudElement 
{
	private HUDElement.ImageType type;
	
	private float blxuvFac = 0.0f;
	private float blyuvFac = 0.0f;
	private float trxuvFac = 1.0f;
	private float tryuvFac = 1.0f;
	
	public HUDElement.ImageType Type
	{
		get { return type; }
	}
	
	public void InitWithType(HUDManager hudManager, HUDElement.ImageType type)
	{
		// ChangeType returns early for Zero, which is the type field's default, so CalculateUVs is
		// called explicitly. The element size is then recomputed from the nominal cell size
		// instead of the whole-texture size set by InitWithImage.
		InitWithImage(hudManager, hudManager.GetComponent<Renderer>().material.mainTexture);
		
		ChangeType(type);
		CalculateUVs();
		UpdateVertexPositions();
		
		elementWidth = sizeWidth * GetImageWidth() * HUDManager.DPIScale();
		elementHeight = sizeHeight * GetImageHeight() * HUDManager.DPIScale();
	}
	
	public void SetUvFactors(float blxuvFac, float blyuvFac, float trxuvFac, float tryuvFac)
	{
		this.blxuvFac = blxuvFac;
		this.blyuvFac = blyuvFac;
		this.trxuvFac = trxuvFac;
		this.tryuvFac = tryuvFac;
	}
	
	public virtual void ChangeType(HUDElement.ImageType type)
	{	
		if(this.type == type)
			return;
		
		this.type = type;
		
		CalculateUVs();
		UpdateVertexPositions();
	}
	
	public override float GetImageWidth()
	{
		return HUDElement.uvMapAvergeWidth;
	}
	
	protected override float GetImageHeight()
	{
		return HUDElement.uvMapAvergeWidth;
	}
	
	public void CalculateUVs()
	{
		HUDElement.uvMap map = HUDElement.uvData[(int)type];
		
		float tlx = (map.x + map.width * blxuvFac) / hudManager.textureWidth;
		float tly = 1.0f - (map.y + map.height * blyuvFac) / hudManager.textureHeight;
		
		float brx = (map.x + map.width * trxuvFac) / hudManager.textureWidth;
		float bry = 1.0f - (map.y + map.height * tryuvFac) / hudManager.textureHeight;
		
		uvs[vertIndex + 0] = new Vector2(tlx, tly);
		uvs[vertIndex + 1] = new Vector2(tlx, bry);
		uvs[vertIndex + 2] = new Vector2(brx, bry);
		uvs[vertIndex + 3] = new Vector2(brx, tly);		
		
		mesh.RecalculateBounds();
	}
	

	
	/// <summary>
	/// Switches at once with no animation; runningTime, spinUp and maxDigit are not used.
	/// </summary>
	public void ChangeTypeRolling(HUDElement.ImageType targetType, float runningTime, bool spinUp, int maxDigit = 9)
	{	
		ChangeType(targetType);
	}
	
	
	
	
	
	/// <summary>
	/// mainTexture is not destroyed, since it is the HUDManager's texture passed in by
	/// InitWithType.
	/// </summary>
	public override void Destroy()
	{
		Destroy (renderer.material);
		renderer.material = null;
		
		Destroy(mesh);
		mesh = null;
		
		Destroy(gameObject);
		
		Destroy(renderer);
	}
}
