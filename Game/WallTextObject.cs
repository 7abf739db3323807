using UnityEngine;
using System.Linq;

using CubeData;


/// <summary>
/// Timer made of twelve quads in four groups of tens digit, ones digit and unit word: days at 0-2,
/// hours 3-5, minutes 6-8, seconds 9-11. These indices are hard-coded throughout, so the child
/// order must match.
/// </summary>
public class WallTextObject : MonoBehaviour 
{
    public enum TimerUnit
    {
        Days,
        Hours,
        Minutes,
        Seconds
    }
    
    const float c_digitHeight = 20.0f;
    const float c_digitWidth  = 20.0f;
    
    // if these were positive, the wall timer would look like a song timer, 
    // but because we need it to look like a proper xx:xx:xx:xx timer, they are negative
    // note that in SetBlPosition the minutes have extra width added to them, so that they form a colon
    // so the first three chars are the only ones that overlap, and by such a small amount that I don't perceive any overlapping
    // if you want to see the timer with proper spacing replace c_*Spacing with 0
    
    const float c_digitSpacing    = -9.0f;
    const float c_preWordSpacing  = -6.0f;
    const float c_postWordSpacing =  1.0f;

    float scaleSize = 1.0f;
    
    public float ScaleSize {
        set { scaleSize = value; }
    }

	public WallTextMesh[] textMesh;
	
	float digitHeight;		// y-size of characters		
	float digitWidth;		// x-size of characters
	float digitSpacing;     // inter-character spacing
	float preWordSpacing;	// spacing in between two words 
	float postWordSpacing;  // spacing just after you reach the end of a word
	float distFromGridBottomSprite;
	
	Vector3 m_blVec;
    
    bool inited = false;
    public void Init()
    {
        // Needs at least twelve WallTextMesh children; with fewer, the word indices below throw.
        textMesh = transform.GetComponentsInChildren<WallTextMesh>();
	    for(int i = 0; i < textMesh.Length; ++i)
	    {
		    textMesh[i].Init(0,0,-1,-1);
		    textMesh[i].ChangeType(WallTextMesh.WallImageType.None);
	    }
	    
	    textMesh[2].ChangeType(WallTextMesh.WallImageType.Days);
	    textMesh[5].ChangeType(WallTextMesh.WallImageType.Hours);
	    textMesh[8].ChangeType(WallTextMesh.WallImageType.Minutes);
	    textMesh[11].ChangeType(WallTextMesh.WallImageType.Seconds);
	}
    
    public void Destroy()
    {
        // Read through the first material before the loop below destroys the materials.
        Resources.UnloadAsset(textMesh[0].renderer.material.mainTexture);
	    for(int i = 0; i < textMesh.Length; ++i)
	    {
	        Object.Destroy(textMesh[i].renderer.material);
	        textMesh[i].renderer.material = null;
	        
            Object.Destroy(textMesh[i].mesh);
            textMesh[i].mesh = null;
            
            Object.Destroy(textMesh[i].gameObject);
            Object.Destroy(textMesh[i].renderer);
	    }
    }

	float scaling = 0.8f;
	
	float wordScale = 0.9f;
	
	public void HideAll()
	{
	    foreach(WallTextMesh wtm in textMesh)
		{
			wtm.gameObject.renderer.enabled = false;
	    }
	}
	
	public void ShowAll()
	{
	    foreach(WallTextMesh wtm in textMesh)
		{
			wtm.gameObject.renderer.enabled = true;
		}
	}

	/// <summary>
	/// Days digits are full size and each later unit shrinks by another factor of scaling: 1.0,
	/// 0.8, 0.64, 0.512. Unit words are always 0.9.
	/// </summary>
	float ScalingByIndex(int index)
	{
		if(index < 2)		
			return 1.0f;
		
		// days
		if(index == 2) 	
			return wordScale;	
		if(index < 5)		
			return scaling;
	
		// hours
		if(index == 5) 
			return wordScale;
		if(index < 8) 		
			return scaling*scaling;
		
		// minutes
		if(index == 8)
			return wordScale;
		if(index < 11)
			return scaling*scaling*scaling;
		
		// seconds	
		return wordScale;
	}
	
	public float GetMaxTextHeight()
	{
		return c_digitHeight; 
	}
	
	public void UpdateQuads()
	{
		digitHeight = c_digitHeight * scaleSize;
		digitWidth  = c_digitWidth * scaleSize;
		
		digitSpacing    = c_digitSpacing * scaleSize;
		preWordSpacing  = c_preWordSpacing * scaleSize;
		postWordSpacing = c_postWordSpacing * scaleSize;
		
		// Bottom offset as a fraction of digit height. At digitHeight 20 this is 126/896*20, about
		// 2.81.
		distFromGridBottomSprite = (100.0f + 26.0f) / (1024.0f - 128.0f) * digitHeight;
		
		// Lays out again at the last stored position. Before any SetBlPosition call, that position
		// is the origin.
		SetBlPosition(m_blVec);
	}
	
