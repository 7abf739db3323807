/*
 * Splits a long across two PlayerPrefs ints of 31 bits each and rebuilds it, so only 62-bit signed
 * values round-trip.
 */
using UnityEngine;

namespace CubeData {
	public static class PlayerPrefsExt {
		public static void SetLong(string name, long n) {
			ulong u = (ulong)n;
			int lo = (int)(u & 0x7fffffff);
			int hi = (int)((u >> 31) & 0x7fffffff);
			PlayerPrefs.SetInt(name, lo);
			PlayerPrefs.SetInt(name + "_HI", hi);
		}

		public static long GetLong(string name) {
			int lo = 0;
			int hi = 0;
			if (PlayerPrefs.HasKey(name)) {
				lo = PlayerPrefs.GetInt (name);
				if (PlayerPrefs.HasKey(name + "_HI")) {
					hi = PlayerPrefs.GetInt (name + "_HI");
				}
			}
			long result = (long)lo | (((long)hi) << 31);
			// Shifting left then right copies bit 61 upward: -1, stored as two 0x7fffffff halves,
			// comes back as -1.
			result <<= 2;
			result >>= 2;
			return result;
		}
	}
}
