/*
 * Abstract base for a HUD number display made of one sprite slot per character, where subclasses
 * own the slot array and how it is laid out. Set splits a value into decimal digits, resizes the
 * slot array through ExpandDigitSize or ShrinkDigits, writes each slot's sprite type, and then
 * calls GenerateElements once the types are final. Colour, canvas rotation, hidden state, the
 * disabled delegate and transitions are pushed to every slot that exists at call time. Colour and
 * rotation are also cached in fields so that slots created later can copy them. The layout setters
 * regenerate at once, while Origin only takes effect at the next GenerateElements.
 */
using System;
using CubeData;
using UnityEngine;

public abstract class NumberElementSuper : IHUDElementSnappable, IHUDFadeable, IHUDPositionable
{
	public enum Alignment
	{
		DEFAULT,
		CENTRE
	}

	[HideInInspector]
	public int screenWidth = -1;

	[HideInInspector]
	public int screenHeight = -1;

	protected HUDManager hudManager;

	protected bool hidden;

	/// <summary>
	/// These two record the prefixes from the last Set, so a repeated identical call returns early
	/// and layout can reserve the coin gap.
	/// </summary>
	protected bool _hasxPrefix;

	protected bool _hasCoinPrefix;

	protected bool _italicDigits;

	protected bool _rolling;

	protected Func<bool> disabledDelegate;

	/// <summary>
	/// Null until SetNormalColor is called; once set, it wins over the first slot's colour in
	/// GetColor and is copied onto slots created later.
	/// </summary>
	protected Color? normalColor;

	protected HUDElementSuper.OriginPosition m_origin;

	protected NumberElementSuper.Alignment m_numberAlignment;

	/// <summary>
	/// Cached so that slots created after an IgnoreCanvasRotation call inherit the setting.
	/// </summary>
	protected bool ignoreCanvasRotation;

	/// <summary>
	/// Seconds for each rolling digit change, passed on to ChangeTypeRolling.
	/// </summary>
	public float singleNumberRollTime = 0.3f;

	/// <summary>
	/// The spacing factors are multiplied by HUDElement.uvMapAvergeWidth and size to give the
	/// horizontal step placed before a slot of each kind.
	/// </summary>
	protected float digitSpacingFactor = 0.61f;

	protected float afterCoinSpacingFactor = 0.7f;

	protected float colonSpacingFactor = 0.45f;

	protected float afterColonSpacingFactor = 0.465f;

	protected Vector2 m_offset = Vector2.zero;

	protected float size = 1f;

	protected float elementWidth;

	protected float elementHeight;

	/// <summary>
	/// -1 means nothing has been shown yet, so the first non-negative Set always differs from it
	/// and is drawn.
	/// </summary>
	protected long number = -1L;

	public float DigitSpacingFactor
	{
		get
		{
			return this.digitSpacingFactor;
		}
		set
		{
			this.digitSpacingFactor = value;
			this.GenerateElements();
		}
	}

	public HUDElementSuper.OriginPosition Origin
	{
		// Only stores the origin. Unlike the other layout setters it does not regenerate, so the
		// new origin applies at the next GenerateElements.
		set
		{
			this.m_origin = value;
		}
	}

	public NumberElementSuper.Alignment NumberAlignment
	{
		set
		{
			this.m_numberAlignment = value;
			this.GenerateElements();
		}
	}

	public Vector2 Offset
	{
		get
		{
			return this.m_offset;
		}
		set
		{
			this.m_offset = value;
			this.GenerateElements();
		}
	}

	public float Size
	{
		get
		{
			return this.size;
		}
		set
		{
			this.size = value;
			this.GenerateElements();
		}
	}

	public abstract HUDElementSuper[] Digits { get; }

	public abstract ISpriteSheetHudElement[] DigitsSpriteSheet { get; }

	public long Number
	{
		get
		{
			return this.number;
		}
	}

	public float ElementWidth
	{
		get
		{
			return this.elementWidth;
		}
	}

	public float ElementHeight
	{
		get
		{
			return this.GetElementHeight();
		}
	}

	public bool Hidden
	{
		get
		{
			return this.hidden;
		}
		set
		{
			// Slots are touched only when the flag actually changes.
			if (this.hidden != value)
			{
				this.hidden = value;
				this.OnHiddenChanged();
			}
		}
	}

	public NumberElementSuper(HUDManager hudManager, bool italicDigits, bool rolling)
	{
		this.hudManager = hudManager;
		this._italicDigits = italicDigits;
		this._rolling = rolling;
	}

	public virtual void SetDisabledDelegate(Func<bool> disabledDel)
	{
		// Stored, then assigned to each slot that exists at call time, with each slot cast to
		// HUDElement by the foreach.
		this.disabledDelegate = disabledDel;
		HUDElementSuper[] digits = this.Digits;
		if (digits != null)
		{
			foreach (HUDElement hUDElement in digits)
			{
				hUDElement.DisabledDelegate = this.disabledDelegate;
			}
		}
	}

