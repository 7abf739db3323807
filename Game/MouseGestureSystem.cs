/*
 * Feeds mouse buttons into the base gesture system, one slot per button index, all sharing the
 * cursor position. Update refreshes the slots before calling the base Update, so the
 * starting-input scan sees this frame's phases.
 */
using UnityEngine;

public class MouseGestureSystem : GestureSystem
{
    public GSGestures gestures;
    public override GSGestures Gestures
    {
        get { return gestures; }
    }

    /// <summary>
    /// One slot for each mouse button Unity reports as 0, 1 and 2.
    /// </summary>
    int maxInputs = 3;
    public override int MaxInputs
    {
        get { return maxInputs; }
    }

    public override int MaxSimultaneousTaps
    {
        get { return 1; }    // Inaccurate for multi-touch unfortunately because UnityEngine.
    }

    void UpdateInputMap()
    {
        for (int i = 0; i < MaxInputs; i++)
        {
            GSInput input = inputs[i];
            input.Id = i;
            // Every slot gets the cursor position each frame, even while its button is up. The
            // position is set before the phase, so SetPosition's new-press test reads the previous
            // frame's phase.
            input.SetPosition(Input.mousePosition);

            // A held button counts as MOVED only if the cursor moved more than about 0.32 pixels
            // since the last position (squared distance 0.1); otherwise it counts as STATIONARY.
            if ( Input.GetMouseButtonDown(i) )
            {
                input.SetPhase( InputPhase.BEGAN );
            }
            else if (Input.GetMouseButton(i))
            {
                float sqrDist = (input.Position - input.LastPosition).sqrMagnitude;
            if (sqrDist > 0.1f )
                {
                    input.SetPhase( InputPhase.MOVED );
                }
                else
                {
                    input.SetPhase( InputPhase.STATIONARY );
                }
            }
            else if (Input.GetMouseButtonUp(i))
            {
                input.SetPhase( InputPhase.ENDED );
            }
            else
            {
                input.SetPhase( InputPhase.NONE );
            }
        }
    }


    InputPhase GetMappedPhase(TouchPhase phase)
    {
        switch (phase)
        {
            case TouchPhase.Began:
                return InputPhase.BEGAN;
            case TouchPhase.Moved:
                return InputPhase.MOVED;
            case TouchPhase.Stationary:
                return InputPhase.STATIONARY;
            case TouchPhase.Ended:
                return InputPhase.ENDED;
           default:
                return InputPhase.NONE;
        }
    }

    protected override void Update()
    {
        UpdateInputMap();
        base.Update();

    }
}
