/*
 * Growable in-memory stream; ToByteArray returns a copy of what was written.
 */
using System.IO;

namespace java.io {
	public class ByteArrayOutputStream : MemoryStream {
		public byte[] ToByteArray () {
			return ToArray ();
		}
	}
}