	protected void OnHiddenChanged()
	{
		HUDElementSuper[] digits = this.Digits;
		foreach (HUDElement hUDElement in digits)
		{
			hUDElement.Hidden = this.hidden;
		}
	}

	public long Get()
	{
		return this.number;
	}

	public float WidthOfFirstElement()
	{
		HUDElementSuper[] digits = this.Digits;
		if (digits != null && digits.Length > 0 && digits[0] != null)
		{
			return digits[0].ElementWidth;
		}
		return 0f;
	}

	public virtual void Set(long number, bool xPrefix = false, bool coinPrefix = false)
	{
		// Skips only when the value and both prefixes all match.
		if (this.number == number && this._hasxPrefix == xPrefix && this._hasCoinPrefix == coinPrefix)
		{
			return;
		}
		// A value smaller than the previous one passes true as the spinUp argument of
		// ChangeNumberType.
		bool instant = number < this.number;
		this.number = number;
		this._hasxPrefix = xPrefix;
		this._hasCoinPrefix = coinPrefix;
		// A negative number is stored but leaves the slots showing what they had.
		if (number < 0L)
		{
			return;
		}
		// One slot per decimal digit plus one per prefix, so 305 with a coin prefix needs 3 + 1 =
		// 4 slots.
		int slotCount = this.GetLength(number) + (this._hasxPrefix ? 1 : 0) + (coinPrefix ? 1 : 0);
		ISpriteSheetHudElement[] digitsSpriteSheet = this.DigitsSpriteSheet;
		bool resized = false;
		if (slotCount > digitsSpriteSheet.Length)
		{
			this.ExpandDigitSize(slotCount - digitsSpriteSheet.Length);
			resized = true;
		}
		else if (slotCount < digitsSpriteSheet.Length)
		{
			this.ShrinkDigits(slotCount);
			resized = true;
		}
		// Read again because ExpandDigitSize and ShrinkDigits replace the array.
		digitsSpriteSheet = this.DigitsSpriteSheet;
		// One slot means a one-digit value with no prefix, so only that digit is written.
		if (slotCount == 1)
		{
			for (int i = 0; i < digitsSpriteSheet.Length; i++)
			{
				this.ChangeNumberType(number, digitsSpriteSheet[i], instant, false, 9);
			}
		}
		else
		{
			int slot = 0;
			// Zero has no digits for the loop below, so it is written explicitly. This branch is
			// reached only when a prefix is present, as in x0.
			if (number == 0L)
			{
				this.ChangeNumberType(0L, digitsSpriteSheet[slot], instant, false, 9);
				slot++;
			}
			// Digits are written least significant first: 305 puts 5 in slot 0, 0 in slot 1 and 3
			// in slot 2, and any prefixes go after the highest digit.
			while (number > 0L)
			{
				int digit = (int)(number % 10L);
				number /= 10L;
				this.ChangeNumberType(digit, digitsSpriteSheet[slot], instant, false, 9);
				slot++;
			}
			if (this._hasxPrefix)
			{
				digitsSpriteSheet[slot].ChangeType(HUDElement.ImageType.xSymbol);
				slot++;
			}
			if (coinPrefix)
			{
				digitsSpriteSheet[slot].ChangeType(HUDElement.ImageType.coin);
			}
		}
		// Layout runs again after the types are written, because GenerateElements spaces slots
		// according to their types, such as coin.
		if (resized)
		{
			this.GenerateElements();
		}
	}

	protected void ChangeNumberType(long num, ISpriteSheetHudElement digit, bool spinUp, bool instant = false, int maxDigit = 9)
	{
		// Rolls only when the object was built with rolling and instant is false. Set never passes
		// instant, so a rolling object always rolls.
		if (this._rolling && !instant)
		{
			digit.ChangeTypeRolling(this.GetNumberType(num), this.singleNumberRollTime, spinUp, maxDigit);
		}
		else
		{
			digit.ChangeType(this.GetNumberType(num));
		}
	}

	public Color GetColor()
	{
		HUDElementSuper[] digits = this.Digits;
		// Prefers the cached colour, then the first slot's colour, and falls back to white when
		// there are no slots.
		if (this.normalColor != null)
		{
			return this.normalColor.Value;
		}
		if (digits != null && digits.Length > 0 && digits[0] != null)
		{
			return digits[0].normalColor;
		}
		return Color.white;
	}

	public void SetNormalColor(Color c, float fadeTime = -1f)
	{
		HUDElementSuper[] digits = this.Digits;
		// The colour is cached before it is applied, so slots that GenerateElements creates later
		// also use it. fadeTime is forwarded to each slot's UpdateColors.
		this.normalColor = c;
		if (digits != null)
		{
			foreach (HUDElementSuper hUDElementSuper in digits)
			{
				hUDElementSuper.normalColor = c;
				hUDElementSuper.UpdateColors(fadeTime);
			}
		}
	}

