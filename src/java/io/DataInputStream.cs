namespace java.io {
	// ScratchPadの戻り値の型のみ
	public class DataInputStream {
	}
}
