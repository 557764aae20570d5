/*
 * Java-named parse; int.Parse throws for text that is not a number.
 */
namespace java.lang {
	public class JInteger {
		public static int ParseInt (string s) {
			return int.Parse (s);
		}
	}
}
