/*
 * Abstract base for a single HUD quad that turns size, offset and origin into four screen-space
 * corners, hit-tests positions against stored bounds, fades its vertex colors and slides itself on
 * and off screen. Subclasses supply the image dimensions, the state colors and SetPosition, which
 * receives the computed corners. Every change to size, offset or origin, and every transition
 * step, reruns UpdateVertexPositions, which needs hudManager assigned. The Process methods refuse
 * input while ignoresInput is set, the disabled delegate returns true, or a transition phase is
 * active. Update refreshes colors every frame while the element sets its own color.
 */
using UnityEngine;
using System;

public abstract class HUDElementSuper : MonoBehaviour, IHUDFadeable, IHUDPositionable
{
    public enum ClampEdge
    {
        TOP,
        BOTTOM,
        LEFT,
        RIGHT
    }

    public enum OriginPosition
    {
        TopLeft, 
        TopCenter, 
        TopRight, 
        MiddleLeft, 
        MiddleCenter, 
        MiddleRight, 
        BottomLeft, 
        BottomCenter, 
        BottomRight
    }

    public enum HudElemInputState
    {
        Ready,
        Dragging
    }

    public enum ClockWiseRotation
    {
        ROT0, 
        ROT90,
        ROT180,
        ROT270
    }

    public enum TransitionPhase
    {
        None,
        In,
        Out
    }

    public enum TransitionType
    {
        SlideX,
        SlideY,
        LinearSlideX,
        LinearSlideY
    }

    /// <summary>
    /// Shown while DisabledDelegate returns true; SetColor compares against it with baseAlpha
    /// applied.
    /// </summary>
    public Color disabledColor = new Color(0.5f,0.5f,0.5f,0.25f);
	public Color normalColor = Color.white;
    /// <summary>
    /// Scales the alpha of every color passed to SetColor unless ignoreBaseAlpha is set.
    /// </summary>
    public float baseAlpha = 1.0f;

    protected bool snapToElement;
    protected IHUDElementSnappable elementSnappedTo = null;
    protected ClampEdge snappedEdge;

	protected HUDManager hudManager;

    protected bool screenPositionsSet = false;
    /// <summary>
    /// Hit-test bounds. Every test except ProcessClick expects screenTL to lie left of and above
    /// screenBR, with y increasing upward.
    /// </summary>
    protected Vector2 screenTL;
    protected Vector2 screenBR;
    protected float elementWidth;
    protected float elementHeight;
    protected bool isFocused;
    /// <summary>
    /// First of this quad's four entries in colors and in the vertex array handed to
    /// DoSnapToElement.
    /// </summary>
    protected int vertIndex;
    protected bool hidden;
	protected bool needsUndraggedScreenPosReset = true;
	protected float draggedScreenPositionx = -1;
	protected float draggedScreenPositiony = -1;

    /// <summary>
    /// Extra margin around the bounds when a drag begins, and when testing blocking during a drag.
    /// </summary>
    protected float dragPadding = 20;
    /// <summary>
    /// Never changed in this class; a subclass must set Dragging for ProcessDrag and ProcessDragEnd
    /// to respond.
    /// </summary>
    protected HudElemInputState iState = HudElemInputState.Ready;
    protected bool ignoreCanvasRotation = false;

    protected bool ignoreBaseAlpha = false;

    protected bool ignoresInput;
    
    /// <summary>
    /// SetColor writes four entries from vertIndex, so this must hold at least vertIndex + 4.
    /// </summary>
    protected Color[] colors;
    protected Vector2 undraggedScreenTL;
    protected Vector2 undraggedScreenBR;

    // fading of the color
    protected float colorLerpStartTime;
    /// <summary>
    /// Fade rate in 1/seconds; -1 means jump straight to the target.
    /// </summary>
    protected float colorLerpOneOverSeconds;
    protected Color currentColor;
    protected Color targetColor;
    /// <summary>
    /// Rate used for default-time fades to or from the disabled color; 1.0 gives a one-second fade.
    /// </summary>
    protected float DisabledColorOneOverSecondsLerpSpeed = 1.0f;

