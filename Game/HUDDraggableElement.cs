using UnityEngine;

/// <summary>
/// Expanded version of an HUDStateElement that can be dragged on the screen. When the element is not
/// expanded the (0,0) position is at the top left.
/// </summary>
public class HUDDraggableElement : HUDStateElement 
{
	/// <summary>
	/// Indicates which direction the element is dragged to expand.
	/// </summary>
	public enum DragDirectionType
	{
		X,	// drags out horizontally
		Y	// drags out vertically
	}

	/// <summary>
	/// Indicates what state the draggable element is in.
	/// </summary>
	public enum DraggableElementState
	{
		Ready,			// element is de-selected, normal
		Dragging,		// element is being dragged
		Resetting,		// element is resetting to its original position after being released
		GravityResetting,		// element is resetting to its original position after being released
		GravityResettingFromBounce,		// element is resetting to its original position after being released
		AtTurnOnPosition,	// element reached a state that preforms the toggle state on the character grid (eg online play)
		AtTargetPosition, // element is in its target extended/dragged position
		JumpingOut, // element jumps out when being released
		ResetBounceJump // bounce jump before returning to normal position
	}

	// the direction the dragging happens. This determines which axis the element expands out on.
	DragDirectionType dragDirection = DragDirectionType.X;

	// current state
	protected DraggableElementState draggableState = DraggableElementState.Ready; 

	// the screen position that the element reset to initially. 
	// This needs resetting when the device/window is resized.
	Vector2 initialPosition; 

	// the offset position in widget (i.e more resolution independent) coordinates where the toggle state turns on/off.
	Vector2 targetOffsetPos = Vector2.zero; 

	// the maximum screen position the element can expand to, based on the target offset position.
	Vector2 targetScreenPos = Vector2.zero; 

	// the offset position where the toggle state turns on
	Vector2 turnOnOffset = Vector2.zero; 

	// the screen position for the toggle turn on position
	Vector2 turnOnScreenPos = Vector2.zero; 

	// the screen position that the element jumps out to, before falling back to its original position
	Vector2 jumpOutOffset = Vector2.zero;
	 
	// the screen position that the element jumps out to
	Vector2 jumpOutScreenPosition = Vector2.zero;

	// when the elements at its target it must jump up before falling back down a bit - then back to normal
	Vector2 resetBounceHeight = Vector2.zero;

	// indicates whether the element is opening up (expanding) or not
	bool increasesToTarget = false;

	// how close to the original position it must be to complete the reset
	float isResetEpsilon = 3.0f;

	// how close to the target position it must be to complete the drift (off or on)
	float isTargetReachedEpsilon = 1.0f;

	// the speed of the reset
	float resetSpeed = 10.0f; 

	// the speed of the gravity reset
	float gravityResetSpeed = 17.0f;

	// how high the element must reach when it jumps
	float jumpSpeed = 10.0f;

	// the distance the element is from the reset pos, when it started resetting.
	// So it can do that annoying bounce thing.
	float distResettingFrom = 0.0f; 	

	// used to determine when the element has moved.
	float prevScreenBRPos = 0.0f;

	// use it to provide a fraction multiple from 0 - 1 as to how far the element is dragged from its reset position based on its final position
	public delegate void onMovedDelegate(float fractionDragged);
	public event onMovedDelegate OnMoved;

	// use it to provide updates as to whether the element is being dragged or not
	public delegate void onStateOnOffChangedDelegate(bool isOn);
	public event onStateOnOffChangedDelegate onStateOnOffChanged;

	// Gets and sets the offset position (i.e more resolution independent) position where the element is dragged to
	public Vector2 TargetPosition
	{
		get
		{
			return targetOffsetPos;
		}
		set
		{
			targetOffsetPos = value;
			UpdateTargetPositions();
		}
	}

	// Gets and sets the position for the toggle state of the element.
	public Vector2 TurnOnPosition
	{
		get
		{
			return turnOnOffset;
		}
		set
		{
			turnOnOffset = value;
			UpdateTargetPositions();
		}
	}

	/// <summary>
	/// Gets and sets the jump out offset position, which is the position the element jumps to when
	/// start being dragged in the opposite direction of the drag state change.
	/// </summary>
	/// <value>The jump out offset.</value>
	public Vector2 JumpOutPosition
	{
		get
		{
			return jumpOutOffset;
		}
		set
		{
			jumpOutOffset = value;
			UpdateTargetPositions();
		}
	}

