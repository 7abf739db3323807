/*
 * Runs the splash screen while the game loads. On its first Update it hides the HUD, unless
 * Dbg.IsDebug is true, and starts a coroutine that activates ObjectsToActivate one per frame. Once
 * that finishes and the cube data reports a timeout or textures ready, a frame countdown runs out
 * and changeState shows the HUD, restores input and cube auto rotation, and deactivates the splash
 * object. restartSplash brings the splash back with a 10-frame wait.
 */
using System;
using System.Collections;
using CubeData;
using UnityEngine;

[RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
public class SplashScreenManager : MonoBehaviour
{
	public static SplashScreenManager me;

	public int index;

	public int old_index;

	public int FPS = 12;

	public int numberOfFrames = 6;

	public float screenZPosition = 5f;

	public float timeSinceStart;

	public float startTime;

	public bool errorScreen;

	public GameManager gameManager;

	public GameObject[] ObjectsToActivate;

	private Renderer myRenderer;

	private Texture2D[] frames;

	private Texture2D errorScreenTex;

	private Vector3[] vertices;

	private Vector2[] uv;

	private int[] triangles;

	private Mesh plane;

	private Camera myCamera;

	private bool startLoad;

	private int frameWaitAfterShowing;

	private bool finishedLoading;

	private void OnEnable()
	{
		SplashScreenManager.me = this;
		this.myCamera = Camera.main;
		this.myRenderer = base.renderer;
		// Render queue 4001 draws the splash after the standard queues.
		base.gameObject.renderer.material.renderQueue = 4001;
		this.startTime = Time.time;
		this.errorScreen = false;
	}

	private void OnDisable()
	{
		if (this.plane != null)
		{
			UnityEngine.Object.Destroy(this.plane);
		}
		this.gameManager.IgnoreInput = false;
		this.gameManager.AllowCubeAutoRotate = true;
	}

	private void UpdateMeshVerts()
	{
	}

	public bool FinishedLoading()
	{
		return this.finishedLoading;
	}

	private IEnumerator LoadGameObjects()
	{
		int i = 0;
		while (i < this.ObjectsToActivate.Length)
		{
			GameObject o = this.ObjectsToActivate[i];
			if (o != null)
			{
				this.ObjectsToActivate[i].SetActiveRecursively(true);
			}
			// Waits for the end of each frame between activations, spreading the work across
			// frames. A null entry is skipped but still takes a frame.
			yield return new WaitForEndOfFrame();
			i++;
		}
		this.finishedLoading = true;
		yield break;
	}

	private void Update()
	{
		if (!this.startLoad)
		{
			this.startLoad = true;
			if (!Dbg.IsDebug())
			{
				HUDManager.Me.HideAll(true, false);
			}
			base.StartCoroutine(this.LoadGameObjects());
		}
		if (this.finishedLoading && this.gameManager.cubeDataManager != null && this.gameManager.cubeDataManager.cubeData != null)
		{
			CubeManager.READY_STATE r = this.gameManager.cubeDataManager.cubeData.ReadyToPlay();
			if (r == CubeManager.READY_STATE.READY_STATE_TIMEOUT || r == CubeManager.READY_STATE.READY_STATE_HAVE_TEXTURES)
			{
				// Because of the post-decrement, a wait of 0 passes on the first ready frame,
				// while restartSplash's value of 10 passes on the eleventh.
				if (this.frameWaitAfterShowing-- <= 0)
				{
					this.changeState(false);
					this.frameWaitAfterShowing = 0;
				}
			}
		}
	}

	public void restartSplash()
	{
		HUDManager.Me.HideAll(true, false);
		this.gameManager.IgnoreInput = true;
		this.gameManager.AllowCubeAutoRotate = false;
		base.gameObject.SetActiveRecursively(true);
		this.frameWaitAfterShowing = 10;
	}

	public void changeState(bool error)
	{
		HUDManager.Me.HideAll(false, false);
		// With error true it only shows the HUD; input stays blocked and the splash stays active.
		if (!error)
		{
			this.gameManager.IgnoreInput = false;
			this.gameManager.AllowCubeAutoRotate = true;
			base.gameObject.SetActiveRecursively(false);
		}
	}
}
