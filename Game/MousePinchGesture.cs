using UnityEngine;

/// <summary>
/// A simple pinch gesture.  This uses the mouse scroll wheel, not touch input.
/// </summary>
public class MousePinchGesture : Gesture
{
	#region Events
	
	public delegate void PinchGestureBeginDelegate (Vector2 position);
	public delegate void PinchGestureStateDelegate ();
	public delegate void PinchGestureDelegate(float pinchAmount);
	
	public static event PinchGestureBeginDelegate OnBegin;
	public static event PinchGestureDelegate OnPinch;
	public static event PinchGestureStateDelegate OnEnd;
	
	#endregion
	
	/// <summary>
	/// The name of the actual axis in unity to pool input from.
	/// </summary>
	private string axis = "Mouse ScrollWheel";
	
	private bool pinching;
	
	/// <summary>
	/// Replaces the whole state machine; runs from the scroll wheel alone and ignores touch input.
	/// </summary>
	public override void OnUpdate (IGSInput inputState)
	{
		float pinch = Input.GetAxis (axis);
		if (Mathf.Abs(pinch) > 0)
		{
			if (!pinching)
			{
				RaiseOnBegin ();
				pinching = true;
			}
			
			// The wheel delta is scaled by 4 before being passed to listeners.
			RaiseOnPinch (pinch * 4);
		}
		else if (pinching)
		{
			pinching = false;
			RaiseOnEnd();	
		}
	}
	
	#region Raise Events
	
	private void RaiseOnPinch(float pinchDelta)
	{
		if (OnPinch != null)
		{
			OnPinch (pinchDelta);
		}
	}
	
	private void RaiseOnBegin()
	{
		if (OnBegin != null)
		{
			OnBegin (Input.mousePosition);
		}
	}
	
	private void RaiseOnEnd()
	{
		if (OnEnd != null)
		{
			OnEnd ();
		}
	}
	
	#endregion
	
	#region Base Overrides
	
	protected override void StartProcessing (IGSInput inputState)
	{
		
	}

	#endregion
}
