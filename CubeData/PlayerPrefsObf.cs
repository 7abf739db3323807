/*
 * Typed PlayerPrefs wrappers that store every value as text, run through an external byte
 * transform and then base64-encoded, and keep a static in-memory cache keyed by name. Setters skip
 * the write when the cached value is equal; getters return the cached value, or read, decode and
 * parse the stored text and cache the result. Each name must keep one type, since cached values
 * are cast back to the type asked for.
 */
using System;
using System.Text;
using UnityEngine;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace CubeData {
	public static class PlayerPrefsObf {
		/// <summary>
		/// Holds the boxed value last set or read for each name; casting it to a different type
		/// throws InvalidCastException.
		/// </summary>
		private static Dictionary<string, object> s_values = new Dictionary<string, object>();

		/// <summary>
		/// Removing from both stores keeps a later Get from returning a stale cached value.
		/// </summary>
		public static void DeleteKey(string name) {
			UnityEngine.PlayerPrefs.DeleteKey (name);
			s_values.Remove (name);
		}

		/// <summary>
		/// Checks PlayerPrefs only, not the cache.
		/// </summary>
		public static bool HasKey(string name) {
			return UnityEngine.PlayerPrefs.HasKey (name);
		}

		/// <summary>
		/// If the transform throws, an empty string is stored, and that reads back as the default.
		/// </summary>
		private static void SetStringBase(string name, string value) {
			byte[] plain = System.Text.Encoding.UTF8.GetBytes(value);

			try {
				byte[] entropy;
				byte[] encrypted = FaceBookRegistration.StaticObfuscation.ObfuscateByDevice (plain, out entropy);
				string encoded = Convert.ToBase64String (encrypted);
				UnityEngine.PlayerPrefs.SetString(name, encoded);
			} catch {
				UnityEngine.PlayerPrefs.SetString(name, string.Empty);
			}
		}

		/// <summary>
		/// Missing or empty text, invalid base64, a null result from the inverse transform, or any
		/// exception all yield def.
		/// </summary>
		private static string GetStringBase(string name, string def = "") {
			string encoded = UnityEngine.PlayerPrefs.GetString(name);
			if (encoded == null || encoded == String.Empty) {
				return def;
			}

			byte[] encrypted;
			string r;
			try {
				encrypted = Convert.FromBase64String(encoded);
				if (encrypted == null) {
					r = def;
				} else {
					byte[] data2;
					byte[] plain = FaceBookRegistration.StaticObfuscation.DeobfuscateByDevice(encrypted,  out data2);
					if (plain == null) {
						r = def;
					} else {
						r = System.Text.Encoding.UTF8.GetString (plain);
					}
				}
			} catch {
				r = def;
			}
			return r;
		}

		/// <summary>
		/// A value equal to the cached one causes no write; the first Set for a name always writes,
		/// because nothing is cached yet.
		/// </summary>
		public static void SetInt(string name, int n) {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(int)) {
				}
				if ((int)s_values [name] == n) {
					return;
				}
			}

			s_values [name] = n;

			SetStringBase (name, n.ToString());
		}

		public static int GetInt(string name, int def = 0) {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(int)) {
				}
				return (int)s_values [name];
			}

			// A value that can't be parsed returns def, and def is not cached, since it was
			// never stored.
			string str = GetStringBase(name, string.Empty);
			int v;
			if (!Int32.TryParse(str, out v)) {
				return def;
			}

			s_values [name] = v;
			return v;
		}

		public static void SetFloat(string name, float n) {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(float)) {
				}
				if ((float)s_values [name] == n) {
					return;
				}
			}

			s_values [name] = n;
			
			SetStringBase (name, n.ToString());
		}
		
		public static float GetFloat(string name, float def = 0.0f) {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(float)) {
				}
				return (float)s_values [name];
			}

			string str = GetStringBase(name, string.Empty);
			float v;
			if (!Single.TryParse(str, out v)) {
				return def;
			}

			s_values [name] = v;
			return v;
		}

		public static void SetDouble(string name, double n) {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(double)) {
				}
				if ((double)s_values [name] == n) {
					return;
				}
			}
			
			s_values [name] = n;
			
			SetStringBase (name, n.ToString());
		}
		
		public static double GetDouble(string name, double def = 0.0) {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(double)) {
				}
				return (double)s_values [name];
			}
			
			string str = GetStringBase(name, string.Empty);
			double v;
			if (!Double.TryParse(str, out v)) {
				return def;
			}
			
			s_values [name] = v;
			return v;
		}

		public static void SetLong(string name, long n) {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(long)) {
				}
				if ((long)s_values [name] == n) {
					return;
				}
			}
			
			s_values [name] = n;
			
			SetStringBase (name, n.ToString());
		}
		
		public static long GetLong(string name, long def = 0) {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(long)) {
				}
				return (long)s_values [name];
			}
			
			string str = GetStringBase(name, string.Empty);
			long v;
			if (!Int64.TryParse(str, out v)) {
				return def;
			}
			
			s_values [name] = v;
			return v;
		}
		public static void SetString(string name, string n) {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(string)) {
				}
				if ((string)s_values [name] == n) {
					return;
				}
			}
			
			s_values [name] = n;
			
			SetStringBase (name, n);
		}
		
		/// <summary>
		/// A miss is not cached, so each read of an uncached string decodes the stored text again.
		/// </summary>
		public static string GetString(string name, string def = "") {
			if (s_values.ContainsKey (name)) {
				if (s_values [name].GetType () != typeof(string)) {
				}
				return (string)s_values [name];
			}
			return GetStringBase(name, def);
		}

	}
}
