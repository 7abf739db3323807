/*
 * Plays one pooled sparkle on a cube face: after a delay it fades a plane and a trailing line in
 * and out, then deactivates itself and returns to its pool. Init must run once to build the plane
 * and find the LineRenderer before Go starts a run. Update drives the fade each frame until the
 * duration ends, and Finished hands the object back.
 */
using UnityEngine;

public class Sparkle : MonoBehaviour
{
    const float c_baseSize = 4f;
    public PlanePrim basePlanePrim;
    private float timeStarted;
    private float m_duration;
    private float m_delay;
    private bool running;
    private Color c1 = Color.white;
    /// <summary>
    /// Transparent white, used as the line's far-end colour and as the final cleared colour.
    /// </summary>
    private Color c2 = new Color(1, 1, 1, 0);
    private Prog_Style style = Prog_Style.LINEAR_NON_MID_MAX_INTENSITY;
    private LineRenderer lineRend;
    /// <summary>
    /// Seconds after the delay at which the linear style reaches full alpha.
    /// </summary>
    private float fractCompleteMaxIntensity = 0.2f;
    private Pool<Sparkle> sparklePool;

    public void Init()
    {
        basePlanePrim.Build(c_baseSize);
        lineRend = gameObject.GetComponentInChildren<LineRenderer>();
        if (lineRend == null)
        {
        }
    }

    /// <summary>
    /// Reparents to the face with a local position and identity rotation, records the pool for
    /// Finished, and restarts the clock.
    /// </summary>
    public void Go(Pool<Sparkle> spIn, Vector3 position, CubeFace face, float duration, float delay)
    {        
        m_duration = duration;
        m_delay = delay;
        sparklePool = spIn;
        timeStarted = Time.time;
        transform.parent = face.transform;
        transform.localPosition = position;
        transform.localRotation = Quaternion.identity;
        gameObject.SetActiveRecursively(true);
        running = true;
    }

    private void Update()
    {
        if (running)
        {
            // The delay counts inside the duration: duration 1 and delay 0.3 show the sparkle from
            // 0.3 to 1 second after Go.
            float timeSince = (Time.time - timeStarted) - m_delay;
            if (timeSince > 0)
            {
                if ( ( Time.time - timeStarted ) > m_duration )
                {
                    lineRend.SetColors(c2, c2);
                    renderer.material.color = c2;
                    Finished();
                }
                else
                {                    
                    float progress = Progression(timeSince);
                    Color c3 = c1;
                    c3.a = progress;
                    // The line fades from the current alpha at its start to transparent at its
                    // end.
                    lineRend.SetColors(c3, c2);
                    renderer.material.color = c3;
                }
            }
        }
    }

    /// <summary>
    /// Turns seconds since the delay into an alpha. In the linear style with peak 0.2, 0.1 s gives
    /// 0.5, 0.2 s gives 1, and 0.6 s gives 1 - 0.4/0.8 = 0.5. The sine style runs a smoothstep up
    /// to 1 at half the duration and mirrors it back down.
    /// </summary>
    private float Progression(float time)
    {
        float eval = 0;
        switch (style)
        {
            case Prog_Style.SIN_IN_SIN_OUT:
            {
                eval = time / (m_duration * 0.5f);
                if (eval > 1)
                    eval = 2.0f - eval;
                return (eval * eval * (3 - eval - eval));
            }
            case Prog_Style.LINEAR_NON_MID_MAX_INTENSITY:
            {                
                if (time < fractCompleteMaxIntensity)            
                     eval = time / fractCompleteMaxIntensity;            
                else                
                    eval = 1.0f - (time - fractCompleteMaxIntensity) / (1.0f - fractCompleteMaxIntensity);
                return eval;                              
            }
        }       

        return 0;
    }

    /// <summary>
    /// Clearing running makes Update ignore the object until the next Go.
    /// </summary>
    private void Finished()
    {
        gameObject.SetActiveRecursively(false);
        running = false;
        sparklePool.FlagFreeItem(this);
    }

    private enum Prog_Style { SIN_IN_SIN_OUT, LINEAR_NON_MID_MAX_INTENSITY }

}
