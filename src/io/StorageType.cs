namespace bririlin.unity.io {
	public class StorageType {
		/// <summary>
		/// 書き込み可能なドキュメントフォルダ
		/// </summary>
		public const int TYPE_01_DOCUMENTS = 1;
		/// <summary>
		/// アプリと一緒に配布されたファイルのフォルダ
		/// </summary>
		public const int TYPE_02_NATIVE_DOCUMENTS = 2;
	}
}
