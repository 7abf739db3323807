/*
 * Detects a swipe made by the required number of inputs and reports its direction and speed
 * through the static OnSwipeEvent. Processing starts once that many inputs are all moving and
 * records the start position. Each frame it then measures distance and speed from that point,
 * failing on a slow swipe, a disallowed direction or a change of direction. The event fires only
 * when inputs lift so that fewer than required remain, carrying the last direction and velocity.
 */
using UnityEngine;
using System;

public class SwipeGesture : Gesture {

    public float MaxStartStrayDist=1;
    public Direction DirectionToDetect = Direction.ALL;
    public float MinSwipeDistance = 1;
    public float MinVelocity = 1;

    /// <summary>
    /// Bits start at 1 so single directions combine into the VERTICAL, HORIZONTAL and ALL masks
    /// that DirectionToDetect is tested against.
    /// </summary>
    public enum Direction 
    {
        NONE = 0,
        RIGHT = 1 << 1,
        LEFT = 1 << 2,
        UP = 1 << 3,
        DOWN = 1 << 4,
        VERTICAL = UP | DOWN,
        HORIZONTAL = RIGHT | LEFT,
        ALL = UP | DOWN | LEFT | RIGHT
    }

    public delegate void SwipeDelegate(Direction direction, float velocity);

    public static event SwipeDelegate OnSwipeEvent;

    protected override bool ShouldStartProcessing(IGSInput inputState) {
       if (inputState.Count == RequiredInputs && inputState.AllMoved  ) {
                return true;
        }
        return false;
    }

    Vector2 startPosition = Vector2.zero;
	protected override void StartProcessing (IGSInput inputState)
    {
		swipeDirection = Direction.NONE;
		startPosition = inputState.Position;
		velocity = 0;
	}
	
    private Direction swipeDirection;
    private float velocity;
    float allowance = 0.75f;
	protected override State OnProcessing (IGSInput inputState) {

        if (inputState.Count != RequiredInputs)
        {
            if (inputState.Count < RequiredInputs)
            {
                // This fires even if the swipe never passed MinSwipeDistance, in which case it
                // reports direction NONE and velocity 0.
                if (OnSwipeEvent != null)
                {
                    OnSwipeEvent(swipeDirection, velocity);
                }
                return State.ENDED;
            }

            // More inputs than required fails the gesture.
            return State.FAILED;
        }

        var distance = inputState.Position - startPosition;
        var time = Time.time - startTime;
        var distMag = distance.magnitude;
		// Below MinSwipeDistance the gesture waits without judging speed or direction.
		if (distMag < MinSwipeDistance) {
            return State.PROCESSING;
	    }

        // Velocity is distance over time since startTime, so 3 units in 0.5 s gives 6; at zero
        // elapsed time the previous velocity is kept.
        if (time > 0)
            velocity = distMag / time;

        if (velocity < MinVelocity) {
            return State.FAILED;
		}

		var currentDirection = GetDirection (distance.normalized);

        // A direction outside DirectionToDetect fails, but NONE, meaning a diagonal, passes this
        // test.
        if (currentDirection != Direction.NONE && (DirectionToDetect & currentDirection) != currentDirection)
        {
            return State.FAILED;
        }

		// Once a direction is set, any later different one, including NONE, fails the swipe.
		if (swipeDirection != Direction.NONE && currentDirection != swipeDirection) {
            return State.FAILED;  
	    }

		swipeDirection = currentDirection;

		return State.PROCESSING;
	}

    /// <summary>
    /// Tests the unit vector against up, down, right and left in that order. Since .75 is the
    /// cosine of about 41 degrees, a vector within that angle of an axis matches it; (0.6, 0.8) has
    /// dot 0.8 with up and gives UP.
    /// </summary>
    private Direction GetDirection(Vector2 direction) {
       
        if (Vector2.Dot(direction, Vector2.up) >= allowance) {
            return Direction.UP;
        }

        if (Vector2.Dot(direction, -Vector2.up) >= allowance) {
            return Direction.DOWN;
        }

        if (Vector2.Dot(direction, Vector2.right) >= allowance) {
            return Direction.RIGHT;
        }

        if (Vector2.Dot(direction, -Vector2.right) >= allowance) {
            return Direction.LEFT;
        }

        return Direction.NONE;
    }
}
