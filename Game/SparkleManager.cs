using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows where other players are chiselling while the cube is seen from afar: every interval it
/// sparkles a few partly cleared LOD4 cells of the face in view. Paused while offline.
/// </summary>
public class SparkleManager : MonoBehaviour
{
	public float interval = 1.0f;
	public int sparklesPerInterval = 3;
	public float sparkleLength = 1.0f;

	private static bool networkAvailable;
	private Pool<Sparkle> sparklePool;
	private float nextSparkleTime;

	public static void ChangeNetworkAvailability(bool available)
	{
		networkAvailable = available;
	}

	public void Init(GameObject sparklePrefab)
	{
		networkAvailable = GameManager.IsNetworkReachable();
		sparklePool = new Pool<Sparkle>(() =>
		{
			GameObject sparkleObject = (GameObject)Instantiate(sparklePrefab);
			Sparkle sparkle = sparkleObject.GetComponent<Sparkle>();
			sparkle.Init();
			sparkleObject.SetActiveRecursively(false);
			return sparkle;
		}, sparkle =>
		{
			Destroy(sparkle.gameObject);
		});
	}

	void Update()
	{
		if (!networkAvailable || sparklePool == null || Time.time < nextSparkleTime)
			return;
		nextSparkleTime = Time.time + interval;

		GameManager gm = GameManager.Me;
		if (gm == null || gm.lodState == LodState.Lod0 || gm.lodState == LodState.Lod1 || gm.GameOverProcessed)
			return;
		CubeFace face = gm.viewData.cubeFace;
		if (face == null || gm.cubeDataManager.cubeData == null)
			return;

		// LOD4 cells are 16 cubelets wide; each sparkle sits on the centre of its cell.
		int size = CubeDataManager.size;
		foreach (KeyValuePair<int, int> cell in gm.cubeDataManager.cubeData.GetRandomLod4Sparkles((int)face.faceID, sparklesPerInterval))
		{
			Vector3 position = GridHelper.zero;
			GridHelper.GetPosition(size, ref position, Mathf.Min((cell.Value << 4) + 8, size - 1), Mathf.Min((cell.Key << 4) + 8, size - 1));
			float delay = Random.Range(0.0f, interval);
			sparklePool.GetFreeItem().Go(sparklePool, position, face, delay + sparkleLength, delay);
		}
	}
}
