/*
 * Keeps one HUD sprite element per character of a displayed number, registered with a HUDManager,
 * and lays them out in a row. ShrinkDigits and ExpandDigitSize resize the digits array: shrinking
 * unregisters the dropped elements, and expanding leaves null slots. Both then call
 * GenerateElements, which creates an element for each null slot and recomputes every offset.
 * Destroy unregisters all elements and sets the array to null, and only SetZIndex and
 * GetVertAtIndex check for that null.
 */
using UnityEngine;
using OriginPosition = HUDElementSuper.OriginPosition;
public class HUDNumberElement : NumberElementSuper {
	protected HUDElement[] digits;
	protected bool _halfSpaceBigNumbers = true;
	/// <summary>
	/// Fraction of the signed digit spacing added as the extra gap between groups of three numeric
	/// digits.
	/// </summary>
	float halfSpaceFac = 0.35f;
	
	public HUDNumberElement (HUDManager hudManager, bool italic, bool rolling = false) : base(hudManager, italic, rolling) {
		digits = new HUDElement[0];
		this.hudManager = hudManager;
	}

	public override HUDElementSuper[] Digits {
		get { return digits; }
	}

	public override ISpriteSheetHudElement[] DigitsSpriteSheet {
		get { return digits; }
	}

	public void SetZIndex (float zIntex) {
		// Needed because Destroy leaves digits null.
		if (digits != null) {
			foreach (HUDElement elem in digits) {
				elem.ZIndex = zIntex;
			}
		}
	}

	public override void Destroy () {
		foreach (HUDElement digit in digits) {
			hudManager.RemoveElement(digit);
		}
		digits = null;
	}

	protected override void ShrinkDigits (int size) {
		// A size at or above the current length changes nothing.
		if (size >= digits.Length) return;
		for (int a = size; a < digits.Length; a++) {
			if (digits[a] != null) { hudManager.RemoveElement(digits[a]); digits[a] = null; }
		}
		HUDElement[] oldDigits = digits;
		digits = new HUDElement[size];
		for (int i = 0; i < digits.Length; i++) {
			digits[i] = oldDigits[i];
		}
		// Re-lays out the kept digits so the width and centring match the new count.
		GenerateElements();
	}

	// expandAmount refers to how many digits to append to the heading digit to increase capacity
	protected override void ExpandDigitSize (int expandAmount) {
		HUDElement[] oldDigits = digits;
		digits = new HUDElement[oldDigits.Length + expandAmount];
		oldDigits.CopyTo(digits, 0);
		// The appended slots are null until GenerateElements creates and registers their elements.
		GenerateElements();
	}

	public override Vector3 GetVertAtIndex (int index) {
		if (digits != null && digits.Length > 0) {
			// Only the first element's vertex is reported, for any number of digits.
			return digits[0].GetVertAtIndex(index);
		}
		return Vector3.zero;
	}

