using System;
using System.IO;
using CubeData;
using CubeData.Algorithms;
using Xunit;

public class AlgorithmsTests
{
    static MMapData RandomRaw(int dimen, int stride, int seed)
    {
        var raw = new MMapData(stride * dimen, Path.Combine(Path.GetTempPath(), "alg-" + Guid.NewGuid().ToString("N")), 0);
        var rng = new Random(seed);
        for (int i = 0; i < raw.Length; i++)
        {
            raw[i] = (byte)(rng.Next(4) == 0 ? 0 : rng.Next(256));
        }
        return raw;
    }

    static byte[] Map(int lodDimen)
    {
        var map = new byte[lodDimen * lodDimen];
        Array.Fill(map, (byte)255);
        return map;
    }

    [Fact]
    public void NativeLibraryIsChosen()
    {
        Assert.Equal("Static Native", Algorithms.Functions.GetImplementationName());
    }

    [Theory]
    [InlineData(90, 2)]
    [InlineData(64, 2)]
    [InlineData(90, 4)]
    [InlineData(64, 3)]
    public void NativeAndManagedMatchTheReference(int dimen, int lod)
    {
        int stride = (dimen + 7) / 8;
        int lodDimen = (dimen + (1 << lod) - 1) >> lod;
        var raw = RandomRaw(dimen, stride, dimen * 10 + lod);
        byte[] reference = Map(lodDimen), native = Map(lodDimen), managed = Map(lodDimen);
        SubSampledLOD_Debug.UpdateSubSampledData(raw, stride, dimen, lod, reference, lodDimen);
        Algorithms.Functions.UpdateSubSampledData(raw, stride, dimen, lod, native, lodDimen);
        if (lod == 2)
            SubSampledLOD_Lod2Optimised.Update_LOD2(raw, stride, dimen, managed, lodDimen);
        else
            SubSampledLOD_GeneralOptimised.Update_GeneralSolution(raw, stride, dimen, lod, managed, lodDimen);
        Assert.Equal(reference, native);
        Assert.Equal(reference, managed);

        // Clear a block of cubelets at the far corner and update its texel only.
        for (int y = dimen - 3; y < dimen; y++)
            raw[y * stride + (dimen - 1) / 8] = 0;
        int t = lodDimen - 1;
        SubSampledLOD_Debug.UpdateSubSampledData(raw, stride, dimen, lod, reference, lodDimen, t, t);
        Algorithms.Functions.UpdateSubSampledData(raw, stride, dimen, lod, native, lodDimen, t, t);
        if (lod == 2)
            SubSampledLOD_Lod2Optimised.Update_LOD2Texel(raw, stride, dimen, managed, lodDimen, t, t);
        else
            SubSampledLOD_GeneralOptimised.Update_GeneralSolutionTexel(raw, stride, dimen, lod, managed, lodDimen, t, t);
        Assert.Equal(reference, native);
        Assert.Equal(reference, managed);
    }

    [Fact]
    public void TexelOutsideTheMapIsRejected()
    {
        var raw = RandomRaw(90, 12, 1);
        var map = Map(23);
        Assert.Throws<ArgumentException>(() => SubSampledLOD_Lod2Optimised.Update_LOD2Texel(raw, 12, 90, map, 23, 23, 0));
        Assert.Throws<ArgumentException>(() => SubSampledLOD_GeneralOptimised.Update_GeneralSolutionTexel(raw, 12, 90, 4, map, 23, 0, -1));
        Assert.Throws<Algorithms.AlgorithmException>(() => Algorithms.Functions.UpdateSubSampledData(raw, 12, 90, 2, map, 23, 0, 23));
    }

    [Fact]
    public void Inject4bppMatchesTheReference()
    {
        var src = new byte[12 * 23 + 5];
        new Random(7).NextBytes(src);
        byte[] reference = Map(23), native = Map(23);
        SubSampledLOD_Debug.Inject4bppSubSampledData(23, src, 5, 12, reference, 23);
        Algorithms.Functions.Inject4bppSubSampledData(23, src, 5, 12, native, 23);
        Assert.Equal(reference, native);
    }
}