    /// <summary>
    /// Set once Hidden is assigned, marking that the hidden state was chosen explicitly.
    /// </summary>
    protected bool blockHiddenSettingInStart = false;

    // checks if we're using a custem color by SetColor or have set our own state
    protected bool setsOwnColor = true;

    /// <summary>
    /// Subclass contract: image size in unscaled units, the colors for each state, reacting to
    /// Hidden, and writing the four corners that UpdateVertexPositions computes.
    /// </summary>
    public abstract float ZIndex { get; set; }
    protected abstract void SetStateColors(float fadeTime = -1);
    public abstract float GetImageWidth();
    protected abstract float GetImageHeight();
    public abstract void OnHiddenChanged();
    protected abstract void SetPosition(Vector3 tl, Vector3 tr, Vector3 bl, Vector3 br);

	protected HUDElementSuper()
	{}

    public HudElemInputState InputState
    {
        get
        {
            return iState;
        }
    }

    public bool IgnoresInput
    {
        get
        {
            return ignoresInput;
        }
        set
        {
            ignoresInput = value;
        }
    }

    public bool IgnoreCanvasRotation
    {
        get
        {
            return ignoreCanvasRotation;
        }
        set
        {
            ignoreCanvasRotation = value;
        }
    }

    public bool IgnoreBaseAlpha
    {
        get
        {
            return ignoreBaseAlpha;
        }
        set
        {
            ignoreBaseAlpha = value;
        }
    }

    protected ClockWiseRotation clockWiseRotation = ClockWiseRotation.ROT0;

	public ClockWiseRotation Rotation
    {
        set
        {
            clockWiseRotation = value;
        }
    }

    public bool SetsOwnColor
    {
        get
        {
            return setsOwnColor;
        }
        set
        {
            setsOwnColor = value;
        }
    }

    public float ElementWidth
    {
        get
        {
            return elementWidth;
        }
    }

    public float ElementHeight
    {
        get
        {
            return elementHeight;
        }
    }

    protected Func<bool> disabledDelegate;

    public virtual Func<bool> DisabledDelegate
    {
        get
        {
            return disabledDelegate;
        }
        set
        {
            disabledDelegate = value;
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
            // Only a real change triggers OnHiddenChanged.
            if (hidden != value)
            {
                hidden = value;

                blockHiddenSettingInStart = true;

                OnHiddenChanged();
            }
        }
    }

    protected OriginPosition m_origin = OriginPosition.TopLeft;

    public OriginPosition Origin
    {
        get
        {
            return m_origin;
        }
        set
        {
            // Recomputes the corners at once, as the Offset and Size setters below also do.
            m_origin = value;
            UpdateVertexPositions();
        }
    }

    protected Vector2 pivotOffset = Vector2.zero;

    public Vector2 PivotOffset
    {
        set
        {
            pivotOffset = value;
        }
    }

	protected Vector2 appliedOffset = Vector2.zero;

	/// <summary>
	/// Added to the position in UpdateVertexPositions, like onDeltaPos.
	/// </summary>
	protected Vector2 rollingOffset = Vector2.zero;

    protected Vector2 offset = Vector2.zero;
    public virtual Vector2 Offset
    {
        get
        {
            return offset;
        }
        set
        {
            offset = value;
            UpdateVertexPositions();
        }
    }

    protected Vector2 onDeltaPos = Vector3.zero;
	protected float sizeWidth = 1;
	protected float sizeHeight = 1;

    protected float zIndex = 100;

	public float Size
	{
		get
		{
			return sizeWidth;
		}

		// Sets both dimensions; the getter reports only the width.
		set
		{
            sizeWidth = value;
            sizeHeight = value;
			UpdateVertexPositions();
		}
	}

	public float SizeWidth
	{
		get
		{
			return sizeWidth;
		}
		
		set
		{
			sizeWidth = value;
			UpdateVertexPositions();
		}
	}

    public float SizeHeight
	{
		get
		{
			return sizeHeight;
		}
		
		set
		{
			sizeHeight = value;
			UpdateVertexPositions();
		}
	}