	// Determines the drag state's direction.
	public DragDirectionType DragDirection
	{
		get
		{
			return dragDirection;
		}
		set
		{
			dragDirection = value;
		}
	}

	/// <summary>
	/// Gets the drag state.
	/// </summary>
	/// <value>The state of the drag.</value>
	public DraggableElementState DragState
	{
		get
		{
			return draggableState;
		}
	}

	/// <summary>
	/// Used for when the user has dragged the element past the level it would normally reset from,
	/// but wishes to reset it back using the button pushing process.
	/// </summary>
	public void SimulateClick()
	{
		OnClickFingerUp();
	}

	protected override void OnClickFingerUp()
	{
		// need to reset element back to off state if pressed when it is in its 'on' state
		if (isOn)
		{
			DoResetToStartingPosition();
			OnStateOnOffChanged();
		}
		else if(draggableState == DraggableElementState.Ready)
		{
			// A click on a closed, idle element only plays the jump-and-fall animation, starting
			// from the rest position, and never toggles it.
			draggableState = DraggableElementState.JumpingOut;
			if(dragDirection == DragDirectionType.X)
			{				
				draggedScreenPositionx = undraggedScreenTL.x;
			}
			else
			{				
				draggedScreenPositiony = undraggedScreenTL.y;
			}
		}
	}

	protected override void OnDragBegin(Vector2 position)
	{
		// Dragging an open element closes it rather than starting a new drag.
		if(draggableState == DraggableElementState.AtTargetPosition)
		{
			// need to reset element back to off state if dragged when it is in its 'on' state
			DoResetToStartingPosition ();
			OnStateOnOffChanged ();
		}
		else
		{
			draggableState = DraggableElementState.Dragging;	
		}		
		// The input state is set in both branches so that drag end and drag failure still arrive.
		iState = HudElemInputState.Dragging;		
		lastScreenPos = position;
	}

	/// <summary>
	/// This field is static, so every instance shares the last finger position.
	/// </summary>
	static Vector2 lastScreenPos = Vector2.zero;
	protected override void OnDrag(Vector2 position)
	{
		lastScreenPos = position;
	}

	protected override void OnDragEnd(Vector2 position)
	{
		// Releasing while still dragging, before the turn-on point, sends the element back.
		if(draggableState == DraggableElementState.Dragging)
		{
			DoResetToStartingPosition();
		}		
		iState = HudElemInputState.Ready;
	}

	protected override void OnDragFailed()
	{
		if(draggableState == DraggableElementState.Dragging)
		{
			DoResetToStartingPosition();
		}
		iState = HudElemInputState.Ready;
	}

	protected void OnStateOnOffChanged()
	{
		isOn = !isOn;
		SetStateColors(-1);

		if(onStateOnOffChanged != null)
		{
			onStateOnOffChanged(isOn);
		}
	}

