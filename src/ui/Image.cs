/*
 * Holds a texture and its file name, or, while packed, a region of an atlas in place of its own
 * texture. CreateImage first asks the atlas manager for a matching loaded-atlas image when the
 * manager's load flags allow it. Only otherwise does it decode the PNG into a new texture. Width
 * and height fall back to the region when the texture is gone.
 */
using System.IO;
using UnityEngine;

namespace bririlin.unity.ui {
	/// <summary>
	/// 画像。アトラスに入っている間はimage_を持たず、atlasRegion_の画素を使う
	/// </summary>
	public class Image {
		public enum Format { Default, ARGB32 }
		public enum Filter { Default, Point, Bilinear, Trilinear }
		public enum Result { OK, NG, Invalid, Over }

		public const Filter DEFAULT_FILTER = Filter.Bilinear;

		internal Texture2D image_;
		internal ImageAtlas.AtlasRegion atlasRegion_;
		internal Format format_ = Format.ARGB32;
		private string fullName_;

		internal Image (string fullName, Texture2D image) {
			fullName_ = fullName;
			image_ = image;
		}

		/// <summary>
		/// PNGファイルから作成する。読み込んだアトラスにあればそこから返す
		/// </summary>
		public static Image CreateImage (string file, byte[] data) {
			var manager = ImageAtlasManager.GetInstance ();
			if (manager.loadAtlas_ && !manager.isAtlasLoading_) {
				var image = manager.LoadImageFromAtlas (file, data);
				if (image != null) {
					return image;
				}
			}
			var texture = new Texture2D (2, 2, TextureFormat.ARGB32, false);
			texture.LoadImage (data);
			return new Image (file, texture);
		}

		public int GetWidth () {
			return image_ != null ? image_.width : atlasRegion_.Width;
		}

		public int GetHeight () {
			return image_ != null ? image_.height : atlasRegion_.Height;
		}

		public string GetName () {
			return Path.GetFileNameWithoutExtension (fullName_);
		}

		public string GetFullName () {
			return fullName_;
		}

		public void SetFilterMode (Filter filter) {
			if (image_ != null) {
				// The shift by one skips this enum's Default, so Point, Bilinear and Trilinear map
				// to FilterMode 0, 1 and 2. An image without a texture ignores the call.
				image_.filterMode = (FilterMode)(filter - Filter.Point);
			}
		}

		public static int GetPowerOf2Value (int value) {
			int result = 1;
			// Example: 100 gives 128, 128 stays 128, and 0 or any negative value gives 1.
			while (result < value) {
				result <<= 1;
			}
			return result;
		}

		/// <summary>
		/// アトラスに入れる。入りきらなければOver
		/// </summary>
		public Result SetImageAtlasId (int id) {
			var manager = ImageAtlasManager.GetInstance ();
			if (!manager.enable_) {
				return Result.NG;
			}
			var result = manager.ImageToAtlas (id, this);
			return result == Result.Invalid ? Result.Over : result;
		}
	}
}
