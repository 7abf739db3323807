using UnityEngine;
using System.Collections.Generic;

using CubeData;

/// <summary>
/// One textured quad holding a whole text banner, clipped at the wall edges.
/// </summary>
public class WallTextStringObject : MonoBehaviour 
{
	public WallTextMesh textMesh;

	float digitHeight;		// y-size of characters		
	float stringWidth;
	
	float m_fracHeightUsed;
	
	float distFromGridBottomSprite;
	
    Vector3 m_blVec;
    
    const float c_maxHeight = 16.0f;
	
	[HideInInspector]
	public bool inited = false;
    
    float scaleSize = 1.0f;
    public float ScaleSize {
        set { scaleSize = value; }
    }
    
    public void Init()
    {
        textMesh = transform.GetComponentInChildren<WallTextMesh>();
        textMesh.Init(0,0,64,64);
    }

    public float GetMaxTextHeight()
    {
        return digitHeight * m_fracHeightUsed;
    }
    
    public void SetString(KeyValuePair<Texture,Vector2> textureAndDims, float wallLeft, float wallRight, float wallPadding, float fracHeightUsed)
    {
        textMesh.InitWithImage(textureAndDims.Key, 0, 0, (int)textureAndDims.Value.x, (int)textureAndDims.Value.y);
        
        m_fracHeightUsed = fracHeightUsed;
        
        // Height starts at the texture's pixel height times scaleSize, and width keeps the
        // texture's aspect. Example: a 512x32 texture at scale 1 on a 250 wide wall with no
        // padding is too wide, so width becomes 240 and height 240*32/512 = 15.
        digitHeight = textureAndDims.Value.y * scaleSize;
        stringWidth = digitHeight * (textureAndDims.Value.x/textureAndDims.Value.y);
        
        // now chop digit height if the string is too wide (will help if we get a really small phone)
        if(stringWidth >= ((wallRight - wallLeft) - wallPadding*2.0f))
        {
            stringWidth = (wallRight - wallLeft) - wallPadding*2.0f - 10.0f;
            digitHeight = stringWidth * (textureAndDims.Value.y/textureAndDims.Value.x);
        }
        
        // don't let your string get too tall (e.g. on iPad where the text is big)
        // looks ugly next to the scroller etc
        if(digitHeight >= c_maxHeight)
        {
            // The cap only ever lowers the height, so the recomputed width can only shrink.
            digitHeight = c_maxHeight;
            stringWidth = digitHeight * (textureAndDims.Value.x/textureAndDims.Value.y);
        }
        
        textMesh.ChangeType(WallTextMesh.WallImageType.StringText);
        UpdateQuads();
    }
    
    public void UpdateQuads()
    {
        SetBlPosition(m_blVec);
    }
    
    public void SetBlPosition(Vector3 blVec)
    {
        m_blVec = blVec;
        
		textMesh.SetPosition(blVec + new Vector3(0,        digitHeight,0),
						    blVec + new Vector3(stringWidth,digitHeight,0),
						    blVec + new Vector3(0,         0,          0),
						    blVec + new Vector3(stringWidth,0,          0));
    }
    
    public void InitClipping(float currTextPos, float wallLeft, float wallRight, float wallPadding)
    {
        // Runs once. Both sides are clipped to full width first; then the left or right call is
        // repeated with 0 where the banner lies wholly left of the padded left edge or crosses the
        // right edge.
        if(inited == true)
            return;
        inited = true;
        
        // clip entirely
        textMesh.ClipWidthLeft(stringWidth, stringWidth);
        textMesh.ClipWidthRight(stringWidth, stringWidth);
        
        // work out things it intersects and clip
        if(currTextPos < wallLeft)
        {
            if(!((currTextPos+stringWidth) > (wallLeft-wallPadding)))
            {
                textMesh.ClipWidthLeft(0.0f, stringWidth);
            }
        }
        
        if((currTextPos+stringWidth) > wallRight)
        {
            textMesh.ClipWidthRight(0.0f, stringWidth);
        }
    }
    

	public void UpdateClipping(float currTextPos, float wallLeft, float wallRight, float wallPadding)
	{
	    bool clipLeftQuad = false;
	    bool clipRightQuad = false;
	    
		// if you can see the left hand side of the app window, potentially clip some of the wall quads
		if(currTextPos < wallLeft)
	    {
	        clipLeftQuad = true;
	    }
	    
		// The right edge is always checked, unlike the left.
		clipRightQuad = true;
	    
		bool hasUpdated = false;
		if(clipRightQuad || clipLeftQuad)
		{
	        // if the wall is off the left hand side of the app window, clip axis will potentially need fixing
			if(clipLeftQuad)
			{
		        // if the quad is close to the left hand side of the app window, clip the wall off
				if(currTextPos < wallLeft)
				{
					if((currTextPos+stringWidth) > (wallLeft-wallPadding))
					{
						textMesh.ClipWidthRight(stringWidth, stringWidth);
						// Keeps the part right of wallLeft: a banner 100 wide starting 30 short of
						// wallLeft gives 70.
						textMesh.ClipWidthLeft(stringWidth-(wallLeft-currTextPos),stringWidth);
				        hasUpdated = true;
					}
				}
			}
		
			// if the wall is off the right hand side of the app window, clip axis will potentially need fixing
			if(clipRightQuad)
			{
		        // if the quad is close to the right hand side of the app window, clip the wall off
				if((currTextPos + stringWidth > wallRight))
				{
		            // if the left egde of quad is to the left of the app window, transition to wall and clip partway along
					if(currTextPos < wallRight + wallPadding)
					{
						textMesh.ClipWidthRight(wallRight-currTextPos,stringWidth);
					    hasUpdated = true;
					}
					else
					{
				    	textMesh.ClipWidthRight(0.0f,stringWidth);
					    hasUpdated = true;
					}
				}
			}
			
			// When neither edge applied and the banner is right of wallLeft, the left clip goes
			// back to full width.
			if(!hasUpdated)
			{
				// make enough room in clipping again to get back to stage 1
		        if(currTextPos > wallLeft)
				{
			        textMesh.ClipWidthLeft(stringWidth, stringWidth);
				}
			}
		}
	}

    public void HideAll()
    {
        textMesh.gameObject.renderer.enabled = false;
    }

    public void ShowAll()
    {
        textMesh.gameObject.renderer.enabled = true;
    }


}
