/*
 * Shows a time as rolling digits for hours, minutes, seconds and tenths, together with a
 * background, two side extenders, two divider lines and a clock icon, each a separate HUD element
 * made in the constructor. BuildBackground places those parts around the digits, using this
 * element's Size and ElementHeight. Set splits the value into fields through SetTimeNumbers, which
 * raises one changed flag per field; Set then redraws only the flagged digit slots and clears the
 * flags. StartTransition, SetDisabledDelegate and UpdateOffsetPosition pass each call on to every
 * part, so the whole readout moves and disables together.
 */
using UnityEngine;

public class HUDTimeNumberElement : HUDNumberElement
{

	/// <summary>
	/// These start at -1, so the first non-negative Set marks every field as changed and draws all
	/// digits. 'microseconds' holds tenths of a second (0–9).
	/// </summary>
	int microseconds = -1;
	int seconds = -1;
	int minutes = -1;
	int hours = -1;
	
	bool microsecondsChanged = false;
	bool secondsChanged = false;
	bool minutesChanged = false;
	bool hoursChanged = false;

	HUDElement timerBackground;

	HUDElement timerExtendLeft;
	HUDElement timerExtendRight;
	HUDElement lineLeft;
	HUDElement lineRight;
	HUDElement clock;

	/// <summary>
	/// Set by the phase in StartTransition; UpdateOffsetPosition does nothing while it is false.
	/// </summary>
	bool isShowing = false;

	float floatNumber;

	Vector2 extraOffset = Vector2.zero;

	public HUDTimeNumberElement(HUDManager hudManager, bool italic, bool rolling) : base(hudManager, italic, rolling)
	{
		_halfSpaceBigNumbers = false;

		timerBackground = hudManager.AddElement<HUDElement>(HUDElement.ImageType.Timer_Background, 0, 0, 1, 1);
		timerBackground.IgnoresInput = true;
		
		timerExtendLeft = hudManager.AddElement<HUDElement>( HUDElement.ImageType.Gradient, 0,0, 1, 1);
		timerExtendLeft.IgnoresInput = true;

		timerExtendRight = hudManager.AddElement<HUDElement>( HUDElement.ImageType.Gradient, 0,0, 1, 1);
		timerExtendRight.IgnoresInput = true;

		lineLeft = hudManager.AddElement<HUDElement>( HUDElement.ImageType.Menu_Line, 0,0, 1, 1);
		lineLeft.IgnoresInput = true;

		lineRight = hudManager.AddElement<HUDElement>( HUDElement.ImageType.Menu_Line, 0,0, 1, 1);
		lineRight.IgnoresInput = true;

		clock = hudManager.AddElement<HUDElement> (HUDElement.ImageType.Clock, 0, 0, 1, 1);
		clock.IgnoresInput = true;

		// Slot layout: 0 tenths, 1 dot, 2–3 seconds (ones, tens), 4 colon, 5–6 minutes, 7 colon,
		// 8–9 hours. The separators are created here.
		digits = new HUDElement[10];

		digits[1] = hudManager.AddElement<HUDElement>( HUDElement.ImageType.Dot, 0,0, 1, 1); //Micro's dot
		digits[4] = hudManager.AddElement<HUDElement>( HUDElement.ImageType.colon, 0,0, 1, 1); //Minute's colon
		digits[7] = hudManager.AddElement<HUDElement>( HUDElement.ImageType.colon, 0,0, 1, 1); //Hours colon

	}

	/// <summary>
	/// Last value passed to Set, including negative ones, which leave the digits showing the
	/// previous time.
	/// </summary>
	public float FloatNumber
	{
		get { return floatNumber; }
	}

