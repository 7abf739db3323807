/*
 * Checks the native plugin's mesh build, cubelet visibility and alpha copy against a face whose
 * bits all start set, clearing single bits or blocks and reading back counts. FullFace gives each
 * test its own face backed by a fresh temporary file, so tests share no state. Clear drops one
 * cubelet's bit. BuildMesh pins four vertex arrays for the native call, checks its status and
 * returns the visible count it reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CubeData.Algorithms;
using UnityEngine;
using Xunit;

// The native plugin through CubePlugin's wrappers, on a 16x16 face of cubelet bits (stride 2 bytes).
public class CubePluginTests
{
    const int Dimen = 16, Stride = 2;

    static MMapData FullFace()
    {
        // The face is Stride * Dimen = 32 bytes, and 0xff is passed so that every bit starts set,
        // which the count of 16 in the first test depends on.
        return new MMapData(Stride * Dimen, Path.Combine(Path.GetTempPath(), "plugin-" + Guid.NewGuid().ToString("N")), 0xff);
    }

    static void Clear(MMapData lod0, int x, int y)
    {
        // Each row takes Stride bytes and bit x & 7 of byte x / 8 holds column x; for (5, 6) that
        // is byte 12 with mask 0x20 cleared, and for (9, 3) byte 7, bit 1.
        lod0[y * Stride + x / 8] &= (byte)~(1 << (x & 7));
    }

    static int BuildMesh(MMapData lod0, int rows, int cols)
    {
        // Twelve vertices per cell, so a 4x4 block needs 192 in each array.
        int verts = 12 * rows * cols, visible = 0;
        object[] arrays = { new Vector3[verts], new Vector3[verts], new Vector2[verts], new Vector2[verts] };
        // The arrays are pinned so their addresses stay fixed while native code writes through
        // them; the finally block unpins them even when the status assertion throws.
        GCHandle[] pins = arrays.Select(a => GCHandle.Alloc(a, GCHandleType.Pinned)).ToArray();
        try
        {
            int status = CubePlugin.cpBuildMesh(pins[0].AddrOfPinnedObject(), pins[1].AddrOfPinnedObject(), pins[2].AddrOfPinnedObject(), pins[3].AddrOfPinnedObject(),
                verts, 4, 4, rows, cols, 0.5f, Dimen - 1, lod0, Stride, 1f, ref visible);
            Assert.Equal(0, status);
        }
        finally
        {
            foreach (GCHandle pin in pins)
                pin.Free();
        }
        // The tests read this as the number of set cells in the block whose corner is (4, 4).
        return visible;
    }

    [Fact]
    public void MeshAndVisibilityFollowTheCubeletBits()
    {
        MMapData lod0 = FullFace();
        Assert.Equal(16, BuildMesh(lod0, 4, 4));
        Clear(lod0, 5, 6);
        // Cell (5, 6) lies inside columns and rows 4 to 7, so the count drops from 16 to 15.
        Assert.Equal(15, BuildMesh(lod0, 4, 4));
        Assert.True(CubePlugin.cpCheckCubletsVisible(4, 4, 4, 4, 0.5f, Dimen - 1, lod0, Stride));
        for (int y = 4; y < 8; y++)
            for (int x = 4; x < 8; x++)
                Clear(lod0, x, y);
        Assert.Equal(0, BuildMesh(lod0, 4, 4));
        Assert.False(CubePlugin.cpCheckCubletsVisible(4, 4, 4, 4, 0.5f, Dimen - 1, lod0, Stride));
        // A 5x5 block also covers row and column 8, which are still set, so it stays visible.
        Assert.True(CubePlugin.cpCheckCubletsVisible(4, 4, 5, 5, 0.5f, Dimen - 1, lod0, Stride));
    }

    [Fact]
    public void CopyLOD0ToAlpha8GivesFullOrEmptyPerCell()
    {
        MMapData lod0 = FullFace();
        Clear(lod0, 9, 3);
        byte[] alpha = new byte[8 * 8];
        // An 8x8 block starting at column 8 is copied, so the cleared (9, 3) lands at local column
        // 1, row 3, which is index 3 * 8 + 1 = 25 in an 8-wide buffer.
        CubePlugin.CopyLOD0ToAlpha8(lod0, 8, 0, 8, 8, Stride, alpha, 0, 0, 8);
        for (int i = 0; i < alpha.Length; i++)
            Assert.Equal(i == 3 * 8 + 1 ? 0 : 255, alpha[i]);
    }

    [Fact]
    public void ANonZeroStatusIsRaisedAsCubePluginException()
    {
        MMapData lod0 = FullFace();
        // A 16x16 copy cannot fit a 10-byte buffer, so the native call returns a nonzero status
        // and the wrapper raises it with the code in its message.
        CubePluginException e = Assert.Throws<CubePluginException>(() => CubePlugin.CopyLOD0ToAlpha8(lod0, 0, 0, 16, 16, Stride, new byte[10], 0, 0, 16));
        Assert.Contains("Local-0x", e.Message);
    }
}
