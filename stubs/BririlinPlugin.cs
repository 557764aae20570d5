// 端末のネイティブプラグインの代役(スタブ): 端末は無いので、プリファレンスはメモリ上に持ち、
// トーストは文字を出力し、はい/いいえのダイアログは標準入力で答える。
using System;
using System.Collections.Generic;
using System.Linq;

namespace bririlin.unity.native {
	public enum ToastLength { SHORT, LONG }

	public static class BririlinPlugin {
		private static Dictionary<string, byte[]> preferences_ = new Dictionary<string, byte[]> ();

		public static void PutPreference (string key, byte[] value) {
			preferences_[key] = value;
		}

		public static byte[] GetPreference (string key) {
			byte[] value;
			preferences_.TryGetValue (key, out value);
			return value;
		}

		public static void RemovePreference (string key) {
			preferences_.Remove (key);
		}

		public static string[] GetPreferenceKeys () {
			return preferences_.Keys.ToArray ();
		}

		public static void ShowToast (string text, ToastLength length) {
			Console.WriteLine (text);
		}

		// true:はい false:いいえ
		public static bool ShowYesNoDialog (string title, string text) {
			Console.WriteLine (title + ": " + text + " (y/n)");
			var answer = Console.ReadLine ();
			return answer != null && answer.Trim ().StartsWith ("y");
		}
	}
}
