/*
 * Combined view of all active inputs for one frame. The gesture system resets it, adds each active
 * input's index, sums their positions and distances, then calls CalculateCollectiveData to average
 * them. Gestures read it through IGSInput, where GetInput(n) resolves the n-th active input
 * through the system.
 */
using UnityEngine;

public class GSInputState : IGSInput
{
	private Vector2 position = Vector2.zero;
	private Vector2 lastPosition = Vector2.zero;
	private bool allMoved;
	private float distanceFromStart;
	private GSInput oldestInput;
	private int count;
	private int[] inputMap;

	public GSInputState(int maxInputs)
	{
		// Slot n holds the system index of the n-th active input added this frame, or -1 when
		// empty.
		inputMap = new int[maxInputs];
		Reset();
	}

	public Vector2 Position
	{
		get { return position; }
		set { position = value;}
	}

	public Vector2 LastPosition {
		get {
			return lastPosition;
		}
		set {
			lastPosition = value;
		}
	}

	public float DistFromStart
	{
		get { return distanceFromStart; }
		set { distanceFromStart = value; }
	}

	public GSInput OldestInput
	{
		get { return oldestInput; }
		set { oldestInput = value; }
	}

	public int Count { get { return count; }}

	public bool AllMoved
	{
		get { return allMoved; }
		set { allMoved = value; }
	}

	public GSInput GetInput(int id)
	{
		// An id past the end of the map returns null rather than throwing.
		return id < inputMap.Length ? GestureSystem.Instance.GetInput(inputMap[id]) : null;
	}

	public int GetFingerIDFromMap(int id)
	{
		return inputMap[id];
	}

	public void CalculateCollectiveData()
	{
		//if more than one input exists then we need to create an averaged
		if (count < 2)
		{
			return;
		}

		// With one input the sums already equal its values; with two inputs at (0,0) and (10,4),
		// the summed (10,4) becomes (5,2).
		position /= (float)count;
		lastPosition /= (float)count;
		distanceFromStart /= count;
	}

	public bool Expired(float expiryTime)
	{
		// Expires when the tracked oldest input began more than expiryTime seconds ago; returns
		// false when there is no input.
		return OldestInput != null && (Time.time - OldestInput.StartTime) > expiryTime;
	}

	public bool HasLostInputLock(int[] ids)
	{
		// Returns true as soon as any value in ids is missing from the map; an empty ids array
		// returns false.
		for (int i = 0; i < ids.Length; i++)
		{
			bool isValid = false;
			for (int j = 0; j < inputMap.Length; j++)
			{
				if(inputMap[j] == ids[i]) 
				{
					isValid = true;
					break;
				}
			}
			
			if (!isValid)
			{
				return true;
			}
		}
		
		return false;
	}

	public void AddInput(int index)
	{
		// Adding more than maxInputs entries before Reset runs past the array and throws
		// IndexOutOfRangeException.
		inputMap[count++] = index;
	}

	public void Reset()
	{
		position = GSHelpers.zeroV3;
		lastPosition = GSHelpers.zeroV3;
		distanceFromStart = 0;
		oldestInput = null;
		count = 0;
		// AllMoved starts true so the system can clear it when any active input has not moved.
		AllMoved = true;

		for (int i = 0; i < inputMap.Length; i++)
		{
			inputMap[i] = -1;
		}
	}
}