    /// <summary>
    /// Returns true when the position lands inside, calling OnClick for a finger-down tap and
    /// OnClickFingerUp otherwise.
    /// </summary>
    public bool ProcessClick(Vector2 screenPosition, bool fingerDownTap)
    {
        // && binds tighter than ||, so the delegate is consulted only when it exists.
        if (ignoresInput || disabledDelegate != null && disabledDelegate())
        {
            return false;
        }

		if (m_TransitionPhase != TransitionPhase.None) return false;

        // Adjusts the position in place for the canvas before testing; the other hit tests use the
        // raw position.
        HUDManager.ApplyCanvasTouchCompensation(ref screenPosition);

		// Min and max make this test work whichever corner holds the larger value. With TL.y 500
		// and BR.y 400, minY is 400 and maxY is 500 + 400 - 400 = 500.
		float minX = Mathf.Min(screenTL.x, screenBR.x);
		float minY = Mathf.Min(screenTL.y, screenBR.y);
		float maxX = (screenTL.x + screenBR.x) - minX;
		float maxY = (screenTL.y + screenBR.y) - minY;

		if (screenPosition.x >= minX &&
            screenPosition.x <= maxX &&
			screenPosition.y <= maxY &&
            screenPosition.y >= minY)

		{
			if (fingerDownTap)
            {
                OnClick();
            }
            else
            {
                OnClickFingerUp();
            }

            return true;
		}
        return false;
    }

    protected virtual void Start()
    {

    }

    public bool ProcessHold(Vector2 screenPosition)
    {
        // Hold tests use the exact bounds, while drag begin below adds dragPadding.
        return ProcessGeneric(elem => elem.OnHold(), screenPosition);
    }

    public bool ProcessHoldEnd(Vector2 screenPosition)
    {
        return ProcessGeneric(elem => elem.OnHoldEnd(), screenPosition);
    }

    public bool ProcessDragBegin(Vector2 screenPosition)
    {
        return ProcessGeneric(elem => elem.OnDragBegin(screenPosition), screenPosition, dragPadding);
    }

    public bool ProcessDrag(Vector2 screenPosition)
    {
        if (iState == HudElemInputState.Dragging)
        {
            OnDrag(screenPosition);
            return true;
        }
        else
        {
            return false;
        }
    }

