/*
 * Draws one sprite-sheet cell as a four-vertex quad inside vertex, UV and colour arrays it shares
 * with a HUDManager, and can animate a digit rolling to another digit. SetBuffers passes in the
 * shared arrays and Assign picks this element's slot of four entries. After that, CalculateUVs
 * writes the cell's texture corners and SetPosition writes world-space corners, and each raises a
 * changed flag on the manager. A roll runs as a coroutine that pairs this element with a second
 * HUDElement taken from the manager: the old digit slides out on that helper while the next digit
 * slides in here, and edge cutoffs clip both. Position, transition and colour changes are passed
 * on to the helper so the pair stays aligned.
 */
using UnityEngine;
using System.Collections;

public class HUDElement : HUDElementSuper, IHUDElementSnappable, ISpriteSheetHudElement
{	
	/// <summary>
	/// Pixel rectangle of one cell in the sprite sheet; y counts down from the top edge, which is
	/// why CalculateUVs uses 1 minus y over the texture height.
	/// </summary>
	public struct uvMap
	{
		public int x;
		public int y;
		public int width;
		public int height;

		public uvMap(int x, int y, int width, int height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}
	
	/// <summary>
	/// The first 20 values are the plain and italic digits, ordered so each value is its digit
	/// (plus 10 when italic); GetNextImageType, GetPrevImageType and IsNumeric depend on that
	/// layout.
	/// </summary>
	public enum ImageType
	{
		Zero,
		One,
		Two,
		Three,
		Four,
		Five,
		Six,
		Seven,
		Eight,
		Nine,
		Zero_Italic,
		One_Italic,
		Two_Italic,
		Three_Italic,
		Four_Italic,
		Five_Italic,
		Six_Italic,
		Seven_Italic,
		Eight_Italic,
		Nine_Italic,
		MenuIcon,
		MenuDownIcon,
		ShopIcon,
		OptionsIcon,
		DebugIcon,
		ZoomIcon,
		xSymbol,
		colon,
		coin,
		Vignette,
		Chain,
		Cubelet,
		Clock,
		Timer_Background,
		Menu_Line,
		Dot,
		Shard_Line,
		Gradient,
		Wifi_Symbol,
		Sniffer_Arrow,
		Log_In_Text,
		Info,
		
		Coin_Spin_1,
		Coin_Spin_2,
		Coin_Spin_3,
		Coin_Spin_4,
		Coin_Spin_5,
		Coin_Spin_6,
		Coin_Spin_7,
		Coin_Spin_8,
		Coin_Spin_9,
		Coin_Spin_10,
		Coin_Spin_11,
		Coin_Spin_12,
		Coin_Spin_13,
		Coin_Spin_14
	}
	
	/// <summary>
	/// Nominal pixel size returned as both width and height for every cell, whatever its rectangle
	/// in uvData.
	/// </summary>
	public static float uvMapAvergeWidth = 64.0f;
	
