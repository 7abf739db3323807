/*
 * Extension methods that read a required integer from a Hashtable. They throw
 * HashtableParseException when the key is missing, the value is null or the value does not parse.
 * The ref argument is written only on success.
 */
using System;
using System.Collections;

namespace CubeData
{
	public static class HashtableExtensions
	{
		public class HashtableParseException : Exception {
			public HashtableParseException(String msg) : base(msg) { }
		};

		public static void ExpectInt64Parameter(this Hashtable hashtable, String name, ref Int64 value) {
			if( !hashtable.ContainsKey(name) ) {
				throw new HashtableParseException("Could not locate parameter '" + name + "'");
			}
			if( hashtable[name] == null) {
				throw new HashtableParseException("Parameter '" + name + "' was null");
			}
			// Converting with ToString before parsing accepts both a boxed number and text, so 42L
			// and "42" both yield 42.
			String valString = hashtable[name].ToString();
			Int64 res = 0;
			if( !Int64.TryParse(valString, out res) ) {
				throw new HashtableParseException("Unable to convert parameter '" + name + "' value '" + valString + "' to Int64");
			}
			value = (Int64)res;
		}
		public static void ExpectInt32Parameter(this Hashtable hashtable, String name, ref Int32 value) {
			if( !hashtable.ContainsKey(name) ) {
				throw new HashtableParseException("Could not locate parameter '" + name + "'");
			}
			if( hashtable[name] == null) {
				throw new HashtableParseException("Parameter '" + name + "' was null");
			}
			String valString = hashtable[name].ToString();
			int res = 0;
			if( !int.TryParse(valString, out res) ) {
				throw new HashtableParseException("Unable to convert parameter '" + name + "' value '" + valString + "' to int");
			}
			value = (Int32)res;
		}

	}
}