	protected void LateUpdate()
	{
		if(screenPositionsSet && needsUndraggedScreenPosReset)
		{
			// A resolution change is applied only once the element is idle, so rest positions are
			// never taken mid-drag.
			if(draggableState == DraggableElementState.Ready)
			{
				// update all the screen positions now if the element currently isn't being interacted with.
				undraggedScreenBR = screenBR;
				undraggedScreenTL = screenTL;
				if(dragDirection == DragDirectionType.X)
				{
					// The opening direction is taken only while the element is at rest, because
					// positions read during an animation would give the wrong sign.
					increasesToTarget = screenTL.x < targetScreenPos.x;
				}
				else
				{
					increasesToTarget = screenTL.y < targetScreenPos.y;
				}
				needsUndraggedScreenPosReset = false;
			}		
		}

		if(draggableState == DraggableElementState.Dragging)
		{
			DetermineState();

			if(draggableState == DraggableElementState.Dragging)
			{
				UpdateDraggingOffsets();
			}
			else if(draggableState == DraggableElementState.AtTurnOnPosition && isOn == false)
			{
				// its reached its turn on position and its not been pinch released (i.e released by player on its release)
				OnStateOnOffChanged();	
			}
		}
		// this must be an if statement of its own, and not part of the else if call above, this state may need updating if it was just set above
		if(draggableState == DraggableElementState.AtTurnOnPosition)
		{
			DeltaDriftToTarget(targetScreenPos, DraggableElementState.AtTargetPosition, resetSpeed);
		}
		// this must be an if statement of its own, and not part of the else if call above, this state may need updating if it was just set above
		if(draggableState == DraggableElementState.JumpingOut)
		{			
			DeltaDriftToTarget(jumpOutScreenPosition, DraggableElementState.GravityResetting, jumpSpeed);
		}
		// this must be an if statement of its own, and not part of the else if call above, this state may need updating if it was just set above
		if(draggableState == DraggableElementState.ResetBounceJump)
		{			
			DeltaDriftToTarget(resetBounceHeight, DraggableElementState.GravityResettingFromBounce, jumpSpeed);
		}
		if(draggableState == DraggableElementState.Resetting)
		{
			DeltaResetToOriginalPosition();
		}
		if(draggableState == DraggableElementState.GravityResetting)
		{
			DeltaGravityResetToOriginalPosition(true);
		}
		if(draggableState == DraggableElementState.GravityResettingFromBounce)
		{
			DeltaGravityResetToOriginalPosition(false);
		}

		if(dragDirection == DragDirectionType.X)
		{
			// prevScreenBRPos keeps OnMoved from firing on frames where the element did not move.
			if(screenBR.x != prevScreenBRPos && OnMoved != null)
			{
				// The fraction is 0 at rest and 1 at the target. Example: rest TL.x 100, target
				// 300, current 200 gives 0.5. The value is not clamped, so a jump out or an
				// overshoot can go past these bounds.
				OnMoved((screenTL.x - undraggedScreenTL.x) / (targetScreenPos.x - undraggedScreenTL.x));
			}
			prevScreenBRPos = screenBR.x;
		}
		else
		{
			if(screenBR.y != prevScreenBRPos && OnMoved != null)
			{
				OnMoved((screenTL.y - undraggedScreenTL.y) / (targetScreenPos.y - undraggedScreenTL.y));
			}
			prevScreenBRPos = screenBR.y;
		}
	}

	public override void OnScreenResolutionChanged ()
	{
		base.OnScreenResolutionChanged ();
		UpdateTargetPositions ();
		// The rest positions are recalculated in LateUpdate once the element is Ready.
		needsUndraggedScreenPosReset = true;
	}

	private void UpdateTargetPositions()
	{
		// need to update target screen positions based on element position set externally
		targetScreenPos = targetOffsetPos * HUDManager.DPIScale();
		turnOnScreenPos = turnOnOffset * HUDManager.DPIScale();
		jumpOutScreenPosition = jumpOutOffset * HUDManager.DPIScale();
		// The bounce peak is 70% of the scaled jump-out offset. Example: jumpOutOffset (40,0) at
		// DPI scale 2 gives (80,0), so the bounce peak is (56,0).
		resetBounceHeight = jumpOutScreenPosition * 0.7f;
		
		if(draggableState == DraggableElementState.AtTargetPosition)
		{
			// An element already open is sent back to AtTurnOnPosition so that LateUpdate drifts
			// it to the newly computed target.
			draggableState = DraggableElementState.AtTurnOnPosition;
		}
	}

	// Resets the draggable element back to the 'off' state
	private void ForceToClosed()
	{
		// simulate its click so it believes its resetting back off
		SimulateClick();
		
		// reset draggable element back to the easy position
		draggedScreenPositionx = -1.0f;
		draggedScreenPositiony = -1.0f;
		draggableState = DraggableElementState.Ready;
		
		// update OnMove callback with no difference, so parent knows
		if (OnMoved != null)
		{
			// Report 0 so listeners see the element as fully closed.
			OnMoved(0.0f);
		}
		
		UpdateVertexPositions();
	}

