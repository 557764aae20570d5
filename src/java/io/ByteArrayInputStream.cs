/*
 * Java-style reads over a fixed, read-only byte array. Skip stops at the end and returns how many
 * bytes it actually skipped.
 */
using System;
using System.IO;

namespace java.io {
	public class ByteArrayInputStream : MemoryStream {
		public ByteArrayInputStream (byte[] buf) : base (buf, false) {
		}

		public long Skip (long n) {
			n = Math.Min (n, Length - Position);
			Position += n;
			return n;
		}

		public int Available () {
			return (int)(Length - Position);
		}
	}
}
