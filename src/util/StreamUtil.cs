/*
 * Reads and writes a 4-byte big-endian length followed by that many bytes, the form HttpObject
 * reads for split parts. ReadExactly throws EndOfStreamException when data runs out. Read without
 * a length takes everything after Position, so it needs a seekable stream.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace bririlin.unity.util {
	/// <summary>
	/// ビッグエンディアンでの読み書き
	/// </summary>
	public class StreamUtil {
		public static int ReadInt (Stream stm) {
			var data = new byte[4];
			stm.ReadExactly (data);
			return BinaryPrimitives.ReadInt32BigEndian (data);
		}

		public static void WriteInt (Stream stm, int value) {
			var data = new byte[4];
			BinaryPrimitives.WriteInt32BigEndian (data, value);
			stm.Write (data, 0, 4);
		}

		// 長さ付きのUTF-8文字列
		public static string ReadString (Stream stm) {
			return Encoding.UTF8.GetString (Read (stm, true));
		}

		// withLength true:長さ(int)付き false:残り全て
		public static byte[] Read (Stream stm, bool withLength) {
			var data = new byte[withLength ? ReadInt (stm) : stm.Length - stm.Position];
			stm.ReadExactly (data);
			return data;
		}

		public static void Write (Stream stm, byte[] data, bool withLength) {
			if (withLength) {
				WriteInt (stm, data.Length);
			}
			stm.Write (data, 0, data.Length);
		}
	}
}