	public override void GenerateElements () {
		float width = (HUDElement.uvMapAvergeWidth * size);

		float digitWidth = width * digitSpacingFactor;
		float colonWidth = width * colonSpacingFactor;
		float afterColonWidth = width * afterColonSpacingFactor;

		float zeroOffset = 0;

		float spacing = digitWidth;
		float spacingcolon = colonWidth;
		float spacingcolonextra = colonWidth;

		if (m_origin == OriginPosition.BottomLeft || m_origin == OriginPosition.MiddleLeft || m_origin == OriginPosition.TopLeft || 
			m_origin == OriginPosition.TopCenter || m_origin == OriginPosition.BottomCenter) {
			#region orgigin rights! ;)
			// For left and centre origins the spacing is negative, so element 0 sits at the far
			// end and later elements step back toward zero. With 4 digits and digitWidth 10,
			// zeroOffset is 30.
			zeroOffset = (digits.Length - 1) * digitWidth;

			if (_hasCoinPrefix) zeroOffset -= width-digitWidth;

			spacing = -digitWidth;
			spacingcolon = -colonWidth;

			spacingcolonextra = -afterColonWidth;
			#endregion
		} 

		OriginPosition tmpOrigin = m_origin;
		if (m_origin == OriginPosition.TopCenter || m_origin == OriginPosition.BottomCenter) {
			// Centres the row on half the screen width divided by HUDManager.DPIScale(), then lays
			// it out from a left origin. Example: 4 digits of width 10 and a half-width of 200
			// give 30 + 200 − 20 = 210.
			zeroOffset += hudManager.screenWidth * 0.5f / HUDManager.DPIScale() - (digits.Length)*digitWidth*0.5f;
			tmpOrigin = m_origin == OriginPosition.TopCenter? OriginPosition.TopLeft : OriginPosition.BottomLeft;
		}

		Vector2[] newOffsets = new Vector2[digits.Length];

		int halfSpaceCenter = 0;
		float halfSpaceOffset = 0; 
		Vector2 extraOffset = Vector2.zero;

		for (int i = 0; i < digits.Length; i++) {

			if (digits[i] == null) {
				// New elements use the image type GetNumberType gives for 0. normalColor is only
				// applied when it has a value.
				digits[i] = (HUDElement)hudManager.AddElement<HUDElement>(GetNumberType(0L), 0, 0, 1f, 1f);
				digits[i].DisabledDelegate = disabledDelegate;
				
				digits[i].IgnoresInput = true;
				digits[i].IgnoreCanvasRotation = ignoreCanvasRotation;
				digits[i].Origin = tmpOrigin;
				if (normalColor != null) {
					digits[i].normalColor = (Color)normalColor;
					digits[i].UpdateColors();
				}
			}
			halfSpaceOffset = 0;
			
			if (_halfSpaceBigNumbers && HUDElement.IsNumeric(digits[i].Type)) {
				halfSpaceCenter++;
				// The counter reaches 4 at the 4th, 7th, 10th… numeric digit and resets to 1, so a
				// gap opens between groups of three.
				if (halfSpaceCenter == 4) {
					halfSpaceCenter = 1;	// 1: cancel it out for the digit that would technically be odd, but visually needs to move; 2: because we've already included a half digit.
					halfSpaceOffset= halfSpaceFac * spacing;
					if (m_origin == OriginPosition.BottomLeft || m_origin == OriginPosition.MiddleLeft || m_origin == OriginPosition.TopLeft  ||
						m_origin == OriginPosition.TopCenter || m_origin == OriginPosition.BottomCenter) {
						// Collects the gaps so the final loop can shift the row back by their
						// total. With spacing −10, each gap adds −3.5.
						extraOffset.x += halfSpaceOffset;
					}
				}
			}

			if (i == 0) {
				newOffsets[i] = new Vector2(zeroOffset, 0);
			} else if (digits[i].Type == HUDElement.ImageType.colon || digits[i].Type == HUDElement.ImageType.Dot) {
				newOffsets[i] = new Vector2(newOffsets[i-1].x + spacingcolon, 0);
			} else if (digits[i-1].Type == HUDElement.ImageType.colon || digits[i-1].Type == HUDElement.ImageType.Dot) {
				newOffsets[i] = new Vector2(newOffsets[i-1].x + spacingcolonextra, 0);
			} else if (digits[i-1].Type == HUDElement.ImageType.coin) {
				newOffsets[i] = new Vector2(newOffsets[i-1].x + (spacing < 0 ? -width : width), 0);
			} else {
				// The gap carries into every later offset because each offset builds on the
				// previous one.
				newOffsets[i] = new Vector2(newOffsets[i-1].x + spacing + halfSpaceOffset, 0);
			}
		}
		
		// update the element width
		if (digits.Length >= 1) { 
			elementWidth = 0;
			// Span from the first offset to the last, plus the last element's own width.
			elementWidth = Mathf.Abs(newOffsets[digits.Length-1].x - zeroOffset) + digits[digits.Length-1].ElementWidth;
		}
		

		for (int i = 0; i < digits.Length; i++) {
			digits[i].Size = size;
			digits[i].Offset = m_offset + newOffsets[i] - extraOffset;
			if (digits[i].Type == HUDElement.ImageType.Dot) {
				// Dots are raised by half the average glyph width, and their height is set to half
				// their width.
				digits[i].Offset += new Vector2(0, HUDElement.uvMapAvergeWidth * size * 0.5f);
				digits[i].SizeHeight = digits[i].SizeWidth * 0.5f;
			}
			digits[i].Origin = tmpOrigin;
			digits[i].PivotOffset = new Vector2(spacing*i - spacing*digits.Length*0.5f, 0);
		}
	}
}
