/*
 * Abstract gesture base holding arrays of start and current positions per input; defines no
 * behaviour.
 */
using UnityEngine;

public abstract class MultiGesture : Gesture
{
	protected Vector2[] startPositions;
	protected Vector2[] positions;
}
