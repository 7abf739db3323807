/*
 * Shows one text banner at a time at the top centre of the HUD, with a gradient background and a
 * thin line on each side. PresentUninvasiveNotification renders the text to a texture through
 * GetTexture and starts the PresentFromTop coroutine. The coroutine slides the four elements in,
 * holds them, slides them out, and then either shows the next queued message or tears down the
 * text object. The showing flag is shared by all three: while it is true, new messages go into two
 * parallel queues. Update rescales the banner when the screen size changes, and every frame it
 * reports the banner's bottom edge to the time counter.
 */
using UnityEngine;

using System.Collections;
using System.Collections.Generic;

public class HUDNotificationManager : MonoBehaviour
{
	private HUDElement background;

	private HUDElement leftLine, rightLine;

	/// <summary>
	/// Base font size; GetTexture multiplies it by the DPI scale before rendering the text.
	/// </summary>
	private float fontSize = 20;

	/// <summary>
	/// Widest the banner may be, as a fraction of screen width. It is used both for the background
	/// width and for the text wrap width.
	/// </summary>
	private float fracScreenWidth = 0.75f;

	private float backgroundHeightScale = 1.2f;

	private float lineLengthScale = 1.5f;

	private float textPosFacDownBackground = 0.1f;

	private HUDElementIndependent textElement;
	private Texture2D textTexture;

	private float screenWidthWhenTextureCreated;
	private float screenWidthFactor;

	/// <summary>
	/// These start at -1 so that the first Update while a banner shows always takes the resize
	/// branch and lays everything out.
	/// </summary>
	private int screenWidth = -1, screenHeight = -1;

	private bool showing = false;

	/// <summary>
	/// queue and holdQueue are filled and drained together, so the message and the hold flag at the
	/// same position always belong to the same message.
	/// </summary>
	private Queue<string> queue = new Queue<string>();
	private Queue<bool> holdQueue = new Queue<bool>();

	/// <summary>
	/// Seconds a banner without permaHold stays fully shown before it slides out.
	/// </summary>
	private float minSecs = 4f;
	private string currentText;

	private float sizeFac = 1.0f;

	private bool permaHold = false;

	private GameObject gObjText;

	/// <summary>
	/// Height of the rendered text in texture pixels, taken from textDims.y; PresentFromTop uses it
	/// to size the background.
	/// </summary>
	private int realHeight;
	private Vector2 textDims;
	private Vector2 textureDims;

	public float CurrentPopupBottomPosition
	{
		get{return currentPopupBottomPosition;}
	}

	private float currentPopupBottomPosition;

	private void Awake()
	{
		queue = new Queue<string>();
	}

	private void Start()
	{
		// The background width is 75% of the screen width, converted to element size units through
		// uvMapAvergeWidth.
		background = HUDManager.Me.AddElement<HUDElement>(HUDElement.ImageType.Gradient,0,0,1,1);
		background.IgnoresInput = true;
		background.Origin = HUDElementSuper.OriginPosition.TopCenter;
		background.Offset = new Vector2(0,0);
		background.SizeWidth =
			(fracScreenWidth * Screen.width) /
			(HUDElement.uvMapAvergeWidth);

		// Each element starts in the Out phase, the same phase the coroutine returns them to after
		// a banner.
		background.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.Out,0,true);

		leftLine = HUDManager.Me.AddElement<HUDElement>(HUDElement.ImageType.Menu_Line,0,0,1,1);

		// the below code sets the correct UV factors for the line!
		leftLine.SetUvFactors(
			0.4f,
			0.0f,
			0.5333333f,
			1.0f);
		leftLine.CalculateUVs();
		/////////////////////////////////

