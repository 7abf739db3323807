using System;
using UnityEngine;

/// <summary>
/// Shows one message with a bird icon on a wall. After a random start delay it registers with
/// WallTwitterManager, then fades in, holds, fades out and registers again to receive the next
/// message.
/// </summary>
public class TwitterMeshObject : MonoBehaviour
{
    // when running out the time running, we want it to fade in and out (lerp)
    private const float c_maxDelay    = 2.0f;   // max random delay before this element registers as ready
    private const float c_fadeTime    = 1.7f;   // any time running out has more time then this we lerp in/out
    private const float c_birdMaxOpacity = 1.0f; // opacity factor for the bird relative to the text
    /// <summary>
    /// Peak alpha for the text. The fade-in at 0.85 s gives 0.85 / 1.7 * 0.5 = 0.25.
    /// </summary>
    private const float c_maxOpacity  = 0.5f;   // for lerp we never lerp above this value
    // if running this amount of time, we run out the class and get a new one
    private const float c_MaxRunTime = 10.0f;   // max time to render
    private const float c_MinRunTime = 6.0f;    // min time to render
    /// <summary>
    /// Min and max are equal, so rnd.Next(12, 12) returns 12. Every message then gets FontSize (12
    /// * quality) / 2, which is 12 at quality 2.
    /// </summary>
    private const int c_minFontSize = 6;        // size of the font
    private const int c_maxFontSize = 6;        // size of the font
    // max position difference as tweet is longer
    private const float c_maxPosDiffx = 20;     // max difference to move tweet (higher is better for long text)
    private const float c_maxPosDiffy = 0;      // max difference to move tweet (low)

    // the system.font used to vectorize to font...
    public SysFontText sysFontText;
    [HideInInspector]
    public const int m_maxWidth  = 110;
    [HideInInspector]
    public const int m_maxHeigth = 70;
    [HideInInspector]
    public const int m_maxHeigthLower = 40;

    // tweet display size
    public float tweetHeight;
    public float tweetWidth;

    // text to set...
    public string m_string;
    // delay before starting running
    [HideInInspector]
    public float m_delay;
    private bool m_bDelayComplete = false;           // when a dealy runs out, we want to apply it as the next tweeter...

    // position of the bottom right corner
    private Vector3 m_blVec;

    public Transform twitterMsgAndBirdHolder;
    public Transform twitterBird;
    private static System.Random rnd = new System.Random();


    // number of seconds to run this before running out and removing self...
    [HideInInspector]
    public float m_runTime;                                 // how long in seconds this will run once enabled

    // enable only if running
    private float m_accum;                           // how long we've been running for
    private float m_startTime;                       // when we started running for - to correct when the frame rate is so bad that update is called with an acum bigger then running time
    private bool  m_bRunning = false;
    public bool LowerWallTweet = false;


    /// <summary>
    /// Scaling for the text
    /// </summary>
    [HideInInspector]
    public float scaleSize = 1.0f;
    /// <summary>
    /// More detail for fonts
    /// </summary>
    [HideInInspector]
    public float quality = 2.0f;

    public void Awake()
    {
        // The SysFontText is taken from the children at runtime, so the inspector value is
        // overwritten here.
        this.sysFontText = transform.GetComponentInChildren<SysFontText>();

        // no bird as yet
        Color c = twitterBird.renderer.material.color; c.a = 0.0f; twitterBird.renderer.material.color = c;

        // set a delay to get applied
        m_delay = (float)rnd.NextDouble() * c_maxDelay;
    }

    /// <summary>
    /// Update the mesh so it can be rendered...
    /// </summary>
    public void ShowTexture(string text)
    {
        // start running...
        m_accum     = 0.0f;                     // reset the accumulation amount...
        // Recorded, but Update times the run by summing deltaTime in m_accum.
        m_startTime = Time.time;                // current time

        // set the length of the animation...
        this.m_runTime         = (float)rnd.NextDouble() * (c_MaxRunTime - c_MinRunTime) + c_MinRunTime;
        // Set before SetString, so the next Update frame starts the fade-in.
        m_bRunning             = true;          // run update now
        SetString(text);                        // put on the font...
    }

