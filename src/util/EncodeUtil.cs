/*
 * Converts a long to and from exactly 8 bytes. ByteAryToLong reads the first 8 bytes of a longer
 * array and throws on a shorter one.
 */
using System.Buffers.Binary;

namespace bririlin.unity.util {
	public class EncodeUtil {
		// bigEndian true:ビッグエンディアン false:リトルエンディアン
		public static byte[] LongToByteAry (long value, bool bigEndian) {
			var data = new byte[8];
			if (bigEndian) {
				BinaryPrimitives.WriteInt64BigEndian (data, value);
			} else {
				BinaryPrimitives.WriteInt64LittleEndian (data, value);
			}
			return data;
		}

		public static long ByteAryToLong (byte[] data, bool bigEndian) {
			return bigEndian ? BinaryPrimitives.ReadInt64BigEndian (data) : BinaryPrimitives.ReadInt64LittleEndian (data);
		}
	}
}
