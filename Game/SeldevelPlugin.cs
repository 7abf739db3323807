/*
 * Declares P/Invoke entry points in the native library "native": two that build textures from a
 * texture id, and one that fills vertex and UV buffers for a cubelet.
 */
using UnityEngine;
using System.Runtime.InteropServices;

public class SeldevelPlugin
{
    [DllImport("native")]
    public static extern uint cpMakeNormalMapTex(int textureId);

    [DllImport("native")]
    public static extern uint cpMakeRandomColourTex(int textureId);

    [DllImport("native")]
    public static extern void cpPopulateCublet(System.IntPtr verts, System.IntPtr uvs, int y, int x, float oneMinusCubeSize, int cols, float fade, float halfFaceSize);


}
