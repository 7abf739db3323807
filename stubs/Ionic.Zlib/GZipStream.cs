// Stand-in for DotNetZip's Ionic.Zlib.GZipStream: hands on to System.IO.Compression.GZipStream.
using System.IO;

namespace Ionic.Zlib
{
    public class GZipStream : Stream
    {
        private System.IO.Compression.GZipStream m_inner;

        public GZipStream(Stream stream, CompressionMode mode)
        {
            m_inner = new System.IO.Compression.GZipStream(stream, mode == CompressionMode.Compress
                ? System.IO.Compression.CompressionMode.Compress
                : System.IO.Compression.CompressionMode.Decompress);
        }

        public static byte[] UncompressBufferPartial(byte[] buf, int index, int count, int expectedOutputSize)
        {
            MemoryStream output = new MemoryStream(expectedOutputSize > 0 ? expectedOutputSize : 0);
            using (GZipStream gz = new GZipStream(new MemoryStream(buf, index, count), CompressionMode.Decompress))
            {
                gz.CopyTo(output);
            }
            return output.ToArray();
        }

        public override bool CanRead { get { return m_inner.CanRead; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return m_inner.CanWrite; } }
        public override long Length { get { throw new System.NotSupportedException(); } }
        /// <summary>
        /// Reading Position throws here, whereas DotNetZip's GZipStream returns the number of
        /// compressed bytes, header included, read or written so far.
        /// </summary>
        public override long Position
        {
            get { throw new System.NotSupportedException(); }
            set { throw new System.NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return m_inner.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_inner.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            m_inner.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new System.NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
