/*
 * Builds a 16 by 16 white texture and wraps it in an independent HUD element sized four times the
 * screen and drawn at render queue 4001, starting hidden. Each frame it advances GameManager's
 * whiteout, then shows the overlay at that alpha, or hides it when the alpha is at most 0.001.
 */
using System;
using UnityEngine;

public class WhiteoutManager : MonoBehaviour
{
	private Texture2D g_White;

	private HUDElementIndependent whiteoutHudElem;

	private GameObject gObjWhiteout;

	private void Start()
	{
		this.g_White = new Texture2D(16, 16);
		for (int i = 0; i < 16; i++)
		{
			for (int j = 0; j < 16; j++)
			{
				this.g_White.SetPixel(j, i, Color.white);
			}
		}
		this.g_White.filterMode = FilterMode.Point;
		this.g_White.wrapMode = TextureWrapMode.Clamp;
		// Apply(true, true) uploads the texture with mipmaps and drops the CPU copy, so its pixels
		// cannot be changed afterwards.
		this.g_White.Apply(true, true);
		if (this.gObjWhiteout == null)
		{
			this.gObjWhiteout = (GameObject)UnityEngine.Object.Instantiate(HUDManager.Me.hudIndependentPrefab);
			this.gObjWhiteout.transform.parent = HUDManager.Me.transform;
			this.gObjWhiteout.renderer.material.renderQueue = 4001;
		}
		this.whiteoutHudElem = this.gObjWhiteout.GetComponent<HUDElementIndependent>();
		this.whiteoutHudElem.InitWithImage(HUDManager.Me, this.g_White, Screen.width * 4, Screen.height * 4);
		this.whiteoutHudElem.IgnoreBaseAlpha = true;
		HUDManager.Me.AddIndependentElement(this.whiteoutHudElem, this.gObjWhiteout);
		this.whiteoutHudElem.Hidden = true;
	}

	private void Update()
	{
		GameManager.UpdateWhiteout();
		float alpha = GameManager.WhiteoutAlpha();
		// A near-zero alpha hides the element instead of drawing an invisible full-screen overlay.
		if (alpha > 0.001f)
		{
			this.whiteoutHudElem.Hidden = false;
			this.whiteoutHudElem.SetNormalColor(new Color(1f, 1f, 1f, alpha), -1f);
		}
		else
		{
			this.whiteoutHudElem.Hidden = true;
		}
	}
}
