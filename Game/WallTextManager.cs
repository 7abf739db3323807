/*
 * Builds four wall holders a quarter turn apart, each half a wall width from the centre, and on
 * each one builds and frees a copy of the countdown and of the banner. UpdateEndTime, called
 * repeatedly, drives both, and Init must come first because both builders attach to walls. After
 * each build, ApplyLook reapplies the stored shader and alpha to every WallTextMesh child.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Text on the four walls round the cube: the projected-end-time countdown and, above it, the
/// cube's wall text as a banner scrolling inside its quad. Both start at scrollHeight.
/// </summary>
public class WallTextManager : MonoBehaviour
{
	public static WallTextManager Me;
	
	// Fraction of the wall height at which the text's bottom edge sits.
	public float scrollHeight;
	public float wallPadding = 10.0f;
	
	[HideInInspector]
	public bool m_bInitedPet = false;
	[HideInInspector]
	public bool m_bInitedString = false;
	[HideInInspector]
	public string m_currentString = string.Empty;
	
	// The same walls as WallTwitterManager's.
	const float c_wallWidth = 250.0f;
	const float c_wallHeight = 150.0f;
	/// <summary>
	/// Walls span -125 to 125 across, and both the clipping and the text's left edge are measured
	/// from here.
	/// </summary>
	const float c_wallLeft = -c_wallWidth * 0.5f;
	const float c_stringOffset = 24.0f;	// banner bottom above the timer bottom
	const int c_numTimerQuads = 12;
	const int c_fontSize = 32;
	const float c_scrollRate = 0.05f;
	
	Transform[] walls = new Transform[4];
	WallTextObject[] pets = new WallTextObject[4];
	WallTextStringObject[] strings = new WallTextStringObject[4];
	Texture stringTexture;
	Shader shader;
	float alpha = 1.0f;
	
	public void Init(CubeDataManager cubeDataManager, ViewData viewData)
	{
		Me = this;
		for(int i = 0; i < walls.Length; ++i)
		{
			walls[i] = NewChild(transform);
			walls[i].localRotation = Quaternion.Euler(0, 90 * i, 0);
			// Rotating the forward offset by the wall's own rotation places wall i=0 at (0,0,125)
			// and i=1 at (125,0,0), since a 90° yaw turns +z into +x.
			walls[i].localPosition = walls[i].localRotation * new Vector3(0, 0, c_wallWidth * 0.5f);
		}
	}
	
	public void UpdateEndTime(string wallText, bool display, uint d, uint h, uint m, uint s)
	{
		// Only a change of display builds or frees the countdown, so repeated calls with the same
		// flag keep the existing objects.
		if(display && !m_bInitedPet)
			InitPet();
		else if(!display && m_bInitedPet)
			DeallocPet();
		
		if(m_bInitedPet)
		{
			SetUnit(WallTextObject.TimerUnit.Days, d);
			SetUnit(WallTextObject.TimerUnit.Hours, h);
			SetUnit(WallTextObject.TimerUnit.Minutes, m);
			SetUnit(WallTextObject.TimerUnit.Seconds, s);
		}
		
		// An unchanged text keeps its banner objects; a null or empty text frees the banner and
		// builds none.
		if(wallText != m_currentString)
		{
			if(m_bInitedString)
				DeallocString();
			m_currentString = wallText;
			if(!string.IsNullOrEmpty(wallText))
				InitString(wallText);
		}
	}
	
	public void DeallocPet()
	{
		foreach(WallTextObject pet in pets)
		{
			// Unity's Destroy is deferred to the end of the frame, so these objects still exist if
			// ApplyLook runs later in the same frame.
			pet.Destroy();
			Destroy(pet.gameObject);
		}
		m_bInitedPet = false;
	}
	
	public void DeallocString()
	{
		foreach(WallTextStringObject str in strings)
		{
			// Reading renderer.material gave each quad its own material instance, so it is freed
			// here; the shared texture is freed once below.
			Destroy(str.textMesh.renderer.material);
			Destroy(str.gameObject);
		}
		Destroy(stringTexture);
		m_bInitedString = false;
	}
	
	// Shader and alpha also hold for text made later.
	public void SetShader(Shader newShader)
	{
		shader = newShader;
		ApplyLook();
	}
	
	public void SetAlpha(float newAlpha)
	{
		alpha = newAlpha;
		ApplyLook();
	}
	
	public float GetMaxTextHeight()
	{
		if(m_bInitedString)
			return c_stringOffset + strings[0].GetMaxTextHeight();
		return m_bInitedPet ? pets[0].GetMaxTextHeight() : 0.0f;
	}
	
	float TextBottom()
	{
		// Maps scrollHeight 0..1 onto -75..75: 0.5 gives 0, the wall's centre, and 0.8 gives 45.
		return (scrollHeight - 0.5f) * c_wallHeight;
	}
	
	void SetUnit(WallTextObject.TimerUnit unit, uint value)
	{
		// Clamped to two digits: 123 becomes 99, and 42 is sent as ones digit 2 and tens digit 4.
		value = System.Math.Min(value, 99u);
		foreach(WallTextObject pet in pets)
			pet.SetTimeForUnit(unit, (int)(value % 10), (int)(value / 10));
	}
	
	void InitPet()
	{
		for(int i = 0; i < pets.Length; ++i)
		{
			// WallTextObject takes its quads from its children, in this order.
			Transform holder = NewChild(walls[i]);
			for(int j = 0; j < c_numTimerQuads; ++j)
				NewChild(holder).gameObject.AddComponent<WallTextMesh>();
			
			pets[i] = holder.gameObject.AddComponent<WallTextObject>();
			pets[i].Init();
			pets[i].UpdateQuads();
			pets[i].SetBlPosition(new Vector3(c_wallLeft + wallPadding, TextBottom(), 0));
			pets[i].InitClipping(c_wallLeft + wallPadding, c_wallLeft, -c_wallLeft, wallPadding);
		}
		m_bInitedPet = true;
		ApplyLook();
	}
	
	void InitString(string text)
	{
		KeyValuePair<Texture, Vector2> textureAndDims = TextureFromTextCreator.GetTextureAndDimensions(text, SysFont.Alignment.Left, false, c_fontSize);
		stringTexture = textureAndDims.Key;
		// Repeat lets the scroller wrap the text round inside its quad.
		stringTexture.wrapMode = TextureWrapMode.Repeat;
		
		for(int i = 0; i < strings.Length; ++i)
		{
			Transform holder = NewChild(walls[i]);
			GameObject quad = NewChild(holder).gameObject;
			quad.AddComponent<WallTextMesh>();
			quad.AddComponent<SurfaceTextScroller>().Init(c_scrollRate);
			
			strings[i] = holder.gameObject.AddComponent<WallTextStringObject>();
			strings[i].Init();
			strings[i].SetString(textureAndDims, c_wallLeft, -c_wallLeft, wallPadding, 1.0f);
			// The banner sits 24 units above the countdown's bottom, whether or not a countdown is
			// shown.
			strings[i].SetBlPosition(new Vector3(c_wallLeft + wallPadding, TextBottom() + c_stringOffset, 0));
			strings[i].InitClipping(c_wallLeft + wallPadding, c_wallLeft, -c_wallLeft, wallPadding);
		}
		m_bInitedString = true;
		ApplyLook();
	}
	
	void ApplyLook()
	{
		foreach(WallTextMesh wtm in GetComponentsInChildren<WallTextMesh>())
		{
			// Quads freed this frame may have lost their material already.
			Material mat = wtm.renderer.material;
			if(mat == null)
				continue;
			if(shader != null)
				mat.shader = shader;
			Color c = mat.color;
			c.a = alpha;
			mat.color = c;
		}
	}
	
	static Transform NewChild(Transform parent)
	{
		Transform child = new GameObject().transform;
		child.parent = parent;
		child.localPosition = Vector3.zero;
		child.localRotation = Quaternion.identity;
		child.localScale = Vector3.one;
		return child;
	}
}
