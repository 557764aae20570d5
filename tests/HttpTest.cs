/*
 * Runs Http.Connect against a local Server whose handler builds each answer from the incoming
 * request. The tests cover POST and GET bodies, checksum checking, splitting an answer into parts,
 * mapping status codes to error codes, interrupting a call, rewriting to HTTPS and debug logging.
 * After each call the error state is read back through GetErrorCode, GetErrorText, GetErrorUrl and
 * their Pop variants. The threaded cases show that this error state is kept separately for each
 * calling thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using bririlin.common.cfg;
using bririlin.unity.io;
using Xunit;

namespace bririlin.tests {
	public class HttpTest : Host {
		/// <summary>
		/// Decodes response bytes as UTF-8 so that answers can be compared as strings.
		/// </summary>
		static string Text (byte[] data) {
			return Encoding.UTF8.GetString (data);
		}

		[Fact]
		public void ConnectPostsAndGets () {
			// The handler echoes the method and the body, so a null body must arrive as a GET with
			// an empty body.
			using (var server = new Server (c => Encoding.UTF8.GetBytes (c.Request.HttpMethod + ":" + new StreamReader (c.Request.InputStream).ReadToEnd ()))) {
				Assert.Equal ("POST:hello", Text (Http.Connect (server.url_, Encoding.UTF8.GetBytes ("hello"), false)));
				Assert.Equal ("GET:", Text (Http.Connect (server.url_, null, false)));
				// A successful call leaves HTTP_OK as the current error code.
				Assert.Equal (Http.HTTP_OK, Http.GetErrorCode ());
			}
		}

		[Fact]
		public void ChecksumIsCheckedAndStripped () {
			// CRC-64/ECMA-182 of "123456789"
			var answer = new byte[] { 0x6c, 0x40, 0xdf, 0x5f, 0x0b, 0x49, 0x73, 0x47 }.Concat (Encoding.ASCII.GetBytes ("123456789")).ToArray ();
			using (var server = new Server (c => answer)) {
				Assert.Equal ("123456789", Text (Http.Connect (server.url_, null, true)));
				// Flipping one bit of the first checksum byte makes the checksum stop matching the
				// payload, so Connect returns null instead of the data.
				answer[0] ^= 1;
				Assert.Null (Http.Connect (server.url_, null, true));
				Assert.Equal (Http.HTTP_NG, Http.GetErrorCode ());
			}
		}

		[Fact]
		public void SplitAnswerIntoParts () {
			// The answer is the marker "parts", then a 4-byte big-endian count of 2, then each
			// part as a 4-byte length and its bytes: 1 byte "a", then 2 bytes "bc".
			var parts = Encoding.ASCII.GetBytes ("parts").Concat (new byte[] { 0, 0, 0, 2, 0, 0, 0, 1, (byte)'a', 0, 0, 0, 2, (byte)'b', (byte)'c' }).ToArray ();
			using (var server = new Server (c => c.Request.Url.AbsolutePath == "/parts" ? parts : Encoding.ASCII.GetBytes ("plain"))) {
				var answer = Http.Connect (server.url_ + "parts", null, false, true);
				Assert.Equal (new string[] { "a", "bc" }, answer.Select (Text).ToArray ());
				// An answer without the marker comes back as a single part, even when splitting is
				// requested.
				Assert.Equal ("plain", Text (Http.Connect (server.url_, null, false, true).Single ()));
				// With splitting off, the marked answer is returned whole, marker and length
				// fields included.
				Assert.Equal (parts, Http.Connect (server.url_ + "parts", null, false, false).Single ());
			}
		}

		[Fact]
		public void ErrorCodesTextsAndPop () {
			using (var server = new Server (c => {
				// The status code is taken from the path, so "/401" answers 401.
				c.Response.StatusCode = int.Parse (c.Request.Url.AbsolutePath.Substring (1));
				return new byte[0];
			})) {
				Assert.Null (Http.Connect (server.url_ + "401", null, false));
				// A 401 maps to HTTP_NOMYMENU, and the text, detail text and URL of the failed
				// call are all kept.
				Assert.Equal (Http.HTTP_NOMYMENU, Http.GetErrorCode ());
				Assert.NotEmpty (Http.GetErrorText ());
				Assert.Contains ("401", Http.GetErrorText2 ());
				Assert.Equal (server.url_ + "401", Http.GetErrorUrl ());

				Http.Connect (server.url_ + "403", null, false);
				// The Pop calls return the stored value and reset it: the code goes back to
				// HTTP_OK and the text and URL become empty.
				Assert.Equal (Http.HTTP_PERMISSION, Http.PopErrorCode ());
				Assert.Equal (Http.HTTP_OK, Http.GetErrorCode ());
				Assert.NotEmpty (Http.PopErrorText ());
				Assert.Equal ("", Http.GetErrorText ());
				Assert.Equal (server.url_ + "403", Http.PopErrorUrl ());
				Assert.Equal ("", Http.GetErrorUrl ());

				Http.Connect (server.url_ + "500", null, false);
				int other = -1;
				// The worker thread's successful call reports HTTP_OK, while this thread still
				// holds HTTP_NG from the 500, so error state is kept per thread.
				var thread = new Thread (() => {
					Http.Connect (server.url_ + "200", null, false);
					other = Http.GetErrorCode ();
				});
				thread.Start ();
				thread.Join ();
				Assert.Equal (Http.HTTP_OK, other);
				Assert.Equal (Http.HTTP_NG, Http.GetErrorCode ());
			}
		}

		[Fact]
		public void InterruptEndsSlowConnect () {
			using (var server = new Server (c => {
				Thread.Sleep (5000);
				return new byte[0];
			})) {
				// The server sleeps 5 s, and Interrupt from another thread after 300 ms must
				// cancel the pending Connect.
				new Thread (() => {
					Thread.Sleep (300);
					Http.Interrupt ();
				}).Start ();
				var watch = Stopwatch.StartNew ();
				Assert.ThrowsAny<OperationCanceledException> (() => Http.Connect (server.url_, null, false));
				// The 4000 ms bound shows that the call ended well before the server answered.
				Assert.True (watch.ElapsedMilliseconds < 4000);
			}
		}

		[Fact]
		public void HttpsRewritesUrl () {
			using (var server = new Server (c => new byte[0])) {
				Config.HTTPS = true;
				Assert.Null (Http.Connect (server.url_, null, false));
				Assert.Equal (Http.HTTP_NG, Http.GetErrorCode ());
				Assert.Equal (server.url_.Replace ("http://", "https://"), Http.GetErrorUrl ());
			}
		}

		[Fact]
		public void DebugToastOnUiThreadOnly () {
			using (var server = new Server (c => new byte[0])) {
				// With DEBUG on, the URL is written to the console for a call made on the test's
				// own thread but not for one made on a worker thread.
				Config.DEBUG = true;
				var output = new StringWriter ();
				var console = Console.Out;
				Console.SetOut (output);
				try {
					Http.Connect (server.url_ + "ui", null, false);
					var thread = new Thread (() => Http.Connect (server.url_ + "worker", null, false));
					thread.Start ();
					thread.Join ();
				} finally {
					// Console.Out is restored even on failure so that later output is not
					// captured.
					Console.SetOut (console);
				}
				Assert.Contains (server.url_ + "ui", output.ToString ());
				Assert.DoesNotContain ("worker", output.ToString ());
			}
		}
	}
}
