/*
 * Makes a state element clickable. A click must pass the optional prerequisite; it then plays the
 * sound for the state being entered, flips the state (or forces it off when IsToggleElement is
 * false), recolours the element and raises OnClicked with the new state.
 */
using System;
using UnityEngine;

public class HUDToggleElement : HUDStateElement {
	public bool IsToggleElement = true;

	public delegate void onClickedDelegate(bool isOn);

    public event onClickedDelegate OnClicked;

	public Func<bool> prereqBeforeAllowingClick;

	protected override void OnClick() {
		if (prereqBeforeAllowingClick == null || prereqBeforeAllowingClick())
		{
			if (AudioManager.me != null)
			{
				if (!isOn) {
					AudioManager.me.SoundEventOccurred(GameEventType.ITEMEQUIPPED);
				} else {
					AudioManager.me.SoundEventOccurred(GameEventType.ITEMDEQUIPPED);
				}
			}

			isOn = IsToggleElement ? !isOn : false;
			SetStateColors();

			if (OnClicked != null)
				OnClicked(isOn);
		}
	}

	/// <summary>
	/// Focus colouring is gated by the same prerequisite, so a blocked element keeps its colour.
	/// </summary>
	protected override void OnFocusedChanged ()
	{
		if (prereqBeforeAllowingClick == null || prereqBeforeAllowingClick())
		{
			base.OnFocusedChanged ();
		}
	}

    public override void Destroy()
    {
        OnClicked = null;
        base.Destroy();
    }
}
