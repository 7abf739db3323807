/*
 * Builds a nine-slice panel from a 3×3 grid of HUDElement pieces taken from the HUDManager, each
 * showing one band of the same image. Color, input, hidden, origin, offset, size and z-index are
 * cached here. Cached values are pushed to pieces that already exist, or applied when
 * GenerateElements creates missing ones. GenerateElements sizes the corners from the corner factor
 * and stretches the middle column and row. It then offsets every piece from one shared origin so
 * the pieces tile edge to edge. Origin and Offset only take effect at the next GenerateElements,
 * which the Size and ZIndex setters trigger.
 */
using UnityEngine;

public class HUDElementMulitQuad
{
	/// <summary>
	/// Indexed [column][row]; slots stay null until GenerateElements fills them.
	/// </summary>
	private HUDElement[][] subElements;
	private HUDManager hudManager;
	private Vector2 m_offset = Vector2.zero;
    private bool hidden;
    private HUDElement.ImageType imageType;
    /// <summary>
    /// Fraction of both the image and of size given to each corner band.
    /// </summary>
    private float cornerSizeFactor;
    /// <summary>
    /// A value of 0 means the middle column is sized from size instead of from the screen width;
    /// fractionScreenHeight works the same way for the middle row.
    /// </summary>
    private float fractionScreenWidth;
    private float fractionScreenHeight;
    private HUDElementSuper.OriginPosition m_origin;
    private float size = 1f;
    private float zindex = 100f;
    protected bool ignoresInput;
    private Color normalColor;

	/// <summary>
	/// Only allocates the empty grid and stores settings; no HUD elements exist until
	/// GenerateElements runs, directly or through the Size or ZIndex setter.
	/// </summary>
	public HUDElementMulitQuad (HUDManager hudManager, HUDElement.ImageType type, float cornerSizeFactor, float fractionScreenWidth, float fractionScreenHeight)
	{
        subElements = new HUDElement[3][];
        for (int i = 0; i < 3; i++)
        {
            subElements[i] = new HUDElement[3];
        }
        this.fractionScreenWidth = fractionScreenWidth;
        this.fractionScreenHeight = fractionScreenHeight;
        this.cornerSizeFactor = cornerSizeFactor;
        this.hudManager = hudManager;
        this.imageType = type;
        
	}

    /// <summary>
    /// Stored only; the pieces receive it at the next GenerateElements.
    /// </summary>
    public HUDElementSuper.OriginPosition Origin
	{
        set
        {
            m_origin = value;
        }
    }
		
	/// <summary>
	/// Stored only; GenerateElements adds it to every piece's computed offset.
	/// </summary>
	public Vector2 Offset
	{
        set
        {
            m_offset = value;
        }
	}

	/// <summary>
	/// Rebuilds the layout, which also creates the pieces on first use.
	/// </summary>
	public float Size
	{
		set
		{
            size = value;
            GenerateElements();
        }
	}

	public float ZIndex
	{
		set
		{
            zindex = value;
            GenerateElements();
		}
		get
		{
            return zindex;
		}
	}

    public bool Hidden
    {
        get
        {
            return hidden;
        }
        set
        {
            // Only a real change propagates, so repeated assignments leave the pieces untouched.
            if (hidden != value)
            {
                hidden = value;

                OnHiddenChanged();
            }
        }
    }

    protected void OnHiddenChanged()
    {
        foreach (HUDElement[] elemArr in subElements)
        {
            foreach (HUDElement elem in elemArr)
            {
                // Slots not generated yet are null; GenerateElements hides them when it fills them.
                if (elem == null) continue;
                elem.Hidden = hidden;
            }
        }
    }			

	/// <summary>
	/// Returns every piece to the manager and drops the grid. After this only SetNormalColor and
	/// SetIgnoresInput may be called, since they alone check for a null grid.
	/// </summary>
	public void Destroy()
	{
        foreach (HUDElement[] elemArr in subElements)
        {
            foreach (HUDElement elem in elemArr)
            {
                hudManager.RemoveElement(elem);
            }
        }
        subElements = null;
	}
	
	/// <summary>
	/// The color is kept so that pieces created later start with it; existing pieces recompute
	/// their displayed color, with fadeTime passed straight to UpdateColors.
	/// </summary>
	public void SetNormalColor(Color c, float fadeTime = -1)
	{
		normalColor = c;
        if (subElements != null)
        {
            foreach (HUDElement[] elemArr in subElements)
            {
                foreach (HUDElement elem in elemArr)
                {
                    if (elem == null) continue;
                    elem.normalColor = c;
                    elem.UpdateColors(fadeTime);
                }
            }
        }
	}

    public void SetIgnoresInput(bool ignore)
    {
        ignoresInput = ignore;
        if (subElements != null)
        {
            foreach (HUDElement[] elemArr in subElements)
            {
                foreach (HUDElement elem in elemArr)
                {
                    if (elem == null) continue;
                    elem.IgnoresInput = ignore;
                }
            }
        }
    }

