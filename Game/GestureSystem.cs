/*
 * Singleton component that owns all inputs and gesture instances. On enable, the first instance
 * allocates MaxInputs inputs and a combined input state, then instantiates the configured gesture
 * prefabs as its children; any later copy destroys its own game object. Each Update refreshes
 * every input and rebuilds the combined state from the active ones. It then lets each gesture read
 * either that state or its masked input. Subclasses provide the prefab list and the input limits.
 */
using UnityEngine;

public abstract class GestureSystem : MonoBehaviour
{
	public delegate void GestureUpdateDelegate();

	public static event GestureUpdateDelegate PostInputUpdate;

	/// <summary>
	/// Static, so all code shares one input set, which Init replaces.
	/// </summary>
	protected static GSInput[] inputs;
	private static GestureSystem instance;
	private static GSInputState inputState;
    private Gesture[] activeGestures;

	public static GestureSystem Instance
    {
        get { return instance; }
    }

	public static GSInputState InputState
    {
        get { return inputState;}
    }

	protected virtual void OnEnable ()
	{
		// Only the first enabled system initialises; any other destroys its game object.
		if (instance == null) 
		{
			instance = this;
			Init ();
		} 
		else if (instance != this) 
		{
			Destroy (this.gameObject);
		}
	}

    public GSInput GetInput(int index)
    {
        return inputs[index];
    }

	#region Initialization

	/// <summary>
	/// Returns null for a null prefab instead of instantiating.
	/// </summary>
	private T CreateGesture<T>(T item) where T : GestureBase
    {
        if (item == null)
        {
            return null;
        }

        var instance = Instantiate(item) as T;
        instance.transform.parent = GestureSystem.Instance.transform;
        return instance;
    }

	public abstract GSGestures Gestures{ get; }
	public abstract int MaxInputs { get; }
	public abstract int MaxSimultaneousTaps { get; }

    /// <summary>
    /// Gets the size of the array considering gestures that have seperate input handling.
    /// </summary>
    /// <returns>The array size.</returns>
    private int GetArraySize()
    {
        int size = 0;

        for (int i = 0; i < Gestures.Gestures.Length; i++)
        {
            var g = Gestures.Gestures[i];
            // Null entries still count one slot. Example: three prefabs with one processed
            // separately and MaxInputs 5 give 5 + 1 + 1 = 7.
            size += g != null && g.InputsProcessedSeperately ?  MaxInputs : 1;
        }

        return size;
    }

    private Gesture CreateGesture(Gesture g, GSInputMask mask)
    {
        var instance = Instantiate(g) as Gesture;
        instance.transform.parent = GestureSystem.Instance.transform;
        instance.Mask = mask;
        return instance;
    }

    private void CreateGestures()
    {
        // On a later call the existing instances are destroyed and the array is reused, keeping
        // its first size.
        if (activeGestures != null)
        {
            for (int i = 0; i < activeGestures.Length; i++)
            {
                if(activeGestures[i] != null)
                Destroy(activeGestures[i].gameObject);
            }
        }
        else
        {
			activeGestures = new Gesture[GetArraySize()];
        }

        int index = 0;
        foreach (var g in Gestures.Gestures)
        {
            // A null gesture skips its entry, leaving a null slot that Update passes over.
            if(g == null)
                continue;

            // if the gesture needs to be split across multiple inputs
            if (g.InputsProcessedSeperately)
            {
                // instantiate an array for each sep input
                for (int i = 0; i < MaxInputs; i++)
                {
                    // Copy i receives mask i, so it reads only input i.
                    activeGestures[index++] = CreateGesture(g, new GSInputMask(i));
                }
            }
            else
            {
                activeGestures[index++] = CreateGesture(g, null);
            }
        }
    }

	private void Init()
	{
		instance = this;

		// The input array is filled only after the gestures are created; the shown code reads
		// inputs only during Update.
		inputs = new GSInput[MaxInputs];
		inputState = new GSInputState (MaxInputs);

		CreateGestures();

		for (int i = 0; i < MaxInputs; i++)
        {
			inputs[i] = new GSInput();
        }
	}

	#endregion

	#region Frame Update

	protected virtual void Start(){}

	protected virtual void Update()
	{
		UpdateInputs();

		// Gestures update in array order after all inputs are refreshed, and null slots are
		// skipped.
		for (int i = 0; i < activeGestures.Length; i++)
        {
            var g = activeGestures[i];
            if (g != null)
                g.PostInputUpdate();
        }
	}

	private void UpdateInputs()
	{
		// The previous frame's combined position is carried across the reset as LastPosition.
		Vector2 lastPosition = inputState.Position;
		inputState.Reset();
		inputState.LastPosition = lastPosition;

		// call Update() on all inputs
		for (int i = 0; i < MaxInputs; i++)
		{
			var input = inputs[i];
			input.Update();

			// Inputs are added in index order, so slot 0 of the combined state is the lowest
			// active index.
			if (input.IsActive)
			{
				inputState.AddInput(i);
			}
		}

		//Calculate collective inputState
		CalculateCollectiveData();

		//now call LateUpdate();
		for (int i = 0; i < inputs.Length; i++)
		{
			inputs[i].LateUpdate();
		}
	}

	private void CalculateCollectiveData()
	{
		for (int i = 0; i < inputs.Length; i++)
		{
			GSInput input = inputs[i];

			if (input.IsActive)
			{
				// Only sums here; the division into averages happens in
				// inputState.CalculateCollectiveData.
				inputState.Position += input.Position;
				inputState.DistFromStart += input.DistFromStart;

				// Any active input that is not in its MOVED phase clears AllMoved for the frame.
				if (inputState.AllMoved && !input.AllMoved)
				{
					inputState.AllMoved = false;
				}
				
				if (inputState.OldestInput == null || inputState.OldestInput.StartTime < input.StartTime)
				{
					inputState.OldestInput = input;
				}
				
			}
		}
		
		inputState.CalculateCollectiveData();
	}

	#endregion

	#region Multi Platform Operations

	protected void OnApplicationQuit()
	{
		instance = null;
	}

	protected void OnDestroy()
	{
		// Only the registered instance clears the reference, so destroying a duplicate leaves the
		// live system in place.
		if (instance == this)
			instance = null;
	}

	#endregion
}