	public void BuildBackground(float width, float height, float centrePoint, float clockScale, float clockPadding, float paddingRight, float facTimerExistingLeftPadding, float centrePointSizeOffset)
	{
		timerBackground.Origin = HUDElementSuper.OriginPosition.TopCenter;
		timerBackground.Offset = new Vector2 (0,0);
		timerBackground.SizeHeight = height;
		timerBackground.SizeWidth = width;

		clock.Origin = HUDElementSuper.OriginPosition.TopCenter;
		clock.Size = this.Size * clockScale;
		// Sits left of the background by half the background width plus half the padded clock
		// width, divided by DPIScale. It is shifted vertically by half its extra height so a
		// larger clock stays centred on the digits; for example, ElementHeight 40 and clockScale
		// 1.5 shift it by 10.
		clock.Offset = new Vector2 ((-timerBackground.ElementWidth / 2) / HUDManager.DPIScale() - (clock.ElementWidth * clockPadding) / 2 / HUDManager.DPIScale(), centrePoint - ((this.ElementHeight * clockScale - this.ElementHeight) / 2) + centrePointSizeOffset);
		
		//timerExtendLeft
		timerExtendLeft.SetUvFactors(0, 0, 0.05f, 1);
		timerExtendLeft.CalculateUVs();
		timerExtendLeft.Origin = HUDElementSuper.OriginPosition.TopCenter;
		timerExtendLeft.SizeHeight = height;
		float extendScaleMod = (clock.ElementWidth/(HUDManager.DPIScale() * timerBackground.GetImageWidth()) - (clock.ElementWidth * clockPadding / 2)/(HUDManager.DPIScale() * timerBackground.GetImageWidth()) + (timerBackground.ElementWidth * facTimerExistingLeftPadding)/(HUDManager.DPIScale() * timerBackground.GetImageWidth()));
		timerExtendLeft.SizeWidth = extendScaleMod;
		// With TopCenter origins, half the background plus half the extender puts each extender
		// against a background edge.
		timerExtendLeft.Offset = new Vector2 (-timerBackground.ElementWidth / 2 / HUDManager.DPIScale() - timerExtendLeft.ElementWidth / 2 / HUDManager.DPIScale(), 0);
		
		//timerExtendRight
		timerExtendRight.SetUvFactors(0, 0, 0.05f, 1);
		timerExtendRight.CalculateUVs();
		timerExtendRight.Origin = HUDElementSuper.OriginPosition.TopCenter;
		timerExtendRight.SizeHeight = height;
		timerExtendRight.SizeWidth = timerBackground.SizeWidth * paddingRight;
		timerExtendRight.Offset = new Vector2 (timerBackground.ElementWidth / 2 / HUDManager.DPIScale() + timerExtendRight.ElementWidth / 2 / HUDManager.DPIScale(), 0);
		
		//lineRight
		lineRight.SetUvFactors(0.4f, 0, 0.5333333f, 1);
		lineRight.CalculateUVs();
		lineRight.Origin = HUDElementSuper.OriginPosition.TopCenter;
		lineRight.SizeHeight = height * 1.5f;
		lineRight.SizeWidth = 0.03125f;
		// Each line sits one full extender width past the background edge, at the outer end of
		// that extender, and is 1.5 times the background height.
		lineRight.Offset = new Vector2 (timerBackground.ElementWidth / 2 / HUDManager.DPIScale() + timerExtendRight.ElementWidth / HUDManager.DPIScale(), 0);
		
		//lineLeft
		lineLeft.SetUvFactors(0.4f, 0, 0.5333333f, 1);
		lineLeft.CalculateUVs();
		lineLeft.Origin = HUDElementSuper.OriginPosition.TopCenter;
		lineLeft.SizeHeight = height * 1.5f;
		lineLeft.SizeWidth = 0.03125f;
		lineLeft.Offset = new Vector2 (-timerBackground.ElementWidth / 2 / HUDManager.DPIScale() - timerExtendLeft.ElementWidth / HUDManager.DPIScale(), 0);
	}

	public void ForceEndAllRolling()
	{
		if (digits != null)
		{
			foreach (HUDElement digit in digits)
			{
				digit.ForceEndRolling();		
			}
		}
	}

	public override void SetDisabledDelegate (System.Func<bool> disabledDel)
	{
		base.SetDisabledDelegate (disabledDel);
		timerBackground.DisabledDelegate = disabledDel;
		timerExtendLeft.DisabledDelegate = disabledDel;
		timerExtendRight.DisabledDelegate = disabledDel;
		lineLeft.DisabledDelegate = disabledDel;
		lineRight.DisabledDelegate = disabledDel;
		clock.DisabledDelegate = disabledDel;
	}

	public override void Set(long number, bool xPrefix, bool coinPrefix) {
		Set((float)number, false);
	}