    /// <summary>
    /// Gets old string text and alters it for font size and position
    /// </summary>
    public void SetString(string text)
    {
        // get font size, we get a rand size 
        sysFontText.FontSize = (int)(rnd.Next(c_minFontSize * 2, c_maxFontSize * 2) * quality) / 2;
        this.sysFontText.Text = text;

        // we may be just forcing lower wall
        if (LowerWallTweet)
        {
            // The lower wall uses a shorter box that is 1.5 times wider, plus a top pivot. The
            // horizontal jitter is three times the upper wall's, so up to ±30.
            this.sysFontText.MaxHeightPixels = (int)(m_maxHeigthLower * quality);
            this.sysFontText.MaxWidthPixels  = (int)(m_maxWidth      * quality * 1.5f);
            this.sysFontText.Pivot = SysFontText.PivotAlignment.Top;

            // set the container position accordng to the difference required from a random number
            this.twitterMsgAndBirdHolder.localPosition = new Vector3(((float)rnd.NextDouble() - 0.5f) * c_maxPosDiffx * 3, -(float)rnd.NextDouble() * c_maxPosDiffy, 0);

            // get some size information
            sysFontText.ForceUpdate();

            // make birdy location relative to that...
            bool birdOnleft = true;
            // Always true here, so the bird sits 16 units left of the centred text's left edge.
            if (birdOnleft)
                this.twitterBird.localPosition = new Vector3(-16 - sysFontText.TextWidthPixels / 2, -16, 0);
            else
                this.twitterBird.localPosition = new Vector3(-2 * twitterBird.localScale.x - sysFontText.TextWidthPixels / 2, -sysFontText.TextHeightPixels - 4 * twitterBird.localScale.y, 0);
        }
        else
        {
            // pass constants to its internal stuff...
            this.sysFontText.MaxHeightPixels = (int)(m_maxHeigth * quality);
            // Pixel limits scale with quality. At quality 2 the box is 220 x 140 pixels.
            this.sysFontText.MaxWidthPixels  = (int)(m_maxWidth  * quality);

            // Set the horizontal alignment
            sysFontText.Pivot = SysFontText.PivotAlignment.BottomLeft;

            // set the container position accordng to the difference required from a random number
            this.twitterMsgAndBirdHolder.localPosition = new Vector3(((float)rnd.NextDouble() - 0.5f) * c_maxPosDiffx, (float)rnd.NextDouble() * c_maxPosDiffy + c_MaxRunTime, 0);

            // our tweet is bottom left, get some size information
            sysFontText.ForceUpdate();

            // make birdy location relative to that...
            bool birdOnleft = true;
            // With a bottom-left pivot, the bird is placed from the text height so it lines up
            // with the top line.
            if (birdOnleft)
                this.twitterBird.localPosition = new Vector3(-16, sysFontText.TextHeightPixels - 16, 0);
            else
                this.twitterBird.localPosition = new Vector3(-2 * twitterBird.localScale.x, -4 * twitterBird.localScale.y, 0);
        }

        // alter the shader to make sure that all text is rendered, the Z buffer gets mulled and no shader is capable of doing that by default 
        sysFontText.gameObject.renderer.material.shader = ShaderManager.m_ztestOffTransparentColored;
    }

    /// <summary>
    /// Update all the bakend texture etc as the wall changes etc..
    /// </summary>
    public void UpdateQuads()
    {
        // Reapplies the stored corner. It changes only m_blVec, nothing on screen.
        SetBlPosition(m_blVec);
    }

    public void SetBlPosition(Vector3 blVec)
    {
        m_blVec = blVec;
    }

    /// <summary>
    /// Update is called once per frame
    /// </summary>
    public void Update()
    {
        if (!m_bDelayComplete)
        {
            // Time.time counts from startup, not from spawn. An object created after its delay has
            // passed registers on its first Update.
            if (Time.time > m_delay)
            {
                WallTwitterManager.Me.RegisterAsReady(this); // pass it to the tweetmanager...
                m_bDelayComplete = true;
            }
            // Nothing else runs until registration. Fading starts only after the manager calls
            // ShowTexture.
            return;
        }

        if (m_bRunning)    // are we running...
        {
            // m_runTime is random in [6, 10), so the text fades in over 1.7 s, holds, and fades
            // out over the last 1.7 s.
            m_accum += Time.deltaTime;

            // fade in
            if (m_accum < c_fadeTime)
            {
                // Text and bird take the same alpha, because c_birdMaxOpacity is 1.
                Color c = ((Renderer)sysFontText.renderer).materials[0].color; c.a = (m_accum / c_fadeTime) * c_maxOpacity;
                ((Renderer)sysFontText.renderer).materials[0].color = c;          // alter it again...

                // color for the bird
                c.a *= c_birdMaxOpacity;
                ((Renderer)twitterBird.renderer).materials[0].color = c;
            }
            // run out!
            else if (m_accum > m_runTime)
            {
                // If this is the only element, it stays running at alpha 0 and this branch repeats
                // every frame.
                if (WallTwitterManager.Me.twitterElems > 1)
                {
                    // Registering and clearing m_bRunning together hands this element back exactly
                    // once per run.
                    WallTwitterManager.Me.RegisterAsReady(this); // never destroy until we are completetly done!
                    m_bRunning = false;
                }

                Color c = ((Renderer)sysFontText.renderer).materials[0].color; c.a = 0.0f;
                ((Renderer)sysFontText.renderer).materials[0].color = c;          // alter it again...

                // color for the bird
                c.a *= c_birdMaxOpacity;
                ((Renderer)twitterBird.renderer).materials[0].color = c;
            }
            // fade out
            else if (m_runTime - m_accum < c_fadeTime)
            {
                // This mirrors the fade-in. With 0.85 s left, alpha is 0.25.
                Color c = ((Renderer)sysFontText.renderer).materials[0].color; c.a = ((m_runTime - m_accum) / c_fadeTime) * c_maxOpacity;
                ((Renderer)sysFontText.renderer).materials[0].color = c;          // alter it again...

                // color for the bird
                c.a *= c_birdMaxOpacity;
                ((Renderer)twitterBird.renderer).materials[0].color = c;
            }
        }
    }
}
