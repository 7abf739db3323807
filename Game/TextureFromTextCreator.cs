/*
 * Renders text to a texture through one shared, hidden SurfaceTextGameObject, created on first use
 * under the GameManager and reused by every later call. Each request forces a new texture, applies
 * the text, alignment, line mode and width, then sets the font size and reads back the texture and
 * its pixel dimensions.
 */
using UnityEngine;
using System.Collections.Generic;

public static class TextureFromTextCreator {
	public static SurfaceTextGameObject surfaceTextGObj;
	
	public static KeyValuePair<Texture, Vector2> GetTextureAndDimensions(
		string text, SysFont.Alignment alignment, bool multiline, int textHeight, int maxWidth = -1, float fracWidthForceEmpty = 0
	) {
		CreateTextTextureObject(text, alignment, multiline, textHeight, maxWidth, fracWidthForceEmpty);
		return new KeyValuePair<Texture, Vector2>(
			surfaceTextGObj.GetTexture(),
			new Vector2(surfaceTextGObj.SysFontText.WidthPixels, surfaceTextGObj.SysFontText.HeightPixels)
		);
	}
	
	// Adds the size of the text itself, which may be smaller than the texture.
	public static void GetTextureAndDimensionsForTextAndTexture(
		string text, SysFont.Alignment alignment, bool multiline, int textHeight,
		out Texture2D texture, out Vector2 textureDims, out Vector2 textDims, int maxWidth = -1
	) {
		KeyValuePair<Texture, Vector2> textureAndDims = GetTextureAndDimensions(text, alignment, multiline, textHeight, maxWidth);
		texture = textureAndDims.Key as Texture2D;
		textureDims = textureAndDims.Value;
		// The text size is read from the same shared object that was just rendered, so it matches
		// the returned texture.
		textDims = new Vector2(surfaceTextGObj.SysFontText.TextWidthPixels, surfaceTextGObj.SysFontText.TextHeightPixels);
	}
	
	static void CreateTextTextureObject(string text, SysFont.Alignment alignment, bool multiline, int textHeight, int maxWidth, float fracWidthForceEmpty = 0) {
		if(surfaceTextGObj == null) {
			surfaceTextGObj = (
				(GameObject)GameObject.Instantiate(GameManager.Me.surfaceTextPrefab)
			).GetComponent<SurfaceTextGameObject>();
			surfaceTextGObj.transform.parent = GameManager.Me.transform;
			surfaceTextGObj.Hide(true);
		}
		
		surfaceTextGObj.ForceCreateNewTexture();
		surfaceTextGObj.Text = text;
		surfaceTextGObj.Alignment = alignment;
		surfaceTextGObj.IsMultiLine = multiline;
		// A maxWidth of -1 means a 2048 pixel limit.
		if(maxWidth != -1) {
			surfaceTextGObj.MaxWidth = maxWidth;
		} else {
			surfaceTextGObj.MaxWidth = 2048;
		}
		
		if(fracWidthForceEmpty == 0) {
			surfaceTextGObj.FontSize = textHeight;
			surfaceTextGObj.ForceUpdate();
		} else {
			bool found = false;
			int curSize = textHeight;
			// Shrinks the font until at least fracWidthForceEmpty of the texture width is left
			// empty. Each step keeps four fifths of the size, so 40 goes to 32, then 25, then 20.
			// If size 1 still fails, four fifths of it rounds to 0 and the loop ends with size 1
			// applied.
			while(!found && curSize != 0) {
				surfaceTextGObj.FontSize = curSize;
				surfaceTextGObj.ForceUpdate();
				
				float fullWidth = surfaceTextGObj.SysFontText.WidthPixels;
				float stringWidth = surfaceTextGObj.SysFontText.TextWidthPixels;
				if(fullWidth - stringWidth < fracWidthForceEmpty * fullWidth) {
					curSize = (curSize * 4) / 5;
				} else {
					found = true;
				}
			}
		}
	}
}