	/// <summary>
	/// Works in two passes: the first creates and sizes pieces and builds running totals of their
	/// sizes, and the second needs those totals to place each piece.
	/// </summary>
	public void GenerateElements()
	{
        float elementX = 0;
        float elementY = 0;
        // Prefix sums: entry i is the total extent of the pieces before index i, so entry 3 is the
        // whole panel.
        float[] cumulativeWidths = new float[4];
        float[] cumulativeHeights = new float[4];

        bool invertedX = false;
        bool invertedY = false;
        
        for (int colIndex = 0; colIndex < subElements.Length; colIndex++)
		{
            for (int rowIndex = 0; rowIndex < subElements[colIndex].Length; rowIndex++)
			{
                if (subElements[colIndex][rowIndex] == null)
                {
                    // The column index is mirrored for the image band, so column 0 draws band 2
                    // and column 2 draws band 0, while rows map directly. Each pair of calls gives
                    // the low (true) and high (false) bound of that band.
                    subElements[colIndex][rowIndex] = hudManager.AddElement<HUDElement>(
                       imageType,
                       FactorForElemIndex((subElements.Length - colIndex) - 1, true),
                       FactorForElemIndex(rowIndex, true),
                       FactorForElemIndex((subElements.Length - colIndex) - 1, false),
                       FactorForElemIndex(rowIndex, false));

                    // New pieces inherit the cached settings, so values set before generation
                    // still apply.
                    subElements[colIndex][rowIndex].normalColor = normalColor;
                    subElements[colIndex][rowIndex].IgnoresInput = ignoresInput;
                    subElements[colIndex][rowIndex].Hidden = hidden;
                }
				// Corner size is size * cornerSizeFactor divided by DPIScale, because the element
				// multiplies by DPIScale again when it computes ElementWidth and ElementHeight.
				// Example: size 1, factor 0.25 and DPI 2 give 0.125.
				subElements[colIndex][rowIndex].SizeHeight = (size * cornerSizeFactor) / HUDManager.DPIScale();
                subElements[colIndex][rowIndex].SizeWidth = (size * cornerSizeFactor) / HUDManager.DPIScale();

                if (colIndex == 1)
                {
                    // With a screen fraction, the middle column spans that share of the screen
                    // width, in image-width units, minus both corners. Otherwise it takes the rest
                    // of size: size 1 and factor 0.25 give 1 - 0.5 = 0.5, with no DPI division.
                    if (fractionScreenWidth != 0)
                    {
                        subElements[colIndex][rowIndex].SizeWidth = (((hudManager.screenWidth * fractionScreenWidth) / HUDElement.uvMapAvergeWidth) - 2 * (size * cornerSizeFactor)) / HUDManager.DPIScale();
                    }
                    else
                    {
                        subElements[colIndex][rowIndex].SizeWidth = (size - 2 * (size * cornerSizeFactor)) ;
                    }
                }

                // The middle row's height follows the same rule, using screenHeight with the same
                // uvMapAvergeWidth divisor.
                if (rowIndex == 1)
                {
                    if (fractionScreenHeight != 0)
                    {
                        subElements[colIndex][rowIndex].SizeHeight = (((hudManager.screenHeight * fractionScreenHeight) / HUDElement.uvMapAvergeWidth) - 2 * (size * cornerSizeFactor)) / HUDManager.DPIScale();
                    }
                    else
                    {
                        subElements[colIndex][rowIndex].SizeHeight = size - 2 * (size * cornerSizeFactor) ;
                    }
                }

                // ElementHeight is current here because setting SizeHeight above recomputed the
                // vertices. The array is rewritten for each column, so the final row totals come
                // from column 2.
                cumulativeHeights[rowIndex + 1] = subElements[colIndex][rowIndex].ElementHeight + cumulativeHeights[rowIndex];
            }
            // Column widths are read from row 0 only.
            cumulativeWidths[colIndex + 1] = subElements[colIndex][0].ElementWidth + cumulativeWidths[colIndex];
        }

        if (m_origin == HUDElementSuper.OriginPosition.BottomLeft ||
            m_origin == HUDElementSuper.OriginPosition.MiddleLeft ||
            m_origin == HUDElementSuper.OriginPosition.TopLeft)
        {
            invertedX = true;
        }

        if (m_origin == HUDElementSuper.OriginPosition.TopLeft ||
            m_origin == HUDElementSuper.OriginPosition.TopCenter ||
            m_origin == HUDElementSuper.OriginPosition.TopRight)
        {
            invertedY = true;
        }

        for (int column = 0; column < subElements.Length; column++)
		{
            for (int row = 0; row < subElements[column].Length; row++)
			{
                // Offsets count inward from the origin edge. For a right origin, column 0 gets
                // offset 0 and sits at the right edge. For a left origin, column 0 gets the widths
                // of columns 0 and 1, leaving column 2 at the left edge. Rows work the same way,
                // so for top and bottom origins row 0 ends up on top.
                int colIndex = invertedX ? (subElements.Length  - column) - 1 : column;
                int rowIndex = invertedY ? row : subElements[0].Length - row - 1;

                subElements[column][row].Origin = m_origin;
                // The totals include DPIScale, so they are divided back out before the element
                // multiplies Offset by DPIScale again.
                subElements[column][row].Offset = m_offset + new Vector2(elementX + cumulativeWidths[colIndex] / HUDManager.DPIScale(), 
                                                                         elementY + cumulativeHeights[rowIndex] / HUDManager.DPIScale());
                subElements[column][row].ZIndex = zindex;
            }
        }
	}

    /// <summary>
    /// Returns one bound of a band on a 0..1 axis: the lower bound when bl is true, the upper bound
    /// otherwise. With factor 0.25 the bands are 0–0.25, 0.25–0.75 and 0.75–1; any other index
    /// gives 0.
    /// </summary>
    private float FactorForElemIndex(int index, bool bl)
    {
        switch (index)
        {
            case 0:
                 return bl ? 0.0f : cornerSizeFactor;
            case 1:
                 return (bl ? cornerSizeFactor : 1.0f - cornerSizeFactor);
            case 2:
                 return bl ? (1.0f - cornerSizeFactor) : 1.0f;
        }
        return 0f;
    }
}
