/*
 * Animates one plane that shrinks and moves toward the cube over a two second loop, fading in and
 * out with the wireframe. Update drives the position, scale and alpha from cubed progress.
 * LateUpdate resets a color shared by all instances. InitWithMinSize must run before anything
 * moves, because m_steps is zero until then.
 */
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
public class PrevCubeFace : MonoBehaviour
{

	public OldCubeWireframe oldFrame;

	private PlanePrim planePrim;

	private float delay;
	private float runTime = 2;

	private System.Random rnd;

	private float m_maxZPos, m_minZPos;
	private float m_minScale, m_maxScale;
	private float m_steps;
	private float layersAtATime = 10;
	private float maxAlpha = 0.4f;

	private float oneDivRuntime;

	private float m_prevProg = 0;

	private float m_maxSize;

	private Renderer myRenderer;

	private static Color c1 = new Color(1,1,1,0.2f);

	public void Awake()
	{
		myRenderer = renderer;
		planePrim = GetComponent<PlanePrim>();

		Color c11 = c1;
		c11.a = 0;

		myRenderer.material.color = c11;

		m_prevProg = 0;
	}

	public void InitWithMinSize(float minSize,float layersRemoved)
	{
		// The plane starts at twice the wireframe size and shrinks down to minSize. With the
		// default size of 20.48 and a minSize of 10.24, the plane is 40.96 across, the minimum
		// scale is 0.25 and the start z is 15.36.
		m_maxSize = oldFrame.size * 2;

		m_minScale = minSize/m_maxSize;

		m_maxScale = 1;
		m_maxZPos = (m_maxSize - minSize)/2;
		m_minZPos = 0.1f;

		planePrim.Build(m_maxSize);


		// quantize to: 0%, 10%, ..., 100%
		m_steps = 100/layersAtATime;

		oneDivRuntime = 1/runTime;
	}

	private float accumTime;

	private static bool rndColDone = false;

	private void Update()
	{
		// Scales this face's alpha by the wireframe's current alpha, so the face is invisible
		// whenever the wireframe is.
		maxAlpha = oldFrame.currAlpha * maxAlphaFac;

		// This flag is static, so any instance's Update clears it and the first LateUpdate after
		// that rewrites the shared color.
		rndColDone = false;

		if(m_steps == 0)
		{
			return;
		}

		accumTime += Time.deltaTime;

		// delay is never set and stays 0, so the cycle is just runTime.
		if(accumTime > delay + runTime)
		{
			accumTime -= (delay+runTime);
		}

		float prog = accumTime;

		if(prog < runTime)
		{

			prog *= oneDivRuntime; // normalizes!

			// Cubing progress makes the motion start slowly: at half time, progCubed is 0.125.
			float progCubed = prog * prog * prog;

			// smooth-step quantized
			float value = Mathf.Floor(prog * m_steps)/m_steps;

			m_prevProg = value;

			Color c11 = c1;

			float xAlpha = progCubed * 2;

			if(xAlpha > 1)
			{
				xAlpha = 2 - xAlpha;
			}

			// Smoothstep on a triangle wave of progCubed: at half time xAlpha is 0.25 and the
			// curve gives about 0.156. The peak comes when progCubed is 0.5, at about 79% of the
			// cycle.
			float retAlpha = xAlpha * xAlpha * (3 - xAlpha - xAlpha);

			c11.a = retAlpha * maxAlpha;

			myRenderer.material.color = c11;

			// Moves from m_maxZPos toward 0.1 while the scale drops from 1 to m_minScale over the
			// same cubed progress.
			float z = m_maxZPos + (m_minZPos - m_maxZPos) * progCubed;

			Vector3 posLoc = gameObject.transform.localPosition;
			posLoc.z = z;

			gameObject.transform.localPosition = posLoc;

			float newScale = m_maxScale + (m_minScale - m_maxScale) * progCubed;

			gameObject.transform.localScale = new Vector3(
				newScale,
				newScale,
				newScale
				);
		}
		else
		{
			Color c11 = c1;
			c11.a = 0;

			myRenderer.material.color = c11;
			m_prevProg = -1;
		}
	}

	private const float maxAlphaFac = 0.2f;

	private void LateUpdate()
	{
		if(rndColDone == false)
		{
			float maxAlphaFac2 = maxAlphaFac;

			// The shared color becomes grey 0.2 with alpha 0.2; Update overwrites its alpha before
			// use.
			c1 = new Color(maxAlphaFac2,maxAlphaFac2,maxAlphaFac2,maxAlphaFac);

			rndColDone = true;
		}
	}
}
