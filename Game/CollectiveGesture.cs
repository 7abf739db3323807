/*
 * Abstract gesture base that adds position, start position and delta fields but defines no
 * behaviour.
 */
using UnityEngine;

public abstract class CollectiveGesture : Gesture {
	public Vector2 Position;
    protected Vector2 startPosition;
    public Vector2 DeltaPosition;
}
