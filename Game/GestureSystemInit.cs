/*
 * Creates the gesture system from a prefab on Awake when none exists, then removes its own game
 * object.
 */
using UnityEngine;

public class GestureSystemInit : MonoBehaviour {
	public GestureSystem iOSGestureSystem;

	// Use this for initialization
	void Awake () {
		// If a system already exists or no prefab is set, this object stays.
		if(iOSGestureSystem && GestureSystem.Instance == null)
		{
			var instance = Instantiate(iOSGestureSystem) as GestureSystem;
			instance.name = "GestureSystem";
			Destroy(this.gameObject);
		}
	}
}
