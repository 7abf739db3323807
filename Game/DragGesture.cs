/*
 * Recognises a drag and reports it through static events that carry the isForUI flag. Processing
 * starts once enough inputs are down. It locks onto the combined state's first input and raises
 * OnBegin at once. Later frames remap when inputs drop, raise OnBegin again when the drag first
 * passes StartDistance, and raise OnDrag while it moves. The drag finishes with OnEnd or OnFail,
 * depending on how far it travelled.
 */
using System;
using UnityEngine;

public class DragGesture : Gesture
{
	#region Events

	public delegate void DragGestureDelegate (bool isForUI, Vector2 position);
	
	public static event DragGestureDelegate OnBegin;
	public static event DragGestureDelegate OnEnd;
	public static event DragGestureStateDelegate OnFail;
	public static event DragGestureDelegate OnDrag;
	
	public delegate void DragGestureStateDelegate (bool isForUI);

	#endregion
	
	public bool isForUI;
	/// <summary>
	/// Distance the input must travel from its start before drag events fire, and before a release
	/// counts as an end rather than a failure.
	/// </summary>
	public float StartDistance = 20;

	private bool startDistanceOverriden;
	private Vector2 startPosition = Vector2.zero;
	
	/// <summary>
	/// Allocated in Start with one slot, so MapInput records only the first input's Id even when
	/// requiredInput is larger; Start must run before the first MapInput call.
	/// </summary>
	private int[] inputIDMap;
	private int inputCount;
	private int previousInputCount;
	
	private GSInput currentInput;
	public int requiredInput = 1;
	
	/// <summary>
	/// True between StartProcessing and the first OnProcessing call, so crossing StartDistance on
	/// that first frame does not raise a second OnBegin.
	/// </summary>
	private bool lastFrameWasStart;

	public override int RequiredInputs
	{
		get{ return requiredInput; }
	}
	
	public void Start()
	{
		inputIDMap = new int[1];
	}
	
	#region Raise Events
	
	private void RaiseOnBegin(Vector2 position)
	{
		if(OnBegin != null)
		{
			OnBegin(isForUI, position);
		}
	}
	
	private void RaiseOnEnd(Vector2 position)
	{
		if (OnEnd != null)
		{
			OnEnd(isForUI, position);
		}
	}
	
	private void RaiseOnDrag(Vector2 position)
	{
		if (OnDrag != null)
		{
			OnDrag(isForUI, position);
		}
	}

	private void RaiseOnFail()
	{
		if(OnFail != null)
		{
			OnFail(isForUI);
		}
	}
	
	#endregion
	
	#region Base Overrides
	
	protected override bool ShouldStartProcessing (IGSInput inputState)
	{
		return inputState.Count >= RequiredInputs;
	}
	
	protected override void StartProcessing (IGSInput inputState)
	{
		startDistanceOverriden = false;
		
		inputCount = inputState.Count;
		previousInputCount = inputCount;
		
		MapInput (inputState);
		lastFrameWasStart = true;
		
		startPosition = currentInput.Position;
		RaiseOnBegin(currentInput.Position);
	}
	
	private void MapInput(IGSInput inputState)
	{
		currentInput = inputState.GetInput(0);
		inputIDMap[0] = currentInput.Id;
	}
	
	protected override State OnProcessing (IGSInput inputState)
	{
		bool requiresIDRemap = false;
		bool shouldRaiseDrag = true;
		
		// if we have accound for the input count change, then map the new inputs
		if (inputState.Count >= requiredInput && inputState.Count < previousInputCount)
		{
			MapInput(inputState);
			startPosition = currentInput.Position;
			requiresIDRemap = true;
		}
		
		previousInputCount = inputState.Count;
		
		// The first time the threshold is crossed, OnBegin is raised again and this frame's OnDrag
		// is skipped, except on the first processing frame.
		if(startDistanceOverriden == false && inputState.DistFromStart > StartDistance)
		{
			if(!lastFrameWasStart)
			{
				RaiseOnBegin(currentInput.Position);
				shouldRaiseDrag = false;
			}
			startDistanceOverriden = true;
		}
		
		lastFrameWasStart = false;
		
		if(inputState.Count < RequiredInputs || inputState.HasLostInputLock (inputIDMap))
		{
			// Example with StartDistance 20: lifting after 5 units of travel, with the threshold
			// never crossed, fails with OnFail, while lifting after 30 units ends with OnEnd.
			Vector3 position = currentInput.Position;
			float strayDistance = Vector2.Distance (startPosition, position);
			
			if(startDistanceOverriden || strayDistance > StartDistance)
			{
				RaiseOnEnd(position);
				return State.ENDED;
			}
			else 
			{
				RaiseOnFail();
				return State.FAILED;
			}
		}

		if (shouldRaiseDrag)
		{
			// After a remap the frame reports OnBegin at the new input's position instead of a
			// drag.
			if (requiresIDRemap)
			{
				RaiseOnBegin(currentInput.Position);
				return State.PROCESSING;
			}
			else if (startDistanceOverriden && inputState.AllMoved)
			{
				RaiseOnDrag(currentInput.Position);
			}
		}

		return State.PROCESSING;
	}
	
	#endregion
}
