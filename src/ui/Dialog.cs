/*
 * Keeps the title and text, and asks the native plugin's yes/no dialog only when Show is called.
 */
using bririlin.unity.native;

namespace bririlin.unity.ui {
	/// <summary>
	/// 端末のダイアログ。type 3:はい/いいえ、Showは4:はい 8:いいえ
	/// </summary>
	public class Dialog {
		private string title_;
		private string text_;

		public Dialog (int type, string title) {
			title_ = title;
		}

		public void SetText (string text) {
			text_ = text;
		}

		public int Show () {
			return BririlinPlugin.ShowYesNoDialog (title_, text_) ? 4 : 8;
		}
	}
}
