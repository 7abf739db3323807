/*
 * Fades two line renderers in and out on a repeating cycle of runTime plus delay seconds. The
 * alpha rises and falls with a smoothstep curve and stops when the level of detail leaves Lod0.
 * PrevCubeFace reads currAlpha from here every frame to set its own alpha.
 */
using UnityEngine;


public class OldCubeWireframe : MonoBehaviour
{
	
	public float size = 10.24f * 2;

	public UnityEngine.LineRenderer lines1;
	public UnityEngine.LineRenderer lines2;

	private float maxAlpha = 1;
	private float delay = 2.5f;
	private float runTime = 10;

	private Color c1 = new Color(1,1,1,0.2f);

	private float accumTime;

	public float currAlpha;

	private bool stopped;

	private float oneDivRuntime;

	public void Awake()
	{
		lines1.renderer.enabled = false;
		lines2.renderer.enabled = false;

		// The second line renderer is flipped 180 degrees about x.
		lines2.transform.localRotation = Quaternion.Euler(180,0,0);

		oneDivRuntime = 1/runTime;
	}

	private void Update()
	{
		// alpha == 0 -> out
		// alpha == more -> in!

		accumTime += Time.deltaTime;

		// Wraps time into one 12.5 second cycle: 10 seconds of fading, then 2.5 seconds at zero
		// alpha.
		if(accumTime > delay+runTime)
		{
			accumTime -= (delay+runTime);
		}

		// Once stopped, alpha stays at zero until the wait phase of the cycle clears the flag. A
		// fade therefore only restarts at the start of a cycle, even if Lod0 returns sooner.
		if(currAlpha == 0 && GameManager.Me.lodState != LodState.Lod0)
		{
			// case that the lodState isnt lod0 (hence, this alpha is 0 and STAYS 0)
			stopped = true;
			return;
		}

		float prog = accumTime;

		if(prog < runTime)
		{
			if(stopped == false)
			{
				
				prog *= oneDivRuntime; // normalizes!
				
				float x = prog * 2;
				
				if(x > 1)
				{
					x = 2 - x;
				}
				
				// Smoothstep 3x²-2x³ applied to a triangle wave: at 2.5 seconds, prog is 0.25, x
				// is 0.5 and alpha is 0.5; at 5 seconds alpha peaks at 1.
				float ret = x * x * (3 - x - x);
				
				currAlpha = ret * maxAlpha;
			}
		}
		else
		{
			stopped = false;
			currAlpha = 0;
		}

		Color c11 = c1;
		c11.a = currAlpha;

		lines1.SetColors(c11,c11);
		lines2.SetColors(c11,c11);
	}
}
