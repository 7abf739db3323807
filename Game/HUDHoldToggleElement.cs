/*
 * Toggle button that a click switches off when it is on and a sustained hold switches over, with
 * hold progress kept in timeHeld. OnHold and OnClick set per-frame flags that LateUpdate reads and
 * then clears, so a hold counts only while OnHold runs every frame.
 */
using UnityEngine;

public class HUDHoldToggleElement : HUDStateElement {

	private bool isBeingHeld,
				 wasClicked,
				 holdComplete,
				 increaseToMinTimeDone;

	private float minWaitBeforeOpeningAfterClose = 1f,
				  timeClosed,
				  timeHeldRequired = 0.5f,
				  timeHeldClamp = 0.3f,
				  timeHeld;

	public delegate void onToggledDelegate(bool isOn);
	public event onToggledDelegate OnToggled;

	public delegate void onBeingHeldDelegate();
	public event onBeingHeldDelegate OnBeingHeld;

	protected override void OnHold() {
		isBeingHeld = true;

		// In the same frame LateUpdate sees timeHeld past the limit, sets holdComplete and zeroes
		// timeHeld, so one continuous hold toggles once until released.
		if(timeHeld > timeHeldRequired && !holdComplete) {
			OnToggleComplete();
		}
	}
	protected override void OnClick() {
		if(isOn) {
			timeClosed = Time.time;
			timeHeld = 0;
			wasClicked = true;

			OnToggleComplete();
		}
	}

	protected void OnToggleComplete() {

		isOn = !isOn;

		if(AudioManager.me != null) {
			if(isOn) {
				AudioManager.me.SoundEventOccurred(GameEventType.ITEMEQUIPPED);
			}
			else {
				AudioManager.me.SoundEventOccurred(GameEventType.ITEMDEQUIPPED);
			}
		}

		SetStateColors ();
		if(OnToggled != null) {
			OnToggled(isOn);
		}
	}

	public float TimeFraction() {
		return timeHeld / timeHeldRequired;
	}

	protected void LateUpdate() {

		// A click-off starts a one-second lockout in which hold progress neither grows nor decays.
		if(Time.time - timeClosed < minWaitBeforeOpeningAfterClose) return;

		if(isBeingHeld && !wasClicked) {

			if(timeHeld > timeHeldRequired) {
				holdComplete = true;

				increaseToMinTimeDone = false;
				timeHeld = 0;
			}
			
			if(OnBeingHeld != null) {
				OnBeingHeld();
			}
			
			timeHeld += Time.deltaTime;
		}
		else if(!wasClicked) {
			holdComplete = false;

			// After release a short press keeps growing to timeHeldClamp before decaying: a 0.1 s
			// tap rises to about 0.3, then falls back to 0.
			if(timeHeld < timeHeldClamp && timeHeld > 0 && !increaseToMinTimeDone) {
				if(OnBeingHeld != null) {
					OnBeingHeld();
				}

				timeHeld += Time.deltaTime;
			}
			else if(timeHeld > timeHeldClamp) {
				increaseToMinTimeDone = true;
				timeHeld -= Time.deltaTime;
			}
			else {
				timeHeld -= Time.deltaTime;
			}

			if(timeHeld < 0) {
				increaseToMinTimeDone = false;
				timeHeld = 0;
			}
		}

		isBeingHeld = false;
		wasClicked = false;
	}

	public override void Destroy ()
	{
		OnToggled = null;
		base.Destroy ();
	}
}
