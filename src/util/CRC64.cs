/*
 * The unsigned CRC-64 is cast to long, so high values turn negative.
 */
using System.IO.Hashing;

namespace bririlin.unity.util {
	public class CRC64 {
		public static long GetValue (byte[] data) {
			return (long)Crc64.HashToUInt64 (data);
		}
	}
}
