/*
 * ThreadStatic storage gives each thread its own JThread, created on the first call and reused
 * afterwards.
 */
using System;

namespace java.lang {
	public class JThread {
		[ThreadStatic]
		private static JThread current_;

		// 同じスレッドには同じインスタンスを返す
		public static JThread CurrentThread () {
			if (current_ == null) {
				current_ = new JThread ();
			}
			return current_;
		}
	}
}
