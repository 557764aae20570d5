/*
 * Checks RecordStore: numbered records in numbered stores, optional subfolders and keys, integrity
 * checks, preference storage, read-only resources, backups, debug test data and listeners. Records
 * are reached either through an opened store or through static calls that take a store number and
 * a record id. In file mode each record becomes a file under persistentDataPath, named from its
 * store and record numbers. The tests check counts, sizes and file presence after each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using bririlin.common.cfg;
using bririlin.unity.io;
using bririlin.unity.native;
using bririlin.unity.util;
using UnityEngine;
using Xunit;

namespace bririlin.tests {
	public class RecordStoreTest : Host {
		[Fact]
		public void AddWriteAndReadRecords () {
			var rs = RecordStore.OpenRecordStore (0);
			// Each AddRecord returns the next free id, starting at 0.
			Assert.Equal (0, rs.AddRecord (new byte[] { 1, 2, 3 }));
			Assert.Equal (1, rs.AddRecord (new byte[] { 4 }));
			rs.WriteRecord (0, new byte[] { 9 });
			Assert.Equal (new byte[] { 9 }, rs.ReadRecord (0));
			Assert.Equal (new byte[] { 4 }, RecordStore.ReadRecord (0, 1));
			RecordStore.WriteRecord (2, 7, new byte[] { 7, 7 });
			Assert.Equal (new byte[] { 7, 7 }, RecordStore.ReadRecord (2, 7));
			// Record 7 of store 2 is stored as the file "2007".
			Assert.True (File.Exists (Application.persistentDataPath + "/2007"));

			var key = new byte[] { 3, 1, 4 };
			// A store opened with a subfolder and key reads back its data when opened again with
			// the same folder and key.
			RecordStore.OpenRecordStore (3, "sub", key).AddRecord (new byte[] { 5, 6 });
			Assert.Equal (new byte[] { 5, 6 }, RecordStore.OpenRecordStore (3, "sub", key).ReadRecord (0));
			Assert.True (File.Exists (Application.persistentDataPath + "/sub/3000"));
		}

		[Fact]
		public void AlteredRecordOrOtherKeyThrows () {
			var rs = RecordStore.OpenRecordStore (0, null, new byte[] { 1 });
			rs.AddRecord (Encoding.UTF8.GetBytes ("save data"));
			// Reading with a different key or with no key throws IllegalFileException.
			Assert.Throws<IllegalFileException> (() => RecordStore.OpenRecordStore (0, null, new byte[] { 2 }).ReadRecord (0));
			Assert.Throws<IllegalFileException> (() => RecordStore.ReadRecord (0, 0));
			var path = Application.persistentDataPath + "/0000";
			var data = File.ReadAllBytes (path);
			// Flipping one bit inside the stored file must also be caught when the record is read.
			data[10] ^= 1;
			File.WriteAllBytes (path, data);
			Assert.Throws<IllegalFileException> (() => rs.ReadRecord (0));
		}

		[Fact]
		public void CountExistSizeAndRemove () {
			var rs = RecordStore.OpenRecordStore (1);
			rs.AddRecord (new byte[] { 1, 2 });
			rs.AddRecord (3);
			RecordStore.WriteRecord (1, 5, new byte[] { 1 });
			RecordStore.WriteRecord (2, 9, new byte[] { 1 });
			// The count is the highest id plus one: ids 0 to 5 give 6, even though ids 2 to 4 do
			// not exist.
			Assert.Equal (6, rs.GetNumRecords ());
			Assert.True (rs.ExistRecord (1));
			Assert.False (rs.ExistRecord (2));
			// A 2-byte record reports size 10, so the stored size is 8 bytes more than the data.
			Assert.Equal (10, rs.GetRecordSize (0));
			Assert.Equal (-1, rs.GetRecordSize (2));
			Assert.Empty (rs.ReadRecord (1));
			rs.RemoveLastRecord ();
			// Removing the last record also trims the missing ids below it, leaving ids 0 and 1.
			Assert.Equal (2, rs.GetNumRecords ());
			rs.RemoveAllRecord ();
			Assert.Equal (0, rs.GetNumRecords ());
			// Clearing store 1 leaves store 2 untouched.
			Assert.Equal (new byte[] { 1 }, RecordStore.ReadRecord (2, 9));
		}

		[Fact]
		public void PreferenceModeAndMoves () {
			// With the default APPLI_TYPE, preference mode still writes files.
			RecordStore.SetPreferenceMode (true);
			RecordStore.OpenRecordStore (0).AddRecord (new byte[] { 1 });
			Assert.True (File.Exists (Application.persistentDataPath + "/0000"));

			Config.APPLI_TYPE = 2;
			RecordStore.SetPreferenceMode (true);
			// Once APPLI_TYPE is 2, FileToPreferences moves the existing file into preferences,
			// and new records go there too, so no files are left.
			RecordStore.FileToPreferences ();
			Assert.False (File.Exists (Application.persistentDataPath + "/0000"));
			var rs = RecordStore.OpenRecordStore (0);
			rs.AddRecord (new byte[] { 2 });
			Assert.Equal (2, rs.GetNumRecords ());
			Assert.Equal (new byte[] { 1 }, rs.ReadRecord (0));
			// A 1-byte record reports 9, the same 8-byte overhead as in file mode.
			Assert.Equal (9, rs.GetRecordSize (1));
			Assert.Empty (Directory.GetFiles (Application.persistentDataPath));
			RecordStore.OpenRecordStore (1).RemoveAllRecord ();
			Assert.Equal (2, rs.GetNumRecords ());

			RecordStore.SetPreferenceMode (false);
			// Moving back to files empties every preference key.
			RecordStore.PreferencesToFile ();
			Assert.Empty (BririlinPlugin.GetPreferenceKeys ());
			Assert.Equal (new byte[] { 2 }, RecordStore.ReadRecord (0, 1));
		}

		[Fact]
		public void ResourceViewIsReadOnly () {
			File.WriteAllBytes (Application.streamingAssetsPath + "/stage.dat", new byte[] { 4, 2 });
			// "title" is the first resource name, so "stage" gets number 1, read from stage.dat in
			// streamingAssetsPath.
			RecordStore.SetResourceFiles (new string[] { "title" });
			Assert.Equal (1, RecordStore.CreateResource ("stage"));
			RecordStore.RegistResource (3, "map.dat");
			Assert.Equal ("map.dat", RecordStore.GetResourceFile (3));
			Assert.Null (RecordStore.GetResourceFile (4));
			var rs = RecordStore.OpenRecordStore (1);
			Assert.Equal (new byte[] { 4, 2 }, rs.ReadRecord (1));
			// Resource stores refuse changes: AddRecord returns -1, while writes and removals
			// leave the data and the save folder unchanged.
			Assert.Equal (-1, rs.AddRecord (new byte[] { 1 }));
			rs.WriteRecord (1, new byte[] { 9 });
			rs.RemoveAllRecord ();
			Assert.Equal (new byte[] { 4, 2 }, rs.ReadRecord (1));
			Assert.Empty (Directory.GetFiles (Application.persistentDataPath));
		}

		[Theory]
		[InlineData (true)]
		[InlineData (false)]
		public void BackupAndRestore (bool compress) {
			var rs = RecordStore.OpenRecordStore (0);
			rs.AddRecord (new byte[] { 1 });
			rs.AddRecord (new byte[] { 2, 2 });
			rs.AddRecord (new byte[] { 3 });
			var backup = RecordStore.ReadAllRecords (new int[] { 1 }, compress);
			// The first backup byte is 1 when compressed and 0 when not.
			Assert.Equal (compress ? 1 : 0, backup[0]);
			rs.RemoveAllRecord ();
			RecordStore.WriteAllRecords (backup);
			Assert.Equal (3, rs.GetNumRecords ());
			Assert.Equal (new byte[] { 1 }, rs.ReadRecord (0));
			// Record 1, the one listed in the array, comes back empty, while records 0 and 2 keep
			// their data and the count stays 3.
			Assert.Empty (rs.ReadRecord (1));
			Assert.Equal (new byte[] { 3 }, rs.ReadRecord (2));
		}

		[Fact]
		public void DebugTestDataAskedOnce () {
			var rs = RecordStore.OpenRecordStore (0);
			rs.AddRecord (new byte[] { 8 });
			var record = File.ReadAllBytes (Application.persistentDataPath + "/0000");
			rs.RemoveAllRecord ();
			var stm = new MemoryStream ();
			// The test data holds "TEST", a count of 1, then a name "0000" and the bytes of that
			// record file.
			stm.Write (Encoding.ASCII.GetBytes ("TEST"));
			StreamUtil.WriteInt (stm, 1);
			StreamUtil.Write (stm, Encoding.UTF8.GetBytes ("0000"), true);
			StreamUtil.Write (stm, record, true);
			File.WriteAllBytes (Application.streamingAssetsPath + "/save.bin", stm.ToArray ());

			Config.DEBUG = true;
			// In DEBUG mode console answers are read from this input, and opening store 0 loads
			// the test record.
			Console.SetIn (new StringReader ("y\ny\n"));
			Assert.Equal (new byte[] { 8 }, RecordStore.OpenRecordStore (0).ReadRecord (0));
			rs.RemoveAllRecord ();
			// After the record is removed, opening the store again does not bring the test data
			// back.
			Assert.Equal (0, RecordStore.OpenRecordStore (0).GetNumRecords ());
		}

		class Listener : RecordStoreListener {
			public List<string> events_ = new List<string> ();
			public void RecordAdded (RecordStore recordStore, int recordId) { events_.Add ("added " + recordId); }
			public void RecordChanged (RecordStore recordStore, int recordId) { events_.Add ("changed " + recordId); }
			public void RecordDeleted (RecordStore recordStore, int recordId) { events_.Add ("deleted " + recordId); }
		}

		[Fact]
		public void ListenerHearsChanges () {
			var listener = new Listener ();
			RecordStore.SetListener (listener);
			var rs = RecordStore.OpenRecordStore (0);
			rs.AddRecord (new byte[] { 1 });
			rs.AddRecord (0);
			rs.RemoveLastRecord ();
			rs.RemoveAllRecord ();
			// AddRecord(0) on an existing record 0 reports a change before adding id 1, and
			// removals report each deleted id from the last one down.
			Assert.Equal (new string[] { "added 0", "changed 0", "added 1", "deleted 1", "deleted 0" }, listener.events_);
		}
	}
}