	//								pos.x	pos.y	width	height	
	public static readonly uvMap[] uvData = {
											 // numerals
											 new uvMap(	00,		320,	64,		64),				//	0
											 new uvMap(	64,		320,	64,		64),				//	1
											 new uvMap(	128,	320,	64,		64),				//	2
											 new uvMap(	00,		384,	64,		64),				//	3
											 new uvMap(	64,		384,	64,		64),				//	4
											 new uvMap(	128,	384,	64,		64),				//	5
											 new uvMap(	00,		448,	64,		64),				//	6
											 new uvMap(	64,		448,	64,		64),				//	7
											 new uvMap(	128,	448,	64,		64),				//	8
											 new uvMap(	192,	448,	64,		64),				//	9
											 
											 new uvMap(	00,		0,		64,		64),				//	0~
											 new uvMap(	00,		128,	64,		64),				//	1~
											 new uvMap(	64,		192,	64,		64),				//	2~
											 new uvMap(	00,		192,	64,		64),				//	3~
											 new uvMap(	00,		64,		64,		64),				//	4~
											 new uvMap(	130,	00,		60,		64),				//	5~
											 new uvMap(	130,	128,	60,		64),				//	6~
											 new uvMap(	64,		128,	64,		64),				//	7~
											 new uvMap(	64,		00,		64,		64),				//	8~
											 new uvMap(	130,	64,		60,		64),				//	9~	
											 
											 new uvMap(	192,	00,		64,		64),				//	menuIcon
											 new uvMap(	64,		256,	64,		64),				//	expand(down)
											 new uvMap(	192,	64,		64,		64),				//	shop
											 new uvMap(	194,	130,	60,		60),				//	options
											 new uvMap(	192,	192,	64,		64),				//	debug icon
											 new uvMap(	192,	256,	64,		64),				//	zoom icon
											 new uvMap(	128,	192,	64,		64),				//	x symbol
											 new uvMap(	128,	256,	64,		64),				//	colon icon			
											 new uvMap(	02,		256,	60,		64),				//	coin	
											 new uvMap(	256,	128,	64,		64),				//	Vignette
											 new uvMap(	192,	320,	64,		64),				//	Chain piece
											 new uvMap(	192,	384,	64,		64),				//	Cubelet
											 new uvMap(	192,	256,	64,		64),				//	clock
											 new uvMap(	257,	001,	238,	126),				//	Timer Background
											 new uvMap(	497,	000,	015,	128),				//	Menu_Line
											 new uvMap(	128,	288,	64,		32),				//	Dot
											 new uvMap(	325,	128,	4,		64),				//	shard line
											 new uvMap(	258,	001,	12,		126),				//	Gradient
											 new uvMap(	064,	064,	64,		64),				//	wifi symbol
											 new uvMap(	447,	447,	62,		62),				//	Sniffer arrow
											 new uvMap(	256,	193,	64,		62),				//	Log-in text
											 new uvMap(	320,	192,	64,		64),				//	Info
											 
											 new uvMap( 256, 256, 64, 64),						// Coin_Spin_1
											 new uvMap( 320, 256, 64, 64),						// Coin_Spin_2
											 new uvMap( 384, 256, 64, 64),						// Coin_Spin_3
											 new uvMap( 448, 256, 64, 64),						// Coin_Spin_4
											 new uvMap( 256, 320, 64, 64),						// Coin_Spin_5
											 new uvMap( 320, 320, 64, 64),						// Coin_Spin_6
											 new uvMap( 384, 320, 64, 64),						// Coin_Spin_7
											 new uvMap( 448, 320, 64, 64),						// Coin_Spin_8
											 new uvMap( 256, 384, 64, 64),						// Coin_Spin_9
											 new uvMap( 320, 384, 64, 64),						// Coin_Spin_10
											 new uvMap( 384, 384, 64, 64),						// Coin_Spin_11
											 new uvMap( 448, 384, 64, 64),						// Coin_Spin_12
											 new uvMap( 256, 448, 64, 64),						// Coin_Spin_13
											 new uvMap( 320, 448, 64, 64),						// Coin_Spin_14
											 new uvMap( 384, 448, 64, 64),
											};
	
	/// <summary>
	/// Slot number given by Assign; vertIndex is four times this.
	/// </summary>
	private int index;
	private Vector3[] vertices;
	/// <summary>
	/// Shows the outgoing digit during a roll; it is created on the first roll and kept afterwards.
	/// </summary>
	protected HUDElement tempElement;
	private Vector2[] uvs;
	private ImageType type;
	/// <summary>
	/// Set by ForceEndRolling and cleared only when a roll routine finishes.
	/// </summary>
	private bool interruptRoll = false;
	
	/// <summary>
	/// Fractions of the cell rectangle used by CalculateUVs: the bl pair places the left and top
	/// edges and the tr pair the right and bottom edges, so 0, 0, 1, 1 shows the whole cell.
	/// </summary>
	private float blxuvFac = 0.0f;
	private float blyuvFac = 0.0f;
	private float trxuvFac = 1.0f;
	private float tryuvFac = 1.0f;
	
	/// <summary>
	/// Fractions by which SetPosition pulls each quad edge inward; SetCutoff leaves at most one of
	/// them non-zero.
	/// </summary>
	private float fracBtmCutoff = 0.0f;
	private float fracTopCutoff = 0.0f;
	private float fracRightCutoff = 0.0f;
	private float fracLeftCutoff = 0.0f;
	
