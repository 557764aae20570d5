// Unityの代わりに枠組みを動かす例: example <フォルダ> <URL> [PNGファイル...]
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using bririlin.unity.io;
using bririlin.unity.ui;
using UnityEngine;

class Program {
	static void Main (string[] args) {
		// Both roots are set to the same absolute folder from the first argument, so document
		// storage and bundled-asset reads both resolve there.
		Application.persistentDataPath = Application.streamingAssetsPath = Path.GetFullPath (args[0]);
		// This must run first on the main thread, because the constructor records this thread as
		// the UI thread that Update serves.
		var app = new IApplication ();
		RecordStore.Setup ();
		// 画像の作成はUIスレッドで行う
		var images = args.Skip (2).Select (file => Image.CreateImage (Path.GetFileName (file), File.ReadAllBytes (file))).ToArray ();
		// 通信は他スレッドで行う
		var worker = new Thread (() => Run (args[1], images));
		worker.Start ();
		// 毎フレームの処理
		while (worker.IsAlive) {
			// Runs the actions the worker queued through RunOnUiThread, about every 10 ms, until
			// Run returns.
			app.Update ();
			Thread.Sleep (10);
		}
	}

	static void Run (string url, Image[] images) {
		var answer = Http.Connect (url, null, false);
		if (answer == null) {
			Console.WriteLine ("error " + Http.GetErrorCode () + ": " + Http.GetErrorText () + " / " + Http.GetErrorText2 () + " / " + Http.GetErrorUrl ());
		} else {
			Console.WriteLine ("answer: " + Encoding.UTF8.GetString (answer));
			var rs = RecordStore.OpenRecordStore (0);
			// The answer is stored as a new record and read back by the returned id.
			int id = rs.AddRecord (answer);
			Console.WriteLine ("record " + id + ": " + Encoding.UTF8.GetString (rs.ReadRecord (id)) + " (" + rs.GetNumRecords () + " records)");
		}
		var manager = ImageAtlasManager.GetInstance ();
		manager.ImageToAtlas (0, 512, images);
		manager.SavePng ();
		foreach (var file in Directory.GetFiles (Path.Combine (Application.persistentDataPath, "atlas"))) {
			Console.WriteLine ("atlas file: " + file);
		}
	}
}
