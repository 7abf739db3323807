/*
 * A toolbar button for one Tool. Init stores the tool and sets its image; when QuantityAvailable
 * is not -1 and TimeToUseSingleUnit is 0, it also adds a number counter beside the icon. A click
 * or OverrideState flips isOn and plays a sound. SetStateColors then resizes and recolours the
 * button by focus, on-state and the tool's Usable result, and reassigning Offset recomputes
 * onDeltaPos, the shift that keeps the enlarged icon centred. Update repeats that colouring every
 * frame and keeps the counter in step with the tool.
 */
using UnityEngine;
using System;

public class HUDToolElement : HUDElementIndependent {
    public delegate void onToolElementClickedDelegate(HUDToolElement hte);

    public event onToolElementClickedDelegate OnClicked;

	/// <summary>
	/// onDeltaPos is recomputed before the value is stored, so every offset assignment reflects the
	/// current state.
	/// </summary>
	public override Vector2 Offset{
		set {SetOnDeltaPosition();
		base.Offset = value;}
	}

	Tool tool;
	
	bool isOn = false;


	public bool IsOn{
		get {return isOn;}
	}

	public Tool MyTool{
		get {return tool;}
	}

	bool available = true;

	float selectedSizeIncrease = 0.17f;


	Color offColor = Color.white;
	public Color focusColor = Color.gray;
	public Color unavailableColor = Color.black;

	HUDNumberElement quantityCounter;

	public Func<bool> prereqBeforeAllowingClick;

	public void Init(HUDManager hudManager, Tool tool) {

		this.tool = tool;
		CheckAvailabity();

		InitWithImage(hudManager, tool.Image);
        UpdateVertexPositions();
        SetColor(offColor, -1f);

		// The counter is reused across Init calls. It is hidden for tools whose TotalTimeToUse is
		// neither 0 nor -1.
		if (tool.QuantityAvailable != -1 && tool.TimeToUseSingleUnit == 0)
        {
			if (quantityCounter == null)
			{
				quantityCounter = new HUDNumberElement(hudManager, false, false);
			}

			quantityCounter.Set (tool.QuantityAvailable);
			if (tool.TotalTimeToUse () != 0 && tool.TotalTimeToUse () != -1)
			{
				quantityCounter.Hidden = true;
			}
		}
	
	}

	protected override void OnUpdateVertexPositions()
	{
		base.OnUpdateVertexPositions ();
        if (!hidden && !hudManager.allHidden)
        {
            if (tool.TotalTimeToUse() == 0 || tool.TotalTimeToUse() == -1)
            {
                if (quantityCounter != null)
                {
                    quantityCounter.Origin = Origin;
                    quantityCounter.Size = HUDScript.c_fMenuIconScale * HUDScript.menuShardCountScale * 0.8f;
                    float dpiScale = 1 / HUDManager.DPIScale();
                    // Right-aligned near the icon's right edge plus half the button padding,
                    // bottom-aligned to the icon, then moved by the transition offset and
                    // onDeltaPos so it follows slides and the on-state growth.
                    quantityCounter.Offset = new Vector2(elementWidth / HUDManager.DPIScale() + HUDScript.menuButtonPadding * 0.5f - quantityCounter.WidthOfFirstElement() * quantityCounter.DigitSpacingFactor * dpiScale, Offset.y + elementHeight * dpiScale - quantityCounter.ElementHeight * dpiScale) + m_TransitionOffset + onDeltaPos;
                    quantityCounter.Set(tool.QuantityAvailable);
                }
            }
        }

    }

	protected override void OnClick() {

		if (prereqBeforeAllowingClick == null || prereqBeforeAllowingClick())
		{
			// OnClicked receives this element, so the listener can read IsOn and MyTool or reverse
			// the change through OverrideState.
			isOn = !isOn;

			if(isOn)
			{
				if (AudioManager.me != null)
					AudioManager.me.SoundEventOccurred(GameEventType.ITEMEQUIPPED);
			}
			else
			{
				if (AudioManager.me != null)
					AudioManager.me.SoundEventOccurred(GameEventType.ITEMDEQUIPPED);
			}

			SetStateColors();

			if (OnClicked != null)
				OnClicked (this);
		}
	}

