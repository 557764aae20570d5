using System;

namespace bririlin.unity.io {
	/// <summary>
	/// ファイルが改ざんされているか、読めない
	/// </summary>
	public class IllegalFileException : Exception {
	}
}
