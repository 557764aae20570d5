/*
 * Java-named string helpers; CharAt is an extension method on string.
 */
namespace java.lang {
	public static class JString {
		public static string ValueOf (int value) {
			return value.ToString ();
		}

		public static char CharAt (this string str, int index) {
			return str[index];
		}
	}
}
