/*
 * Forwards messages unchanged to UnityEngine.Debug.Log.
 */
namespace bririlin.unity.util {
	public class Log {
		public static void Info (object message) {
			UnityEngine.Debug.Log (message);
		}
	}
}
