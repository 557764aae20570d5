/*
 * Expand returns the array resized, cut short or padded with default values. Search uses the given
 * comparer, or the default one when it is null.
 */
using System;
using System.Collections.Generic;

namespace bririlin.unity.util {
	public class ArrayUtil {
		public static T[] Expand<T> (T[] array, int size) {
			Array.Resize (ref array, size);
			return array;
		}

		// 見つからなければ-1
		public static int Search<T> (T[] array, T value, IEqualityComparer<T> comparer) {
			comparer = comparer ?? EqualityComparer<T>.Default;
			for (int i = 0; i < array.Length; i++) {
				if (comparer.Equals (array[i], value)) {
					return i;
				}
			}
			return -1;
		}
	}
}
