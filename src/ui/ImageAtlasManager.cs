/*
 * Keeps a single shared list of image atlases, indexed by integer id, and routes images into and
 * out of them. Atlas creation, disposal, compaction and moving images in or out of atlases are
 * queued through the current app's RunOnUiThread. Bulk packing and loading set LockApply while
 * they work, then call Apply on each atlas flagged reservedApply_. SavePng writes each atlas's
 * pixels, hint text and diagnostic lists under the documents "atlas/" folder.
 */
using System;
using System.Collections.Generic;
using System.Text;

using bririlin.unity.io;

namespace bririlin.unity.ui {
	/**
	 * ImageAtlasManager
	 */
	public class ImageAtlasManager : IDisposable {

		/// <summary>
		/// Created on the first GetInstance call and reused after that.
		/// </summary>
		private static ImageAtlasManager instance_;

		/// <summary>
		/// Slot index is the atlas id; a slot may be null, either as padding added by
		/// CreateImageAtlas or after disposal.
		/// </summary>
		private List<ImageAtlas> imageAtlas_ = new List<ImageAtlas>();

		/// <summary>
		/// When false, CreateImageAtlas, Compaction, the public ImageToAtlas overloads and
		/// LoadImageImageAtlas return at once without doing anything.
		/// </summary>
		internal bool enable_ = true;

		private ImageAtlasManager() {}

		public static ImageAtlasManager GetInstance () {
			if(instance_ == null) {
				instance_ = new ImageAtlasManager();
			}
			return instance_;
		}

		public void Dispose () {
			IApplication.GetCurrentApp().RunOnUiThread(() => {
				// Nulls each slot but keeps the list length, so later ids still refer to the same
				// positions.
				for(int i = imageAtlas_.Count-1; i >= 0; i--) {
					if(imageAtlas_[i] != null) {
						imageAtlas_[i].Dispose();
					}
					imageAtlas_[i] = null;
				}
			}, true);
		}
		public void Dispose (int id) {
			IApplication.GetCurrentApp().RunOnUiThread(() => {
				// Ids outside the list are ignored.
				if(id < 0 || id >= imageAtlas_.Count) {
					return;
				}
				if(imageAtlas_[id] != null) {
					imageAtlas_[id].Dispose();
					imageAtlas_[id] = null;
				}
			}, true);
		}

		public void CreateImageAtlas (int id, int width=512, int height=512, Image.Format format=Image.Format.ARGB32, Image.Filter filterMode=Image.Filter.Default) {
			if(!enable_) {
				return;
			}
			// The list is padded before the queued work runs, so imageAtlas_[id] can be indexed
			// inside the lambda.
			while(id >= imageAtlas_.Count) {
				imageAtlas_.Add(null);
			}
			IApplication.GetCurrentApp().RunOnUiThread(() => {
				if(format == Image.Format.Default) {
					format = Image.Format.ARGB32;
				}
				if(filterMode == Image.Filter.Default) {
					filterMode = Image.DEFAULT_FILTER;
				}
				// A Load-type atlas is always replaced. Any other atlas first moves its images
				// out, then is kept and reset only on an exact match. For example, an existing
				// 512x512 ARGB32 atlas asked for 512x512 ARGB32 is reset with the new filter,
				// while a 1024x1024 request disposes it and builds a new one.
				if(imageAtlas_[id] != null) {
					if(imageAtlas_[id].type_ == ImageAtlas.Types.Load) {
						imageAtlas_[id].Dispose();
						imageAtlas_[id] = null;
					} else {
						Image image = imageAtlas_[id].GetImage();
						imageAtlas_[id].AtlasToImages();
						if(image.GetWidth() == width && image.GetHeight() == height && image.format_ == format) {
							imageAtlas_[id].Reset();
							image.SetFilterMode(filterMode);
						} else {
							imageAtlas_[id].Dispose();
							imageAtlas_[id] = null;
						}
					}
				}
				if(imageAtlas_[id] == null) {
					imageAtlas_[id] = ImageAtlas.CreateImageAtlas(id, width, height, format, filterMode);
				}
			}, true);
		}

		public void Compaction (int id=-1) {
			if(!enable_) {
				return;
			}
			IApplication.GetCurrentApp().RunOnUiThread(() => {
				// -1 compacts every non-null atlas; any other id must already be a valid index.
				if(id == -1) {
					for(int i = 0; i < imageAtlas_.Count; i++) {
						if(imageAtlas_[i] != null) {
							imageAtlas_[i].Compaction();
						}
					}
				} else {
					if(imageAtlas_[id] != null) {
						imageAtlas_[id].Compaction();
					}
				}
			}, true);
		}

		public int GetAtlasCount () {
			return imageAtlas_.Count;
		}
		public ImageAtlas GetAtlas (int id) {
			return imageAtlas_[id];
		}

