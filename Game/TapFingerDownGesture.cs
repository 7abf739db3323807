using UnityEngine;

/// <summary>
/// Fires the tap as soon as the finger touches down instead of waiting for release.
/// </summary>
public class TapFingerDownGesture : TapGesture 
{
    protected override bool IsFingerDownTapType()
    {
        return true;
    }

    /// <summary>
    /// The tap is raised here at start, so lifting the finger later must not raise it a second
    /// time.
    /// </summary>
    protected override void StartProcessing(IGSInput inputState)
    {
        startPosition = inputState.Position;
        id = inputState.GetInput(0).Id;

        //Immediately fire onTap
        RaiseOnTap();
    }

    protected override Gesture.State OnProcessing(IGSInput inputState)
    {
        // More inputs than one fails the tap; zero inputs ends it quietly because the event has
        // already been sent.
        if (inputState.Count != RequiredInputs)
        {
            if (inputState.Count > RequiredInputs)
            {
                return State.FAILED;
            }

            // the required inputs is one so if less than that it must be zero

            //already fired
            return State.ENDED;
        }

        // The hold-time and stray limits still apply after the event, so they only decide whether
        // the gesture ends or fails.
        if ((Time.time - startTime) >= MaxDownTime)
        {
            return State.FAILED;
        }

        if(inputState.DistFromStart > StrayDistanceAllowed)
        {
            return State.FAILED;
        }

        //we still have our inputs down. continue processing
        return State.PROCESSING;
    }
}
