/*
 * Packs images into one fixed-size texture. Placing an image creates an AtlasRegion, stored both
 * in regions_ and on the image, copies the image's pixels in and drops its own texture. HandBack
 * cuts the pixels out into a new texture and forgets the region. Hints parsed from
 * "name,x,y,width,height" lines can pin positions, and Load rebuilds regions from a saved atlas
 * image.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace bririlin.unity.ui {
	/// <summary>
	/// 複数の画像を1枚のテクスチャに詰めたもの。
	/// 高さマップは列ごとの最初の空き行で、画像は入る中で一番低い、左の場所に置く
	/// </summary>
	public class ImageAtlas : IDisposable {
		public enum Types { Local, Load }

		public class AtlasRegion {
			public ImageAtlas Atlas;
			public Image Image;
			public int X;
			public int Y;
			public int Width;
			public int Height;
			/// <summary>
			/// Set when the spot came from the hint, even if it proved invalid. Such regions are
			/// still recorded, but their pixels stay in the image.
			/// </summary>
			public bool Hint;
			/// <summary>
			/// True only once the pixels sit in the atlas; the height map, compaction, hint output
			/// and lookups skip every other region.
			/// </summary>
			public bool Valid;

			public bool IsValid () {
				return Valid;
			}
		}

		internal Types type_ = Types.Local;
		internal Dictionary<Image, AtlasRegion> regions_ = new Dictionary<Image, AtlasRegion> ();
		internal bool reservedApply_;
		private Image image_;
		private int[] heightMap_;
		private Dictionary<string, int[]> hint_;

		public static ImageAtlas CreateImageAtlas (int id, int width, int height, Image.Format format, Image.Filter filter) {
			var atlas = new ImageAtlas ();
			atlas.image_ = new Image ("atlas" + id, new Texture2D (width, height, TextureFormat.ARGB32, false));
			atlas.image_.format_ = format;
			atlas.image_.SetFilterMode (filter);
			atlas.heightMap_ = new int[width];
			return atlas;
		}

		// 保存ファイル名にも使う、アトラス自身の画像
		public Image GetImage () {
			return image_;
		}

		/// <summary>
		/// 画像の画素をアトラスに移す。入らなければ無効な領域を返し、画像はそのまま
		/// </summary>
		public AtlasRegion ImageToAtlas (Image image) {
			// An image already packed in any atlas first gets its pixels back, so image.image_ is
			// a texture again when it is read below.
			if (image.atlasRegion_ != null) {
				image.atlasRegion_.Atlas.AtlasToImage (image);
			}
			var region = new AtlasRegion { Atlas = this, Image = image, Width = image.GetWidth (), Height = image.GetHeight () };
			int[] place;
			// A hinted spot is used only if the size matches and the spot fits inside without
			// overlapping a valid region. A failed hint never falls back to FindPlace.
			if (hint_ != null && image.GetFullName () != null && hint_.TryGetValue (image.GetFullName (), out place)) {
				region.Hint = true;
				region.X = place[0];
				region.Y = place[1];
				region.Valid = place[2] == region.Width && place[3] == region.Height && IsFree (region);
			} else {
				region.Valid = FindPlace (region);
			}
			if (region.Hint || region.Valid) {
				regions_[image] = region;
				image.atlasRegion_ = region;
			}
			if (region.Valid) {
				Occupy (region);
				image_.image_.SetPixels32 (region.X, region.Y, region.Width, region.Height, image.image_.GetPixels32 ());
				image.image_ = null;
				Apply ();
			}
			return region;
		}

		// 画素を画像に戻してアトラスから外す
		public void AtlasToImage (Image image) {
			AtlasRegion region;
			if (regions_.TryGetValue (image, out region)) {
				HandBack (region, image_.image_.GetPixels32 ());
			}
		}

		public void AtlasToImages () {
			var pixels = image_.image_.GetPixels32 ();
			// ToList is needed because HandBack removes entries from regions_ during the loop.
			foreach (var region in regions_.Values.ToList ()) {
				HandBack (region, pixels);
			}
		}

		// 領域を空けるが高さマップは下げない
		public void RemoveAtlas (Image image) {
			// The atlas pixels stay, and the freed space is reused only after RaiseHeightMap or
			// Compaction rebuilds the height map.
			regions_.Remove (image);
			image.atlasRegion_ = null;
		}

		// 残っている領域から高さマップを作り直す
		public void RaiseHeightMap () {
			Array.Clear (heightMap_, 0, heightMap_.Length);
			foreach (var region in regions_.Values) {
				if (region.Valid) {
					Occupy (region);
				}
			}
		}

		// 残っている領域を高い順に詰め直す
		public void Compaction () {
			// Regions are placed tallest first. The atlas is copied once before any move, so each
			// region's pixels come from its old spot even after another region has been written
			// there.
			var regions = regions_.Values.Where (r => r.Valid).OrderByDescending (r => r.Height).ToList ();
			var all = image_.image_.GetPixels32 ();
			Array.Clear (heightMap_, 0, heightMap_.Length);
			foreach (var region in regions) {
				// This must be read before FindPlace, which overwrites X and Y. A failed FindPlace
				// leaves them unchanged, so HandBack still cuts from the old spot.
				var pixels = GetPixels (all, region);
				// 入らなければ元の場所の画素を画像に戻す
				if (!FindPlace (region)) {
					HandBack (region, all);
					continue;
				}
				Occupy (region);
				image_.image_.SetPixels32 (region.X, region.Y, region.Width, region.Height, pixels);
			}
			Apply ();
		}

		public void Reset () {
			regions_.Clear ();
			Array.Clear (heightMap_, 0, heightMap_.Length);
			hint_ = null;
			type_ = Types.Local;
			image_.image_.SetPixels32 (0, 0, image_.GetWidth (), image_.GetHeight (), new Color32[image_.GetWidth () * image_.GetHeight ()]);
			Apply ();
		}

		public void Dispose () {
			regions_.Clear ();
			image_.image_ = null;
		}

		public void Apply () {
			if (ImageAtlasManager.GetInstance ().LockApply) {
				reservedApply_ = true;
				return;
			}
			reservedApply_ = false;
			image_.image_.Apply ();
		}

		public static IEnumerable<Image> SortForAtlas (Image[] images) {
			return images.OrderByDescending (image => image == null ? 0 : image.GetHeight ());
		}

		// 1行1領域 "ファイル名,x,y,幅,高さ"
		public string GetHint () {
			// Only valid regions are written, so a hinted image that did not fit is left out of a
			// saved hint.
			return string.Join ("\n", regions_.Values.Where (r => r.Valid).Select (r => r.Image.GetFullName () + "," + r.X + "," + r.Y + "," + r.Width + "," + r.Height));
		}

		// 次に入れる画像の場所を指定する
		public void SetHint (string hint) {
			hint_ = ParseHint (hint);
		}

		/// <summary>
		/// 保存したアトラスの画像とヒントを読み込む。excludeFilesは領域を作らない
		/// </summary>
		public void Load (Image image, string hint, string[] excludeFiles) {
			AtlasToImages ();
			Reset ();
			type_ = Types.Load;
			image_.image_.SetPixels32 (0, 0, image.GetWidth (), image.GetHeight (), image.image_.GetPixels32 ());
			foreach (var item in ParseHint (hint)) {
				if (excludeFiles != null && excludeFiles.Contains (item.Key)) {
					continue;
				}
				// Each region gets a placeholder Image with no texture, which LoadImageFromAtlas
				// later hands out for a PNG of matching name and size.
				var region = new AtlasRegion { Atlas = this, Image = new Image (item.Key, null), X = item.Value[0], Y = item.Value[1], Width = item.Value[2], Height = item.Value[3], Valid = true };
				region.Image.atlasRegion_ = region;
				regions_[region.Image] = region;
				Occupy (region);
			}
			Apply ();
		}

		// その名前の領域の画像。無いかPNGの大きさが違えばnull
		public Image LoadImageFromAtlas (string file, byte[] data) {
			foreach (var region in regions_.Values) {
				if (region.Valid && region.Image.GetFullName () == file) {
					// PNGのIHDRの幅と高さ
					bool sameSize = BinaryPrimitives.ReadInt32BigEndian (data.AsSpan (16)) == region.Width
						&& BinaryPrimitives.ReadInt32BigEndian (data.AsSpan (20)) == region.Height;
					return sameSize ? region.Image : null;
				}
			}
			return null;
		}

		// true:アトラスのPNG false:領域を塗った確認用のPNG
		public byte[] GetPng (bool atlas) {
			if (atlas) {
				return image_.image_.EncodeToPNG ();
			}
			var check = new Texture2D (image_.GetWidth (), image_.GetHeight (), TextureFormat.ARGB32, false);
			int count = 0;
			foreach (var region in regions_.Values.Where (r => r.Valid)) {
				// Example: the first three regions get red/green 64/224, 104/154 and 144/84.
				// Taking the products modulo 192 keeps red within 64..255 and green within
				// 33..224.
				var color = new Color32 ((byte)(64 + count * 40 % 192), (byte)(224 - count * 70 % 192), 160, 255);
				check.SetPixels32 (region.X, region.Y, region.Width, region.Height, Enumerable.Repeat (color, region.Width * region.Height).ToArray ());
				count++;
			}
			return check.EncodeToPNG ();
		}

		private bool FindPlace (AtlasRegion region) {
			int bestY = int.MaxValue;
			// Example: heights [5,0,0,3], width 2, atlas 10 high. At x=0 the image needs y 5, at
			// x=1 y 0, at x=2 y 3, so (1,0) wins. Only a strictly lower y replaces the best, which
			// keeps the leftmost spot.
			for (int x = 0; x + region.Width <= heightMap_.Length; x++) {
				int y = 0;
				for (int i = x; i < x + region.Width; i++) {
					y = Math.Max (y, heightMap_[i]);
				}
				if (y < bestY && y + region.Height <= image_.GetHeight ()) {
					bestY = y;
					region.X = x;
					region.Y = y;
				}
			}
			return bestY != int.MaxValue;
		}

		private bool IsFree (AtlasRegion region) {
			if (region.X < 0 || region.Y < 0 || region.X + region.Width > image_.GetWidth () || region.Y + region.Height > image_.GetHeight ()) {
				return false;
			}
			return !regions_.Values.Any (r => r.Valid && r.Image != region.Image
				&& r.X < region.X + region.Width && region.X < r.X + r.Width && r.Y < region.Y + region.Height && region.Y < r.Y + r.Height);
		}

		private void Occupy (AtlasRegion region) {
			for (int i = region.X; i < region.X + region.Width; i++) {
				heightMap_[i] = Math.Max (heightMap_[i], region.Y + region.Height);
			}
		}

		// allはアトラス全体の画素
		private void HandBack (AtlasRegion region, Color32[] all) {
			if (region.Valid && region.Image.image_ == null) {
				region.Image.image_ = NewTexture (region.Width, region.Height, GetPixels (all, region));
			}
			RemoveAtlas (region.Image);
		}

		private Color32[] GetPixels (Color32[] all, AtlasRegion region) {
			var result = new Color32[region.Width * region.Height];
			for (int j = 0; j < region.Height; j++) {
				// Row j starts at (Y + j) * atlas width + X; for example, a region at (10, 2) in a
				// 512-wide atlas starts at index 1034.
				Array.Copy (all, (region.Y + j) * image_.GetWidth () + region.X, result, j * region.Width, region.Width);
			}
			return result;
		}

		private static Texture2D NewTexture (int width, int height, Color32[] pixels) {
			var texture = new Texture2D (width, height, TextureFormat.ARGB32, false);
			texture.SetPixels32 (0, 0, width, height, pixels);
			texture.Apply ();
			return texture;
		}

		private static Dictionary<string, int[]> ParseHint (string hint) {
			var result = new Dictionary<string, int[]> ();
			foreach (var line in hint.Split ('\n')) {
				var items = line.Trim ().Split (',');
				// Lines without exactly five comma fields, such as empty ones, are skipped. A
				// later line for the same name wins, and a field that is not a number throws
				// FormatException.
				if (items.Length == 5) {
					result[items[0]] = items.Skip (1).Select (int.Parse).ToArray ();
				}
			}
			return result;
		}
	}
}
