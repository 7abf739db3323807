/*
 * Each test gets fresh storage under a new temp folder, a reset engine host and an emptied
 * delayed-diff queue, then a CubeManager built with the network off and advanced by one Update.
 * Restart empties PlayerPrefsObf's static cache through reflection, so the next manager rereads
 * what the previous one stored, as a new process would. StartAt writes a layer record before
 * restarting, so the manager opens at that dimension. The helpers read LOD bytes, clear all but
 * chosen cubelets, and build 4bpp maps that Patch pushes into a downloader's private ApplyPatch.
 * The tests then check clearing, server areas, delayed diffs, LOD propagation, sniffing and what
 * survives a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CubeData;
using UnityEngine;
using Xunit;

// The cube model driven through CubeManager and its faces, offline, one fresh device per test.
[Collection("Engine")]
public class CubeModelTests
{
    static CubeManager Start()
    {
        string root = Path.Combine(Path.GetTempPath(), "cube-model-" + Guid.NewGuid().ToString("N"));
        EngineHost.Reset();
        EngineHost.SetPaths(Path.Combine(root, "files"), Path.Combine(root, "cache"));
        int popped;
        // The delayed-diff queue is a static instance shared by every test; emptying it here keeps
        // counts such as GetNumLod0DelayedDiffsToMerge down to what the test itself queues.
        Lod0DelayedDiffs.Instance.PopAll(out popped);
        return Restart();
    }

    // A new process: as CubeDataManager.OnEnable and the first frame do, with the network off.
    static CubeManager Restart()
    {
        // PlayerPrefsObf's in-process cache of stored values does not outlive a process.
        ((Dictionary<string, object>)typeof(PlayerPrefsObf).GetField("s_values", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        var cube = new CubeManager();
        cube.SetNetworkAccess(false);
        cube.Update();
        return cube;
    }

    // A device whose stored layer (as the meta downloader leaves it) is dimen.
    static CubeManager StartAt(int dimen, bool lastLayer = false)
    {
        // The manager Start returns is dropped: it only prepares clean storage, and the one handed
        // back is built by Restart after the layer is saved.
        Start();
        var layer = new CubeLayerMetaData();
        layer.Dimen = dimen;
        layer.LastLayer = lastLayer;
        layer.SaveToPlayerPrefs();
        return Restart();
    }

    /// <summary>
    /// Any lod other than 2 reads LOD4. The byte sits at y * Stride + x, so a cell past the live
    /// rows or columns, such as (0, 23) on a 23-cell map, reads the buffer's padding.
    /// </summary>
    static byte Lod(CubeManager cube, int face, int lod, int x, int y)
    {
        Lod map = lod == 2 ? cube.Cube.GetFace(face).LOD2 : cube.Cube.GetFace(face).LOD4;
        return map.Data[y * map.Stride + x];
    }

    // Clears every cubelet of the face except those listed (in row order).
    static void KeepOnly(CubeManager cube, int face, params CubeData.Point[] keep)
    {
        IFace f = cube.GetFace(face);
        int d = cube.Dimen, y = 0;
        // Points must come on distinct rows in increasing order. Keeping (80, 51) then (50, 60)
        // clears rows 0-50, row 51 except x 80, rows 52-59, row 60 except x 50, then everything
        // from row 61.
        foreach (var p in keep)
        {
            f.DebugClearRegion(new CubeData.Rectangle(0, y, d, p.Y - y));
            f.DebugClearRegion(new CubeData.Rectangle(0, p.Y, p.X, 1));
            f.DebugClearRegion(new CubeData.Rectangle(p.X + 1, p.Y, d, 1));
            y = p.Y + 1;
        }
        // With no points y stays 0, so this clears the whole face, as the empty-face tests rely
        // on.
        f.DebugClearRegion(new CubeData.Rectangle(0, y, d, d));
    }

    // A 4bpp map of n x n cells, all full (15) but the cells listed, which are empty.
    static byte[] Map4bpp(int n, int faces, params (int f, int x, int y)[] empty)
    {
        // Two cells share a byte, so rows are rounded up: n = 23 gives 12 bytes a row, and face f
        // starts at f * stride * n. An even x keeps the high nibble and loses the low one; for
        // cell (3, 2) of a 23-cell map, byte 2 * 12 + 1 = 25 loses its high nibble.
        int stride = (n + 1) / 2;
        var map = new byte[stride * n * faces];
        Array.Fill(map, (byte)0xFF);
        foreach (var c in empty)
            map[c.f * stride * n + c.y * stride + c.x / 2] &= (byte)(c.x % 2 == 0 ? 0xF0 : 0x0F);
        return map;
    }

    // A full map as a LOD downloader's reply for the cube's dimension hands it on.
    static void Patch(CubeManager cube, LODDownloaderBase downloader, byte[] map)
    {
        // Both members are private and looked up by name, so renaming either in LODDownloaderBase
        // fails here at run time with a null reference, not at compile time.
        typeof(LODDownloaderBase).GetField("m_requestedDimension", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(downloader, cube.Dimen);
        downloader.GetType().GetMethod("ApplyPatch", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(downloader, new object[] { map });
    }

    [Fact]
    public void TappedCubeletIsClearedWithItsCoverageLoweredEdgeCellsCountingOnlyCubeletsOnTheFace()
    {
        var cube = StartAt(90);                       // LOD2 23 cells (the last 2 wide), LOD4 6 (the last 10)
        IFace face = cube.GetFace(3);
        Assert.Equal(90, cube.Dimen);
        // The first clear returns a result, and clearing the same cubelet again returns null.
        Assert.NotNull(face.ClearMicrocube(21, 37, 1, 0));
        cube.Update();
        Assert.False(face.CubletExists(21, 37));
        Assert.True(face.CubletExists(22, 37));
        // Cell (5, 9) is 21 / 4 and 37 / 4, covering x 20-23 and y 36-39.
        Assert.Equal(238, Lod(cube, 3, 2, 5, 9));    // 15 of 16 left
        Assert.Equal(255, Lod(cube, 3, 2, 6, 9));
        Assert.Null(face.ClearMicrocube(21, 37, 1, 0));
        face.ClearMicrocube(89, 89, 1, 0);
        // At dimension 90, LOD2 cell 22 covers only x and y 88-89, four cubelets, and LOD4 cell 5
        // covers 80-89, a hundred.
        Assert.Equal(170, Lod(cube, 3, 2, 22, 22));   // 3 of 4
        Assert.Equal(238, Lod(cube, 3, 4, 5, 5));     // 99 of 100
        Assert.Equal(255, Lod(cube, 3, 2, 0, 23));    // the row below the map is untouched
    }

    [Fact]
    public void ServerLod0AreaQueuesDelayedDiffsOfCubeletsOnTheFace()
    {
        var cube = StartAt(90);
        IFace face = cube.GetFace(1);
        face.ClearMicrocube(82, 0, 1, 0);             // already gone here
        var area = new byte[6];                       // 20 x 2 at (80, 0): 3 bytes a row, half off the face
        Array.Fill(area, (byte)0xFF);
        area[0] = 0xF9;                               // gone on the server: (81,0), (82,0)
        area[4] = 0x00;                               // (88..95,1): only 88, 89 are on the face
        Assert.True(face.SetMicrocubeState(area, 80, 0, 20, 2));
        // Three, not four: (82, 0) was already cleared here, and of row 1's zero byte only x 88
        // and 89 lie on the 90-wide face.
        Assert.Equal(3, cube.GetNumLod0DelayedDiffsToMerge());
        // The queued diffs are not applied yet: the cubelet stays until it is merged.
        Assert.True(face.CubletExists(81, 0));
        var popped = new HashSet<(int, int)>();
        for (int i = 0; i < 3; i++)
        {
            cube.PopRandomDelayedDiff(out int x, out int y);
            popped.Add((x, y));
        }
        Assert.Equal(new HashSet<(int, int)> { (81, 0), (88, 1), (89, 1) }, popped);
        cube.PopRandomDelayedDiff(out int nx, out int ny);
        Assert.Equal((-1, -1), (nx, ny));
        Array.Fill(area, (byte)0xFF);
        // An area that marks no cubelet gone queues nothing and returns false.
        Assert.False(face.SetMicrocubeState(area, 80, 0, 20, 2));
    }

    [Fact]
    public void FlushedDelayedDiffsAreCleared()
    {
        var cube = Start();
        IFace face = cube.GetFace(1);
        // 0xFE has only its lowest bit clear, marking (0, 0) gone.
        face.SetMicrocubeState(new byte[] { 0xFE }, 0, 0, 8, 1);
        face.FlushLod0DelayedDiffs();
        Assert.Equal(0, cube.GetNumLod0DelayedDiffsToMerge());
        Assert.False(face.CubletExists(0, 0));
        // The flushed diff is applied at once, giving the same 238 as one cubelet cleared from a
        // full 4 x 4 cell.
        Assert.Equal(238, Lod(cube, 1, 2, 0, 0));
    }

    [Fact]
    public void EmptyLod2CellsEmptyTheCubeletsBeneathUpToTheFaceEdge()
    {
        var cube = StartAt(90);
        Patch(cube, cube.LOD2Downloaders[4], Map4bpp(23, 1, (0, 3, 2), (0, 22, 22)));
        IFace face = cube.GetFace(4);
        // LOD2 cell (3, 2) covers x 12-15 and y 8-11; the assertions probe its corners and the
        // cubelets just outside.
        Assert.False(face.CubletExists(12, 8));
        Assert.False(face.CubletExists(15, 11));
        Assert.True(face.CubletExists(16, 11));
        Assert.True(face.CubletExists(12, 12));
        Assert.False(face.CubletExists(88, 89));
        Assert.True(face.CubletExists(87, 89));
        Assert.Equal(0, Lod(cube, 4, 2, 3, 2));
        Assert.Equal(255, Lod(cube, 4, 2, 4, 2));
    }

    [Fact]
    public void EmptyLod4CellsEmptyTheCubeletsAndLod2CellsBeneathUpToTheFaceEdge()
    {
        var cube = StartAt(90);
        Patch(cube, cube.LOD4Downloader, Map4bpp(6, 6, (1, 1, 0), (5, 5, 5)));
        IFace face = cube.GetFace(1);
        // Face 1's LOD4 cell (1, 0) covers x 16-31 and y 0-15.
        Assert.False(face.CubletExists(16, 0));
        Assert.False(face.CubletExists(31, 15));
        Assert.True(face.CubletExists(32, 15));
        Assert.True(face.CubletExists(16, 16));
        // Face 0 is untouched, which shows that the cell offsets for each face are counted from
        // that face's block.
        Assert.True(cube.GetFace(0).CubletExists(16, 0));
        Assert.Equal(0, Lod(cube, 1, 4, 1, 0));
        // The emptied LOD4 cell also empties the LOD2 cells under it, x 4-7 and y 0-3.
        Assert.Equal(0, Lod(cube, 1, 2, 4, 0));
        Assert.Equal(0, Lod(cube, 1, 2, 7, 3));
        Assert.Equal(255, Lod(cube, 1, 2, 8, 0));
        Assert.Equal(255, Lod(cube, 1, 2, 4, 4));
        face = cube.GetFace(5);
        // Face 5's LOD4 cell (5, 5) is cut at the face edge to x and y 80-89, so LOD2 cells 20-22
        // are emptied and 19 is not.
        Assert.False(face.CubletExists(80, 80));
        Assert.False(face.CubletExists(89, 89));
        Assert.True(face.CubletExists(79, 89));
        Assert.Equal(0, Lod(cube, 5, 2, 22, 22));
        Assert.Equal(0, Lod(cube, 5, 2, 20, 20));
        Assert.Equal(255, Lod(cube, 5, 2, 19, 20));
    }

    [Fact]
    public void SnifferFindsTheNearestCubelet()
    {
        var cube = StartAt(90);
        // (80,51) lies in a nearer row, (50,60) is nearer.
        KeepOnly(cube, 0, new CubeData.Point(80, 51), new CubeData.Point(50, 60));
        cube.DoManualSniffAtLocation(50, 50, cube.GetFace(0));
        FaceHit? site = cube.LastManuallySniffedMicrocubeSite;
        Assert.NotNull(site);
        Assert.Equal(0, site.Value.Face.FaceIndex);
        Assert.Equal(new CubeData.Point(50, 60), site.Value.Point);
    }

    [Fact]
    public void SnifferGoesOnToTheNextFaceWhenTheFaceIsEmpty()
    {
        var cube = StartAt(90);
        KeepOnly(cube, 2);
        KeepOnly(cube, 3, new CubeData.Point(0, 89));
        // With face 2 empty, the search expects to go on to face 3 and find its only cubelet.
        cube.DoManualSniffAtLocation(10, 10, cube.GetFace(2));
        Assert.Equal(3, cube.LastManuallySniffedMicrocubeSite.Value.Face.FaceIndex);
        Assert.Equal(new CubeData.Point(0, 89), cube.LastManuallySniffedMicrocubeSite.Value.Point);
    }

    [Fact]
    public void SnifferFindsNoneOnAnEmptyLayerAndTheCubeGoesDown()
    {
        var cube = StartAt(100);
        for (int f = 0; f < 6; f++)
            KeepOnly(cube, f);
        // At dimension 100 with every face empty, the sniff finds nothing and the cube steps down
        // by two to a whole 98 layer.
        cube.DoManualSniffAtLocation(50, 50, cube.GetFace(0));
        Assert.Null(cube.LastManuallySniffedMicrocubeSite);
        Assert.Equal(98, cube.Dimen);
        Assert.True(cube.GetFace(0).CubletExists(50, 50));
        Assert.Equal(255, Lod(cube, 0, 2, 12, 12));
    }

    // As a game reset that keeps the process does: the saved layer is cleared, then the same layer comes in again.
    [Fact]
    public void ALayerSavedAgainAfterItWasClearedIsThereAfterARestart()
    {
        StartAt(90);
        // The layer is saved again after the stored one is cleared, and the restart must still
        // read 90.
        CubeLayerMetaData.ClearCachedInformation();
        var layer = new CubeLayerMetaData();
        layer.Dimen = 90;
        layer.SaveToPlayerPrefs();
        Assert.Equal(90, Restart().Dimen);
    }

    [Fact]
    public void ClearedCubeletsStayClearedAfterARestart()
    {
        var cube = StartAt(90);
        cube.GetFace(5).ClearMicrocube(40, 41, 1, 0);
        cube = Restart();
        Assert.Equal(90, cube.Dimen);
        Assert.False(cube.GetFace(5).CubletExists(40, 41));
        Assert.True(cube.GetFace(5).CubletExists(41, 41));
        // LOD2 cell (10, 10) covers x 40-43 and y 40-43, so after the restart it still holds 15 of
        // its 16 cubelets.
        Assert.Equal(238, Lod(cube, 5, 2, 10, 10));
    }
}