		internal Image.Result ImageToAtlas (int id, Image image) {
			return (Image.Result)IApplication.GetCurrentApp().RunOnUiThread(
				() => {
					try {
						// A missing slot gets a default 512x512 atlas. A region flagged Hint
						// counts as OK even if it is not valid; a null region or any exception
						// gives NG.
						if(id >= imageAtlas_.Count || imageAtlas_[id] == null) {
							CreateImageAtlas(id);
						}
						ImageAtlas.AtlasRegion region = imageAtlas_[id].ImageToAtlas(image);
						if(region == null) {
							return Image.Result.NG;
						}
						if(region.Hint) {
							return Image.Result.OK;
						} else if(!region.IsValid()) {
							return Image.Result.Invalid;
						}
						return Image.Result.OK;
					} catch(Exception e) {
						if(bririlin.common.cfg.Config.PRINT) {
							bririlin.unity.util.Log.Info(e);
						}
						return Image.Result.NG;
					}
				}, true);
		}

		internal void AtlasToImage (Image image) {
			IApplication.GetCurrentApp().RunOnUiThread(() => {
				if(image.atlasRegion_ != null) {
					// An image without its own image_ data has its pixels copied back out of the
					// atlas; otherwise its region is only removed.
					if(image.image_ == null) {
						image.atlasRegion_.Atlas.AtlasToImage(image);
					} else {
						image.atlasRegion_.Atlas.RemoveAtlas(image);
					}
				}
			}, true);
		}

		internal void RemoveAtlas (Image image) {
			IApplication.GetCurrentApp().RunOnUiThread(() => {
				if(image.atlasRegion_ != null) {
					image.atlasRegion_.Atlas.RemoveAtlas(image);
				}
			}, true);
		}

		public void SetEnable (bool enable) {
			enable_ = enable;
		}

		/// <summary>
		/// atlasファイルの保存を行う
		/// </summary>
		public void SavePng () {
			// The atlas folder is deleted and written again before any atlas is saved, so only
			// files from this save remain.
			Storage.Delete(StorageType.TYPE_01_DOCUMENTS, "atlas/");
			Storage.Write(StorageType.TYPE_01_DOCUMENTS, false, "atlas/", null);
			foreach(ImageAtlas atlas in imageAtlas_) {
				if(atlas != null && atlas.regions_.Count > 0) {
					SavePng(atlas);
				}
			}
		}
		public void SavePng (int id) {
			Storage.Delete(StorageType.TYPE_01_DOCUMENTS, "atlas/");
			Storage.Write(StorageType.TYPE_01_DOCUMENTS, false, "atlas/", null);
			// The folder has already been cleared even when the id is out of range.
			if(id >= imageAtlas_.Count) {
				return;
			}
			ImageAtlas atlas = imageAtlas_[id];
			if(atlas != null && atlas.regions_.Count > 0) {
				SavePng(atlas);
			}
		}
		private void SavePng (ImageAtlas atlas) {
			// Files are named after the atlas image: the PNG from GetPng(true), a _check PNG from
			// GetPng(false), and the hint text.
			string folder = "atlas/"+atlas.GetImage().GetName();
			Storage.Write(StorageType.TYPE_01_DOCUMENTS, false, folder+".png", atlas.GetPng(true));
			Storage.Write(StorageType.TYPE_01_DOCUMENTS, false, folder+"_check.png", atlas.GetPng(false));
			Storage.Write(StorageType.TYPE_01_DOCUMENTS, false, folder+".txt", Encoding.UTF8.GetBytes(atlas.GetHint()));
			{ // Hintで無効なイメージを追加する
				string over = "";
				foreach(ImageAtlas.AtlasRegion region in atlas.regions_.Values) {
					if(region != null && !region.Valid) {
						if(over.Length > 0) {
							over += "\n";
						}
						over += region.Image.GetFullName();
					}
				}
				if(over.Length > 0) {
					Storage.Write(StorageType.TYPE_01_DOCUMENTS, false, folder+"_over.txt", Encoding.UTF8.GetBytes(over));
				}
			}
			{ // サイズとファイル名が一致するものを列挙する
				// Key is full name, width and height; a name is listed only on its second
				// occurrence. For example, a.png at 32x32 three times gives one line "a.png
				// (32x32)".
				Dictionary<string,int> counts = new Dictionary<string,int>();
				string duplicates = "";
				foreach(ImageAtlas.AtlasRegion region in atlas.regions_.Values) {
					if(region.Image.GetFullName() != null && region.Image.GetFullName().Length > 0) {
						string key = region.Image.GetFullName()+","+region.Width+","+region.Height;
						if(counts.ContainsKey(key)) {
							if(counts[key] == 1) {
								duplicates += region.Image.GetFullName()+" ("+region.Width+"x"+region.Height+")\n";
							}
							counts[key]++;
						} else {
							counts[key] = 1;
						}
					}
				}
				if(duplicates.Length > 0) {
					Storage.Write(StorageType.TYPE_01_DOCUMENTS, false, folder+"_重複.txt", Encoding.UTF8.GetBytes(duplicates));
				}
			}
		}

