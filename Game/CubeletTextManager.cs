/*
 * Shows floating numbers and textures by handing them to pooled displayer components, filling in
 * default fade times, float speeds and starting alphas. Numbers can be shown at a world position
 * or relative to the screen centre, and ShowTextureAndBonus pairs a texture with a bonus number
 * placed beneath it.
 */
using UnityEngine;

public class CubeletTextManager : MonoBehaviour
{
	public static CubeletTextManager Me;
	
	public ViewData viewData;
	
	public float fadeLengthNumber = 1.5f;
	public float fadeLengthScreenCentred = 1f;

	public float floatSpeedWorldNumber = 150f;
	public float floatSpeedScreenCentre = 7f;
				
	public float startingAlphaNumber = 0.7f;
	public float startingAlphaTexture = 0.2f;
	
	private Pool<NumberDisplayer> numberDisplayerPool;
	private Pool<TextureDisplayer> textureDisplayerPool;
	
	public CubeletTextManager()
	{
		// Me is set in the constructor, so it points at the most recently constructed instance,
		// even before OnEnable.
		Me = this;
	}
	
	public void OnEnable()
	{
		// Displayers are created as components on this GameObject; on disposal, each displayer's
		// own Destroy runs before Unity destroys the component. Both pools are recreated on every
		// OnEnable.
		numberDisplayerPool = new Pool<NumberDisplayer>(() => gameObject.AddComponent<NumberDisplayer>(), (floatingDisplayer) => { floatingDisplayer.Destroy(); Destroy(floatingDisplayer); });
		textureDisplayerPool = new Pool<TextureDisplayer>(() => gameObject.AddComponent<TextureDisplayer>(), (floatingDisplayer) => { floatingDisplayer.Destroy(); Destroy(floatingDisplayer); });		
	}
	
	public Pool<NumberDisplayer> HUDNumberDisplayerPool
	{
		get	{ return numberDisplayerPool; }
	}
	
	public Pool<TextureDisplayer> HUDTextureDisplayerPool
	{
		get { return textureDisplayerPool; }
	}
	
	public void ShowNumberAtPosition(Vector3 position, int text, bool xPrefix, bool coinPrefix, bool withFade = true, bool withFloat = true, float fadeTime = -1, float floatSpeed = -1)
	{
		NumberDisplayer displayer = numberDisplayerPool.GetFreeItem();
		// A value of -1 selects the world-number default; any other value is used as given.
		fadeTime = fadeTime == -1 ? fadeLengthNumber : fadeTime;
		floatSpeed = floatSpeed == -1 ? floatSpeedWorldNumber : floatSpeed;
		displayer.ShowNumberAtWorldPosition(this, position, floatSpeed, fadeTime, startingAlphaNumber, text, xPrefix, withFade, withFloat, true);
	}

	public void ShowNumberAtScreenCentre(int text, Vector2 offsetFromCentre, bool xPrefix, bool coinPrefix, bool withFade = true, bool withFloat = true, float fadeTime = -1, float floatSpeed = -1)
	{
		NumberDisplayer displayer = numberDisplayerPool.GetFreeItem();
		// Screen-centred numbers use their own defaults, separate from world-positioned numbers.
		fadeTime = fadeTime == -1 ? fadeLengthScreenCentred : fadeTime;		
		floatSpeed = floatSpeed == -1 ? floatSpeedScreenCentre : floatSpeed;
		displayer.ShowNumberAtScreenPosition(this, offsetFromCentre, text, floatSpeed, fadeTime, startingAlphaNumber, xPrefix, withFade, withFloat, true);
	}
	
	public void ShowTextureAtScreenCentre(Texture2D texture, Vector2 offsetFromCentre, int textureWidth = 0, int textureHeight = 0, bool withFade = true, bool withFloat = true, float fadeTime = -1, float floatSpeed = -1)
	{	
		TextureDisplayer displayer = textureDisplayerPool.GetFreeItem();
		fadeTime = fadeTime == -1 ? fadeLengthScreenCentred : fadeTime;	
		floatSpeed = floatSpeed == -1 ? floatSpeedScreenCentre : floatSpeed;
		displayer.ShowTextureAtScreenPosition(this, offsetFromCentre, texture, floatSpeed, fadeTime, startingAlphaTexture, textureWidth, textureHeight, withFade, withFloat);
	}

	public void ShowTextureAndBonus(
							Texture2D texture,
							int bonus,
							Vector2 textureDimensions,
							Vector2 textDimensions,
							float fadeTime,
							float floatSpeed)
	{
		// The texture is shifted by half the width difference between texture and text; a 300-wide
		// texture with 200-wide text gives an x offset of 50.
		Vector2 textOffset = new Vector2(0.5f * (textureDimensions.x - (float) textDimensions.x), 0);		
		ShowTextureAtScreenCentre(texture, textOffset, (int) textureDimensions.x, (int) textureDimensions.y, true, true, fadeTime, floatSpeed);
		// The bonus sits below the texture at numberDisplayerSize * 64, with the same fade time
		// and float speed so both move together.
		ShowNumberAtScreenCentre(bonus, new Vector2(0, -NumberDisplayer.numberDisplayerSize * 64), false, true, true, true, fadeTime, floatSpeed);	
	}
}
