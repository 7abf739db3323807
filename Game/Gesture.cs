/*
 * Base state machine for gestures, driven once per frame through OnUpdate. Each call first detects
 * inputs appearing, or all of them disappearing, then runs the handler for the current state.
 * WAITING checks for expiry or a start, and PROCESSING defers to the subclass. ENDED and FAILED
 * either return to WAITING at once or hold until the reset chosen by ResetAction. Subclasses
 * supply StartProcessing and usually override ShouldStartProcessing and OnProcessing.
 */
using UnityEngine;

public abstract class Gesture : GestureBase
{
    #region Behaviour Types

	/// <summary>
	/// INSTANT returns to waiting on the update after ending or failing. BEGIN waits until inputs
	/// reappear after there were none. END waits until all inputs are released.
	/// </summary>
	public enum ResetType
	{
		INSTANT,
		BEGIN,
		END
	}

    public delegate void GestureCallback<T>(T sender);

	#endregion

	public bool Disabled;

	/// <summary>
	/// Time.time when processing began, set in OnWaiting just before StartProcessing.
	/// </summary>
	protected float startTime;
	int lastInputCount;
	State state;
	State lastState;
	ResetType resetType;

	#region Gesture State

	protected enum State
	{
		WAITING,
		PROCESSING,
		ENDED,
		FAILED
	}

	#endregion

	#region Gesture Settings

	public virtual int RequiredInputs
	{
		get{ return 1; }
	}

	public virtual float ExpiryTime
	{
		get{ return 0.2f; }
	}

	public virtual ResetType ResetAction
	{
		get{ return ResetType.INSTANT; } 
	}

	#endregion

	protected abstract void StartProcessing(IGSInput inputState);

	protected void Rest()
	{
		state = State.WAITING;
	}

	public virtual bool test
	{
		get{ return true; }
	}

	#region Gesture Update
	
	public override void OnUpdate(IGSInput inputState)
	{
		if(!test)
			return;

		if (Disabled)
		{
			return;
		}

		// Runs before the state switch, so a BEGIN reset puts the gesture back in WAITING and the
		// new touch is evaluated on this same frame.
		EarlyUpdate(inputState.Count);

		switch(state)
		{
			case State.WAITING:
				state = OnWaiting(inputState);
				break;
			case State.PROCESSING:
				state = OnProcessing(inputState);
				break;
			case State.ENDED:
				state = OnEnded();
				break;
			case State.FAILED:
				state = OnFailed();
				break;
			default:
				state = State.FAILED;
				break;
		}

		// Runs after the switch, so a gesture that ended this frame because its inputs lifted can
		// be reset under END on the same frame.
		PostUpdate(inputState.Count);
	}

	#endregion

	#region OnInput State

	protected virtual void OnInputBegan()
	{
		if(ResetAction == ResetType.BEGIN)
		{
			if(state == State.ENDED || state == State.FAILED)
			{
				Rest();
			}
		}
	}

	protected virtual void OnInputEnded()
	{
		if(ResetAction == ResetType.END)
		{
			if(state == State.ENDED || state == State.FAILED)
			{
				Rest();
			}
		}
	}

	protected virtual State OnEnded()
	{
		switch(ResetAction)
		{
			case ResetType.INSTANT:
				return State.WAITING;
			default:
				return State.ENDED;
		}
	}

	protected virtual State OnFailed()
	{
		switch(ResetAction)
		{
			case ResetType.INSTANT:
				return State.WAITING;
			default:
				return State.FAILED;
		}
	}

	private void EarlyUpdate(int inputCount)
	{
		if (lastInputCount == 0 && inputCount > 0)
		{
			OnInputBegan();
		}
	}

	private void PostUpdate(int inputCount)
	{
		// For example, HoldGesture returns ENDED when its input lifts; this check then sees the
		// count drop to zero, and Rest puts it back to WAITING.
		if (lastInputCount > 0 && inputCount == 0)
		{
			OnInputEnded();
		}

		lastInputCount = inputCount;
		lastState = state;
	}

	protected virtual void Reset()
	{
		state = State.WAITING;
	}

	#endregion

	#region Waiting State

	protected virtual State OnWaiting(IGSInput inputState)
	{
		// Holding the wrong input count too long fails: PinchGesture needs 2, so one input held
		// 0.3 s, past its 0.2 s ExpiryTime, fails it.
		if(inputState.Count != RequiredInputs && inputState.Expired(ExpiryTime))
		{
			state = State.FAILED;
			return State.FAILED;
		}

		if(ShouldStartProcessing(inputState))
		{
			startTime = Time.time;
			StartProcessing(inputState);
			return State.PROCESSING;
		}

		return State.WAITING;
	}

	#endregion

	#region Processing State

	protected virtual State OnProcessing(IGSInput inputState)
	{
		// By default, more inputs than required fail the gesture and fewer end it.
		if(inputState.Count != RequiredInputs)
		{
			if(inputState.Count > RequiredInputs)
			{
				return State.FAILED;
			}

			return State.ENDED;
		}

		return State.PROCESSING;
	}

	protected virtual bool ShouldStartProcessing(IGSInput inputState)
	{
		return RequiredInputs == inputState.Count;
	}

	#endregion
}
