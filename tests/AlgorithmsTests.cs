using System;
using System.IO;
using System.Reflection;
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

    static byte[] Map(int lodStride)
    {
        var map = new byte[lodStride * lodStride];
        Array.Fill(map, (byte)255);
        return map;
    }

    [Fact]
    public void NativeLibraryIsChosen()
    {
        Assert.Equal("Static Native", Algorithms.Functions.GetImplementationName());
    }

    // The live cells of a map; the level-2 path also writes the padding cell after each row, which the program's stride leaves room for.
    static byte[] Live(byte[] map, int lodDimen, int lodStride)
    {
        var live = new byte[lodDimen * lodDimen];
        for (int y = 0; y < lodDimen; y++)
            Array.Copy(map, y * lodStride, live, y * lodDimen, lodDimen);
        return live;
    }

    // The managed fallback that Algorithms takes when the native library is missing.
    static Algorithms.IFunctions Managed()
    {
        return (Algorithms.IFunctions)Activator.CreateInstance(typeof(Algorithms).GetNestedType("UnsafeManaged", BindingFlags.NonPublic));
    }

    // The program's buffers: raw rows of 512 bytes and LOD maps as wide as a 4096 cube needs (the level-2 path, then the general one).
    [Theory]
    [InlineData(2)]
    [InlineData(4)]
    public void NativeAndManagedMatchTheReference(int lod)
    {
        const int dimen = 90, stride = 512;
        int lodDimen = (dimen + (1 << lod) - 1) >> lod, lodStride = 4096 >> lod;
        var raw = RandomRaw(dimen, stride, lod);
        byte[] reference = Map(lodStride), native = Map(lodStride), managed = Map(lodStride);
        SubSampledLOD_Debug.UpdateSubSampledData(raw, stride, dimen, lod, reference, lodStride);
        Algorithms.Functions.UpdateSubSampledData(raw, stride, dimen, lod, native, lodStride);
        Managed().UpdateSubSampledData(raw, stride, dimen, lod, managed, lodStride);
        Assert.Equal(reference, native);
        Assert.Equal(Live(reference, lodDimen, lodStride), Live(managed, lodDimen, lodStride));

        // Clear a block of cubelets at the far corner and update its texel only.
        for (int y = dimen - 3; y < dimen; y++)
            raw[y * stride + (dimen - 1) / 8] = 0;
        int t = lodDimen - 1;
        SubSampledLOD_Debug.UpdateSubSampledData(raw, stride, dimen, lod, reference, lodStride, t, t);
        Algorithms.Functions.UpdateSubSampledData(raw, stride, dimen, lod, native, lodStride, t, t);
        Managed().UpdateSubSampledData(raw, stride, dimen, lod, managed, lodStride, t, t);
        Assert.Equal(reference, native);
        Assert.Equal(Live(reference, lodDimen, lodStride), Live(managed, lodDimen, lodStride));
    }

    [Fact]
    public void TexelOutsideTheMapIsRejected()
    {
        var raw = RandomRaw(90, 12, 1);
        var map = Map(23);
        Assert.Throws<ArgumentException>(() => Managed().UpdateSubSampledData(raw, 12, 90, 2, map, 23, 23, 0));
        Assert.Throws<ArgumentException>(() => Managed().UpdateSubSampledData(raw, 12, 90, 4, map, 23, 0, -1));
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
