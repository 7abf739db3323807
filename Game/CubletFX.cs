using UnityEngine;

/// <summary>
/// The shatter of a removed cubelet: a cubelet-sized quad in the cubelet material that flies off
/// the face, spinning and shrinking, then hides and is Ready again. Other players' clears are
/// smaller and shorter than the player's own taps.
/// </summary>
[RequireComponent(typeof(PlanePrim))]
public class CubletFX : MonoBehaviour, iFX
{
	public float duration = 0.5f;
	private bool ready = true;
	private float timeStarted;
	private float length;
	private Vector3 velocity;
	private Vector3 spin;
	private Vector3 startScale;

	public bool Ready
	{
		get { return ready; }
	}

	public void ForceReady()
	{
		ready = true;
		renderer.enabled = false;
	}

	void Awake()
	{
		GetComponent<PlanePrim>().Build(GridHelper.MicroCubeSize);
		renderer.enabled = false;
	}

	public void PlayFX(Transform face, Material cubletMat, int x, int y, ViewData viewData, bool playerTap)
	{
		Vector3 position = GridHelper.zero;
		GridHelper.GetPosition(CubeDataManager.size, ref position, y, x);
		position.z = GridHelper.HalfMicroCubeSize;
		transform.parent = face;
		transform.localPosition = position;
		transform.localRotation = GridHelper.identity;
		startScale = Vector3.one * (playerTap ? 1.0f : 0.6f);
		transform.localScale = startScale;
		renderer.sharedMaterial = cubletMat;
		renderer.enabled = true;

		length = playerTap ? duration : duration * 0.6f;
		velocity = new Vector3(Random.Range(-1.0f, 1.0f), Random.Range(-1.0f, 1.0f), 2.0f) * (GridHelper.MicroCubeSize * 4.0f);
		spin = new Vector3(Random.Range(-360.0f, 360.0f), Random.Range(-360.0f, 360.0f), Random.Range(-360.0f, 360.0f));
		timeStarted = Time.time;
		ready = false;
	}

	void Update()
	{
		if (ready)
			return;
		float t = (Time.time - timeStarted) / length;
		if (t >= 1.0f)
		{
			ForceReady();
			return;
		}
		transform.localPosition += velocity * Time.deltaTime;
		transform.localRotation = Quaternion.Euler(spin * (Time.time - timeStarted));
		transform.localScale = startScale * (1.0f - t);
	}
}
