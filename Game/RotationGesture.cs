/*
 * Recognises a two-input rotation. It starts when exactly two inputs move in roughly opposite
 * directions. It then raises OnBegin and stores the angle of the line between them relative to
 * where they began. On each frame that both inputs move, OnRotate reports the change in that
 * angle. Extra inputs or same-direction movement fail the gesture, and losing an input ends it
 * with OnEnd.
 */
using UnityEngine;

public class RotationGesture : Gesture
{
	#region Events
	public delegate void StateDelegate();
	public static event StateDelegate OnBegin;
	public static event StateDelegate OnEnd;
	public delegate void RotatingDelegate(float rotateAmount);
	public static event RotatingDelegate OnRotate;
	#endregion
	
	private GSInput one;
	private GSInput two;
	/// <summary>
	/// Last angle measured, in degrees, between the start and current separation vectors.
	/// </summary>
	private float angle;
	private float rotateAmount;
	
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
	
	private void RaiseOnBegin()
	{
		if(OnBegin != null)
		{
			OnBegin();
		}
	}
	
	private void RaiseOnRotate()
	{
		if(OnRotate!=null)
		{
			OnRotate(rotateAmount);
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

            // Looser than the pinch test: below -0.7 means the directions are more than about 134
            // degrees apart.
            if (GSHelpers.MoveDirection(one.DeltaPosition.normalized, two.DeltaPosition.normalized) < -0.7f)
			{
				return true;
            }
		}
		
		return false;
	}
	
	protected override void StartProcessing (IGSInput inputState)
	{
		// OnBegin fires before the inputs and the starting angle are captured.
		RaiseOnBegin();
		
		one = inputState.GetInput(0);
        two = inputState.GetInput(1);
		angle = GetAngle ();
	}
	
	protected override State OnProcessing(IGSInput inputState)
	{
		if(inputState.Count != RequiredInputs)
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

		// Unlike PinchGesture, same-direction movement fails the gesture without raising OnEnd.
		if (dir > 0)
		{
			return State.FAILED;
		}
		
		var newAngle = GetAngle ();
		// Previous minus new, so a counterclockwise turn from 10 to 25 degrees reports -15.
		rotateAmount = angle - newAngle;
		angle = newAngle;
		RaiseOnRotate();
		return State.PROCESSING;
	}
	
	#endregion

	private float GetAngle()
	{
		// Uses each input's own StartPosition from when it began, not its position when the
		// rotation started.
		Vector2 startVector = one.StartPosition - two.StartPosition;
		Vector2 curVector = one.Position - two.Position;

        return GSHelpers.GetSignedAngleInDeg(startVector.normalized, curVector.normalized);
	}
}
