// Unityエンジンの代役(スタブ): フレームワークが呼ぶ部分のみ。GPUは無く、画素はメモリ上に持ち、
// PNGはStbImageSharp/StbImageWriteSharpで読み書きする。行の並びはPNGのまま。
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine {
	public static class Debug {
		public static void Log (object message) {
			Console.WriteLine (message);
		}
	}

	// ホストが設定するフォルダ
	public static class Application {
		public static string persistentDataPath;
		public static string streamingAssetsPath;
	}

	public enum FilterMode { Point, Bilinear, Trilinear }

	public enum TextureFormat { ARGB32 = 5 }

	public struct Color32 {
		public byte r, g, b, a;
		public Color32 (byte r, byte g, byte b, byte a) {
			this.r = r; this.g = g; this.b = b; this.a = a;
		}
	}

	public class Texture2D {
		private Color32[] pixels_;
		public int width { get; private set; }
		public int height { get; private set; }
		public FilterMode filterMode { get; set; }

		public Texture2D (int width, int height, TextureFormat format, bool mipChain) {
			this.width = width;
			this.height = height;
			pixels_ = new Color32[width * height];
		}

		public Color32[] GetPixels32 () {
			return (Color32[])pixels_.Clone ();
		}

		public void SetPixels32 (int x, int y, int blockWidth, int blockHeight, Color32[] colors) {
			for (int j = 0; j < blockHeight; j++) {
				Array.Copy (colors, j * blockWidth, pixels_, (y + j) * width + x, blockWidth);
			}
		}

		/// <summary>
		/// Does nothing here; in Unity, Apply uploads pending pixel changes to the GPU.
		/// </summary>
		public void Apply () {
		}

		public bool LoadImage (byte[] data) {
			var result = ImageResult.FromMemory (data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			width = result.Width;
			height = result.Height;
			pixels_ = new Color32[width * height];
			for (int i = 0; i < pixels_.Length; i++) {
				pixels_[i] = new Color32 (result.Data[i * 4], result.Data[i * 4 + 1], result.Data[i * 4 + 2], result.Data[i * 4 + 3]);
			}
			// Always true here once decoding returns; Unity's LoadImage returns false for data it
			// cannot read.
			return true;
		}

		public byte[] EncodeToPNG () {
			var data = new byte[pixels_.Length * 4];
			for (int i = 0; i < pixels_.Length; i++) {
				data[i * 4] = pixels_[i].r;
				data[i * 4 + 1] = pixels_[i].g;
				data[i * 4 + 2] = pixels_[i].b;
				data[i * 4 + 3] = pixels_[i].a;
			}
			var stream = new MemoryStream ();
			new ImageWriter ().WritePng (data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
			return stream.ToArray ();
		}
	}
}
