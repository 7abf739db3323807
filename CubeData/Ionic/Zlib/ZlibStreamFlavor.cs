// ZlibStreamFlavor.cs
// ------------------------------------------------------------------


namespace Ionic.Zlib
{
    /// <summary>
    /// Defines the flavor of stream to be encoded or decoded.
    /// </summary>
    /// <remarks>
    /// <para>
    /// There are 3 "flavors" of streams supported by this library: zlib, deflate,
    /// gzip.  They vary in the length of the header bytes, and in the trailer,
    /// and in the interpretation of the various bits in the header.  For example,
    /// the zero-th byte in a zlib stream is usually 0x78.  
    /// </para>
    /// <para>
    /// Typically, you won't need to know all the details of each byte that comprises the
    /// stream header or trailer. This is generally true when using a GZipStream,
    /// a Zlib compressed stream, if all you want to do is deflate or inflate
    /// that stream.
    /// </para>
    /// </remarks>
    internal enum ZlibStreamFlavor { ZLIB = 1950, DEFLATE = 1951, GZIP = 1952 }
}
