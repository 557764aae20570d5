/*
 * Resolves paths under one of two roots, always ending in a slash: persistentDataPath for
 * TYPE_01_DOCUMENTS and streamingAssetsPath for any other type. Static methods join a relative
 * path onto that root on each call. An instance from Open fixes one folder and takes bare file
 * names, joined by plain string concatenation.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace bririlin.unity.io {
	/// <summary>
	/// StorageTypeのフォルダのファイル操作。"/"で終わるパスはフォルダ。
	/// create true:途中のフォルダが無ければ作る
	/// </summary>
	public class Storage {
		private string folder_;

		private Storage (string folder) {
			folder_ = folder;
		}

		public static Storage Open (int type, bool create, string subFolder) {
			// Example: subFolder "atlas" or "atlas/" both give root + "atlas/", and null gives the
			// root itself.
			var folder = GetFolder (type) + (subFolder != null ? subFolder.TrimEnd ('/') + "/" : "");
			if (create) {
				Directory.CreateDirectory (folder);
			}
			return new Storage (folder);
		}

		public static string GetFolder (int type) {
			return (type == StorageType.TYPE_01_DOCUMENTS ? Application.persistentDataPath : Application.streamingAssetsPath).TrimEnd ('/') + "/";
		}

		public static byte[] Read (int type, bool create, string path) {
			path = GetFolder (type) + path;
			if (create) {
				Directory.CreateDirectory (Path.GetDirectoryName (path));
			}
			return File.Exists (path) ? File.ReadAllBytes (path) : null;
		}

		// dataがnullでパスがフォルダならフォルダを作る
		public static void Write (int type, bool create, string path, byte[] data) {
			path = GetFolder (type) + path;
			if (create || data == null) {
				Directory.CreateDirectory (Path.GetDirectoryName (path));
			}
			if (data != null) {
				File.WriteAllBytes (path, data);
			}
		}

		// フォルダは中身ごと消す
		public static void Delete (int type, string path) {
			path = GetFolder (type) + path;
			// A trailing slash means a folder, which is deleted with its contents if present.
			// Otherwise File.Delete is used, which does not throw for a missing file.
			if (path.EndsWith ("/")) {
				if (Directory.Exists (path)) {
					Directory.Delete (path, true);
				}
			} else {
				File.Delete (path);
			}
		}

		public void Write (string name, byte[] data) {
			File.WriteAllBytes (folder_ + name, data);
		}

		// 無ければnull
		public byte[] Read (string name) {
			return Exists (name) ? File.ReadAllBytes (folder_ + name) : null;
		}

		public bool Exists (string name) {
			return File.Exists (folder_ + name);
		}

		public void Delete (string name) {
			File.Delete (folder_ + name);
		}

		public string[] GetFiles () {
			// A missing folder gives an empty array instead of an exception.
			return Directory.Exists (folder_) ? Directory.GetFiles (folder_).Select (Path.GetFileName).ToArray () : new string[0];
		}

		// 無ければ-1
		public int GetSize (string name) {
			return Exists (name) ? (int)new FileInfo (folder_ + name).Length : -1;
		}
	}
}