		/// <summary>
		/// ビットマップファイルをアトラスに書き込む
		/// </summary>
		public void ImageToAtlas (int id, int size, Image[] images, string hint=null) {
			ImageToAtlas(id, 1, size, images, hint);
		}
		public void ImageToAtlas (int id, int max, int size, Image[] images, string hint=null) {
			if(!enable_) {
				return;
			}
			LockApply = true;
			try {
				// Atlases id through end (max atlases in all) may be filled; the single-size
				// overload passes max 1.
				int end = id+max-1;
				CheckAtlas(id, size);
				if(hint != null) {
					GetAtlas(id).SetHint(hint);
				}
				List<Image> overImages = new List<Image>();
				foreach(Image image in ImageAtlas.SortForAtlas(images)) {
					if(image != null && (image.SetImageAtlasId(id) == Image.Result.Over)) {
						overImages.Add(image);
					}
				}
				// Each atlas gets one retry pass after RaiseHeightMap. If images are still over,
				// the next id is prepared and gets a plain pass (step 0), then a raised pass.
				// Images still over once id passes end stay unplaced.
				int step = 1;
				while(overImages.Count > 0) {
					if(step == 1) {
						GetAtlas(id).RaiseHeightMap();
					}
					List<Image> newImages = overImages;
					overImages = new List<Image>();
					foreach(Image image in newImages) {
						if(image.SetImageAtlasId(id) == Image.Result.Over) {
							overImages.Add(image);
						}
					}
					if(overImages.Count <= 0) {
						break;
					}
					if(step == 0) {
						step = 1;
					} else if(step == 1) {	// 次のアトラスの用意をする
						id++;
						if(id > end) {
							break;
						}
						CheckAtlas(id, size);
						step = 0;
					}
				}
			} finally {
				// Runs even if packing throws, so LockApply is always cleared and any atlas with
				// reservedApply_ set is applied once here.
				LockApply = false;
				for(int i = 0; i < imageAtlas_.Count; i++) {
					if(imageAtlas_[i] != null && imageAtlas_[i].reservedApply_) {
						imageAtlas_[i].Apply();
					}
				}
			}
		}
		internal bool LockApply {get; set;}

		internal bool loadAtlas_;
		internal bool isAtlasLoading_;
		public void LoadImageAtlas (int id, Image image, string hint, string[] excludeFiles=null) {
			if(!enable_) {
				return;
			}
			LockApply = true;
			isAtlasLoading_ = true;
			try {
				// サイズ調整を行う
				int size = image.GetWidth() >= image.GetHeight() ? image.GetWidth() : image.GetHeight();
				size = Image.GetPowerOf2Value(size);
				CheckAtlas(id, size);
				ImageAtlas atlas = GetAtlas(id);
				if(atlas == null) {
					return;
				}
				atlas.Load(image, hint, excludeFiles);
				// Set only when Load returns without throwing; isAtlasLoading_ is true only for
				// the duration of this call.
				loadAtlas_ = true;
			} finally {
				isAtlasLoading_ = false;
				LockApply = false;
				for(int i = 0; i < imageAtlas_.Count; i++) {
					if(imageAtlas_[i] != null && imageAtlas_[i].reservedApply_) {
						imageAtlas_[i].Apply();
					}
				}
			}
		}

		internal Image LoadImageFromAtlas (string file, byte[] data) {
			foreach(ImageAtlas atlas in imageAtlas_) {
				// Atlases are searched in id order, skipping Local ones; the first non-null image
				// found is returned.
				if(atlas != null && atlas.type_ != ImageAtlas.Types.Local) {
					Image image = atlas.LoadImageFromAtlas(file, data);
					if(image != null) {
						return image;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// 使用するアトラスを調整する
		/// </summary>
		private void CheckAtlas (int id, int size) {
			bool create = false;
			// An atlas is rebuilt when its slot is missing, or when size is positive and the atlas
			// is not size x size. With size 0 an existing atlas is kept at any size, and a missing
			// one is created at 512.
			if(id >= imageAtlas_.Count || imageAtlas_[id] == null) {
				create = true;
			} else if(size > 0) {
				Image image = imageAtlas_[id].GetImage();
				if(image.GetWidth() != size || image.GetHeight() != size) {
					create = true;
				}
			}
			if(create) {
				if(size <= 0) {
					size = 512;
				}
				CreateImageAtlas(id, size, size);
			}
		}
	}
}
