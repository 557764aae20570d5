/*
 * Drives the shared ImageAtlasManager through creating, packing, unpacking, compacting, saving and
 * loading image atlases. Host.NewImage makes named images filled with one red shade, and Shade
 * reads it back to tell whether pixels survived a move into or out of an atlas. Packing runs row
 * by row, and GetHint reports each placed image as "name,x,y,w,h". A hint string can fix where
 * images go, and images that get no room keep their own pixels. Calls from another thread wait
 * until the UI loop runs.
 */
using System.IO;
using System.Linq;
using System.Threading;
using bririlin.unity.ui;
using UnityEngine;
using Xunit;

namespace bririlin.tests {
	public class ImageAtlasTest : Host {
		/// <summary>
		/// One manager instance is shared by every test in the class.
		/// </summary>
		ImageAtlasManager manager_ = ImageAtlasManager.GetInstance ();

		/// <summary>
		/// Reads the red channel of the first pixel, which is the fill shade given to
		/// Host.NewImage.
		/// </summary>
		static byte Shade (Image image) {
			return image.image_.GetPixels32 ()[0].r;
		}

		[Fact]
		public void CreateGetDisposeAndDisable () {
			manager_.CreateImageAtlas (1, 64, 32);
			// Without a size, the atlas gets a width of 512, as checked below.
			manager_.CreateImageAtlas (2);
			// After creating id 2 the manager reports at least 3 atlases.
			Assert.True (manager_.GetAtlasCount () >= 3);
			Assert.Equal (32, manager_.GetAtlas (1).GetImage ().GetHeight ());
			Assert.Equal (512, manager_.GetAtlas (2).GetImage ().GetWidth ());
			manager_.Dispose (1);
			Assert.Null (manager_.GetAtlas (1));
			Assert.NotNull (manager_.GetAtlas (2));
			// Dispose with no id removes every atlas.
			manager_.Dispose ();
			Assert.Null (manager_.GetAtlas (2));

			// While disabled, CreateImageAtlas and LoadImageAtlas leave atlas 0 unset.
			manager_.SetEnable (false);
			var image = Host.NewImage ("a.png", 8, 8);
			manager_.CreateImageAtlas (0);
			manager_.LoadImageAtlas (0, image, "a.png,0,0,8,8");
			Assert.Null (manager_.GetAtlas (0));
			manager_.SetEnable (true);
			manager_.CreateImageAtlas (0);
			// Atlas 0 exists now, but while disabled SetImageAtlasId reports NG and ImageToAtlas
			// places nothing.
			manager_.SetEnable (false);
			Assert.Equal (Image.Result.NG, image.SetImageAtlasId (0));
			manager_.ImageToAtlas (9, 64, new Image[] { image }, "a.png,0,0,8,8");
			Assert.Empty (manager_.GetAtlas (0).regions_);
		}

		[Fact]
		public void PackOverflowsIntoNextAtlases () {
			// Nine 32x32 images, each filled with shade 10 + i.
			var images = Enumerable.Range (0, 9).Select (i => Host.NewImage ("i" + i + ".png", 32, 32, (byte)(10 + i))).ToArray ();
			// Two 64x64 atlases starting at id 0 each hold four 32x32 images, packed left to right
			// and then top to bottom, so images 0 to 3 go into atlas 0, images 4 to 7 go into
			// atlas 1, and image 8 has no room.
			manager_.ImageToAtlas (0, 2, 64, images);
			Assert.Equal ("i0.png,0,0,32,32\ni1.png,32,0,32,32\ni2.png,0,32,32,32\ni3.png,32,32,32,32", manager_.GetAtlas (0).GetHint ());
			Assert.Equal (4, manager_.GetAtlas (1).regions_.Count);
			// A packed image gives up its own pixels, while the unplaced ninth image keeps them
			// (shade 18).
			Assert.Null (images[1].image_);
			Assert.Null (images[8].atlasRegion_);
			Assert.Equal (18, Shade (images[8]));
			// AtlasToImage copies the pixels back out (shade 11) and frees that region, leaving 3
			// in atlas 0.
			manager_.AtlasToImage (images[1]);
			Assert.Equal (11, Shade (images[1]));
			Assert.Equal (3, manager_.GetAtlas (0).regions_.Count);
		}

