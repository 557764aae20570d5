/*
 * Raw deflate, without zlib or gzip headers. Disposing the DeflateStream before ToArray flushes
 * its final block, and MemoryStream.ToArray still works after the stream is closed.
 */
using System.IO;
using System.IO.Compression;

namespace bririlin.unity.util {
	/// <summary>
	/// deflateでの圧縮と展開
	/// </summary>
	public class Compressor {
		public static byte[] Compress (byte[] data) {
			var result = new MemoryStream ();
			using (var stm = new DeflateStream (result, CompressionMode.Compress)) {
				stm.Write (data, 0, data.Length);
			}
			return result.ToArray ();
		}

		public static byte[] Expand (byte[] data) {
			var result = new MemoryStream ();
			using (var stm = new DeflateStream (new MemoryStream (data), CompressionMode.Decompress)) {
				stm.CopyTo (result);
			}
			return result.ToArray ();
		}
	}
}
