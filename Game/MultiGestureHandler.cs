/*
 * Tracks two inputs together and reports both positions through static events. It starts when
 * enough inputs are down, maps the combined state's first two inputs and raises OnBegin.
 * Afterwards it remaps and raises OnBegin again when inputs drop but enough remain. It raises
 * OnAction whenever either tracked input is in its moved phase, and OnEnd when too few inputs
 * remain or the mapped ids are lost.
 */
using System;
using UnityEngine;

public class MultiGestureHandler : Gesture
{
	#region Events

	public delegate void MultiGestureHandlerDelegate(Vector2 one, Vector2 two);
	public delegate void MultiGestureHandlerStateDelegate (bool isForUI);
	
	public static event MultiGestureHandlerDelegate OnBegin;
	public static event MultiGestureHandlerDelegate OnEnd;
	public static event MultiGestureHandlerDelegate OnAction;

	#endregion

	private GSInput primary;
	private GSInput secondary;

	/// <summary>
	/// Sized to two slots in Start, which MapInput fills, so Start must run before processing
	/// begins.
	/// </summary>
	private int[] inputIDMap;
	private int previousInputCount;
	public int requiredInput = 2;
	
	public override int RequiredInputs
	{
		get{ return requiredInput; }
	}

	public void Start()
	{
		inputIDMap = new int[2];
	}
	
	#region Raise Events
	
	private void RaiseOnBegin(Vector2 one, Vector2 two)
	{
		if(OnBegin != null)
		{
			OnBegin(one, two);
		}
	}
	
	private void RaiseOnEnd(Vector2 one, Vector2 two)
	{
		if (OnEnd != null)
		{
			OnEnd(one, two);
		}
	}
	
	private void RaiseOnDrag(Vector2 one, Vector2 two)
	{
		if (OnAction != null)
		{
			OnAction(one, two);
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
		previousInputCount = inputState.Count;
		
		MapInput (inputState);

		RaiseOnBegin(primary.Position, secondary.Position);
	}

	private void MapInput(IGSInput inputState)
	{
		primary = inputState.GetInput(0);
		secondary = inputState.GetInput(1);

		inputIDMap[0] = primary.Id;
		inputIDMap[1] = secondary.Id;
	}

	protected override State OnProcessing(IGSInput inputState)
	{
		bool requiresIDRemap = false;
		
		// if we have accound for the input count change, then map the new inputs
		if (inputState.Count >= requiredInput && inputState.Count < previousInputCount)
		{
			MapInput(inputState);
			requiresIDRemap = true;
		}
		
		previousInputCount = inputState.Count;
		
		if(inputState.Count < RequiredInputs || inputState.HasLostInputLock (inputIDMap))
		{
			// Reports the positions of the last mapped inputs.
			RaiseOnEnd(primary.Position, secondary.Position);
			return State.ENDED;
		}

		if(requiresIDRemap)
		{
			RaiseOnBegin(primary.Position, secondary.Position);
			return State.PROCESSING;
		}
		
		// AllMoved on a single input means its phase is MOVED.
		if(primary.AllMoved || secondary.AllMoved)
		{
			RaiseOnDrag(primary.Position, secondary.Position);
		}
		
		return State.PROCESSING;
	}
	
	#endregion
}
