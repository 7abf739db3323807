/*
 * Tracks one touch or pointer. Its owner feeds it a phase through SetPhase and a position through
 * SetPosition, and the system's per-frame Update runs the handler for the current phase to refresh
 * start data, delta and distance from start. It also implements IGSInput as a one-input view:
 * Count is 1 or 0, GetInput returns itself and the input lock is never lost. A gesture with an
 * input mask can therefore read it like the combined state.
 */
using UnityEngine;

public class GSInput : IGSInput
{
	public int Id = -1;
	public InputPhase Phase;
    public bool IsActive;
    public bool WasActive;
	public float StartTime;
	public Vector2 StartPosition = Vector2.zero;
	private Vector2 position = Vector2.zero;
	private Vector2 lastPosition = Vector2.zero;
	private Vector2 deltaPosition = Vector2.zero;

	public float distFromStart;

	public Vector2 Position { get { return position; } }
	public Vector2 LastPosition { get { return lastPosition; }}
	public float DistFromStart { get { return distFromStart; } }
	public Vector2 DeltaPosition { get { return deltaPosition; } }

	/// <summary>
	/// The setter ignores its value; the property returns this input.
	/// </summary>
	public GSInput OldestInput
	{
		get{ return this; }
		set{}
	}

	public int Count { get { return IsActive ? 1 : 0; } }

	public bool AllMoved { get { return Phase == InputPhase.MOVED; } }

	public int GetFingerIDFromMap(int id)
	{
		return Id;
	}

	public GSInput GetInput(int id)
	{
		return this;
	}

	public bool Expired(float expiryTime)
	{
		// Only an active input can expire, once more than expiryTime seconds have passed since it
		// began.
		return IsActive ? (Time.time - StartTime) > expiryTime : false;
	}

	public bool HasLostInputLock(int[] inputIDs)
	{
		return false;
	}

	public void Update()
	{
		// The handler runs every frame for whichever phase is stored, so BEGAN keeps resetting the
		// start time and position until the phase changes.
		switch(Phase)
		{
			case InputPhase.MOVED:
				OnMoved();
				break;
			case InputPhase.ENDED:
				OnEnded();
				break;
			case InputPhase.BEGAN: 
				OnBegan();
				break;
			case InputPhase.STATIONARY:
				OnStationary();
				break;
			default:
				break;
		}
	}

	public void LateUpdate()
    {
        WasActive = IsActive;
    }

	public void SetPhase (InputPhase nextPhase)
	{
		// An inactive input turns MOVED or STATIONARY into BEGAN and ignores ENDED. An active
		// input ignores BEGAN. NONE is routed through ENDED first, and repeating ENDED or BEGAN is
		// dropped. IsActive changes only in Update, so sending BEGAN and then MOVED before an
		// Update leaves the phase at BEGAN.
		if (Phase != nextPhase)
		{
			if (nextPhase == InputPhase.NONE && Phase != InputPhase.ENDED)
			{
				SetPhase (InputPhase.ENDED);
				return;
			}
			else if(!IsActive)
			{
				switch (nextPhase)
				{
					case InputPhase.ENDED:
						return;
					case InputPhase.MOVED:
					case InputPhase.STATIONARY:
					SetPhase(InputPhase.BEGAN);
					return;
					default:
						break;
				}
			}
			else
			{
				if (nextPhase == InputPhase.BEGAN)
				{
					return;
				}
			}
		}
		else
		{
			if (nextPhase == InputPhase.ENDED || nextPhase == InputPhase.BEGAN)
			{
				return;
			}
		}

		Phase = nextPhase;
	}

	public void SetPosition(Vector2 pos)
	{
		// The previous position is kept so OnMoved can compute the frame delta.
		lastPosition = position;
		position = pos;
	}

 	private void OnStationary()
	{
		deltaPosition = GSHelpers.zeroV2;
	}

	private void OnMoved()
	{
		// Measured from the StartPosition captured in OnBegan.
		distFromStart = Vector2.Distance (StartPosition, position);
		deltaPosition = position - lastPosition;
	}

	private void OnBegan()
	{
		StartTime = Time.time;
		StartPosition = position;
		lastPosition = position;
		deltaPosition = GSHelpers.zeroV2;
		distFromStart = 0f;
		IsActive = true;
	}

	private void OnEnded()
	{
		IsActive = false;
	}
}
