using CubeData;
using UnityEngine;

/// <summary>
/// When the player is zoomed in on a part of the face with no cubelets left, shows the sniffer
/// arrow and, after a short wait, asks the cube data for the nearest cubelet and moves there;
/// zooms out when none is found.
/// </summary>
public class NearestCubeHelper : MonoBehaviour
{
	public AnimateTiledTextureArrow arrow;
	public float waitBeforeMoving = 2.0f;
	private float emptySince = -1;

	public void CustomUpdate(ViewData viewData, LodState lodState)
	{
		GameManager gm = GameManager.Me;
		if (lodState == LodState.Lod4 || viewData.AreCubeletsVisible() || gm.IgnoreInput || gm.GameOverProcessed || viewData.cubeFace == null)
		{
			if (emptySince >= 0 && arrow != null)
				arrow.Play(true);
			emptySince = -1;
			return;
		}
		if (emptySince < 0)
		{
			emptySince = Time.time;
			if (arrow != null)
				arrow.Play(false);
			return;
		}
		if (Time.time - emptySince < waitBeforeMoving)
			return;

		emptySince = Time.time;
		CubeManager cubeData = gm.cubeDataManager.cubeData;
		cubeData.DoManualSniffAtLocation(viewData.localBLCol + viewData.cols / 2, viewData.localBLRow + viewData.rows / 2, viewData.cubeFace.iFace);
		FaceHit? site = cubeData.LastManuallySniffedMicrocubeSite;
		if (site.HasValue)
			gm.TappingLocationChanged(site.Value);
		else
			gm.CustomZoomOutNoCubelets();
	}
}
