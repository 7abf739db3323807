/*
 * Wraps a prefab whose first child carries a SysFontText, forwarding text settings to it and
 * exposing its texture. OnEnable caches the root as the holder, along with the child and its
 * SysFontText. The force methods call OnEnable themselves when nothing is cached yet, so they work
 * before the component is enabled. Update sets the texture's wrap mode to clamp every frame.
 */
using UnityEngine;

public class SurfaceTextGameObject : MonoBehaviour {
	private GameObject holder;
	private SysFontText sysText;
	private GameObject surfaceStringObj;
	
	/// <summary>
	/// These setters go straight to sysText, so OnEnable or a force method must have run first.
	/// </summary>
	public string Text {
		set { this.sysText.Text = value; }
	}
	
	public int FontSize {
		set { this.sysText.FontSize = value; }
	}
	
	public bool IsMultiLine {
		set { this.sysText.IsMultiLine = value; }
	}
	
	public int MaxWidth {
		set { sysText.MaxWidthPixels = value; }
	}
	
	public SysFont.Alignment Alignment {
		set { this.sysText.Alignment = value; }
	}
	
	public SysFontText SysFontText {
		get { return this.sysText; }
	}
	
	public GameObject SurfaceStringObj {
		get { return this.surfaceStringObj;
		}
	}
	
	public void Hide(bool hide) {
		if(this.surfaceStringObj != null) {
			this.surfaceStringObj.renderer.enabled = !hide;
		}
	}
	
	public void SetHolderScale(float scale) {
		if(this.holder != null) {
			// The scale is uniform in x and y with z kept at 1, and only x is compared to skip
			// writing a scale that is already set.
			if(holder.transform.localScale.x != scale) {
				holder.transform.localScale = new Vector3(scale, scale, 1);
			}
		}
	}
	
	public void ForceCreateNewTexture() {
		if(this.sysText != null) {
			this.sysText.ForceNewTextureUpdate();
		} else {
			this.OnEnable();
			this.sysText.ForceNewTextureUpdate();
		}
	}
	
	public void ForceUpdate() {
		if(this.sysText != null) {
			this.sysText.ForceUpdate();
		} else {
			this.OnEnable();
			this.sysText.ForceUpdate();
		}
	}
	
	/// <summary>
	/// Returns null until sysText has been cached.
	/// </summary>
	public Texture GetTexture() {
		if(this.sysText != null) {
			return this.sysText.Texture;
		} else {
			return null;
		}
	}
	
	void OnEnable() {
		this.holder = this.gameObject;
		this.surfaceStringObj = this.gameObject.transform.GetChild(0).gameObject;
		this.sysText = this.surfaceStringObj.GetComponent<SysFontText>();
	}
	
	void OnDestroy() {
		Object.Destroy(this.surfaceStringObj.renderer.material);
		Object.Destroy(this.surfaceStringObj.GetComponentInChildren<SysFontText>());
		Object.Destroy(this.surfaceStringObj);
		Object.Destroy(this.surfaceStringObj.GetComponentInChildren<SurfaceTextGameObject>());
		Object.Destroy(this.holder);
	}

	void Update () {
		// for some reason the default wrapmode is repeat, fix it now
		if(this.surfaceStringObj.renderer != null && this.surfaceStringObj.renderer.material != null && this.surfaceStringObj.renderer.material.mainTexture != null) {
    		this.surfaceStringObj.renderer.material.mainTexture.wrapMode = TextureWrapMode.Clamp;
		}
	}
}
