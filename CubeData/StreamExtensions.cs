/*
 * Copies the rest of one stream into another in 16 KB reads, e.g. 40,000 bytes as 16,384 + 16,384
 * + 7,232, stopping when Read returns 0.
 */
using System.IO;

namespace CubeData {
	public static class StreamExtensions {
		public static void CopyTo(this Stream input, Stream output) {
			byte[] buffer = new byte[16*1024];
			int read;
			
			while ((read = input.Read (buffer, 0, buffer.Length)) > 0) {
				output.Write (buffer, 0, read);
			}
		}
	}
}
