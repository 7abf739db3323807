/*
 * Computes an Adler-32 checksum over a byte range, continuing from a previous checksum so data can
 * be fed in pieces.
 */
namespace Ionic.Zlib
{
  public sealed class Adler
  {
    // largest prime smaller than 65536
    private static readonly uint BASE = 65521;
    // NMAX is the largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1
    private static readonly int NMAX = 5552;

    /// <summary>
    /// A null buffer returns 1, the starting value; from 1, the single byte 97 gives s1 = 98, s2 =
    /// 98, result (98 &lt;&lt; 16) | 98.
    /// </summary>
    public static uint Adler32(uint adler, byte[] buf, int index, int len) {
      if (buf == null)
        return 1;

      // The low 16 bits hold the byte sum; the high 16 bits hold the sum of those sums.
      uint s1 = (adler & 0xffff);
      uint s2 = ((adler >> 16) & 0xffff);
      int k;

      while (len > 0) {
        // Chunks of at most NMAX bytes keep s2 from overflowing uint before the modulo below.
        k = len < NMAX ? len : NMAX;
        len -= k;
        while (k >= 16) {
          s1 += buf[index++]; s2 += s1;  // 1
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1; // 5
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1; // 10
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1;
          s1 += buf[index++]; s2 += s1; // 15
          s1 += buf[index++]; s2 += s1;
          k -= 16;
        }
        if (k != 0) {
          do {
            s1 += buf[index++];
            s2 += s1;
          }
          while (--k != 0);
        }
        s1 %= BASE;
        s2 %= BASE;
      }
      return (s2 << 16) | s1;
    }
  }
}