	public void IgnoreCanvasRotation(bool ignore)
	{
		HUDElementSuper[] digits = this.Digits;
		this.ignoreCanvasRotation = ignore;
		if (digits != null)
		{
			foreach (HUDElementSuper hUDElementSuper in digits)
			{
				hUDElementSuper.IgnoreCanvasRotation = ignore;
			}
		}
	}

	private float GetElementHeight()
	{
		HUDElementSuper[] digits = this.Digits;
		if (digits != null && digits.Length > 0 && digits[0] != null)
		{
			return digits[0].ElementHeight;
		}
		return 0f;
	}

	public float GetElementWidth()
	{
		// Returns only the first slot's width, unlike ElementWidth, which returns the span stored
		// by layout.
		HUDElementSuper[] digits = this.Digits;
		float width = 0f;
		if (digits != null && digits.Length > 0 && digits[0] != null)
		{
			width += digits[0].ElementWidth;
		}
		return width;
	}

	protected HUDElement.ImageType GetNumberType(long number)
	{
		// Maps 0 to 9 to the plain or italic digit sprite chosen at construction. Any other value,
		// including negatives and numbers above 9, falls back to the zero sprite.
		switch ((number >= 0L && number <= 9L) ? (int)number : -1)
		{
		case 0:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Zero;
			}
			return HUDElement.ImageType.Zero_Italic;
		case 1:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.One;
			}
			return HUDElement.ImageType.One_Italic;
		case 2:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Two;
			}
			return HUDElement.ImageType.Two_Italic;
		case 3:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Three;
			}
			return HUDElement.ImageType.Three_Italic;
		case 4:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Four;
			}
			return HUDElement.ImageType.Four_Italic;
		case 5:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Five;
			}
			return HUDElement.ImageType.Five_Italic;
		case 6:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Six;
			}
			return HUDElement.ImageType.Six_Italic;
		case 7:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Seven;
			}
			return HUDElement.ImageType.Seven_Italic;
		case 8:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Eight;
			}
			return HUDElement.ImageType.Eight_Italic;
		case 9:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Nine;
			}
			return HUDElement.ImageType.Nine_Italic;
		default:
			if (!this._italicDigits)
			{
				return HUDElement.ImageType.Zero;
			}
			return HUDElement.ImageType.Zero_Italic;
		}
	}

	public HUDElementSuper.TransitionPhase CurrentTransition()
	{
		// The first slot's phase stands for the whole number, and with no slots it reports None.
		HUDElementSuper[] digits = this.Digits;
		if (digits != null && digits.Length > 0 && digits[0] != null)
		{
			return digits[0].m_TransitionPhase;
		}
		return HUDElementSuper.TransitionPhase.None;
	}

	public virtual void StartTransition(HUDElementSuper.TransitionType type, HUDElementSuper.TransitionPhase phase, float fTransitionTimeOffset, bool bInstant, bool transOutOffset, float extraOffset)
	{
		HUDElementSuper[] digits = this.Digits;
		if (digits != null)
		{
			float offset = 0f;
			// Walks from the last slot to the first, so the last slot starts with only
			// extraOffset. When transOutOffset is true, each following slot gets one more step of
			// uvMapAvergeWidth times size times digitSpacingFactor, whatever the transition type;
			// otherwise every slot gets just extraOffset.
			for (int i = digits.Length - 1; i >= 0; i--)
			{
				digits[i].StartTransition(type, phase, fTransitionTimeOffset, bInstant, offset + extraOffset);
				if (type == HUDElementSuper.TransitionType.LinearSlideX || type == HUDElementSuper.TransitionType.SlideX)
				{
					offset += ((!transOutOffset) ? 0f : (HUDElement.uvMapAvergeWidth * this.size * this.digitSpacingFactor));
				}
				else
				{
					offset += ((!transOutOffset) ? 0f : (HUDElement.uvMapAvergeWidth * this.size * this.digitSpacingFactor));
				}
			}
		}
	}

	public abstract void Destroy();

	protected abstract void ShrinkDigits(int size);

	protected abstract void ExpandDigitSize(int expandAmount);

	public abstract Vector3 GetVertAtIndex(int index);

	public abstract void GenerateElements();

	/// <summary>
	/// Counts decimal digits by repeated division, so 305 gives 3. Zero and negative numbers give
	/// 1, so there is always at least one slot.
	/// </summary>
	protected int GetLength(long number)
	{
		int length = 0;
		while (number > 0L)
		{
			number /= 10L;
			length++;
		}
		return (length <= 0) ? 1 : length;
	}
}
