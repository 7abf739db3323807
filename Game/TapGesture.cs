/*
 * Recognises a single-input tap. Processing records the position and input id, then fails if the
 * input is held MaxDownTime or longer, strays beyond StrayDistanceAllowed or is joined by a second
 * input. The static OnTap is raised when the input lifts. Subclasses can override StartProcessing
 * and IsFingerDownTapType to fire at a different moment and to flag the tap type.
 */
using UnityEngine;

public class TapGesture : Gesture
{
    public override bool InputsProcessedSeperately
    {
        get { return ProcessInputsSeperately; }
    }

    protected int id = 0;

    protected Vector3 startPosition;


    public float StrayDistanceAllowed = 1;
    public float MaxDownTime = 1;

    public bool ProcessInputsSeperately = false;

    public override int RequiredInputs
    {
        get { return 1; }
    }

    public override float ExpiryTime
    {
        // 200 ms expressed in seconds, 0.2.
        get { return 200 / 1000f; }
    }

    public override Gesture.ResetType ResetAction
    {
        get { return Gesture.ResetType.END; }
    }

    public delegate void TapGestureDelegate(int id, Vector2 position, bool fingerDownTap);

    public void RaiseOnTap()
    {
        if (OnTap != null)
        {
            // startPosition was stored from a Vector2, so converting it back here loses nothing.
            OnTap(id, startPosition, IsFingerDownTapType());
        }
    }

    protected virtual bool IsFingerDownTapType()
    {
        return false;
    }

    public static event TapGestureDelegate OnTap;

    protected override void StartProcessing(IGSInput inputState)
    {
        startPosition = inputState.Position;
        id = inputState.GetInput(0).Id;
    }

    protected override State OnProcessing(IGSInput inputState)
    {
        if (inputState.Count != RequiredInputs)
        {
            if (inputState.Count > RequiredInputs)
            {
                return State.FAILED;
            }

            // The tap is reported on release, before the gesture returns ENDED.
            RaiseOnTap();
            // the required inputs is one so if less than that it must be zero
            return State.ENDED;
        }

        if ((Time.time - startTime) >= MaxDownTime)
        {
            return State.FAILED;
        }

        if(inputState.DistFromStart > StrayDistanceAllowed)
        {
            return State.FAILED;
        }

        return State.PROCESSING;
    }
}
