/*
 * Subscribes GameManager's handlers to the static events of the tap, drag, hold, multi-gesture,
 * pinch and mouse-pinch sources while the component is enabled, and removes exactly those
 * subscriptions when it is disabled. CheckButtons, polled separately, turns a press of escape into
 * closing the top shop web view or quitting the app.
 */
using UnityEngine;

/// <summary>
/// The device buttons and the hook-up of the gesture events to the InputExtension handlers.
/// </summary>
public partial class GameManager
{
	/// <summary>
	/// Touch pinch and mouse pinch feed the same three handlers, so both kinds of input zoom alike.
	/// </summary>
	void OnEnable()
	{
		TapGesture.OnTap += this.OnTap;
		DragGesture.OnBegin += this.OnDragBegin;
		DragGesture.OnDrag += this.OnDrag;
		DragGesture.OnEnd += this.DragEnd;
		DragGesture.OnFail += this.OnDragFailed;
		HoldGesture.OnHeld += this.OnHeld;
		HoldGesture.OnEnd += this.OnHeldEnd;
		MultiGestureHandler.OnBegin += this.OnMultiBegin;
		MultiGestureHandler.OnAction += this.OnMultiAction;
		MultiGestureHandler.OnEnd += this.OnMultiEnd;
		PinchGesture.OnBegin += this.OnPinchBegin;
		PinchGesture.OnPinch += this.OnPinch;
		PinchGesture.OnEnd += this.OnPinchStop;
		MousePinchGesture.OnBegin += this.OnPinchBegin;
		MousePinchGesture.OnPinch += this.OnPinch;
		MousePinchGesture.OnEnd += this.OnPinchStop;
	}

	/// <summary>
	/// Must mirror OnEnable entry for entry: a static event holds a reference to this instance, so
	/// any handler left attached would keep firing after the component is disabled or destroyed.
	/// </summary>
	void OnDisable()
	{
		TapGesture.OnTap -= this.OnTap;
		DragGesture.OnBegin -= this.OnDragBegin;
		DragGesture.OnDrag -= this.OnDrag;
		DragGesture.OnEnd -= this.DragEnd;
		DragGesture.OnFail -= this.OnDragFailed;
		HoldGesture.OnHeld -= this.OnHeld;
		HoldGesture.OnEnd -= this.OnHeldEnd;
		MultiGestureHandler.OnBegin -= this.OnMultiBegin;
		MultiGestureHandler.OnAction -= this.OnMultiAction;
		MultiGestureHandler.OnEnd -= this.OnMultiEnd;
		PinchGesture.OnBegin -= this.OnPinchBegin;
		PinchGesture.OnPinch -= this.OnPinch;
		PinchGesture.OnEnd -= this.OnPinchStop;
		MousePinchGesture.OnBegin -= this.OnPinchBegin;
		MousePinchGesture.OnPinch -= this.OnPinch;
		MousePinchGesture.OnEnd -= this.OnPinchStop;
	}

	// Unity reports the Android Back key as Escape: it closes the shop on top, otherwise quits.
	private void CheckButtons()
	{
		if (!Input.GetKeyDown("escape"))
			return;
		if (ShowingShop())
			CloseTopWebview(string.Empty);
		else
			QuitApp(string.Empty);
	}
}
