// Enums.cs
// ------------------------------------------------------------------
//
// This module defines enumerated types used by Deflate/Inflate.
//

namespace Ionic.Zlib
{
	/// <summary>
	/// An enum to specify the direction of transcoding - whether to compress or decompress.
	/// </summary>
    public enum CompressionMode { Compress, Decompress};


} // namespace Ionic.Zlib