		[Fact]
		public void RemovedRoomReusedAndCompaction () {
			var images = Enumerable.Range (0, 4).Select (i => Host.NewImage ("i" + i + ".png", 32, 32, (byte)(10 + i))).ToArray ();
			manager_.ImageToAtlas (0, 64, images);
			// Removing image 3 frees the bottom-right 32x32 slot, and the next image packed into
			// atlas 0 fills exactly that slot.
			manager_.RemoveAtlas (images[3]);
			var extra = Host.NewImage ("e.png", 32, 32, 20);
			manager_.ImageToAtlas (0, 64, new Image[] { extra });
			Assert.Equal (extra, manager_.GetAtlas (0).regions_.Values.Single (r => r.X == 32 && r.Y == 32).Image);

			manager_.AtlasToImage (images[0]);
			// After image 0 leaves, Compaction repacks the remaining three images in order from
			// the top-left, and the pixels of the moved image still read back correctly.
			manager_.Compaction (0);
			Assert.Equal ("i1.png,0,0,32,32\ni2.png,32,0,32,32\ne.png,0,32,32,32", manager_.GetAtlas (0).GetHint ());
			manager_.AtlasToImage (extra);
			Assert.Equal (20, Shade (extra));
		}

		[Fact]
		public void SavePngWritesAtlasFiles () {
			// Two images share the name "dup.png", and the hint puts over.png at x=60 with width
			// 16, which runs past the 64-pixel edge.
			var images = new Image[] { Host.NewImage ("dup.png", 16, 16), Host.NewImage ("dup.png", 16, 16), Host.NewImage ("over.png", 16, 16) };
			manager_.ImageToAtlas (0, 64, images, "over.png,60,0,16,16");
			manager_.ImageToAtlas (1, 32, new Image[] { Host.NewImage ("b.png", 8, 8) });
			manager_.SavePng ();
			var folder = Application.persistentDataPath + "/atlas/atlas";
			// SavePng writes the hint file, a file naming the image that does not fit, a file
			// listing duplicated names as "name (WxH)" and a check image for each atlas.
			Assert.Equal (manager_.GetAtlas (0).GetHint (), File.ReadAllText (folder + "0.txt"));
			Assert.Equal ("over.png", File.ReadAllText (folder + "0_over.txt"));
			Assert.Equal ("dup.png (16x16)\n", File.ReadAllText (folder + "0_重複.txt"));
			var check = new Texture2D (2, 2, TextureFormat.ARGB32, false);
			check.LoadImage (File.ReadAllBytes (folder + "0_check.png"));
			Assert.Equal (64, check.width);
			// In the check image the first pixel is covered, but the last pixel of the same row is
			// still transparent.
			Assert.NotEqual (0, check.GetPixels32 ()[0].a);
			Assert.Equal (0, check.GetPixels32 ()[63].a);
			Assert.True (File.Exists (folder + "1.png"));

			// Saving only atlas 1 leaves no 0.png in the folder.
			manager_.SavePng (1);
			Assert.False (File.Exists (folder + "0.png"));
			Assert.True (File.Exists (folder + "1.png"));
		}

