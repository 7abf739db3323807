/*
 * Floating HUD displayer that shows a texture either pinned to a world position or at a screen
 * position measured from the centre. OnEnable creates one independent HUD element and registers it
 * with the HUD manager. Each Show method loads the texture into that element, configures it, calls
 * the base show, and then sets the alpha from _startingAlpha. Update keeps the element on its
 * position until finished, and FlagAsFree returns the displayer to the text manager's pool.
 */
using System;
using UnityEngine;

public class TextureDisplayer : HUDFloatingDisplayer
{
	private HUDElementIndependent element;

	private Vector3 elementPosition;

	public override IHUDFadeable hUDObjectFade
	{
		get
		{
			return this.element;
		}
	}

	public override IHUDPositionable hUDObjectPos
	{
		get
		{
			return this.element;
		}
	}

	public void OnEnable()
	{
		HUDManager me = HUDManager.Me;
		GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(me.hudIndependentPrefab);
		gameObject.transform.parent = me.transform;
		this.element = gameObject.GetComponent<HUDElementIndependent>();
		this.element.IgnoresInput = true;
		me.AddIndependentElement(this.element, gameObject);
	}

	public void ShowTextureAtWorldPosition(CubeletTextManager textManager, Vector3 position, Texture2D texture, float floatSpeed, float fadeLEngth, float startingAlpha, int textureWidth = 0, int textureHeight = 0, bool withFade = true, bool withFloat = true)
	{
		this.element.renderer.material.mainTexture = texture;
		this.element.renderer.material.shader = ShaderManager.surfaceTextShader;
		this.element.InitWithImage(HUDManager.Me, texture, textureWidth, textureHeight);
		// World mode uses a fixed offset, double size and a bottom-left origin, and ignores canvas
		// rotation.
		this.element.Offset = new Vector2(-10f, -10f);
		this.element.Size = 2f;
		this.element.Origin = HUDElementSuper.OriginPosition.BottomLeft;
		this.element.IgnoreCanvasRotation = true;
		base.ShowAtWorldPosition(textManager, position, floatSpeed, fadeLEngth, startingAlpha, withFade, withFloat);
		this.elementPosition = position;
		Color color = this.element.GetColor();
		color.a = this._startingAlpha;
		this.element.SetNormalColor(color, -1f);
		// Placed once here with true, then placed again every frame in Update with false.
		base.KeepElementAtWorldPosition(this.element, this.elementPosition, true);
	}

	public void ShowTextureAtScreenPosition(CubeletTextManager textManager, Vector2 offsetFromCentre, Texture2D texture, float floatSpeed, float fadeLEngth, float startingAlpha, int textureWidth = 0, int textureHeight = 0, bool withFade = true, bool withFloat = true)
	{
		this.element.renderer.material.mainTexture = texture;
		this.element.renderer.material.shader = ShaderManager.surfaceTextShader;
		this.element.InitWithImage(HUDManager.Me, texture, textureWidth, textureHeight);
		this.element.Size = 1f;
		this.element.IgnoreCanvasRotation = false;
		base.ShowAtScreenPosition(textManager, floatSpeed, fadeLEngth, startingAlpha, withFade, withFloat);
		// Shifts the position left by half the element width divided by DPIScale to centre the
		// texture horizontally; an element 200 wide at scale 2 moves by 50.
		base.SetElementScreenPositionFromCentre(offsetFromCentre - new Vector2((float)this.element.ElementWidth * 0.5f * (1f / HUDManager.DPIScale()), 0f), this.element);
		Color color = this.element.GetColor();
		color.a = this._startingAlpha;
		this.element.SetNormalColor(color, -1f);
	}

	protected override void FlagAsFree()
	{
		this.cubletTextManager.HUDTextureDisplayerPool.FlagFreeItem(this);
	}

	private void Update()
	{
		// Stops updating the position once the display is marked finished.
		if (this.finished)
		{
			return;
		}
		if (base.worldPositioned)
		{
			base.KeepElementAtWorldPosition(this.element, this.elementPosition, false);
		}
		else
		{
			base.KeepNumberAtScreenPosition(this.element);
		}
	}

	public void Destroy()
	{
		if (this.element != null)
		{
			HUDManager.Me.RemoveElement(this.element);
		}
	}
}
