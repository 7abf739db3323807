/*
 * Defines a device-independent input model for gestures and the base component that owns it. Each
 * GSInput slot tracks one finger or mouse button's phase and its current, previous and starting
 * positions. Subclasses fill the slots each frame, then call the base Update, which records the
 * phase of the first active slot. GSInputState bundles active slots so a gesture can read the
 * first one or test all of them. Start creates the slots and checks that enabled gestures do not
 * need more inputs than the device supports, so it must run before other members are used.
 */
using UnityEngine;
using System.Linq;

#region Input Classes
/// <summary>
/// InputPhase used for a more generic reference to input
/// that is not dependent on TouchPhase.
/// </summary>
[System.Flags]
public enum InputPhase
{
    NONE = 0,
    /// <summary>
    /// Each phase is its own bit, starting from bit 1, so phases can be combined into masks as
    /// SetPosition and UpdateStartingInputType do.
    /// </summary>
    BEGAN = 1 << 1,
    MOVED = 1 << 2,
    STATIONARY = 1 << 3,
    ENDED = 1 << 4,
    CANCELED = 1 << 5
}

public interface IGSInput
{

    InputPhase Phase { get; }
    Vector2 Position { get; }
    float DistFromStart { get; }
    bool Moved { get; }
    bool AllMoved { get; }
    int Count { get; }

    GSInput GetInput(int index);
}

public class GSInputState : IGSInput
{

    GSInput[] inputs;

    public int Count { get { return inputs.Length; } }

    /// <summary>
    /// Single-value properties read only the first input, so a state built from an empty array
    /// throws IndexOutOfRangeException on them.
    /// </summary>
    public InputPhase Phase { get { return inputs[0].Phase; } }
    public Vector2 Position { get { return inputs[0].Position; } }
    public float DistFromStart { get { return inputs[0].DistFromStart; } }

    public bool Moved { get { return inputs[0].Moved; } }
    /// <summary>
    /// All returns true for an empty array.
    /// </summary>
    public bool AllMoved { get { return inputs.All((GSInput input) => input.Moved); } }
    public bool Stationary { get { return inputs[0].Stationary; } }

    public bool Began { get { return inputs[0].Began; } }
    public bool Ended { get { return inputs[0].Ended; } }
    public bool Active { get { return inputs[0].Active; } }

    public GSInputState(GSInput[] argInputs)
    {
        inputs = argInputs;
    }

    public GSInput GetInput(int index)
    {
        // An index outside the array gives null instead of an exception.
        if (index < 0 || index >= inputs.Length)
        {
            return null;
        }

        return inputs[index];
    }
}

public class GSInput : IGSInput
{

    InputPhase oldPhase;
    InputPhase phase;
    Vector2 position;
    Vector2 lastPosition;
    Vector2 startPosition;

    int id;

    public int Id { get { return id; } set { id = value; } }

    public int Count { get { return 1; } }

    public float DistFromStart { get {return Vector2.Distance(position, startPosition); } }
    public InputPhase Phase { get { return phase; } }
    public Vector2 Position { get { return position; } }
    public Vector2 LastPosition { get { return lastPosition; } }

    /// <summary>
    /// IsActive still counts an ENDED input, whereas Active below excludes it.
    /// </summary>
    public bool IsActive { get { return phase != InputPhase.NONE; } }
    public bool Moved { get { return Phase == InputPhase.MOVED; } }
    public bool AllMoved { get { return Moved; } }

    public bool Began { get { return phase == InputPhase.BEGAN; } }
    public bool Ended { get { return phase == InputPhase.ENDED; } }
    public bool Stationary { get { return phase == InputPhase.STATIONARY; } }
    public bool Active { get { return phase != InputPhase.ENDED && phase != InputPhase.NONE; } }

    public void SetId(int id)
    {
        this.id = id;
    }

    public void SetPhase(InputPhase phase)
    {
        this.phase = phase;
    }

