using UnityEngine;

/// <summary>
/// Maps Unity touches onto slots indexed by fingerId, with up to 16 slots.
/// </summary>
public class TouchGestureSystem : GestureSystem
{
    public GSGestures gestures;
    public override GSGestures Gestures
    {
        get { return gestures; }
    }

    int maxInputs = 16;
    public override int MaxInputs
    {
        get { return maxInputs; }
    }

    /// <summary>
    /// Records the highest number of active inputs seen so far; it only grows and is shared by
    /// every instance.
    /// </summary>
    static int s_nMaxSimultaneousInputs = 0;
    public override int MaxSimultaneousTaps
    {
        get { return s_nMaxSimultaneousInputs; }
    }

    private static void TrackInput(int nId, Vector2 vPos, InputPhase phase)
    {
    }

    public static void DisplayTrackedInputs()
    {
    }

    void UpdateInputMap()
    {
        // Counts the touches left to match, less one; a value of -1 means there are none left.
        int activeInputCount = Input.touchCount - 1;
        int curActive = 0;

        // down the index because if we have 3 fingers on screen they have indexes 0,1 and 2
        for (int index = maxInputs - 1; index > -1; --index)
        {
            GSInput input = inputs[index];
            // This counts phases set on the previous frame, before this frame's update.
            if (input.IsActive)
            {
                curActive++;
            }
            bool matched = false;
            if (activeInputCount > -1)
            {
                for (int t = 0; t < Input.touchCount; ++t)
                {
                    Touch touch = Input.GetTouch(t);

                    // A touch whose fingerId does not equal this slot is left for another slot; if no
                    // slot matches, the touch is never applied.
                    if (touch.fingerId == index)
                    {
                        input.Id = index;
                        input.SetPosition(touch.position);
                        input.SetPhase(GetMappedPhase(touch.phase));
                        activeInputCount--;
                        matched = true;
                        break;
                    }
                }
            }
            if (matched)
            {
                continue;
            }
            // A slot with no matching touch goes straight to NONE, so the frame only shows ENDED
            // if Unity reported it.
            input.SetPhase(InputPhase.NONE);
        }

        if (curActive > s_nMaxSimultaneousInputs)
            s_nMaxSimultaneousInputs = curActive;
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