	/// <summary>
	/// Digit the current or next roll has to end on; a roll that finishes anywhere else starts
	/// another one toward it.
	/// </summary>
	private ImageType? targetType = null;
	private bool rolling = false;
	
	/// <summary>
	/// Steps one digit forward and wraps to zero past maxDigit within the same style: with maxDigit
	/// 5, Five gives Zero, Five_Italic (15) gives Zero_Italic and Three gives Four.
	/// </summary>
	public ImageType GetNextImageType(ImageType type, int maxDigit = 9)
	{
		if((int)type >= maxDigit && (int)type < 10) return ImageType.Zero;
		if((int)type >= 10 + maxDigit) return ImageType.Zero_Italic;
		return (ImageType)((int)type + 1);
	}
	
	/// <summary>
	/// Steps one digit back and wraps from zero to maxDigit in the same style: with maxDigit 5,
	/// Zero gives Five and Zero_Italic (10) gives Five_Italic (15).
	/// </summary>
	public ImageType GetPrevImageType(ImageType type, int maxDigit = 9)
	{
		if((int)type <= 0) return (ImageType)maxDigit;
		if((int)type <= 10 && (int)type >= 10) return (ImageType)(10 + maxDigit);
		return (ImageType)((int)type - 1);
	}
	
	/// <summary>
	/// True for the 20 digit values, plain and italic.
	/// </summary>
	public static bool IsNumeric(HUDElement.ImageType type)
	{
		return (int)type < 20;
	}
	
	public int Index
	{
		get { return index; }
	}

	/// <summary>
	/// Keeps the transform's z, the stored zIndex and the quad's vertices in step.
	/// </summary>
	public override float ZIndex
	{
		get { return transform.position.z; }
		set
		{
			Vector3 pos = transform.position;
			pos.z = value;
			transform.position = pos;
			zIndex = value;
			UpdateVertexPositions();
		}
	}
	
	public HUDElement.ImageType Type
	{
		get { return type; }
	}
	
	protected override void Start()
	{
		base.Start();
		
		// Applies the stored zIndex again through the setter so that the transform and the
		// vertices pick it up.
		ZIndex = zIndex;
		
		if(!blockHiddenSettingInStart)
			hidden = false;
	}
	
	protected virtual void OnEnable()
	{
		// The element has to be a child of the object that holds its HUDManager.
		hudManager = transform.parent.GetComponent<HUDManager>();
	}
	
	public void SetUvFactors(float blxuvFac, float blyuvFac, float trxuvFac, float tryuvFac)
	{
		this.blxuvFac = blxuvFac;
		this.blyuvFac = blyuvFac;
		this.trxuvFac = trxuvFac;
		this.tryuvFac = tryuvFac;
	}
	
	/// <summary>
	/// Keeps references to the shared arrays; these must be set before Assign, which writes into
	/// the colour and UV arrays.
	/// </summary>
	public void SetBuffers(Vector3[] vertices, Vector2[] uvs, Color[] colors)
	{
		this.vertices = vertices;
		this.uvs = uvs;
		this.colors = colors;
	}
	
	/// <summary>
	/// Starts a roll only when none is running. A request made during a roll only replaces
	/// targetType, which the running routine reads when it finishes before rolling on. Asking for
	/// the current target again does nothing.
	/// </summary>
	public void ChangeTypeRolling(ImageType newType, float runningTime, bool spinUp, int maxDigit = 9)
	{
		if(targetType.HasValue && targetType.Value == newType)
			return;
		
		targetType = newType;
		
		if(!targetType.HasValue)
			ChangeType(newType);
		
		else if(!rolling)
			StartCoroutine(ChangeTypeRoutine(type, newType, runningTime, spinUp, maxDigit));
	}
	
	public enum CutoffEdge
	{
		TOP,
		BOTTOM,
		RIGHT,
		LEFT
	}
	