	private void DetermineState()
	{
		// reset, or turn on if the player has diverted too much away from the centered drag axis (the horizontal for Y directional elements, and vertical for X directional ones)
		// or
		// it has reached its state 'on' position, this indicates its being turned on
		if(dragDirection == DragDirectionType.Y)
		{
			// Both branches compare the top-left against the turn-on point in the direction of
			// opening. The else branch cancels the drag if the finger strays more than dragPadding
			// off the element across the drag axis.
			if((increasesToTarget && screenTL.y >= turnOnScreenPos.y) || (!increasesToTarget && screenTL.y <= turnOnScreenPos.y))
			{
				draggableState = DraggableElementState.AtTurnOnPosition;
			}
			else
			{
				if(lastScreenPos.x < screenTL.x - dragPadding || lastScreenPos.x > screenBR.x + dragPadding)
				{
					DoResetToStartingPosition();
				}
			}
		}
		else if(dragDirection == DragDirectionType.X)
		{
			if((increasesToTarget && screenTL.x >= turnOnScreenPos.x) || (!increasesToTarget && screenTL.x <= turnOnScreenPos.x))
			{
				draggableState = DraggableElementState.AtTurnOnPosition;
			}
			else
			{
				if(lastScreenPos.y < screenBR.y - dragPadding || lastScreenPos.y > screenTL.y + dragPadding)
				{
					DoResetToStartingPosition();
				}
			}
		}
	}
		
	private void DoResetToStartingPosition()
	{
		bool jump = false;
		if(dragDirection == DragDirectionType.X)
		{
			if(increasesToTarget)
			{
				// Jump out only while the element has not yet passed the jump-out point; otherwise
				// it resets directly.
				if(screenTL.x < jumpOutScreenPosition.x)
				{
					draggableState = DraggableElementState.JumpingOut;
					jump = true;
				}	
			}
			else
			{
				if(screenTL.x > jumpOutScreenPosition.x)
				{
					draggableState = DraggableElementState.JumpingOut;
					jump = true;
				}	
			}
		}
		else
		{
			if(increasesToTarget)
			{
				if(screenTL.y < jumpOutScreenPosition.y)
				{
					draggableState = DraggableElementState.JumpingOut;
					jump = true;
				}	
			}
			else
			{
				if(screenTL.y > jumpOutScreenPosition.y)
				{
					draggableState = DraggableElementState.JumpingOut;
					jump = true;
				}	
			}		
		}
		
		// Every call leaves the element in either JumpingOut or Resetting.
		if(!jump)
		{
			draggableState = DraggableElementState.Resetting;		
		}	
	}

	private float GetDistanceFromResetPos()
	{
		if(dragDirection == DragDirectionType.X)
		{
			return screenBR.x - undraggedScreenBR.x;
		}
		else
		{
			return screenBR.y - undraggedScreenBR.y;
		}
	}

	private void UpdateDraggingOffsets()
	{		
		draggedScreenPositionx = lastScreenPos.x;
		draggedScreenPositiony = lastScreenPos.y;

		// allows for dragging it out left or down
		if(increasesToTarget)
		{
			// Keep the dragged centre from crossing behind the rest position, so the element can
			// only be pulled out toward its target.
			draggedScreenPositiony = draggedScreenPositiony < undraggedScreenBR.y + (screenTL.y - screenBR.y) * 0.5f ? 
				undraggedScreenBR.y + (screenTL.y - screenBR.y) * 0.5f : draggedScreenPositiony;
		}
		else
		{
			draggedScreenPositiony = draggedScreenPositiony > undraggedScreenBR.y ? 
				undraggedScreenBR.y + (screenTL.y - screenBR.y) * 0.5f : draggedScreenPositiony;
		}
		
		// allows for dragging it out right or up
		if(increasesToTarget)
		{
			draggedScreenPositionx = draggedScreenPositionx < undraggedScreenBR.x ? 
				undraggedScreenBR.x + (screenTL.x - screenBR.x) * 0.5f : draggedScreenPositionx;
		}
		else
		{
			draggedScreenPositionx = draggedScreenPositionx > undraggedScreenBR.x ? 
				undraggedScreenBR.x + (screenTL.x - screenBR.x) * 0.5f : draggedScreenPositionx;
		}
		
		if(dragDirection == DragDirectionType.X)
		{
			// The axis that is not dragged is set to -1, the same value that is written when the
			// element returns to rest.
			draggedScreenPositiony = -1.0f;
		}
		else if(dragDirection == DragDirectionType.Y)
		{
			draggedScreenPositionx = -1.0f;
		}
		UpdateVertexPositions();
	}

