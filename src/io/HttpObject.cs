/*
 * Sends one HTTP request at a time through an HttpClient shared by all instances, and keeps the
 * last failure in per-instance fields. Connect picks GET or POST, maps non-200 statuses to error
 * codes, can verify and strip a leading CRC64, and can split a "parts" payload into
 * length-prefixed pieces. Reported failures go through SetError, which returns a one-element array
 * holding null. After Interrupt the token stays cancelled, and Connect's exceptions then reach the
 * caller.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using bririlin.unity.util;
using java.io;

namespace bririlin.unity.io {
	/// <summary>
	/// 1回分のHttp通信と、そのエラー情報
	/// </summary>
	public class HttpObject {
		private const int CRC_SIZE = 8;

		private static HttpClient client_ = new HttpClient ();
		private CancellationTokenSource cancel_ = new CancellationTokenSource ();

		private int errorCode_ = Http.HTTP_OK;
		private string errorText_ = "";
		private string errorText2_ = "";
		private string errorUrl_ = "";

		public bool IsRetryEnable { get; set; }

		public HttpObject (bool retryEnable) {
			IsRetryEnable = retryEnable;
		}

		/// <summary>
		/// sendがあればPOST、nullならGET。エラー時はnullを1つ持つ配列を返す。
		/// Interruptされた場合は例外を投げる
		/// </summary>
		public byte[][] Connect (string url, byte[] send, bool check, bool split) {
			url = Http.GetHttpsUrl (url);
			try {
				var request = new HttpRequestMessage (send == null ? HttpMethod.Get : HttpMethod.Post, url);
				if (send != null) {
					request.Content = new ByteArrayContent (send);
				}
				byte[] data;
				using (var response = client_.Send (request, cancel_.Token)) {
					int status = (int)response.StatusCode;
					if (status != 200) {
						// Example: 401 gives HTTP_NOMYMENU, 403 gives HTTP_PERMISSION, and any
						// other non-200 status, even 204, gives HTTP_NG.
						return SetError (status == 401 ? Http.HTTP_NOMYMENU : status == 403 ? Http.HTTP_PERMISSION : Http.HTTP_NG,
							"HTTP/" + response.Version + " " + status + " " + response.ReasonPhrase, url);
					}
					data = response.Content.ReadAsByteArrayAsync (cancel_.Token).GetAwaiter ().GetResult ();
				}
				// 先頭8バイトは残りのCRC64(ビッグエンディアン)
				if (check) {
					// With fewer than 8 bytes, body stays null and the check fails. Otherwise the
					// big-endian long in the first 8 bytes must equal the CRC64 of the rest.
					var body = data.Length < CRC_SIZE ? null : data.AsSpan (CRC_SIZE).ToArray ();
					if (body == null || CRC64.GetValue (body) != EncodeUtil.ByteAryToLong (data, true)) {
						return SetError (Http.HTTP_NG, "checksum error", url);
					}
					data = body;
				}
				// "parts"、個数(int)、長さ付きのデータが個数分
				if (split && data.Length >= 5 && Encoding.ASCII.GetString (data, 0, 5) == "parts") {
					var stm = new ByteArrayInputStream (data);
					stm.Skip (5);
					// A short or truncated payload makes the reads throw, and the catch reports
					// that as HTTP_NG.
					var parts = new byte[StreamUtil.ReadInt (stm)][];
					for (int i = 0; i < parts.Length; i++) {
						parts[i] = StreamUtil.Read (stm, true);
					}
					return parts;
				}
				return new byte[][] { data };
			} catch (Exception e) when (!cancel_.IsCancellationRequested) {
				return SetError (Http.HTTP_NG, e.Message, url);
			}
		}

		public void Interrupt () {
			cancel_.Cancel ();
		}

		private byte[][] SetError (int code, string text2, string url) {
			errorCode_ = code;
			errorText_ = code == Http.HTTP_NOMYMENU ? "ログインできませんでした。"
				: code == Http.HTTP_PERMISSION ? "アクセスが許可されていません。" : "通信エラーが発生しました。";
			errorText2_ = text2;
			errorUrl_ = url;
			return new byte[][] { null };
		}

		public int GetErrorCode () {
			return errorCode_;
		}

		public string GetErrorText () {
			return errorText_;
		}

		public string GetErrorText2 () {
			return errorText2_;
		}

		public string GetErrorUrl () {
			return errorUrl_;
		}

		/// <summary>
		/// Returns the code and resets it to HTTP_OK, so the same failure is not seen twice.
		/// </summary>
		public int PopErrorCode () {
			var code = errorCode_;
			errorCode_ = Http.HTTP_OK;
			return code;
		}

		public string PopErrorText () {
			var text = errorText_;
			errorText_ = "";
			return text;
		}

		public string PopErrorUrl () {
			var url = errorUrl_;
			errorUrl_ = "";
			return url;
		}
	}
}