	/// <summary>
	/// Moves the shown digit one value at a time until it equals newType, using GetPrevImageType
	/// when spinUp is set and GetNextImageType otherwise. For example, Two to Five without spinUp
	/// passes Three and Four, which is three steps of runningTime seconds each. newType has to lie
	/// in the cycle that maxDigit wraps, since the loop ends only on reaching it or on
	/// ForceEndRolling.
	/// </summary>
	private IEnumerator ChangeTypeRoutine(ImageType currType, ImageType newType, float runningTime, bool spinUp, int maxDigit)
	{
		rolling = true;
		
		if(tempElement == null)
		{
			tempElement = hudManager.AddElement<HUDElement>(currType, 0, 0, 1, 1);
			
			// Starts the helper in the same transition state so that it matches this element.
			tempElement.CopyTransitionParameters(this);
		}
		
		float fracComplete = 0.0f;
		
		Vector2 targetOffset = Vector2.zero;
		
		// One element height, divided by DPIScale because SetPosition multiplies offsets by
		// DPIScale again. The incoming digit starts this far away and the outgoing one ends this
		// far away on the opposite side.
		Vector2 newStartOffset = new Vector2(0, elementHeight / HUDManager.DPIScale()) * (spinUp ? -1 : 1);
		Vector2 tempTargetOffset = -new Vector2(0, elementHeight / HUDManager.DPIScale()) * (spinUp ? -1 : 1);
		
		// For top-anchored origins the offsets' signs are flipped.
		if(Origin == OriginPosition.TopCenter || Origin == OriginPosition.TopLeft || Origin == OriginPosition.TopRight)
		{
			newStartOffset *= -1;
			tempTargetOffset *= -1;
		}
		
		tempElement.Hidden = false;
		tempElement.Offset = offset;
		tempElement.Origin = Origin;
		tempElement.Size = Size;
		tempElement.SetNormalColor(normalColor);
		tempElement.SetColor(currentColor, 0f);
		tempElement.SetsOwnColor = false;
		
		while(type != newType)
		{
			float startTime = Time.time;			
			fracComplete = 0.0f;
			
			// The helper takes the digit being left, while this element jumps to the next one,
			// fully clipped and displaced by newStartOffset.
			tempElement.ChangeType(type);
			ChangeType((spinUp ? GetPrevImageType(type, maxDigit) : GetNextImageType(type, maxDigit)));
			
			SetCutoff((spinUp ? CutoffEdge.BOTTOM : CutoffEdge.TOP), 1.0f);
			rollingOffset = newStartOffset;
			
			CalculateUVs();
			tempElement.CalculateUVs();
			
			// fracComplete is elapsed time over runningTime, capped at 1. With runningTime 0.2 and
			// 0.05 s elapsed it is 0.25: this element is clipped by 0.75 and still three quarters
			// of newStartOffset away, while the helper is clipped 0.25 on the opposite edge and a
			// quarter of the way to tempTargetOffset.
			while(fracComplete < 1.0f && !interruptRoll)
			{
				fracComplete = (Time.time - startTime) / runningTime;
				fracComplete = (fracComplete > 1.0f ? 1.0f : fracComplete);
				
				SetCutoff((spinUp ? CutoffEdge.BOTTOM : CutoffEdge.TOP), 1.0f - fracComplete);
				tempElement.SetCutoff((spinUp ? CutoffEdge.TOP : CutoffEdge.BOTTOM), fracComplete);
				
				tempElement.rollingOffset = targetOffset + (tempTargetOffset - targetOffset) * fracComplete;
				rollingOffset = newStartOffset + (targetOffset - newStartOffset) * fracComplete;
				UpdateVertexPositions();
				
				CalculateUVs();
				tempElement.CalculateUVs();
				
				yield return new WaitForEndOfFrame();
			}
			
			// Settles this element unclipped and at rest before checking for an interrupt or
			// taking the next step.
			SetCutoff((spinUp ? CutoffEdge.BOTTOM : CutoffEdge.TOP), 0.0f);
			rollingOffset = targetOffset;
			UpdateVertexPositions();
			
			CalculateUVs();
			
			if(interruptRoll) break;
		}
		
		rolling = false;
		
		if(!interruptRoll)
			ChangeType(newType);
		
		// If targetType moved during the roll, a new routine continues from the current digit and
		// reuses the helper; otherwise, or after an interrupt, the helper is hidden.
		if(targetType.Value != type && !interruptRoll)
			StartCoroutine(ChangeTypeRoutine(type, targetType.Value, runningTime, spinUp, maxDigit));
		else
			tempElement.Hidden = true;
		
		interruptRoll = false;
		yield break;
	}
	
