/*
 * Concrete number display whose slots are independent sprite-sheet HUD elements created from the
 * HUD manager's custom element prefab. The array starts empty. The base Set grows it with null
 * slots or trims it, and GenerateElements fills the null slots with new objects, places all slots
 * right to left from slot 0 and records the total width. Slots cut off by a shrink are hidden and
 * destroyed, and Destroy removes every slot from the HUD manager.
 */
using System;
using UnityEngine;

public class NumberMeshObject : NumberElementSuper
{
	/// <summary>
	/// One array serves as both Digits and DigitsSpriteSheet, and slot 0 holds the least
	/// significant digit.
	/// </summary>
	private HUDElementIndependentSpriteSheet[] digits;

	public override HUDElementSuper[] Digits
	{
		get
		{
			return this.digits;
		}
	}

	public override ISpriteSheetHudElement[] DigitsSpriteSheet
	{
		get
		{
			return this.digits;
		}
	}

	public NumberMeshObject(HUDManager hudManager, bool italic, bool rolling = false) : base(hudManager, italic, rolling)
	{
		this.digits = new HUDElementIndependentSpriteSheet[0];
	}

	public override void Destroy()
	{
		foreach (HUDElementIndependentSpriteSheet o in this.digits)
		{
			this.hudManager.RemoveElement(o);
		}
		this.digits = null;
	}

	protected override void ShrinkDigits(int size)
	{
		if (size >= this.digits.Length)
		{
			return;
		}
		// Begins at size, so the kept slots keep their sprites and state.
		for (int i = size; i < this.digits.Length; i++)
		{
			if (this.digits[i] != null)
			{
				this.digits[i].Hidden = true;
				this.digits[i].Destroy();
				UnityEngine.Object.Destroy(this.digits[i].gameObject);
				this.digits[i] = null;
			}
		}
		// Copies the first size slots into an array of exactly that length.
		HUDElementIndependentSpriteSheet[] oldDigits = this.digits;
		this.digits = new HUDElementIndependentSpriteSheet[size];
		for (int j = 0; j < this.digits.Length; j++)
		{
			this.digits[j] = oldDigits[j];
		}
		this.GenerateElements();
	}

	protected override void ExpandDigitSize(int expandAmount)
	{
		HUDElementIndependentSpriteSheet[] oldDigits = this.digits;
		// The new slots are left null here, and GenerateElements instantiates them.
		this.digits = new HUDElementIndependentSpriteSheet[oldDigits.Length + expandAmount];
		oldDigits.CopyTo(this.digits, 0);
		this.GenerateElements();
	}

	public override Vector3 GetVertAtIndex(int index)
	{
		if (this.digits != null && this.digits.Length > 0)
		{
			return this.digits[0].GetVertAtIndex(index);
		}
		return Vector3.zero;
	}

	public override void GenerateElements()
	{
		float width = HUDElement.uvMapAvergeWidth * this.size;
		float digitWidth = width * this.digitSpacingFactor;
		float afterCoinWidth = width * this.afterCoinSpacingFactor;
		float colonWidth = width * this.colonSpacingFactor;
		// zeroOffset is the x position of slot 0. Slots step leftward from it, so left and centre
		// origins shift the number right by its width, or by half its width when centred.
		float zeroOffset = 0f;
		// Only left origins and top or bottom centre origins move slot 0; every other origin keeps
		// it at 0.
		if (this.m_origin == HUDElementSuper.OriginPosition.BottomLeft || this.m_origin == HUDElementSuper.OriginPosition.MiddleLeft || this.m_origin == HUDElementSuper.OriginPosition.TopLeft || this.m_origin == HUDElementSuper.OriginPosition.TopCenter || this.m_origin == HUDElementSuper.OriginPosition.BottomCenter)
		{
			// For example, with three slots, size 1 and average width W, digitWidth is 0.61W and
			// zeroOffset is 1.22W, or 0.61W with CENTRE.
			zeroOffset = (this.digits.Length - 1) * digitWidth;
			if (this.m_numberAlignment == NumberElementSuper.Alignment.CENTRE)
			{
				zeroOffset *= 0.5f;
			}
			if (this._hasCoinPrefix)
			{
				// With a coin, slot 0 moves back by a full width plus one digit step minus the
				// smaller coin step, halved when centred.
				float coinGap = width + digitWidth - afterCoinWidth;
				if (this.m_numberAlignment == NumberElementSuper.Alignment.CENTRE)
				{
					coinGap *= 0.5f;
				}
				zeroOffset -= coinGap;
			}
		}
		if (this.digits != null)
		{
			Vector2[] offsets = new Vector2[this.digits.Length];
			for (int i = 0; i < this.digits.Length; i++)
			{
				if (this.digits[i] == null)
				{
					// A new slot starts as a zero sprite and copies the cached rotation, origin
					// and colour.
					GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(HUDManager.Me.hudCustomElementPrefab);
					gameObject.transform.parent = HUDManager.Me.transform;
					this.digits[i] = gameObject.GetComponent<HUDElementIndependentSpriteSheet>();
					this.digits[i].InitWithType(HUDManager.Me, this.GetNumberType(0L));
					this.digits[i].IgnoresInput = true;
					this.digits[i].IgnoreCanvasRotation = this.ignoreCanvasRotation;
					this.digits[i].Origin = this.m_origin;
					if (this.normalColor != null)
					{
						this.digits[i].normalColor = this.normalColor.Value;
						this.digits[i].UpdateVertexPositions();
						this.digits[i].UpdateColors(-1f);
					}
				}
				// Each slot sits left of the one before it: by the colon step when it or the
				// previous slot is a colon or dot, by the coin step for a coin, and by a digit
				// step otherwise.
				if (i == 0)
				{
					offsets[i] = new Vector2(zeroOffset, 0f);
				}
				else if (this.digits[i].Type == HUDElement.ImageType.colon || this.digits[i].Type == HUDElement.ImageType.Dot)
				{
					offsets[i] = new Vector2(offsets[i - 1].x - colonWidth, 0f);
				}
				else if (this.digits[i - 1].Type == HUDElement.ImageType.colon || this.digits[i - 1].Type == HUDElement.ImageType.Dot)
				{
					offsets[i] = new Vector2(offsets[i - 1].x - colonWidth, 0f);
				}
				else if (this.digits[i].Type == HUDElement.ImageType.coin)
				{
					offsets[i] = new Vector2(offsets[i - 1].x - afterCoinWidth, 0f);
				}
				else
				{
					offsets[i] = new Vector2(offsets[i - 1].x - digitWidth, 0f);
				}
			}
			for (int j = 0; j < this.digits.Length; j++)
			{
				this.digits[j].Size = this.size;
				this.digits[j].Offset = this.m_offset + offsets[j];
				// The pivot moves one plain digit step per index, whatever spacing the slot
				// actually got.
				this.digits[j].PivotOffset = new Vector2(-digitWidth * j, 0f);
			}
			if (this.digits.Length >= 1)
			{
				this.elementWidth = 0f;
				// Width is the span from slot 0 to the last slot plus the last slot's own width,
				// so three plain digits give 1.22W plus that width.
				this.elementWidth = -offsets[this.digits.Length - 1].x + zeroOffset + this.digits[this.digits.Length - 1].ElementWidth;
			}
		}
	}
}