	private void DeltaDriftToTarget(Vector2 targetPosition, DraggableElementState stateWhenArrived, float speedMult)
	{
		// calculates the distance from the element to its final position
		float deltaX = screenTL.x - targetPosition.x;
		float deltaY = screenTL.y - targetPosition.y;
		
		// if the element is at its final turn on position then stop it at exactly its final turn on position
		if((dragDirection == DragDirectionType.X && Mathf.Abs(deltaX) < isTargetReachedEpsilon) 
		   || (dragDirection == DragDirectionType.Y && Mathf.Abs(deltaY) < isTargetReachedEpsilon))
		{
			// we need to center this thing, if its dragged vertically it should still be centered horizontally on its width. 
			if(dragDirection == DragDirectionType.X)
			{
				// Snap to exactly half the element's size from the target, so the drift cannot end
				// off by the epsilon.
				draggedScreenPositionx = targetPosition.x - (screenTL - screenBR).x * 0.5f;
			}
			else
			{
			    draggedScreenPositiony = targetPosition.y - (screenTL - screenBR).y * 0.5f;	
			}
			
			// mark we have arrived			
			if(stateWhenArrived == DraggableElementState.GravityResetting || stateWhenArrived == DraggableElementState.GravityResettingFromBounce)
			{
				// Record the starting distance before entering a gravity state, because the
				// gravity step measures its progress against this value.
				distResettingFrom = GetDistanceFromResetPos();
			}
			draggableState = stateWhenArrived;
			UpdateVertexPositions();
		}
		// otherwise drift the element till it arrives
		else
		{		
			if(dragDirection == DragDirectionType.X)
			{
				// Each frame covers deltaX * speedMult * deltaTime of the remaining gap, which
				// gives an ease-out. At 60 fps with speed 10, about a sixth of the gap is closed
				// per frame, so the epsilon check is what ends the drift.
				draggedScreenPositionx -= deltaX * speedMult * Time.deltaTime;
				
				// prevent the element dragging itself back towards the turn on position after it has reached it
				if(increasesToTarget)
				{
					// Clamp so the drift never moves the element behind its rest position.
					draggedScreenPositionx = Mathf.Max(draggedScreenPositionx, undraggedScreenBR.x + (screenTL.x - screenBR.x) * 0.5f);
				}
				else
				{
					draggedScreenPositionx = Mathf.Min(draggedScreenPositionx, undraggedScreenBR.x + (screenTL.x - screenBR.x) * 0.5f);
				}
			}
			else
			{
				draggedScreenPositiony -= deltaY * speedMult * Time.deltaTime;
				
				// prevent the element dragging itself back towards the turn on position after it has reached it
				if(increasesToTarget)
				{
					draggedScreenPositiony = Mathf.Max(draggedScreenPositiony, undraggedScreenBR.y + (screenTL.y - screenBR.y) * 0.5f);
				}
				else
				{
					draggedScreenPositiony = Mathf.Min(draggedScreenPositiony, undraggedScreenBR.y + (screenTL.y - screenBR.y) * 0.5f);
				}
			}
			UpdateVertexPositions();
		}
	}