		[Fact]
		public void HintPlacesImages () {
			var images = new Image[] { Host.NewImage ("a.png", 16, 16), Host.NewImage ("wide.png", 48, 8), Host.NewImage ("size.png", 8, 8), Host.NewImage ("overlap.png", 8, 8) };
			// size.png's hint gives 8x4 for an 8x8 image, and overlap.png's hint overlaps a.png
			// (40..56 x 20..36). wide.png has no hint and is packed below a.png at y=36.
			manager_.ImageToAtlas (0, 64, images, "a.png,40,20,16,16\nsize.png,0,0,8,4\noverlap.png,44,24,8,8");
			Assert.Equal ("a.png,40,20,16,16\nwide.png,0,36,48,8", manager_.GetAtlas (0).GetHint ());
			// size.png gets a region flagged as hinted, yet GetHint leaves it out, and overlap.png
			// is not placed.
			Assert.True (images[2].atlasRegion_.Hint);
			Assert.NotNull (images[3].image_);
		}

		[Fact]
		public void LoadedAtlasServesImages () {
			var images = new Image[] { Host.NewImage ("a.png", 16, 16, 10), Host.NewImage ("b.png", 8, 8, 20), Host.NewImage ("ex.png", 8, 8, 30) };
			manager_.ImageToAtlas (0, 64, images);
			var png = manager_.GetAtlas (0).GetPng (true);
			var hint = manager_.GetAtlas (0).GetHint ();
			manager_.Dispose ();

			// The atlas is rebuilt from its PNG and hint, with "ex.png" listed to be skipped.
			manager_.LoadImageAtlas (0, Image.CreateImage ("atlas0.png", png), hint, new string[] { "ex.png" });
			var loaded = Host.NewImage ("a.png", 16, 16, 10);
			// A new image whose name and size match a hint entry is bound to the loaded atlas as
			// soon as it is created.
			Assert.Same (manager_.GetAtlas (0), loaded.atlasRegion_.Atlas);
			manager_.AtlasToImage (loaded);
			Assert.Equal (10, Shade (loaded));
			Assert.Equal (30, Shade (Host.NewImage ("ex.png", 8, 8, 30)));
			// A name match with a different size gets no region, while the matching 8x8 size does.
			Assert.Null (Host.NewImage ("b.png", 4, 4, 20).atlasRegion_);
			Assert.NotNull (Host.NewImage ("b.png", 8, 8, 20).atlasRegion_);
		}

		[Fact]
		public void RecreatingAtlasHandsImagesBack () {
			var image = Host.NewImage ("a.png", 8, 8, 50);
			manager_.ImageToAtlas (0, 64, new Image[] { image });
			var atlas = manager_.GetAtlas (0);
			// Recreating the atlas at the same size keeps the same object but empties it and hands
			// each image its pixels back.
			manager_.CreateImageAtlas (0, 64, 64);
			Assert.Same (atlas, manager_.GetAtlas (0));
			Assert.Empty (atlas.regions_);
			Assert.Equal (50, Shade (image));

			image.SetImageAtlasId (0);
			// After the image is bound to id 0 again, a new size replaces the atlas object and the
			// image still keeps its pixels.
			manager_.CreateImageAtlas (0, 128, 128);
			Assert.NotSame (atlas, manager_.GetAtlas (0));
			Assert.Equal (50, Shade (image));

			manager_.LoadImageAtlas (0, Host.NewImage ("atlas0.png", 128, 128), "x.png,0,0,8,8");
			atlas = manager_.GetAtlas (0);
			// An atlas built by LoadImageAtlas is replaced even at the same size.
			manager_.CreateImageAtlas (0, 128, 128);
			Assert.NotSame (atlas, manager_.GetAtlas (0));
		}

		[Fact]
		public void OtherThreadCallRunsOnUiThread () {
			// A call from a worker thread waits until the UI thread runs, so the atlas stays
			// missing until app_.Update is pumped.
			var thread = new Thread (() => manager_.CreateImageAtlas (0, 32, 32));
			thread.Start ();
			Thread.Sleep (200);
			Assert.True (thread.IsAlive);
			Assert.Null (manager_.GetAtlas (0));
			while (thread.IsAlive) {
				app_.Update ();
			}
			Assert.Equal (32, manager_.GetAtlas (0).GetImage ().GetWidth ());
		}
	}
}
