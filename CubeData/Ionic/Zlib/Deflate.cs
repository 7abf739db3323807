// Deflate.cs
// ------------------------------------------------------------------


namespace Ionic.Zlib
{
    internal enum BlockState
    {
        NeedMore = 0,
        BlockDone = 1,
        FinishStarted = 2,
        FinishDone = 3,
    }

    internal enum DeflateFlavor
    {
        Store = 0,
        Fast = 1,
        Slow = 2,
    }

	/// <summary>
	/// Describes options for how the compression algorithm is executed.
	/// </summary>
    public enum CompressionStrategy
    {
        /// <summary>
        /// These numbers match zlib's own strategy constants, so keep the integer values unchanged.
        /// </summary>
        Default = 0,
        Filtered = 1,
        HuffmanOnly = 2,
    }

}