	private void DeltaGravityResetToOriginalPosition(bool bounceAtEnd)
	{
		float progress = 0.0f;
		if(dragDirection == DragDirectionType.X)
		{
			progress = screenBR.x - undraggedScreenBR.x;
		}
		else
		{
			progress = screenBR.y - undraggedScreenBR.y;
		}		
		// The finish test depends on direction: an element that opens toward larger coordinates is
		// done once it drops below isResetEpsilon past its rest edge, and one that opens toward
		// smaller coordinates once it rises above -isResetEpsilon.
		if((increasesToTarget && progress < isResetEpsilon) || (!increasesToTarget && progress > -isResetEpsilon))
		{
			// reset draggable element back to the easy position
			if(dragDirection == DragDirectionType.X)
			{
				// Snap exactly onto the rest position. A jump that started from release bounces
				// once more, while the bounce itself ends in Ready.
				draggedScreenPositionx = undraggedScreenBR.x + (screenTL - screenBR).x * 0.5f;
			}
			else
			{
				draggedScreenPositiony = undraggedScreenBR.y + (screenTL - screenBR).y * 0.5f;
			}
			if(bounceAtEnd)
			{
				draggableState = DraggableElementState.ResetBounceJump;
			}
			else
			{
				draggableState = DraggableElementState.Ready;
			}
			UpdateVertexPositions();
		}
		else
		{
			if(dragDirection == DragDirectionType.X)
			{
				// only reset if the element hasn't reached its reset pos
				// uses gravity by starting off slow and speeding up
				
				float prox;
				if(distResettingFrom >= 0.0f)
				{
					// Gravity step. prox is how far the element has travelled back since
					// distResettingFrom was recorded, floored at isTargetReachedEpsilon so the
					// first frames still move. Example: distResettingFrom 100 and current distance
					// 100 give prox 1 (the floor); at distance 40, prox is 60, so the fall speeds
					// up as it nears rest.
					prox = Mathf.Max(distResettingFrom - (screenBR.x - undraggedScreenBR.x), isTargetReachedEpsilon);
				}
				else
				{
					// The mirror case for elements that open toward smaller coordinates. prox
					// stays at or below -isTargetReachedEpsilon so that the sign of the step stays
					// the same throughout the fall.
					prox = Mathf.Min(distResettingFrom - (screenBR.x - undraggedScreenBR.x), -isTargetReachedEpsilon);
				}
				
				draggedScreenPositionx -= prox * gravityResetSpeed * Time.deltaTime;
				if(increasesToTarget)
				{
					draggedScreenPositionx = Mathf.Max(draggedScreenPositionx, undraggedScreenBR.x + (screenTL.x - screenBR.x) * 0.5f);
				}
				else
				{
					draggedScreenPositionx = Mathf.Min(draggedScreenPositionx, undraggedScreenBR.x + (screenTL.x - screenBR.x) * 0.5f);
				}
			}
			else
			{
				// only reset if the element hasn't reached its reset pos
				// uses gravity by starting off slow and speeding up
				float prox;
				if(distResettingFrom >= 0.0f)
				{
					prox = Mathf.Max(distResettingFrom - (screenBR.y - undraggedScreenBR.y), isTargetReachedEpsilon);
				}
				else
				{
					prox = Mathf.Min(distResettingFrom - (screenBR.y - undraggedScreenBR.y), -isTargetReachedEpsilon);
				}
				
				draggedScreenPositiony -= prox * gravityResetSpeed * Time.deltaTime;
				if(increasesToTarget)
				{
					draggedScreenPositiony = Mathf.Max(draggedScreenPositiony, undraggedScreenBR.y + (screenTL.y - screenBR.y) * 0.5f);
				}
				else
				{
					draggedScreenPositiony = Mathf.Min(draggedScreenPositiony, undraggedScreenBR.y + (screenTL.y - screenBR.y) * 0.5f);
				}
			}
			UpdateVertexPositions();
		}
	}

	private void DeltaResetToOriginalPosition()
	{
		float deltaX = screenBR.x - undraggedScreenBR.x;
		float deltaY = screenBR.y - undraggedScreenBR.y;
		
		// Within isResetEpsilon pixels the element is treated as home, and both axes return to -1.
		if((dragDirection == DragDirectionType.X && Mathf.Abs(deltaX) < isResetEpsilon) 
		   || (dragDirection == DragDirectionType.Y && Mathf.Abs(deltaY) < isResetEpsilon))
		{
			// reset draggable element back to the easy position
			draggedScreenPositionx = -1.0f;
			draggedScreenPositiony = -1.0f;
			draggableState = DraggableElementState.Ready;
			UpdateVertexPositions();
		}
		// otherwise drift the element till it arrives
		else
		{
			if(dragDirection == DragDirectionType.X)
			{
				draggedScreenPositionx -= deltaX * resetSpeed * Time.deltaTime;
			}
			else
			{
				draggedScreenPositiony -= deltaY * resetSpeed * Time.deltaTime;
			}
			UpdateVertexPositions();
		}
	}

	protected override void OnEnable ()
	{
		base.OnEnable ();
	}

	public override void Destroy ()
	{
		// Clear the subscribers so the destroyed element holds no references to its listeners.
		onStateOnOffChanged = null;
		OnMoved = null;

		base.Destroy();
	}
}
