/*
 * Adds ReadWholeBuffer, which fills the array with one Read call and throws IOException on any
 * shorter read.
 */
using System.IO;

namespace CubeData
{
    public static class BinaryReaderExtensions
    {
        public static void ReadWholeBuffer(this BinaryReader reader, byte[] buffer)
        {
            if (reader.Read(buffer, 0, buffer.Length) != buffer.Length) {
                throw new IOException("Unable to read whole buffer (len = " + buffer.Length + " bytes)");
            }
        }
    }
}
