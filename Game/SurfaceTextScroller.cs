/*
 * Scrolls a material's texture sideways each frame. The offset is animationRate times the time,
 * wrapped to the range 0 to 1, so a rate of 0.5 repeats every two seconds.
 */
using UnityEngine;

public class SurfaceTextScroller : MonoBehaviour {
	public int materialIndex = 0;
	public float animationRate = 0.5f;
	public string textureName = "_MainTex";
	Vector2 uvOffset = Vector2.zero;
	
	public void Init(float animRate) {
		this.animationRate = animRate;
	}
	
	void LateUpdate() {
		uvOffset.Set(animationRate*Time.time % 1, 0);
		//Assign the offset to the texture.
		if (renderer.enabled == true) {
			renderer.materials[materialIndex].SetTextureOffset(textureName, uvOffset ); 
		}
	}
}
