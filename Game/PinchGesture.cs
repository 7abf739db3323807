/*
 * Recognises a two-input pinch. It starts only when exactly two inputs move in roughly opposite
 * directions, and raises OnBegin at their averaged position. On each frame that both inputs move,
 * OnPinch reports the change in their separation. It ends with OnEnd when a tracked input is
 * released or both start moving the same way.
 */
using System;
using UnityEngine;

public class PinchGesture : Gesture
{
	#region Events

	public delegate void PinchGestureBeginDelegate (Vector2 position);
	public delegate void PinchGestureStateDelegate ();
	public delegate void PinchGestureDelegate(float pinchAmount);

	public static event PinchGestureBeginDelegate OnBegin;
	public static event PinchGestureDelegate OnPinch;
	public static event PinchGestureStateDelegate OnEnd;

	#endregion

	private GSInput one;
	private GSInput two;
	private float pinchDelta;
	
	public override int RequiredInputs
	{
		get { return 2; }
	}

	public override float ExpiryTime
	{
		get{ return 0.2f;}
	}

	public override ResetType ResetAction
	{
		get{ return ResetType.INSTANT; }
	}

	#region Raise Events

	private void RaiseOnBegin(Vector2 position)
	{
		if(OnBegin != null)
		{
			OnBegin(position);
		}
	}

	private void RaiseOnPinch()
	{
		if(OnPinch!=null)
		{
			OnPinch(pinchDelta);
		}
	}

	private void RaiseOnEnd()
	{
		if(OnEnd != null)
		{
			OnEnd();
		}
	}

	#endregion

	#region Base Overrides

	protected override bool ShouldStartProcessing (IGSInput inputState)
	{
		if(RequiredInputs == inputState.Count && inputState.AllMoved)
		{
			one = inputState.GetInput(0);
			two = inputState.GetInput(1);
			
            // A dot below -0.8 between unit deltas means the two directions are more than about
            // 143 degrees apart.
            if (GSHelpers.MoveDirection(one.DeltaPosition.normalized, two.DeltaPosition.normalized) < -0.8f)
            {
               return true;
            }
		}

		return false;
	}
	
	protected override void StartProcessing (IGSInput inputState)
	{
		// Reassigned after ShouldStartProcessing already set them; both read slots 0 and 1 of the
		// combined state.
		one = inputState.GetInput(0);
		two = inputState.GetInput(1);
		pinchDelta = 0;
		
		RaiseOnBegin(inputState.Position);
	}

	protected override State OnProcessing(IGSInput inputState)
	{
		// Either tracked input leaving the active set ends the pinch; only extra inputs make it
		// fail.
		if(!one.IsActive  ||  !two.IsActive || RequiredInputs > inputState.Count)
		{
			if (inputState.Count > RequiredInputs)
			{
				return State.FAILED;
			}

			RaiseOnEnd();
			return State.ENDED;
		}
        
		// if all inputs are not moved just return
		if (!inputState.AllMoved)
		{
			return State.PROCESSING;
		}
        
        var dir = GSHelpers.MoveDirection(one.DeltaPosition.normalized, two.DeltaPosition.normalized);

		// Deltas pointing into the same half-plane end the pinch rather than fail it.
		if (dir > 0)
		{
			RaiseOnEnd();
			return State.ENDED;
		}
		
		// Example: inputs at (0,0) and (10,0) move to (-1,0) and (11,0); the separation goes from
		// 10 to 12, so OnPinch receives 2.
		pinchDelta = GSHelpers.GetDeltaDistanceAppart(one, two);
		RaiseOnPinch();
		
		return State.PROCESSING;
	}
	
	#endregion
}
