/*
 * XORs byte i with the low byte of key[i % key length] + i * 31, so a second pass restores the
 * data and Decode is simply Encode. Example: index 17 with a 16-byte key uses key[1] + 527.
 */
namespace bririlin.unity.util {
	/// <summary>
	/// セーブデータの暗号化。その場で変換し、長さは変わらない
	/// </summary>
	public class Encrypter {
		private static readonly byte[] DEFAULT_KEY = { 0x53, 0xbb, 0x7E, 0xc3, 0x26, 0xf9, 0x56, 0xee, 0x48, 0xF6, 0x61, 0xf9, 0x60, 0xc0, 0x0d, 0xa8 };

		public static void Encode (byte[] data) {
			Encode (data, DEFAULT_KEY);
		}

		public static void Encode (byte[] data, byte[] key) {
			for (int i = 0; i < data.Length; i++) {
				data[i] ^= (byte)(key[i % key.Length] + i * 31);
			}
		}

		public static void Decode (byte[] data) {
			Encode (data, DEFAULT_KEY);
		}

		public static void Decode (byte[] data, byte[] key) {
			Encode (data, key);
		}
	}
}