	public void SetBlPosition(Vector3 blVec)
	{
		// the blVec is the position of the timer, or where it's trying to be right now (if it's at a funny scale e.g.)
		m_blVec = blVec;
		
		Vector3 x = Vector3.zero;
		Vector3 y = Vector3.zero;
		
		float currDigitHeight, currDigitWidth;

		for(int i = 0; i < textMesh.Length; ++i)
		{
		    currDigitHeight = digitHeight * ScalingByIndex(i);
		    currDigitWidth  = digitWidth  * ScalingByIndex(i);
		    
		    if(i == 8 || i == 11) // minutes and seconds are wider, see WallTextMesh.MinutesSecondsWidthFac()
		        currDigitWidth *= WallTextMesh.MinutesSecondsWidthFac();
		    
		    if(i == 2)
		        currDigitWidth *= WallTextMesh.DaysWidthFac();
		    
		    // should ideally do this for all, but not noticable as other characters aren't full height
		    y.y = distFromGridBottomSprite*(1.0f-ScalingByIndex(i));
		    
		    // Corners go top-left, top-right, bottom-left, bottom-right. Smaller quads are lifted
		    // by distFromGridBottomSprite*(1-scale), for example about 0.56 for hours digits at
		    // digitHeight 20.
		    textMesh[i].SetPosition(blVec + new Vector3(0,                   currDigitHeight,0) + x + y,
								    blVec + new Vector3(currDigitWidth,      currDigitHeight,0) + x + y,
								    blVec + new Vector3(0,                   0,              0) + x + y,
						    		blVec + new Vector3(currDigitWidth,      0,              0) + x + y);
							
			// After a unit's ones digit the pen moves by width plus preWordSpacing, after the unit
			// word by postWordSpacing, otherwise by digitSpacing, each scaled by the quad's
			// factor. At scale 1, day digit 0 is 20 wide, so digit 1 starts at 20-9 = 11.
			// InitClipping and UpdateClipping repeat this advance and the width factors, and must
			// stay in step with it so clip edges match the drawn quads.
			if(i == 1 || i == 4 || i == 7 || i == 10) // end of word
				x.x += currDigitWidth + preWordSpacing*ScalingByIndex(i);
			else if(i == 2 || i == 5 || i == 8 || i == 11) // end of word
				x.x += currDigitWidth + postWordSpacing*ScalingByIndex(i);
			else
				x.x += currDigitWidth + digitSpacing*ScalingByIndex(i);
		}
	}
	
	/// <summary>
	/// Runs once per object; later calls return at once. Quads lying wholly left of
	/// wallLeft-wallPadding get ClipWidthLeft with 0, and quads whose right edge passes wallRight
	/// get ClipWidthRight with 0.
	/// </summary>
	public void InitClipping(float currTextPos, float wallLeft, float wallRight, float wallPadding)
	{
		if(inited == true)
			return;
		inited = true;
		
		// work out things it intersects and clip
		float leftPoint = 0;
		float currDigitWidth;
		for(int i = 0; i < textMesh.Length; ++i)
		{
		    currDigitWidth  = digitWidth  * ScalingByIndex(i);
		    
		    if(i == 8 || i == 11) // minutes and seconds are wider, see WallTextMesh.MinutesSecondsWidthFac()
		        currDigitWidth *= WallTextMesh.MinutesSecondsWidthFac();

		    if(i == 2)
		        currDigitWidth *= WallTextMesh.DaysWidthFac();

			if((currTextPos+leftPoint) < wallLeft)
			{
				if(!((currTextPos+leftPoint+currDigitWidth) > (wallLeft-wallPadding)))
				{
					textMesh[i].ClipWidthLeft(0.0f, currDigitWidth);
				}
			}
			
			if((currTextPos+leftPoint+currDigitWidth) > wallRight)
			{
				textMesh[i].ClipWidthRight(0.0f, currDigitWidth);
			}
			
			if(i == 1 || i == 4 || i == 7 || i == 10) // end of word = left
				leftPoint += currDigitWidth + preWordSpacing*ScalingByIndex(i);
			else if(i == 2 || i == 5 || i == 8 || i == 11) // end of word = right
				leftPoint += currDigitWidth + postWordSpacing*ScalingByIndex(i);
			else
				leftPoint += currDigitWidth + digitSpacing*ScalingByIndex(i);
		}
	}
    
	int prevLeftClippedQuad = -1;
	float prevLeftClippedWidth = -1.0f;
	
