/*
 * While Dbg.IsDebug() is true, each frame picks one of the six faces at random and clears
 * TapsPerFrame microcubes at random points on it, imitating taps.
 */
using UnityEngine;

public class FakePlayer : MonoBehaviour 
{
    public CubeDataManager cube;
    public int TapsPerFrame = 10;
    
    private CubeData.IFace currentFace;

    private void OnEnable()
    {
    }

    private void Update()
    {
		if ( Dbg.IsDebug() == true )
		{
			currentFace = cube.cubeData.GetFace(Mathf.Clamp(Random.Range(0, 6), 0, 5));
			int size = CubeDataManager.size;
			for (int i = 0; i < TapsPerFrame; ++i)
			{
				currentFace.ClearMicrocube(new CubeData.Point(Random.Range(0, size), Random.Range(0, size)), 1, 0, false, false);
			}
		}
    }
}