	/// <summary>
	/// The running roll stops after its current frame, leaving this element unclipped on whatever
	/// digit it had reached and hiding the helper.
	/// </summary>
	public void ForceEndRolling()
	{
		interruptRoll = true;
	}

	protected override void OnUpdateVertexPositions()
	{
		base.OnUpdateVertexPositions();
		
		if(tempElement != null)
			tempElement.UpdateVertexPositions();
	}
	
	
	public override void StartTransition (TransitionType type, TransitionPhase phase, float fTransitionTimeOffset, bool bInstant, float fTransitionOutOffset = 0)
	{
		base.StartTransition(type, phase, fTransitionTimeOffset, bInstant, fTransitionOutOffset);
		
		if(tempElement != null)
			tempElement.StartTransition(type, phase, fTransitionTimeOffset, bInstant, fTransitionOutOffset);
	}
	
	/// <summary>
	/// Copies the transition state so a helper created in the middle of a transition matches this
	/// element.
	/// </summary>
	private void CopyTransitionParameters(HUDElement elemToCopyFrom)
	{
		m_TransitionPhase = elemToCopyFrom.m_TransitionPhase;
		m_TransitionType = elemToCopyFrom.m_TransitionType;
		
		m_fTransitionValue = elemToCopyFrom.m_fTransitionValue;
		m_fTransitionLength = elemToCopyFrom.m_fTransitionLength;
		m_fManualTransitionFactor = elemToCopyFrom.m_fManualTransitionFactor;
		m_TransitionOffset = elemToCopyFrom.m_TransitionOffset;
		
		m_fTransitionScale = elemToCopyFrom.m_fTransitionScale;
		
		m_fTransitionOutOffset = elemToCopyFrom.m_fTransitionOutOffset;
	}
	
	public virtual void ChangeType(ImageType type)
	{	
		if(this.type == type)
			return;
		
		this.type = type;
		
		// Any direct change outside a roll, or once a roll is being force-ended, also becomes the
		// roll target, so a later roll request for this type is ignored.
		if(!rolling || interruptRoll)
			targetType = Type;
		
		CalculateUVs();
		UpdateVertexPositions();
	}
	
	/// <summary>
	/// Claims a slot in the shared arrays: index 3 uses entries 12 to 15. Its four colours are
	/// reset to white and its UVs are written.
	/// </summary>
	public void Assign(ImageType type, int index)
	{
		this.index = index;
		this.type = type;
		
		vertIndex = index * 4;
		
		for(int i = 0; i < 4; i++)
			colors[vertIndex + i] = Color.white;
		
		CalculateUVs();
	}
	
	/// <summary>
	/// Maps the current cell, narrowed by the UV factors, to texture coordinates in the order
	/// top-left, bottom-left, bottom-right, top-right that SetPosition also uses. For Zero at (0,
	/// 320, 64, 64) on a 512-pixel texture with blyuvFac 0.25, the top v is 1 - 336/512 = 0.34375
	/// and the bottom v is 1 - 384/512 = 0.25.
	/// </summary>
	public void CalculateUVs()
	{
		uvMap map = uvData[(int)type];
		
		float tlx = (map.x + map.width * blxuvFac) / hudManager.textureWidth;
		float tly = 1.0f - (map.y + map.height * blyuvFac) / hudManager.textureHeight;
		
		float brx = (map.x + map.width * trxuvFac) / hudManager.textureWidth;
		float bry = 1.0f - (map.y + map.height * tryuvFac) / hudManager.textureHeight;
		
		uvs[vertIndex + 0] = new Vector2(tlx, tly);
		uvs[vertIndex + 1] = new Vector2(tlx, bry);
		uvs[vertIndex + 2] = new Vector2(brx, bry);
		uvs[vertIndex + 3] = new Vector2(brx, tly);		
		
		hudManager.UVsChanged = true;
	}
	
