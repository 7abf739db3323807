/*
 * Recognises a press held in place. It records where the press began and which input made it. It
 * raises OnHeld on every frame after HoldLengthRequired seconds, and fails on too much movement,
 * extra inputs or passing MaxHoldLength. Release raises OnEnd.
 */
using UnityEngine;

public class HoldGesture : Gesture
{
    #region Events

    public delegate void HoldGestureDelegate(int id, Vector2 position);

    public static event HoldGestureDelegate OnHeld;
    public static event HoldGestureDelegate OnEnd;
		
    #endregion

    public float MaxStrayDistance = 1.0f;
    public float HoldLengthRequired = 1;
    public float MaxHoldLength = 2;

    protected int id;
    protected Vector3 startPosition;

    /// <summary>
    /// END keeps the gesture ended or failed until every input lifts, so one press yields at most
    /// one hold sequence.
    /// </summary>
    public override ResetType ResetAction
    {
        get { return ResetType.END; }
    }

    #region Raise Events

    private void RaiseOnHeld()
    {
        if(OnHeld != null) 
			OnHeld(id, startPosition);
    }

    private void RaiseOnEnd()
    {
        if(OnEnd != null) 
			OnEnd(id, startPosition);
    }

    #endregion

    #region Base Overrides

    protected override void StartProcessing(IGSInput inputState)
    {
        startPosition = inputState.Position;
        id = inputState.GetInput(0).Id;
    }

    protected override State OnProcessing(IGSInput inputState)
    {
        float holdTime = Time.time - startTime;

        // Releasing raises OnEnd whether or not HoldLengthRequired was reached.
        if (inputState.Count != RequiredInputs)
        {
            if (inputState.Count > RequiredInputs)
            {
                return State.FAILED;
            }

            RaiseOnEnd();
            return State.ENDED;
        }

        // With the defaults, a press held 1.5 s raises OnHeld, and one still down at 2.1 s fails
        // without OnEnd.
        if (inputState.DistFromStart > MaxStrayDistance || holdTime > MaxHoldLength)
        {
            return State.FAILED;
        }
		
        if (holdTime > HoldLengthRequired)
        {
            RaiseOnHeld();
            return State.PROCESSING;
        }

        return State.PROCESSING;
    }

	#endregion
}