	public void Set(float number, bool instant = false) {


		// Unchanged values skip all work. Because floatNumber starts at 0, a first Set(0) also
		// returns here and leaves the digits untouched.
		if (floatNumber == number)
			return;

		// True when the new time is lower than the shown one, as when counting down; each
		// ChangeNumberType call receives it.
		bool increasing = number < floatNumber;

		this.number = (int)number;
		this.floatNumber = number;

		if(floatNumber < 0f)
		{
			return; //just assume that digits are already blank
		}

		// Example: 3725.5 gives hours 1, minutes 2, seconds 5 and tenths 5, so slots 0, 2, 3, 5,
		// 6, 8, 9 get 5, 5, 0, 2, 0, 1, 0.
		SetTimeNumbers(floatNumber);



		int digitValue = 0;

		if(microsecondsChanged)
		{
			// The tenths slot changes type directly, so it never rolls.
			digitValue = microseconds % 10;
			digits[0].ChangeType(GetNumberType(digitValue));
		}
		if(secondsChanged)
		{
			digitValue = seconds % 10;
			// The last argument is the highest value the slot can show: the tens of seconds and
			// minutes stop at 5, and the other slots at 9.
			ChangeNumberType(digitValue, digits[2], increasing, instant, 9);

			digitValue = (seconds / 10) % 10;
			ChangeNumberType(digitValue, digits[3], increasing, instant, 5);
		}
		if(minutesChanged)
		{
			digitValue = minutes % 10;
			ChangeNumberType(digitValue, digits[5], increasing, instant, 9);

			digitValue = (minutes / 10) % 10;
			ChangeNumberType(digitValue, digits[6], increasing, instant, 5);
		}
		if(hoursChanged)
		{
			if(hours > 99)
			{
				ChangeNumberType(9, digits[8], increasing, instant, 9);
				ChangeNumberType(9, digits[9], increasing, instant, 9);
			}
			else
			{
				digitValue = hours % 10;
				ChangeNumberType(digitValue, digits[8], increasing, instant, 9);

				digitValue = (hours / 10) % 10;
				ChangeNumberType(digitValue, digits[9], increasing, instant, 9);
			}
		}

		// The flags are cleared only after redrawing, so the next Set redraws only the fields that
		// SetTimeNumbers finds changed.
		hoursChanged = false;
		minutesChanged = false;
		secondsChanged = false;
		microsecondsChanged = false;
	}

	private void SetTimeNumbers(float number)
	{
		var time = System.TimeSpan.FromSeconds(number);

		int newHours = time.Hours;

		if(newHours != hours)
		{
			hours = newHours;

			hoursChanged = true;
		}

		int newMinutes = time.Minutes;

		if(newMinutes != minutes)
		{
			minutes = newMinutes;
			
			minutesChanged = true;
		}

		int newSeconds = time.Seconds;

		if(newSeconds != seconds){
			
			seconds = newSeconds;
			
			secondsChanged = true;
		}

		// Integer division truncates to tenths, so 999 ms gives 9.
		int newMicroSeconds = time.Milliseconds/100;
		if(newMicroSeconds != microseconds)
		{
			microseconds = newMicroSeconds;
			
			microsecondsChanged = true;
		}
	}

	public override void StartTransition(HUDElementSuper.TransitionType type, HUDElementSuper.TransitionPhase phase, float fTransitionTimeOffset, bool bInstant, bool transOutOffset = false, float extraOffset = 0)
	{
		if(phase == HUDElementSuper.TransitionPhase.In)
		{
			isShowing = true;
		}
		else if(phase == HUDElementSuper.TransitionPhase.Out)
		{
			isShowing = false;
		}

		// Any non-zero extraOffset argument forces an instant transition; the value itself is
		// replaced below.
		if(extraOffset != 0)
		{
			bInstant = true;
		}

		// The digits and the clock each get an extra offset of (background height minus their own
		// size) times uvMapAvergeWidth, less their own vertical offset; the background parts get
		// 0.
		base.StartTransition(type, phase, fTransitionTimeOffset, bInstant, transOutOffset, (timerBackground.SizeHeight - size)*HUDElement.uvMapAvergeWidth - Offset.y);
		timerBackground.StartTransition(type, phase, fTransitionTimeOffset, bInstant, 0);
		timerExtendLeft.StartTransition(type, phase, fTransitionTimeOffset, bInstant, 0);
		timerExtendRight.StartTransition(type, phase, fTransitionTimeOffset, bInstant, 0);
		lineLeft.StartTransition(type, phase, fTransitionTimeOffset, bInstant, 0);
		lineRight.StartTransition(type, phase, fTransitionTimeOffset, bInstant, 0);
		clock.StartTransition(type, phase, fTransitionTimeOffset, bInstant, (timerBackground.SizeHeight - clock.Size) * HUDElement.uvMapAvergeWidth - clock.Offset.y);
	}

	//Moves every part of the timer by the change since the last applied offset, which is kept in "extraOffset".
	//The clock is its own element, so it has to be moved separately as well.
	public void UpdateOffsetPosition(Vector2 eOff)
	{
		// While hidden, no change is applied and extraOffset is kept, so the whole difference
		// lands on the first call after showing. Starting from (0,0), a call with (0,5) moves
		// every part by 5, and repeating that call moves nothing.
		if (!isShowing)
			return;

		Vector2 change = eOff - extraOffset;
		if (change != Vector2.zero)
		{
			Offset += change;
			timerBackground.Offset += change;
			timerExtendLeft.Offset += change;
			timerExtendRight.Offset += change;
			lineRight.Offset += change;
			lineLeft.Offset += change;
			extraOffset = eOff;
			clock.Offset += change;
		}
	}
}