	/// <summary>
	/// Full-cell coordinates for any type, measured against the texture size of the static
	/// HUDManager.Me.
	/// </summary>
	public static void GetUVsForType(ImageType type, out float blX, out float blY, out float trX, out float trY)
	{
		uvMap map = uvData[(int)type];
		
		blX = map.x / HUDManager.Me.textureWidth;
		blY = 1.0f - map.y / HUDManager.Me.textureHeight;
		trX = (map.x + map.width) / HUDManager.Me.textureWidth;
		trY = 1.0f - (map.y + map.height) / HUDManager.Me.textureHeight;
	}
		
	public void OverrideColour(Color c)
	{
		SetColor(c);
	}
	
	/// <summary>
	/// Sends the current colour straight to the helper so both halves of a roll match.
	/// </summary>
	protected override void SetStateColors(float fadeTime = -1)
	{
		SetColor(normalColor, fadeTime);
		
		if(tempElement != null)
		{
			tempElement.SetColor(currentColor, 0f);
		}
	}
	
	/// <summary>
	/// The manager is told colours changed only when the base call reports a change, but the helper
	/// is synced in either case.
	/// </summary>
	protected override bool SetColor(Color color, float fadeTime = -1)
	{
		bool breturnval = false; 
		if(base.SetColor(color, fadeTime))
		{
			hudManager.colorsChanged = true;
			breturnval = true;
		}
		
		if(tempElement != null)
			tempElement.SetColor(currentColor, 0f);
		
		return breturnval;
	}
	
	public virtual void OnScreenResolutionChanged()
	{
		UpdateVertexPositions();
	}
	
	/// <summary>
	/// A hidden quad is collapsed to a point at the origin so it draws nothing in the shared mesh,
	/// and its screen rectangle is cleared.
	/// </summary>
	public override void OnHiddenChanged ()
	{
		if(hidden || hudManager.allHidden)
		{
			vertices[vertIndex + 0] = Vector3.zero;
			vertices[vertIndex + 1] = Vector3.zero;
			vertices[vertIndex + 2] = Vector3.zero;
			vertices[vertIndex + 3] = Vector3.zero;
			
			screenTL = Vector2.zero;
			screenBR = Vector2.zero;
			
			hudManager.VertsChanged = true;
		}
		else
			UpdateVertexPositions();
	}
	
	public override float GetImageWidth()
	{
		return uvMapAvergeWidth;
	}
	
	protected override float GetImageHeight()
	{
		return uvMapAvergeWidth;
	}
	
	/// <summary>
	/// Clears every cutoff and UV factor and then clips one edge. TOP with 0.25 lowers the quad's
	/// top edge by a quarter and moves the top UV edge a quarter into the cell; BOTTOM with 0.25
	/// raises the bottom edge by a quarter and sets tryuvFac to 0.75.
	/// </summary>
	protected void SetCutoff(CutoffEdge edge, float fractionCutoff)
	{
		fracTopCutoff = 0.0f;
		fracBtmCutoff = 0.0f;
		fracRightCutoff = 0.0f;
		fracLeftCutoff = 0.0f;
		
		blyuvFac = 0.0f;
		blxuvFac = 0.0f;
		tryuvFac = 1.0f;
		trxuvFac = 1.0f;
		
		switch(edge)
		{
		case CutoffEdge.TOP:
			fracTopCutoff = fractionCutoff;
			blyuvFac = fractionCutoff;
			break;
			
		case CutoffEdge.BOTTOM:
			fracBtmCutoff = fractionCutoff;
			tryuvFac = 1.0f - fractionCutoff;
			break;
			
		case CutoffEdge.RIGHT:
			fracRightCutoff = fractionCutoff;
			trxuvFac = 1.0f - fractionCutoff;
			break;	
			
		case CutoffEdge.LEFT:
			fracLeftCutoff = fractionCutoff;
			blxuvFac = 1.0f - fractionCutoff;
			break;	
		}
	}
	
