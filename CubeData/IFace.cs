using System.Collections.Generic;
using UnityEngine;
using CubeData.Algorithms;

/// <summary>
/// Declared outside the CubeData namespace, so toJson works on any Dictionary&lt;string,string&gt;
/// without a using directive.
/// </summary>
public static class MiniJsonExtensions {
    public static string toJson( this Dictionary<string,string> obj ) {
        return MiniJSON.jsonEncode( obj );
    }
}

namespace CubeData {

public delegate void OnTextureChangedDelegate(Texture2D texture, bool isTop);

/// <summary>
/// Implementations must assign both out values on every return path, or C# rejects the method.
/// </summary>
public delegate void GetChainInfoDelegate(out int nMaxChainLength, out int nMaxChainLengthSinceLastDownload);

public interface ILod
{
	Texture2D Texture {get;}
	float  TextureScale {get;}
}

public interface IRaw
{
    MMapData Data {get; }
    int Stride { get; }
}

public interface IFace
{
    event OnTextureChangedDelegate onTextureChanged;

    ILod   LOD2 {get;}  // level of detail 2, 50x50 largely complete
    /// <summary>
    /// Per side LOD4 is half of LOD2 (25 versus 50), which is a quarter of the texels (625 versus
    /// 2500).
    /// </summary>
    ILod   LOD4 {get;}  // level of detail 4, 25x25 quite unfinished
    IRaw   Raw  {get;}  // raw data
    int    FaceIndex {get;}

    /// <summary>
    /// This function only checks the lod4 tex!!! for MOST cases ui code should call CubletExists!
    /// </summary>
    /// <param name="x">the x coordinate, must be in the range [0, Manifest.FaceSize)</param>
    /// <param name="y">the y coordinate, must be in the range [0, Manifest.FaceSize)</param>
    /// <returns>true if there is a visible microcube at <c>face</c>[<c>x</c>,<c>y</c>]</returns>
    bool   GetMicrocube(int x, int y);

    /// <returns>relevantHitFace</returns>
    FaceHit? ClearMicrocube(Point p, int multiplier, int toolInstanceId, 
        bool proceedIfCubletMissing = false, bool onlyClearMicroCube = false);




    /// <param name="x">the x coordinate, must be in the range [0, Manifest.FaceSize)</param>
    /// <param name="y">the y coordinate, must be in the range [0, Manifest.FaceSize)</param>
    /// <returns>true if the cublet has all zero data and can be eliminated</returns>
    bool CubletExists(int x, int y);

    /// <summary>
    /// Optional defaults are filled in at the call site from the declaration the caller sees, so
    /// keep them identical to the Point overload and to implementing classes.
    /// </summary>
    FaceHit? ClearMicrocube(int x, int y, int multiplier, int toolInstanceId, 
        bool proceedIfCubletMissing = false, bool onlyClearMicroCube = false);

    /// <summary>
    /// Loads the microcube state for a subarray
    /// The subarray must be a multiple of 2x2
    /// </summary>
    /// <param name="data"> Pointer to an array of bytes; each byte is 0 for not visible, 1 for visible</param>
    /// <param name="startx">x coordinate for the start of the array, must be even</param>
    /// <param name="starty">y coordinate for the start of the array, must be even</param>
    /// <param name="width">number of columns in <c>data[]</c>, must be even</param>
    /// <param name="height">number of rows in <c>data[]</c>, must be even</param>
    /// <returns>false if any A is already in the array, indicating nothing was done.</returns>
    bool SetMicrocubeState(byte[] data, int startx, int starty, int width, int height);
    
    void FlushLod0DelayedDiffs();
    void DebugClearRegion(Rectangle rect);
}
}
