/*
 * Scopes integer prefs to a profile by prefixing each key with the current profile and an
 * underscore, then stores them through PlayerPrefsObf.
 */
using System;
using UnityEngine;
using System.Security.Cryptography;

namespace CubeData {
	public static class PlayerSpecificPrefs {
		private static string m_Profile = string.Empty;

		/// <summary>
		/// Returns true only when the profile actually changes.
		/// </summary>
		public static bool SetProfile(string profile) {
			if (PlayerSpecificPrefs.m_Profile.CompareTo (profile) == 0) {
				return false;
			}
			PlayerSpecificPrefs.m_Profile = profile;
			return true;
		}

		/// <summary>
		/// Example: profile "p1" and name "level" give "p1_level"; before any profile is set the
		/// key is "_level".
		/// </summary>
		public static string Key(string name) {
			return PlayerSpecificPrefs.m_Profile + "_" + name;
		}

		public static void SetInt(string name, int n) {
			PlayerPrefsObf.SetInt (PlayerSpecificPrefs.Key(name), n);
		}

		public static int GetInt(string name, int def = 0) {
			return PlayerPrefsObf.GetInt (PlayerSpecificPrefs.Key(name), def);
		}
	}
}
