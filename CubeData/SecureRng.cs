/*
 * Fills the first 12 bytes of a buffer with the leading bytes of a SHA-256 hash of 256 random
 * bytes from RNGCryptoServiceProvider.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace CubeData {
	public static class SecureRng {
        private static RandomNumberGenerator m_random = new RNGCryptoServiceProvider();
		private static SHA256Managed m_sha = new SHA256Managed();

		public static void Gen96Bit(byte[] buffer) {
			byte[] seed = new byte[256];
			m_random.GetBytes(seed);
			byte[] hash = m_sha.ComputeHash(seed);
			// The buffer needs at least 12 bytes; only those are written.
			Buffer.BlockCopy(hash, 0, buffer, 0, 12);			
		}
	}
}
