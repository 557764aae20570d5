/*
 * Test fixtures. Host gives each test fresh static state: both roots in a new temporary folder
 * with only the native one created, most Config flags reset, and plugin preferences cleared. It
 * also disposes and re-enables the atlas manager and makes the test thread the UI thread. Server
 * answers each loopback request on a background thread with the handler's bytes. Parallel test
 * runs are turned off because this state is static.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using bririlin.common.cfg;
using bririlin.unity.io;
using bririlin.unity.native;
using bririlin.unity.ui;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace bririlin.tests {
	// ホスト(Unity)の代わり: テストのスレッドをUIスレッドにし、フォルダを空の一時フォルダにする
	public class Host {
		public IApplication app_;

		public Host () {
			var folder = Path.Combine (Path.GetTempPath (), "bririlin-" + Guid.NewGuid ().ToString ("N"));
			Application.persistentDataPath = folder + "/documents";
			Application.streamingAssetsPath = folder + "/native";
			Directory.CreateDirectory (Application.streamingAssetsPath);
			Config.DEBUG = Config.HTTPS = Config.UNITY_EDITOR = false;
			Config.APPLI_TYPE = 0;
			app_ = new IApplication ();
			RecordStore.Setup ();
			RecordStore.SetPreferenceMode (false);
			RecordStore.SetResourceFiles (null);
			RecordStore.SetListener (null);
			foreach (var key in BririlinPlugin.GetPreferenceKeys ()) {
				BririlinPlugin.RemovePreference (key);
			}
			ImageAtlasManager.GetInstance ().Dispose ();
			ImageAtlasManager.GetInstance ().SetEnable (true);
		}

		public static byte[] Png (int width, int height, byte shade) {
			var texture = new Texture2D (width, height, TextureFormat.ARGB32, false);
			// The image is one colour throughout, with shade in the red channel, so images can be
			// told apart by their pixels.
			texture.SetPixels32 (0, 0, width, height, Enumerable.Repeat (new Color32 (shade, 0, 0, 255), width * height).ToArray ());
			return texture.EncodeToPNG ();
		}

		public static Image NewImage (string name, int width, int height, byte shade = 1) {
			return Image.CreateImage (name, Png (width, height, shade));
		}
	}

	// 127.0.0.1の空きポートで答えるHTTPサーバー
	public class Server : IDisposable {
		private HttpListener listener_ = new HttpListener ();
		public string url_;

		public Server (Func<HttpListenerContext, byte[]> handler) {
			// Port 0 makes the OS pick a free port, which is then released so HttpListener can
			// bind it.
			var probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			url_ = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop ();
			listener_.Prefixes.Add (url_);
			listener_.Start ();
			new Thread (() => {
				try {
					while (true) {
						var context = listener_.GetContext ();
						var body = handler (context);
						context.Response.OutputStream.Write (body, 0, body.Length);
						context.Response.Close ();
					}
				} catch (Exception) {
				}
			}) { IsBackground = true }.Start ();
		}

		public void Dispose () {
			listener_.Close ();
		}
	}
}
