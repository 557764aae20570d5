/*
 * These are plain static fields, so each assignment is global and is seen by every caller,
 * including later tests.
 */
namespace bririlin.common.cfg {
	/// <summary>
	/// ホストが起動時に設定する動作設定
	/// </summary>
	public class Config {
		public static bool DEBUG;
		public static bool PRINT;
		public static bool HTTPS;
		public static bool UNITY_EDITOR;
		public static int APPLI_TYPE;
	}
}