	public Vector3 GetVertAtIndex(int index)
	{
		return vertices[vertIndex + index];
	}
	
	/// <summary>
	/// While hidden, this only clears the screen rectangle; VertsChanged is raised in both cases.
	/// </summary>
	protected override void SetPosition(Vector3 tl, Vector3 tr, Vector3 bl, Vector3 br)
	{
		if(!hidden && !hudManager.allHidden)
		{
			screenPositionsSet = true;
			
			// A dragged coordinate of -1 means no drag on that axis. Otherwise the quad is centred
			// on it and keeps the size of the screen rectangle stored by the previous call.
			if(draggedScreenPositiony != -1)
			{
				tl.y = draggedScreenPositiony + (screenTL - screenBR).y * 0.5f;
				tr.y = draggedScreenPositiony + (screenTL - screenBR).y * 0.5f;
				
				bl.y = draggedScreenPositiony - (screenTL - screenBR).y * 0.5f;
				br.y = draggedScreenPositiony - (screenTL - screenBR).y * 0.5f;
			}
			
			if (draggedScreenPositionx != -1)
			{
				tl.x = draggedScreenPositionx - (screenBR - screenTL).x * 0.5f;
				tr.x = draggedScreenPositionx + (screenBR - screenTL).x * 0.5f;
				
				bl.x = draggedScreenPositionx - (screenBR - screenTL).x * 0.5f;
				br.x = draggedScreenPositionx + (screenBR - screenTL).x * 0.5f;
			}
			
			Vector2 distFromPivot = (offset - pivotOffset + rollingOffset + m_TransitionOffset) * HUDManager.DPIScale();
			Vector3 v3DistFromPivot = distFromPivot;
			
			// When canvas rotation is ignored, the element's own offset is removed before
			// ApplyCanvas and added back afterwards, so that offset is applied unchanged.
			if(ignoreCanvasRotation)
			{
				tl -= v3DistFromPivot;
				tr -= v3DistFromPivot;
				bl -= v3DistFromPivot;
				br -= v3DistFromPivot;
			}
			
			HUDManager.ApplyCanvas(ref tl, ignoreCanvasRotation);
			HUDManager.ApplyCanvas(ref tr, ignoreCanvasRotation);
			HUDManager.ApplyCanvas(ref bl, ignoreCanvasRotation);
			HUDManager.ApplyCanvas(ref br, ignoreCanvasRotation);
			
			if(ignoreCanvasRotation)
			{
				tl += v3DistFromPivot;
				tr += v3DistFromPivot;
				bl += v3DistFromPivot;
				br += v3DistFromPivot;
			}
			
			// Each cutoff moves an edge toward the opposite one; since SetCutoff leaves only one
			// non-zero, the order of these steps has no effect.
			bl += (tl - bl) * fracBtmCutoff;
			br += (tr - br) * fracBtmCutoff;
			
			tl += (bl - tl) * fracTopCutoff;
			tr += (br - tr) * fracTopCutoff;
			
			tl += (tr - tl) * fracLeftCutoff;
			bl += (br - bl) * fracLeftCutoff;
			
			tr += (tl - tr) * fracRightCutoff;
			br += (bl - br) * fracRightCutoff;
			
			screenTL = tl;
			screenBR = br;
		
			// The vertex order tl, bl, br, tr matches the UV order written by CalculateUVs.
			vertices[vertIndex + 0] = hudManager.HUDCamera.ScreenToWorldPoint(tl);
			vertices[vertIndex + 1] = hudManager.HUDCamera.ScreenToWorldPoint(bl);
			vertices[vertIndex + 2] = hudManager.HUDCamera.ScreenToWorldPoint(br);
			vertices[vertIndex + 3] = hudManager.HUDCamera.ScreenToWorldPoint(tr);
			
			if(snapToElement && elementSnappedTo != null)
				DoSnapToElement(vertices);
		}
		else
		{
			screenTL = Vector2.zero;
			screenBR = Vector2.zero;
		}
		
		hudManager.VertsChanged = true;
	}
}
