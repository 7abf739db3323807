/*
 * Fades an arrow's material alpha in or out over half a second, showing the renderer before a
 * forward fade and hiding it after a reverse one. Start hides it, points the texture offset at a
 * fixed HUDElement.uvData entry and sets alpha to zero. Play restarts the fade coroutine, so a new
 * call replaces a fade in progress.
 */
using UnityEngine;
using System.Collections;

public class AnimateTiledTextureArrow : MonoBehaviour
{

    public bool PlayingReversed { get { return playingReversed; } }
    public bool PlayingForward { get { return playingForward; } }

    bool playingReversed = false;
    bool playingForward = false;
	public int columns = 4;
	public int rows = 4;
	public float framesPerSecond = 30;
    public void Play(bool rev)
    {

        if (rev == false)
        {
            renderer.enabled = true;
        }

        // The new fade snaps alpha to its own starting value, so it does not continue from where a
        // replaced fade left off.
        StopCoroutine("updateTiling");
        StartCoroutine("updateTiling", rev);
    }

    void Start()
    {
        renderer.enabled = false;
        HUDElement.uvMap map = HUDElement.uvData[39];
        // Divides atlas pixel coordinates by 512 and flips y, since texture offsets count from the
        // bottom.
        Vector2 offset = new Vector2(map.x / 512, 1.0f - .125f - map.y / 512);
        renderer.sharedMaterial.SetTextureOffset("_MainTex", offset);
        ClampAtStart();
    }

    float _fadeLength = 0.5f;
    float fadeStartTime;
    float _startingAlpha;

    void ClampAtEnd()
    {
        Color c = renderer.material.color;
        c.a = 1;
        renderer.material.color = c;
    }

    void ClampAtStart()
    {
        Color c = renderer.material.color;
        c.a = 0;
        renderer.material.color = c;
    }

    IEnumerator updateTiling(bool rev)
    {
        playingReversed = true;
        if (rev == true)
        {
            playingReversed = true;
            ClampAtEnd();
        }
        else
        {
            playingForward = true;
            ClampAtStart();
        }

        fadeStartTime = Time.time;
        // The clamps above fix the start at 1 for reverse and 0 for forward, so alpha runs
        // linearly; 0.25 s into a forward fade gives 0 + 1 × 0.5 = 0.5.
        _startingAlpha = renderer.material.color.a;

        while (Time.time - fadeStartTime < _fadeLength)
        {
            Color c = renderer.material.color;
            c.a = _startingAlpha + (rev == true ? -_startingAlpha * ((Time.time - fadeStartTime) / _fadeLength) : (1.0f - _startingAlpha) * ((Time.time - fadeStartTime) / _fadeLength));
            renderer.material.color = c;
            yield return new WaitForEndOfFrame();
        }

        // The loop exits before reaching the full length, so the final alpha is set exactly here.
        if (rev == true)
        {
           ClampAtStart();
        }
        else
        {
           ClampAtEnd();
        }

        playingReversed = false;
        playingForward = false;

        // Only a reverse fade hides the renderer; a forward fade leaves it visible.
        if (rev == true)
        {
            renderer.enabled = false;
        }
    }
}