    public bool ProcessDragEnd(Vector2 screenPosition)
    {
        if (iState == HudElemInputState.Dragging)
        {
            OnDragEnd(screenPosition);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Always reports the event as handled, with no bounds or disabled check.
    /// </summary>
    public bool ProcessDragFailed()
    {
        OnDragFailed();
        return true;
    }

    /// <summary>
    /// The action runs only when input is enabled, no transition is active and the position is
    /// inside the bounds grown by padding. Example: padding 20 with TL (100,300) and BR (200,200)
    /// accepts x from 80 to 220 and y from 180 to 320.
    /// </summary>
    private bool ProcessGeneric(Action<HUDElementSuper> actionToPeform, Vector2 screenPosition, float padding = 0)
    {
        if (ignoresInput || disabledDelegate != null && disabledDelegate())
        {
            return false;
        }

		if (m_TransitionPhase != TransitionPhase.None) return false;

        if (screenPosition.x >= screenTL.x - padding &&
            screenPosition.x <= screenBR.x + padding &&
            screenPosition.y <= screenTL.y + padding &&
            screenPosition.y >= screenBR.y - padding
                )
        {
            actionToPeform(this);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false whenever the element ignores input, allows tap-through, is disabled or is in a
    /// transition; otherwise it reports whether the position is inside the bounds, padded while
    /// dragging.
    /// </summary>
    public bool BlocksForPosition(Vector2 screenPosition, bool dragging = false)
    {
        if (ignoresInput || AllowTapThrough() || disabledDelegate != null && disabledDelegate())
        {
            return false;
        }

		if (m_TransitionPhase != TransitionPhase.None) return false;

		float myDragPadding = dragging ? dragPadding : 0;

		if (screenPosition.x >= screenTL.x - myDragPadding &&
            screenPosition.x <= screenBR.x + myDragPadding &&
            screenPosition.y <= screenTL.y + myDragPadding &&
            screenPosition.y >= screenBR.y - myDragPadding
                )
        {
            return true;
        }
        return false;
    }

    public bool UpdateFocusPosition(Vector2 screenPosition, bool col)
    {
        bool focused = false;
        if (ignoresInput || disabledDelegate != null && disabledDelegate())
        {
            return false;
        }

		if (m_TransitionPhase != TransitionPhase.None) return false;

        if (screenPosition.x >= screenTL.x &&
            screenPosition.x <= screenBR.x &&
            screenPosition.y <= screenTL.y &&
            screenPosition.y >= screenBR.y
            )
        {
            focused = true;
        }

        // Returns true only when the focus state actually changes, after OnFocusedChanged has run.
        if (focused != isFocused)
        {
            isFocused = focused;
            OnFocusedChanged();
            return true;
        }
        return false;
    }

    public void UpdateColors(float fadeTime = -1)
    {
        // A disabled element shows disabledColor; otherwise the subclass picks the color for its
        // current state.
        if (disabledDelegate != null && disabledDelegate())
		{
			SetColor(disabledColor, fadeTime);
		}
		else
		{
			SetStateColors(fadeTime);
		}
    }

    public virtual void SetNormalColor(Color c, float fadeTime = -1)
    {
        normalColor = c;
        UpdateColors(fadeTime);
    }

    /// <summary>
    /// Returns the stored normal color, not the color currently displayed.
    /// </summary>
    public Color GetColor()
    {
        return normalColor;
    }

    protected virtual void Update()
    {
		// sets different colors according to the focused/etc state
        if (hudManager != null && setsOwnColor)
        {
            // Runs every frame, so a fade started in SetColor advances here.
            UpdateColors();
        }
    }

    // fade these in/out
    protected virtual bool SetColor(Color clr, float fadeTime = -1)
    {
        if (!ignoreBaseAlpha)
        {
            clr.a *= baseAlpha;
        }

        // A new target restarts the fade clock; repeated calls with the same target, as Update
        // makes every frame, continue the running fade.
        if (targetColor != clr)
        {
            Color disabledClr = disabledColor;
            disabledClr.a *= baseAlpha;

            // starting a lerp
            colorLerpStartTime = Time.time;

            // With fadeTime 0 the previous rate is left in place, but the snap branch below does
            // not read it.
            if (fadeTime != 0)
            {
                colorLerpOneOverSeconds = 1.0f / fadeTime;
            }

            // if we're going to/from the disabled color, use disabledFade
            if (fadeTime == -1)
            {
                // Compared with baseAlpha applied, since clr was scaled the same way.
                if (clr == disabledClr || targetColor == disabledClr)
                {
                    colorLerpOneOverSeconds = DisabledColorOneOverSecondsLerpSpeed;
                }
                else
                {
                    // otherwise use speed given to SetNormalColor - or none
                    colorLerpOneOverSeconds = -1;
                }
            }
        }

        if (clr != currentColor)
        {
            Color lerpedColor;
            if (fadeTime != 0.0f)
            {
                if (colorLerpOneOverSeconds == -1)
                {
                    lerpedColor = clr;
                }
                else
                {
                    // t grows with time since the fade started, and Color.Lerp clamps it, so the
                    // target is reached once t hits 1. Example: fadeTime 0.5 gives rate 2, so t is
                    // 0.5 after 0.25 s. Each call starts from the already-moved current color, so
                    // the curve runs ahead of a straight blend.
                    lerpedColor = Color.Lerp(currentColor, clr, (Time.time - colorLerpStartTime) * colorLerpOneOverSeconds);
                }
            }
            else
            {
                lerpedColor = clr;
            }

            // Four vertices per quad, starting at vertIndex.
            for (int i=0; i<4; i++)
            {
                colors[vertIndex + i] = lerpedColor;
            }
            currentColor = lerpedColor;
            targetColor = clr;
            return true;
        }
        return false;
    }

    protected virtual void OnFocusedChanged()
    {

    }

    protected virtual void OnClick()
    {

    }

    protected virtual void OnClickFingerUp()
    {
        
    }

    protected virtual void OnHold()
    {

    }

    protected virtual void OnHoldEnd()
    {

    }

    protected virtual void OnDragBegin(Vector2 screenPosition)
    {

    }

    protected virtual void OnDrag(Vector2 screenPosition)
    {

    }

    protected virtual void OnDragEnd(Vector2 screenPosition)
    {

    }

    protected virtual void OnDragFailed()
    {

    }

    public virtual void Destroy()
    {

    }

    protected virtual void OnUpdateVertexPositions()
    {

    }

    /// <summary>
    /// Recomputes the corners in screen pixels, with y increasing upward, and hands them to
    /// SetPosition; hudManager must be set.
    /// </summary>
    public void UpdateVertexPositions()
    {
        OnUpdateVertexPositions();

		int screenWidth = hudManager.screenWidth;
		int screenHeight = hudManager.screenHeight; 
		
		// Sizes are in image units; multiplying by the image dimensions and DPIScale gives pixels,
		// which ElementWidth and ElementHeight expose.
		elementWidth = (sizeWidth * GetImageWidth()) * HUDManager.DPIScale();
		elementHeight = (sizeHeight * GetImageHeight()) * HUDManager.DPIScale();

		// All offset sources are summed before scaling; m_TransitionOffset is how transitions move
		// the quad.
		Vector2 o = (offset + onDeltaPos + rollingOffset + m_TransitionOffset) * HUDManager.DPIScale();

		Vector3 tl;
		Vector3 tr;
		Vector3 bl;
		Vector3 br;
		
		// Offsets push inward from the origin: top origins subtract o.y from screenHeight, and
		// right origins subtract o.x from screenWidth. Example, TopLeft with screenHeight 1000, o
		// (10,20) and a 100×50 element: tl (10,980), br (110,930). MiddleLeft, MiddleCenter,
		// MiddleRight and BottomCenter have no case and take the TopLeft layout through default.
		switch (m_origin)
		{
		default:
		case OriginPosition.TopLeft:
			tl = new Vector3(o.x, screenHeight - o.y, ZIndex);
			tr = new Vector3(o.x + elementWidth, screenHeight - o.y, ZIndex);
			bl = new Vector3(o.x, screenHeight - elementHeight - o.y, ZIndex);
			br = new Vector3(o.x + elementWidth, screenHeight - elementHeight - o.y, ZIndex);
			break;
		case OriginPosition.TopRight:
			tl = new Vector3(screenWidth - elementWidth - o.x, screenHeight - o.y, ZIndex);
			tr = new Vector3(screenWidth - o.x, screenHeight - o.y, ZIndex);
			bl = new Vector3(screenWidth - elementWidth - o.x, screenHeight - elementHeight - o.y, ZIndex);
			br = new Vector3(screenWidth - o.x, screenHeight - elementHeight - o.y, ZIndex);
			break;
		case OriginPosition.TopCenter:
			// Centred on half the screen width, with o.x shifting it sideways.
			tl = new Vector3(o.x - (elementWidth * 0.5f) + (hudManager.screenWidth * 0.5f), screenHeight - o.y, ZIndex);
			tr = new Vector3(o.x + (elementWidth * 0.5f) + (hudManager.screenWidth * 0.5f), screenHeight - o.y, ZIndex);
			bl = new Vector3(o.x - (elementWidth * 0.5f) + (hudManager.screenWidth * 0.5f), screenHeight - elementHeight - o.y, ZIndex);
			br = new Vector3(o.x + (elementWidth * 0.5f) + (hudManager.screenWidth * 0.5f), screenHeight - elementHeight - o.y, ZIndex);
			break;
		case OriginPosition.BottomLeft:
			tl = new Vector3(o.x, 0 + o.y + elementHeight, ZIndex);
			tr = new Vector3(o.x + elementWidth, 0 + o.y + elementHeight, ZIndex);
			bl = new Vector3(o.x, 0 + o.y, ZIndex);
			br = new Vector3(o.x + elementWidth, 0 + o.y, ZIndex);
			break;
		case OriginPosition.BottomRight:
			tl = new Vector3(screenWidth - elementWidth - o.x, o.y + elementHeight, ZIndex);
			tr = new Vector3(screenWidth - o.x, o.y + elementHeight, ZIndex);
			bl = new Vector3(screenWidth - elementWidth - o.x, o.y, ZIndex);
			br = new Vector3(screenWidth - o.x, o.y, ZIndex);
			break;
		}

		// Every corner ends at z 101, replacing the ZIndex values set in the switch.
		tl.z = tr.z = bl.z = br.z = 101.0f;

        SetPosition(tl, tr, bl, br);
    }
		
	/// <summary>
	/// Applies a manual progress to the current transition type and phase at once. A value of 1
	/// gives no slide for an Out phase and the full slide for an In phase.
	/// </summary>
	public float TransitionFactor 
	{
		set
		{
			m_fManualTransitionFactor = value;
			UpdateTransitionsManual ();
		}
	}
	
    public float m_fTransitionLength = 0.4f;
	public Vector2 m_TransitionOffset = new Vector2(0,0);

	public float m_fTransitionScale = 1.0f;
			
    /// <summary>
    /// Advances the running transition by the frame time and applies it before checking the end.
    /// Once the value reaches m_fTransitionLength the phase returns to None, which lets input
    /// through again.
    /// </summary>
    public void UpdateTransitions()
    {
		if (m_TransitionPhase == TransitionPhase.None) return;
	
		m_fTransitionValue += Time.deltaTime;

		ApplyTransition ();

		if (m_fTransitionValue >= m_fTransitionLength)
        {
			m_TransitionPhase = TransitionPhase.None;
        }
    }

	public void UpdateTransitionsManual()
	{
		ApplyTransition (1.0f - m_fManualTransitionFactor);
	}

	public void ApplyTransition()
	{
		float fT = m_fTransitionValue / m_fTransitionLength;
		ApplyTransition (fT);
	}

	private void ApplyTransition(float fT)
	{
		// Clamping keeps a delayed start (negative value) at no progress and an overrun at full
		// progress.
		if (fT < 0.0f) fT = 0.0f;
		if (fT > 1.0f) fT = 1.0f;
		
		switch (m_TransitionType)
		{
		// Smoothstep 3t²-2t³ eases both ends before the linear case runs: t 0.25 becomes 0.15625
		// and t 0.5 stays 0.5.
		case TransitionType.SlideX:
			
			//smooth damp to stop bounc :)
			fT = fT*fT * (3-fT-fT);

			goto case TransitionType.LinearSlideX;
		
		case TransitionType.LinearSlideX:

			// In plays the slide backwards, starting displaced and ending at no offset; Out goes
			// from no offset to full displacement.
			if (m_TransitionPhase == TransitionPhase.In)
			{
				fT = 1-fT;
			}

			// Full displacement is offset.x plus the unscaled width plus the extra out offset.
			// With no other offsets, a left-origin quad's right edge ends at
			// -m_fTransitionOutOffset * DPIScale, fully past the left edge. Only x is replaced;
			// the y part is kept.
			m_TransitionOffset = new Vector2(-( (offset.x + (sizeWidth * GetImageWidth()) + m_fTransitionOutOffset) * fT), m_TransitionOffset.y);

			
			break;
			
		case TransitionType.SlideY:
			//smooth damp to stop bounc :)
			fT = fT*fT * (3-fT-fT);

			goto case TransitionType.LinearSlideY;
		
		case TransitionType.LinearSlideY:

			if (m_TransitionPhase == TransitionPhase.In)
			{
				fT = 1-fT;
			}

			// The same for y: a top-origin quad moves up past the top edge, and the x part is
			// kept.
			m_TransitionOffset = new Vector2(m_TransitionOffset.x, -( (offset.y + (sizeHeight * GetImageHeight()) + m_fTransitionOutOffset) * fT));
			
			break;
		}
		
		UpdateVertexPositions ();
	}
			
	public float m_fTransitionValue;
			
    public TransitionPhase m_TransitionPhase;
	public TransitionType m_TransitionType;

	public float m_fTransitionOutOffset = 0;
	
	protected float m_fManualTransitionFactor;
			
    /// <summary>
    /// With bInstant, the value is set to the full length, so the UpdateTransitions call below
    /// lands on the end state and clears the phase. Otherwise the value starts at
    /// -fTransitionTimeOffset, a delay during which progress clamps to 0. Example: offset 0.2 and
    /// length 0.4 hold still for 0.2 s, then slide for 0.4 s, with input blocked throughout.
    /// </summary>
    public virtual void StartTransition(TransitionType type, TransitionPhase phase, float fTransitionTimeOffset, bool bInstant, float fTransitionOutOffset = 0)
    {
		m_fTransitionValue = bInstant ? m_fTransitionLength : -fTransitionTimeOffset;

		m_TransitionType = type;
		m_TransitionPhase = phase;
        m_fTransitionOutOffset = fTransitionOutOffset;
        UpdateTransitions();
    }

    /// <summary>
    /// Overrides that return true make BlocksForPosition report false.
    /// </summary>
    public virtual bool AllowTapThrough()
    {
        return false;
    }

    /// <summary>
    /// Only records the target; DoSnapToElement applies it when given a vertex array.
    /// </summary>
    public void SnapToHudElement(ClampEdge edge, IHUDElementSnappable elem)
    {
        elementSnappedTo = elem;
        snapToElement = true;
        snappedEdge = edge;
    }

	/// <summary>
	/// Overwrites one edge of this quad's four vertices, starting at vertIndex, with coordinates
	/// from the snapped element's vertices. With screenOrientation 0 or 180, top and bottom edges
	/// match on y and left and right edges on x. Other orientations use the other axis for the same
	/// vertex pairs.
	/// </summary>
	protected virtual void DoSnapToElement(Vector3[] verts)
	{
		if (snapToElement && elementSnappedTo != null)
        {
            switch (snappedEdge)
            {
                case ClampEdge.TOP:
                    if (hudManager.screenOrientation == 0 || hudManager.screenOrientation == 180)
                    {
                        verts[vertIndex].y = elementSnappedTo.GetVertAtIndex(1).y;
                        verts[vertIndex + 3].y = elementSnappedTo.GetVertAtIndex(2).y;
                    }
                    else
                    {
                        verts[vertIndex].x = elementSnappedTo.GetVertAtIndex(1).x;
                        verts[vertIndex + 3].x = elementSnappedTo.GetVertAtIndex(2).x;
                    }
                    break;
                case ClampEdge.BOTTOM:
                    if (hudManager.screenOrientation == 0 || hudManager.screenOrientation == 180)
                    {
                        verts[vertIndex + 1].y = elementSnappedTo.GetVertAtIndex(0).y;
                        verts[vertIndex + 2].y = elementSnappedTo.GetVertAtIndex(3).y;

                    }
                    else
                    {
                        verts[vertIndex + 1].x = elementSnappedTo.GetVertAtIndex(0).x;
                        verts[vertIndex + 2].x = elementSnappedTo.GetVertAtIndex(3).x;
                    }
                    break;
			case ClampEdge.RIGHT:
                    if (hudManager.screenOrientation == 0 || hudManager.screenOrientation == 180)
                    {
                        verts[vertIndex + 2].x = elementSnappedTo.GetVertAtIndex(1).x;
                        verts[vertIndex + 3].x = elementSnappedTo.GetVertAtIndex(0).x;
                    }
                    else
                    {
                        verts[vertIndex + 2].y = elementSnappedTo.GetVertAtIndex(1).y;
                        verts[vertIndex + 3].y = elementSnappedTo.GetVertAtIndex(0).y;
                    }
                    break;
                case ClampEdge.LEFT:
                    if (hudManager.screenOrientation == 0 || hudManager.screenOrientation == 180)
                    {
                        verts[vertIndex].x = elementSnappedTo.GetVertAtIndex(3).x;
                        verts[vertIndex + 1].x = elementSnappedTo.GetVertAtIndex(2).x;
                    }
                    else
                    {
                        verts[vertIndex].y = elementSnappedTo.GetVertAtIndex(3).y;
                        verts[vertIndex + 1].y = elementSnappedTo.GetVertAtIndex(2).y;
                    }
                    break;
            }
        }
	}
}