	public void OverrideState(bool bOn) {
		isOn = bOn;
		if (AudioManager.me != null)
		{
			if (isOn) {
				if (AudioManager.me != null)
					AudioManager.me.SoundEventOccurred(GameEventType.ITEMEQUIPPED);
			} else {
				if (AudioManager.me != null)
					AudioManager.me.SoundEventOccurred(GameEventType.ITEMDEQUIPPED);
			}
		}
		SetStateColors();
	}

	protected override void SetStateColors(float fadeTime = -1) {
        CheckAvailabity();
        // Focus outranks the on-state, so a focused selected icon shows at normal size in the
        // focus colour.
        if (isFocused) {
			Size = HUDScript.c_fMenuIconScale;
			// Reassigning the same offset runs the setter, so onDeltaPos matches the new state.
			Offset = offset;
			SetColor(available ? focusColor : unavailableColor, fadeTime);
		} else if (isOn) {
			Size = HUDScript.c_fMenuIconScale * (1 + selectedSizeIncrease);
			Offset = offset;
			SetColor(normalColor, fadeTime);
		} else {
			Size = HUDScript.c_fMenuIconScale;
			Offset = offset;
			SetColor(available ? offColor : unavailableColor, fadeTime);
		}
	}

	private void SetOnDeltaPosition()
	{
		if (!isFocused && isOn)
		{
			// Shifts by minus half the growth on both axes. The current width already includes the
			// 17%, so 0.17/1.17 of it is growth; for example, 117 px grown from 100 gives a shift
			// of 8.5.
			onDeltaPos = new Vector2(-elementWidth * (selectedSizeIncrease /(1+selectedSizeIncrease)) * 0.5f/HUDManager.DPIScale(), -elementWidth * (selectedSizeIncrease / (1+selectedSizeIncrease)) * 0.5f / HUDManager.DPIScale());
		}
		else
		{
			onDeltaPos = Vector2.zero;
		}
	}

	protected override void OnFocusedChanged() {
		if (prereqBeforeAllowingClick == null || prereqBeforeAllowingClick())
		{
			CheckAvailabity();
			SetStateColors();
		}
	}

	public override void OnHiddenChanged ()
	{
		if (quantityCounter != null)
		{
			// Timed tools keep the counter hidden whatever this element's own visibility.
			if (tool.TotalTimeToUse () != 0 && tool.TotalTimeToUse () != -1)
			{
				quantityCounter.Hidden = true;
			}
			else
			{
				quantityCounter.Hidden = Hidden;
			}
		}
		base.OnHiddenChanged ();
	}

	private void CheckAvailabity() {
        if (tool != null) {
            // With a null tool, the last availability is kept; it starts as true.
            available = tool.Usable();
        }
	}


	protected override void Update ()
	{
		if (tool != null && quantityCounter != null)
		{
			if (tool.TotalTimeToUse () != 0 && tool.TotalTimeToUse () != -1)
			{
				quantityCounter.Hidden = true;
			} else if (quantityCounter.Number != tool.QuantityAvailable) {
				quantityCounter.Set (tool.QuantityAvailable);
			}
		}
		// Runs every frame with fadeTime 0, so size and colour follow availability and focus
		// without fading.
		SetStateColors(0);

    }

    public void OnDestroy()
    {
        if (quantityCounter != null)
        {
            quantityCounter.Destroy();
        }
        quantityCounter = null;
        OnClicked = null;
        base.Destroy();
    }

    public override void Destroy()
    {
        OnClicked = null;
        if (quantityCounter != null)
        {
            quantityCounter.Destroy();
        }
        quantityCounter = null;
        base.Destroy();
    }
}