    public void SetPosition(Vector2 position)
    {
        // A press counts as new when the previous call saw NONE or ENDED and the stored phase is a
        // down phase; then both the previous and start positions reset, so DistFromStart begins at
        // zero. The test reads whatever phase SetPhase last stored.
        if ((oldPhase == InputPhase.NONE || (oldPhase & InputPhase.ENDED) != 0) &&
            (phase & (InputPhase.BEGAN | InputPhase.MOVED | InputPhase.STATIONARY)) != 0)
        {
            lastPosition = position;
            startPosition = position;
        }
        else if (phase != InputPhase.STATIONARY)
        {
            lastPosition = this.position;
		}

        this.position = position;

        // Saved for the next call's new-press test.
        oldPhase = phase;
	}
		
	public GSInput GetInput(int index)
	{
		if(index != 0)
			return null;
		
		return this;
	}

}
#endregion

public abstract class GestureSystem : MonoBehaviour
{
    /// <summary>
    /// Counts slots from the front up to the first inactive one; with slots 0 and 2 active it
    /// returns 1.
    /// </summary>
    public int NumberOfInputsDown
    {
        get

        {
            for (int index = 0; index < inputs.Length; index++)
            {
                if (inputs[index].IsActive == false)
                    return index;
            }
            return MaxInputs;
        }
    }

    public IGSInput GetInputSystem(int additionalInputs = 0)
    {
        // Returns null when the active count plus the extra inputs requested exceeds MaxInputs;
        // otherwise it returns a new state holding every active slot in index order.
        if (NumberOfInputsDown + additionalInputs <= MaxInputs)
            return new GSInputState(inputs.Where((GSInput input) => input.IsActive).ToArray());

        else
            return null;

    }

    InputPhase startingInput = InputPhase.NONE;

    public abstract GSGestures Gestures { get; }

    public virtual void Start()
    {
        inputs = new GSInput[MaxInputs];
        for (int i = 0; i < MaxInputs; i++)
        {
            inputs[i] = new GSInput();
        }

        ValidateInputSetting();
    }

    public abstract int MaxInputs { get; }
    public abstract int MaxSimultaneousTaps { get; }

    public void ValidateInputSetting()
    {

        int inputsReq = 0;
        // Takes the largest RequiredInputs among enabled gestures. Example: a gesture needing 2
        // with MaxInputs 1 and MaxSimultaneousTaps 1 logs an error and sets requiredInputsInvalid,
        // after which Update returns early.
        for (int i = 0; i < Gestures.Count; i++)
        {
            var g = Gestures[i];
            if (g.enabled)
            {
                inputsReq = Mathf.Max(inputsReq, g.RequiredInputs);
            }
        }

        // If MaxInputs falls short but MaxSimultaneousTaps covers the need, it only warns.
        if (MaxInputs < inputsReq)
        {
            if (MaxSimultaneousTaps < inputsReq)
            {
                Debug.LogError("Max Inputs for Device is less than required for the application\n\nPlease enable multi-touch on the device, and ensure the Gesture System is attached to the AppFolder\n");
                requiredInputsInvalid = true;
                return;
            }

            Debug.LogWarning("The max number of taps on this device is " + MaxInputs +
                             ",\n\nYou may want to reconsider gestures that require " + inputsReq + " inputs");
        }

    }

	public void UpdateStartingInputType ()
	{
        startingInput = InputPhase.NONE;

		// The first slot that is neither NONE nor ENDED decides: BEGAN or STATIONARY give BEGAN,
		// and MOVED or CANCELED give MOVED; later slots are ignored.
		for (int i = 0; i < MaxInputs; ++i)
		{
            if ( inputs[i].Phase != InputPhase.NONE && inputs[i].Phase != InputPhase.ENDED )
            {
                if ( ( inputs[i].Phase & ( InputPhase.BEGAN | InputPhase.STATIONARY ) ) != 0 )
                        startingInput = InputPhase.BEGAN;

                else if ( ( inputs[i].Phase & ( InputPhase.CANCELED | InputPhase.MOVED ) ) != 0 )
                    startingInput = InputPhase.MOVED;
                else
                    startingInput = InputPhase.NONE;
				break;
			}
		}
	}

    protected GSInput[] inputs;

    bool requiredInputsInvalid = false;

    protected virtual void Update()
    {
        // Do some checks to ensure that the default setup is somewhat correct

        if (requiredInputsInvalid)
            return;
		
		UpdateStartingInputType ();

    }
}