	/// <summary>
	/// Only quads crossing an edge are recalculated, using the same pen advance as SetBlPosition.
	/// </summary>
	public void UpdateClipping(float currTextPos, float wallLeft, float wallRight, float wallPadding)
	{
		float currDigitWidth;
		float leftPoint = 0.0f;				// position of this character from left edge of app window (looking at wall)
		int quadLeftClipped = -1;	// in event that the wall needs clipping on the left, save it
		float wLeftClipped = -1.0f;
		float fromLeft = -1.0f;
		int quadRightClipped = -1;	// in event that the wall needs clipping on the right, save it
		float wRightClipped = -1.0f;
		float fromLeft2 = -1.0f;
		
		bool clipLeftQuad = false;
		bool clipRightQuad = false;
		
		// if you can see the left hand side of the app window, potentially clip some of the wall quads
		if(currTextPos < wallLeft)
		{
			clipLeftQuad = true;
		}
		
		// if you can see the right hand side of the app window, potentially clip some of the wall quads
		if(currTextPos < wallRight)
		{
			clipRightQuad = true;
		}
		
		if(clipRightQuad || clipLeftQuad)
		{
			// for each wall quad, set up the correct clipping
			for(int i = 0; i < textMesh.Length; ++i)
			{
			    currDigitWidth  = digitWidth  * ScalingByIndex(i);
			
			    if(i == 8 || i == 11) // minutes and seconds are wider, see WallTextMesh.MinutesSecondsWidthFac()
			        currDigitWidth *= WallTextMesh.MinutesSecondsWidthFac();
			        
			    if(i == 2)
			        currDigitWidth *= WallTextMesh.DaysWidthFac();
			    
				// if the wall is off the left hand side of the app window, clip axis will potentially need fixing
				if(clipLeftQuad)
				{
					// if the quad is close to the left hand side of the app window, clip the wall off
					if(currTextPos + leftPoint < wallLeft)
					{
				        if((currTextPos+leftPoint+currDigitWidth) > (wallLeft-wallPadding))
						{
							quadLeftClipped = i;
							fromLeft = leftPoint;
							
							wLeftClipped = currDigitWidth;
							textMesh[quadLeftClipped].ClipWidthRight(currDigitWidth, currDigitWidth);
							// The first argument is the part of the quad right of wallLeft: a quad
							// 20 wide whose left edge is 5 short of wallLeft gives 15.
							textMesh[quadLeftClipped].ClipWidthLeft(wLeftClipped-(wallLeft-(currTextPos+fromLeft)),currDigitWidth);
							
						}
					}
				}

				// if the wall is off the right hand side of the app window, clip axis will potentially need fixing
				if(clipRightQuad)
				{
					// if the quad is close to the right hand side of the app window, clip the wall off
					if(currTextPos + leftPoint + currDigitWidth > wallRight)
					{
						// if the left egde of quad is to the left of the app window, transition to wall and clip partway along
						if(currTextPos+leftPoint < wallRight+wallPadding)
						{
							quadRightClipped = i;
							fromLeft2 = leftPoint;
							
							wRightClipped = currDigitWidth;
					        // The first argument is the part of the quad left of wallRight: a quad
					        // starting 8 before wallRight keeps 8.
					        textMesh[quadRightClipped].ClipWidthRight(wallRight-(currTextPos+fromLeft2),wRightClipped);
						}
						else
						{
						    // shouldn't really have to do this, but do
				        	textMesh[i].ClipWidthRight(0.0f,currDigitWidth);
						}
					}
				}
				
				if(i == 1 || i == 4 || i == 7 || i == 10) // end of word
					leftPoint += currDigitWidth + preWordSpacing*ScalingByIndex(i);
				else if(i == 2 || i == 5 || i == 8 || i == 11) // end of word
					leftPoint += currDigitWidth + postWordSpacing*ScalingByIndex(i);
				else
					leftPoint += currDigitWidth + digitSpacing*ScalingByIndex(i);
			}

			if(prevLeftClippedQuad != quadLeftClipped && prevLeftClippedQuad != -1)
			{
				// revert this quad back to whole
				textMesh[prevLeftClippedQuad].ClipWidthLeft(prevLeftClippedWidth, prevLeftClippedWidth);
			}
			prevLeftClippedQuad = quadLeftClipped;
			prevLeftClippedWidth = wLeftClipped;
		}
	}

    
    // call this to change just one unit as opposed to all
    public void SetTimeForUnit(TimerUnit unit, int val1s, int val10s)
    {
        switch(unit)
        {
            case TimerUnit.Days:
                // -1 selects image type 14; any other value is cast to the image type by number.
                // Tens go to the left quad of the pair and ones to the right.
                textMesh[0].ChangeType((WallTextMesh.WallImageType)((val10s == -1) ? 14 : val10s));
                textMesh[1].ChangeType((WallTextMesh.WallImageType)((val1s  == -1) ? 14 : val1s ));
                break;
            case TimerUnit.Hours:
                textMesh[3].ChangeType((WallTextMesh.WallImageType)((val10s == -1) ? 14 : val10s));
                textMesh[4].ChangeType((WallTextMesh.WallImageType)((val1s  == -1) ? 14 : val1s ));
                break;
            case TimerUnit.Minutes:
                textMesh[6].ChangeType((WallTextMesh.WallImageType)((val10s == -1) ? 14 : val10s));
                textMesh[7].ChangeType((WallTextMesh.WallImageType)((val1s  == -1) ? 14 : val1s ));
                break;
            case TimerUnit.Seconds:
                textMesh[9].ChangeType((WallTextMesh.WallImageType)((val10s == -1) ? 14 : val10s));
                textMesh[10].ChangeType((WallTextMesh.WallImageType)((val1s  == -1) ? 14 : val1s ));
                break;
        }        

    }
}
