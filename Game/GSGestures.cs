/*
 * Holds the gesture prefabs that the gesture system instantiates when it initialises.
 */
using UnityEngine;

public class GSGestures : MonoBehaviour {
	public Gesture[] Gestures;
}