		leftLine.IgnoresInput = true;
		leftLine.SizeWidth = 0.05f;
		leftLine.Origin = HUDElementSuper.OriginPosition.TopCenter;
		// Puts the left line just outside the background's left edge: half the background width
		// plus half the line width, in DPI-independent units.
		leftLine.Offset = new Vector2(-(background.ElementWidth * 0.5f) / HUDManager.DPIScale() -
			(leftLine.ElementWidth * 0.5f) / HUDManager.DPIScale()
			,0);
		leftLine.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.Out,0,true);

		// only difference is the sign of the number:
		rightLine = HUDManager.Me.AddElement<HUDElement>(HUDElement.ImageType.Menu_Line,0,0,1,1);
		/////////////////////////////

		// the below code sets the correct UV factors for the line!
		rightLine.SetUvFactors(
			0.4f,
			0.0f,
			0.5333333f,
			1.0f);
		rightLine.CalculateUVs();
		/////////////////////////////////
		rightLine.IgnoresInput = true;
		rightLine.SizeWidth = 0.05f;
		rightLine.Origin = HUDElementSuper.OriginPosition.TopCenter;
		// Mirrors the left line. It uses leftLine's width, which matches rightLine because both
		// have SizeWidth 0.05.
		rightLine.Offset =
			new Vector2((background.ElementWidth * 0.5f) / HUDManager.DPIScale() +
			(leftLine.ElementWidth * 0.5f) / HUDManager.DPIScale()
			,0);

		rightLine.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.Out,0,true);

		queue = new Queue<string>();
		holdQueue = new Queue<bool>();
		StopCoroutine("PresentFromTop");
		showing = false;
	}

	/// <summary>
	/// While a banner is showing, the text is queued together with its permaHold flag; a
	/// permaHold banner keeps showing set, so every later message queues behind it.
	/// </summary>
	public void PresentUninvasiveNotification(string text,bool permaHold = false)
	{
		if(showing)
		{
			queue.Enqueue(text);
			holdQueue.Enqueue(permaHold);
			return;
		}

		this.permaHold = permaHold;

		currentText = text;

		textTexture = GetTexture();

		if(gObjText == null)
		{
			gObjText = (GameObject)GameObject.Instantiate(HUDManager.Me.hudIndependentPrefab);
			gObjText.transform.parent = HUDManager.Me.transform;
			gObjText.renderer.material.shader = ShaderManager.m_PopupShader;
		}
		
		// The single text GameObject is reused across messages; only its texture and element data
		// are rebuilt.
		textElement = gObjText.GetComponent<HUDElementIndependent>();
		textElement.InitWithImage(HUDManager.Me,textTexture,(int)textureDims.x,(int)textureDims.y);

		HUDManager.Me.AddIndependentElement(textElement,gObjText);

		StartCoroutine(PresentFromTop());

	}

	IEnumerator PresentFromTop()
	{
		textElement.Origin = HUDElementSuper.OriginPosition.TopCenter;

		// screenWidthFactor is at most 1 and shrinks text that is wider than the wrap limit;
		// dividing by DPIScale cancels the DPI factor applied to the font size.
		float sizeText = screenWidthFactor / HUDManager.DPIScale();

		textElement.Size = sizeText;
		textElement.IgnoresInput = true;

		// The background is 1.2 times the text height. For example, a realHeight of 40 with
		// sizeText 1 gives a height of 48/uvMapAvergeWidth.
		background.SizeHeight = realHeight * sizeText * backgroundHeightScale / HUDElement.uvMapAvergeWidth;

		leftLine.SizeHeight = lineLengthScale * background.SizeHeight;
		rightLine.SizeHeight = lineLengthScale * background.SizeHeight;

		// The x part centres the text area inside the larger texture: with a 512 wide texture, 400
		// wide text and sizeText 1, the shift is 0.5*(512-400)=56. The y part lifts the unused
		// texture height out of view and moves the text down by a tenth of the line height.
		Vector2 offset =
			new Vector2(0.5f * (textureDims.x * sizeText - textDims.x * sizeText),
				-textureDims.y * sizeText +
				textDims.y * sizeText +
					(leftLine.ElementHeight * textPosFacDownBackground) / HUDManager.DPIScale());

		textElement.Offset = offset;

		// The text is put into the Out phase first, so its In transition starts from the same
		// place as the other elements.
		textElement.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.Out,0,false);

		showing = true;

		background.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.In,0,false);

		leftLine.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.In,0,false);
		rightLine.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.In,0,false);

		textElement.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.In,0,false);

		// The coroutine waits until all four elements report no active transition, checking once
		// per frame.
		while(background.m_TransitionPhase != HUDElementSuper.TransitionPhase.None ||
			leftLine.m_TransitionPhase != HUDElementSuper.TransitionPhase.None ||
			rightLine.m_TransitionPhase != HUDElementSuper.TransitionPhase.None ||
			textElement.m_TransitionPhase != HUDElementSuper.TransitionPhase.None)
		{
			yield return new WaitForEndOfFrame();
		}

		// A held banner ends the coroutine here while showing stays true, so nothing below runs.
		if(permaHold)
		{
			yield break;
		}

		yield return new WaitForSeconds(minSecs);

		background.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.Out,0,false);

		leftLine.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.Out,0,false);
		rightLine.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.Out,0,false);

		textElement.StartTransition(
			HUDElementSuper.TransitionType.LinearSlideY,
			HUDElementSuper.TransitionPhase.Out,0,false);

		while(background.m_TransitionPhase != HUDElementSuper.TransitionPhase.None ||
			leftLine.m_TransitionPhase != HUDElementSuper.TransitionPhase.None ||
			rightLine.m_TransitionPhase != HUDElementSuper.TransitionPhase.None ||
			textElement.m_TransitionPhase != HUDElementSuper.TransitionPhase.None)
		{
			yield return new WaitForEndOfFrame();
		}

		showing = false;

		// The old texture is destroyed before the next one is made, so only one text texture
		// exists at a time.
		Destroy(textTexture);
		textTexture = null;

		if(queue.Count != 0)
		{
			// Both queues are dequeued together to keep the message and its hold flag paired.
			currentText = queue.Dequeue();
			permaHold = holdQueue.Dequeue();

			textTexture = GetTexture();

			// The previous mesh and texture are cleared before the same component is set up again
			// with the new texture.
			textElement.ClearMeshAndTexture();
		
			textElement = gObjText.GetComponent<HUDElementIndependent>();
			textElement.InitWithImage(HUDManager.Me,textTexture,(int)textureDims.x,(int)textureDims.y);

			// The new coroutine sets showing back to true once it has laid out the text.
			StartCoroutine(PresentFromTop());
		}
		else
		{
			HUDManager.Me.RemoveElement(textElement);
			Destroy(gObjText);
			gObjText = null;
			textTexture = null;
		}

		yield break;
	}

	private Texture2D GetTexture()
	{

		float textSize = fontSize * HUDManager.DPIScale();
		// Wrap width in pixels: for example, a 1000 pixel screen gives 750.
		float maxWidth = HUDManager.Me.screenWidth * fracScreenWidth;

		// Recorded so that Update can later scale the text by how much the screen width has
		// changed since this texture was made.
		screenWidthWhenTextureCreated = HUDManager.Me.screenWidth;
		
		Texture2D text;
		realHeight = 0;

		TextureFromTextCreator.GetTextureAndDimensionsForTextAndTexture(
			currentText,
			SysFont.Alignment.Center,
			true,
			(int)textSize,
			out text,
			out textureDims,
			out textDims,
			(int)maxWidth);

		realHeight = (int)textDims.y;

		// Shrinks text only when it is wider than the limit: text 900 wide on a 750 limit gives
		// about 0.83, text 500 wide gives 1. A width of 0 gives infinity, which Min turns into 1.
		screenWidthFactor = Mathf.Min(maxWidth /textDims.x,1.0f);

		return text;
	}

	private void Update()
	{
		if(textElement != null && showing)
		{
			if(screenWidth != HUDManager.Me.screenWidth ||
				screenHeight != HUDManager.Me.screenHeight)
			{
				screenWidth = HUDManager.Me.screenWidth;
				screenHeight = HUDManager.Me.screenHeight;

				float sizeText = screenWidthFactor / HUDManager.DPIScale();

				// get widthDiff OUR Screen:
				float factor = HUDManager.Me.screenWidth/screenWidthWhenTextureCreated;

				textElement.Size = sizeText * factor;

				Vector2 offset = 
					textElement.Offset;
				// Only x is recomputed, using the same centring formula as PresentFromTop scaled
				// by factor; y keeps its value.
				offset.x =
						0.5f*(textureDims.x*sizeText-textDims.x*sizeText)*factor;

				textElement.Offset = offset;

				background.SizeWidth =
					(fracScreenWidth * screenWidth) /
					(HUDElement.uvMapAvergeWidth * HUDManager.DPIScale());

				leftLine.Offset =
					new Vector2(
						-(background.ElementWidth * 0.5f) / HUDManager.DPIScale() -
							(leftLine.ElementWidth * 0.5f) / HUDManager.DPIScale(),
					0);
				rightLine.Offset =
					new Vector2(
						(background.ElementWidth * 0.5f) / HUDManager.DPIScale() +
							(leftLine.ElementWidth*0.5f) / HUDManager.DPIScale(),
					0);
			}
		}

		if(background != null)
		{

			// Bottom edge of the background in HUD units, including its current slide offset, so
			// the value follows the banner while it animates.
			currentPopupBottomPosition = 
				background.Offset.y + 
					background.ElementHeight/HUDManager.DPIScale() +
					background.m_TransitionOffset.y;
					
			// Keeps the time counter placed just below the banner, updated every frame.
			HUDScript.timeCounter.UpdateOffsetPosition(
				new Vector2(0,currentPopupBottomPosition));
		}
	}
}
