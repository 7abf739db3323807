/*
 * Adds an on/off state to a HUD element. OverrideState sets the state, plays the equip or unequip
 * sound when an AudioManager exists, and recolours the element. Focus shows focusColor, and losing
 * focus goes back to the colour for the current state.
 */
using UnityEngine;

public abstract class HUDStateElement : HUDElement {
	protected bool isOn = false;
	public Color offColor = Color.white;
	public Color focusColor = Color.blue;

	protected bool allowTapThroughWhenOff = false; 

    public bool AllowTapThroughWhenStateOff
    {
        set { allowTapThroughWhenOff = value; }
    }

    public bool IsOn {
		get { return isOn; } 
	}

    /// <summary>
    /// Taps pass through only when tap-through was enabled and the element is off, so an element
    /// that is on always takes the tap.
    /// </summary>
    public override bool AllowTapThrough()
    {
       return allowTapThroughWhenOff && !isOn;
    }

	public void OverrideState(bool bOn) {
		isOn = bOn;
		if (AudioManager.me != null)
		{
			if (isOn) {
				AudioManager.me.SoundEventOccurred(GameEventType.ITEMEQUIPPED);
			} else {
				AudioManager.me.SoundEventOccurred(GameEventType.ITEMDEQUIPPED);
			}
		}
		SetStateColors();
	}

	protected override void SetStateColors(float fadeTime = -1) {
		if (!isOn) {
			SetColor(offColor, fadeTime);
		} else {
			SetColor(normalColor, fadeTime);
		}
	}
	
	protected override void OnFocusedChanged() {
		if (isFocused) {
			SetColor(focusColor);
		} else {
			SetStateColors();
		}
	}
}
