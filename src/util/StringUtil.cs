/*
 * Example: "7" padded to length 3 with '0' on the left gives "007"; longer strings are returned
 * unchanged.
 */
namespace bririlin.unity.util {
	public class StringUtil {
		// padRight false:左を埋める(右寄せ) true:右を埋める
		public static string FormatString (string str, int length, char pad, bool padRight) {
			return padRight ? str.PadRight (length, pad) : str.PadLeft (length, pad);
		}
	}
}
