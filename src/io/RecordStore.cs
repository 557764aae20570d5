/*
 * Stores numbered records as separate entries in a documents Storage, or as platform preference
 * entries when preference mode is on. Each entry is named by the store id followed by a
 * three-digit record id. Writes put a CRC64 of the payload in front of it and encode the whole
 * buffer with Encrypter, using the store's own key when one is given; reads reverse those steps
 * and throw on a checksum mismatch. When a resource table is set, store 1 is served from that
 * table instead: its writes and deletes return early, and its reads return the resource files as
 * they are. Static helpers move records between files and preferences and pack store 0 into one
 * flagged blob. Setup must run before any store is built, because every constructor copies the
 * shared root storage.
 */
using System;
using System.IO;
using bririlin.unity.native;
using bririlin.unity.ui;
using bririlin.unity.util;
using bririlin.common.cfg;
using UnityEngine;
using Unity = UnityEngine;
using System.Collections.Generic;
using System.Linq;
using java.lang;
using java.io;
using bririlin.unity.io;

namespace bririlin.unity.io {
	public class RecordStore : IDisposable {
		private const int ADDR_EXIST_FLAG = -4;
		private const int ADDR_NUM_RECORDS = -8;
		private const int RSTORE_MAX = 5;
		private const int RINFO_SIZE = 25;
		
		private const int RSINFO_SIZE = 8;
		
		/// <summary>
		/// Length of the CRC64 header in front of every stored payload; ReadRecord strips the same
		/// number of bytes.
		/// </summary>
		private const int CRC_SIZE = 8;

		private static RecordStore[] recordStores_;
		/// <summary>
		/// Shared by every store instance and notified after adds, writes and deletes.
		/// </summary>
		private static RecordStoreListener listener_;
		private int rsId_;
		
		/// <summary>
		/// When this is non-null, store 1 maps record ids to entries of this table of resource file
		/// names.
		/// </summary>
		private static string[] resourceFiles_;
		private static Storage rootStorage_;
		
		/// <summary>
		/// A static switch, so it changes the backend for every store at once; SetPreferenceMode
		/// sets it.
		/// </summary>
		private static bool usePreference_;
		private Storage storage_;
		private byte[] encryptionKey_;
		
		/// <summary>
		/// Makes sure the debug test-data prompt is offered at most once per process.
		/// </summary>
		private static bool testDataDialog_;
		
		/// <summary>
		/// Uses the shared root storage with no key, so Encrypter's default encoding applies; Setup
		/// must already have run.
		/// </summary>
		public RecordStore(int rsId)
		{
			rsId_ = rsId;
			storage_ = rootStorage_;
		}
		
		public RecordStore(int rsId, string assemblyName, byte[] encryptionKey)
		{
			rsId_ = rsId;
			storage_ = rootStorage_;
			encryptionKey_ = encryptionKey;
			
			if( assemblyName != null
				&& assemblyName.Length > 0 )
			{
				// A non-empty assembly name gives this store its own documents storage instead of
				// the shared root.
				storage_ = Storage.Open( StorageType.TYPE_01_DOCUMENTS, true, assemblyName );
			}

			// Offered only in debug device builds, for store 0 when it has no records yet and the
			// prompt has not been shown before.
			if (Config.DEBUG && rsId_ == 0
			    && GetNumRecords () == 0
			    && !Config.UNITY_EDITOR
			    && !testDataDialog_) {

				testDataDialog_ = true;
				var data = Storage.Read (StorageType.TYPE_02_NATIVE_DOCUMENTS, false, "save.bin");
				// The import goes ahead only when save.bin starts with the four ASCII bytes T, E,
				// S, T and the dialog returns 4.
				if (data != null
				    && data.Length >= 4
				    && data [0] == 'T'
				    && data [1] == 'E'
				    && data [2] == 'S'
				    && data [3] == 'T') {
					
					var dialog = new Dialog (3, "確認");
					dialog.SetText ("テストデータを使いますか？");
					if (dialog.Show () == 4) {
						// After the 4-byte marker comes an int count, then that many pairs of a
						// file name and a byte array, both read through StreamUtil.
						ByteArrayInputStream stm = new ByteArrayInputStream (data);
						stm.Skip (4);
						var num = StreamUtil.ReadInt (stm);
						for (int count = 0; count < num; count++) {
							var file = StreamUtil.ReadString (stm);
							var fileData = StreamUtil.Read (stm, true);
							if (!usePreference_) {
								// Joins the documents folder and the stored relative name,
								// creating missing folders first; a name ending in a folder
								// separator only creates the folder.
								var path = Storage.GetFolder (StorageType.TYPE_01_DOCUMENTS).TrimEnd (new char[] { '/' }) + "/" + file;
								var folder = System.IO.Path.GetDirectoryName (path);
								if (!System.IO.Directory.Exists (folder)) {
									System.IO.Directory.CreateDirectory (folder);
								}
								
								if (System.IO.Path.GetFileName (path).Length > 0) {
									System.IO.File.WriteAllBytes (path, fileData);
								}
							} else {
								BririlinPlugin.PutPreference (file, fileData);
							}
						}
					}
				}
			}
		}
		
		// PreferenceModeの使用有無
		public static void SetPreferenceMode (bool use) {
			// Preference mode is turned on only for APPLI_TYPE 2 outside the editor, so on other
			// builds any argument leaves it off.
			usePreference_ = (Config.APPLI_TYPE == 2) && !Config.UNITY_EDITOR &&  use;
		}
		
		public static bool Setup() {
			rootStorage_ = Storage.Open (StorageType.TYPE_01_DOCUMENTS, true, null);
			return true;
		}
		
		// Preferenceファイルモードを確定させるために呼び出す
		public static void PreferencesToFile () {
			// Runs only while preference mode is off, and moves numeric preference keys of at
			// least four characters into files.
			if (usePreference_) {
				return;
			}
			var keys = BririlinPlugin.GetPreferenceKeys ();
			List<object[]> datas = new List<object[]>();
			for (int i = 0; i < keys.Length; ++i){
				var key = 0;
				if (keys [i].Length >= 4 && int.TryParse(keys[i], out key)) {
					var value = BririlinPlugin.GetPreference (keys [i]);
					datas.Add (new object[] { keys [i], value });
				}
			}
			
			for (int i = 0; i < datas.Count; ++i) {
				var key = (string)datas [i] [0];
				var value = (byte[])datas [i] [1];

				// The key is split into store and record: key "2013" gives rsId 2 and rcId 13, and
				// GetFileName(2, 13) rebuilds "2013".
				var rsId = Int32.Parse(key) / 1000;
				var rcId = Int32.Parse(key) % 1000;
				RecordStore rs = null;
				try {
					rs = new RecordStore(rsId);
					// An existing file is kept over the preference value, and the preference key
					// is removed in both cases unless an exception is logged first.
					if (!rs.ExistRecord(rcId) && value.Length != 0) {
						var fileName = RecordStore.GetFileName(rsId, rcId);
						rootStorage_.Write (fileName, value);
					}
					BririlinPlugin.RemovePreference (key);
				}
				catch (Exception ex) {
					Log.Info(ex);
				}
				finally {
					if (rs != null) {
						rs.CloseRecordStore();
					}
					rs = null;
				}
			}
		}
		
		// Preferenceファイルを外部Fileモードに切り替える場合に呼び出す
		public static void FileToPreferences () {
			// Mirror of PreferencesToFile: runs only in preference mode and moves numeric files
			// from the root storage into preferences, deleting each file afterward.
			if (!usePreference_) {
				return;
			}
			var files = rootStorage_.GetFiles ();
			List<object[]> datas = new List<object[]> ();
			for (int i = 0; i < files.Length; ++i) {
				var key = 0;
				if (files [i].Length >= 4 && int.TryParse (files [i], out key)) {
					var data = rootStorage_.Read (files [i]);
					datas.Add (new object[] { files [i], data });
				}
			}
			for (int i = 0; i < datas.Count; ++i) {
				var key = (string)datas [i] [0];
				var value = (byte[])datas [i] [1];
				
				var number = Int32.Parse (key);
				var rsId = number / 1000;
				var rcId = number % 1000;
				RecordStore rs = null;
				try {
					rs = new RecordStore (rsId);
					if (!rs.ExistRecord (rcId) && value.Length != 0) {
						BririlinPlugin.PutPreference (RecordStore.GetFileName (rsId, rcId), value);
					}
					rootStorage_.Delete (key);
				} catch (Exception ex) {
					Log.Info (ex);
				} finally {
					if (rs != null) {
						rs.CloseRecordStore ();
					}
					rs = null;
				}
			}
		}

		/**
		 * 実際には何も行われない
		 */ 
		public static void CreateRecordStore() {
			Setup ();
		}
		
		/**
		 * RecordにFileサイズを拡張
		 */
		public int AddRecord(int size) {

			// Store 1 is read-only while a resource table is set, so -1 is returned and nothing is
			// created.
			if ( rsId_ == 1 && resourceFiles_ != null) {
				return -1;
			}
			
			// The new id is one past the highest existing record id, and an empty entry is written
			// for it; ReadRecord returns an empty array for such entries.
			int id = GetNumRecords ();
			string fileName = RecordStore.GetFileName (this.rsId_, id);
			if (!usePreference_) {
				storage_.Write (fileName, new byte[0]);
			} else {
				BririlinPlugin.PutPreference (fileName, new byte[0]);
			}
			if (listener_ != null) {
				listener_.RecordAdded (this, id);
			}
			return id;
		}
		
		/**
		 * Recordにサイズ分追加し、データを書きこむ
		 */
		public int AddRecord(byte[] data) {
			if ( rsId_ == 1 && resourceFiles_ != null) {
				return -1;
			}
			
			int id = AddRecord (data.Length);
			this.WriteRecord(id, data);
			return id;
		}
		
		/**
		 * Recordにデータを書き込む
		 */
		public void WriteRecord(int rcId, byte[] data) {
			this.WriteRecord (rcId, new byte[][] {
					data
			});
		}
		
		/**
		 * Recordにデータを分割して書き込む
		 */
		public void WriteRecord(int rcId, byte[][] data) {
			if ( rsId_ == 1 && resourceFiles_ != null) {
				return;
			}
			
			string fileName = RecordStore.GetFileName (this.rsId_, rcId);
			
			// Only data[0] is stored, and that slot is then cleared in the caller's array.
			byte[] payload = data [0];
			data [0] = null;
			data = null;
			
			// Combinate bytes
			var combine = new byte[payload.Length + CRC_SIZE];
			// Buffer layout: 8 bytes of CRC64 of the payload, then the payload, so a 10-byte
			// payload becomes 18 bytes. The buffer is encoded in place before it is written.
			EncodeUtil.LongToByteAry (CRC64.GetValue (payload), true).CopyTo (combine, 0);
			payload.CopyTo (combine, CRC_SIZE);
			
			if (encryptionKey_ != null) {
				Encrypter.Encode (combine, encryptionKey_);
			} else {
				Encrypter.Encode (combine);
			}
			
			if (!usePreference_) {
				storage_.Write (fileName, combine);
			} else {
				BririlinPlugin.PutPreference (fileName, combine);
			}
			if (listener_ != null) {
				listener_.RecordChanged (this, rcId);
			}
		}
		
		/**
		 * 指定したrecordのデータの存在を確認する
		 */
		public bool ExistRecord (int rcId) {
			
			if ( rsId_ == 1 && resourceFiles_ != null) {
				return true;
			}
			
			string fileName = RecordStore.GetFileName (this.rsId_, rcId);
			if (!usePreference_) {
				return storage_.Exists (fileName);
			} else {
				string[] keys = BririlinPlugin.GetPreferenceKeys ();
				return keys.Contains (fileName);
			}
		}
		
		/**
		 * Recordからデータを取得する
		 */
		public byte[] ReadRecord (int rcId) {
			
			// リソースファイルの場合は暗号化対象外なのでそのまま返す
			if ( rsId_ == 1 && resourceFiles_ != null) {
				// Resource reads take rcId as an index into the table, add ".dat" when it is
				// missing, and skip decoding and checksum checks.
				byte[] data = Storage.Read (StorageType.TYPE_02_NATIVE_DOCUMENTS, false, resourceFiles_ [rcId] + (resourceFiles_ [rcId].EndsWith (".dat") ? "" : ".dat"));
				return data;
			}
			
			string fileName = RecordStore.GetFileName (this.rsId_, rcId);
			byte[] combine = null;
			if (!usePreference_) {
				combine = storage_.Read (fileName);
			} else {
				combine = BririlinPlugin.GetPreference (fileName);
			}
			// A missing or zero-length entry returns an empty array before any decoding takes
			// place.
			if (combine == null) {
				combine = new byte[0];
			}
			if (combine.Length == 0) {
				return combine;
			}
			
			if (encryptionKey_ != null) {
				Encrypter.Decode (combine, encryptionKey_);
			} else {
				Encrypter.Decode (combine);
			}
			
			// After decoding in place, the first 8 bytes are read back as the checksum, using the
			// same flag that was used when writing.
			var crc = EncodeUtil.ByteAryToLong (combine, true);
			var payload = new byte[combine.Length - CRC_SIZE];
			Array.Copy (combine, CRC_SIZE, payload, 0, payload.Length);
			combine = null;
			
			if (CRC64.GetValue (payload) != crc) {
				// A checksum mismatch means the decoded bytes do not match what was written, for
				// example because the file was altered or the wrong key was used.
				throw new IllegalFileException ();
			}
			return payload;
		}
		
		/**
		 * 一番後ろのRecordデータを削除
		 */
		public void RemoveLastRecord() {

			if ( rsId_ == 1 && resourceFiles_ != null) {
				return;
			}
			
			// The count comes from the highest id, so with records 0 and 2 present it is 3;
			// removing "…002" makes the next count 1.
			int num = GetNumRecords ();
			if (num == 0) {
				return;
			}
			
			string fileName = RecordStore.GetFileName (this.rsId_, num - 1);
			if (!usePreference_) {
				storage_.Delete (fileName);
			} else {
				BririlinPlugin.RemovePreference (fileName);
			}
			if (listener_ != null) {
				listener_.RecordDeleted (this, num - 1);
			}
		}
		
		/**
		 * すべてのRecordを削除
		 */
		public void RemoveAllRecord() {
			
			if ( rsId_ == 1 && resourceFiles_ != null) {
				return;
			}
			
			// The count is taken before deleting so the listener receives one RecordDeleted for
			// each id from 0 to num - 1.
			int num = GetNumRecords ();
			if (!usePreference_) {
				var files = storage_.GetFiles ();
				foreach (var file in files) {
					// Entries are matched by their first character being the digit of this store's
					// id.
					if (file.CharAt (0) == '0' + rsId_) {
						storage_.Delete (file);
					}
				}
			} else {
				var keys = BririlinPlugin.GetPreferenceKeys ();
				foreach (var key in keys) {
					if (key.CharAt (0) == '0' + rsId_) {
						BririlinPlugin.RemovePreference (key);
					}
				}
			}
			for (int i = 0; listener_ != null && i < num; i++) {
				listener_.RecordDeleted (this, i);
			}
		}
		
		/**
		 * Recordのサイズを取得
		 */
		public int GetRecordSize(int rcId) {
			
			if ( rsId_ == 1 && resourceFiles_ != null) {
				return 0;
			}
			string fileName = RecordStore.GetFileName (this.rsId_, rcId);
			if (!usePreference_) {
				// The size includes the 8-byte CRC header, because encoding keeps the length
				// unchanged. In preference mode a missing key gives -1.
				return storage_.GetSize (fileName);
			} else {
				byte[] value = BririlinPlugin.GetPreference (fileName);
				if (value == null) {
					return -1;
				} else {
					return value.Length;
				}
			}
		}
		
		// 記録したRecordの総数を返す
		public int GetNumRecords() {
			
			// The result is one past the highest record id found, not the number of entries. For
			// example, files "0000" and "0003" in store 0 give 4.
			if ( rsId_ == 1 && resourceFiles_ != null) {
				return 0;
			}
			int result = 0;
			string[] files = null;
			if (!usePreference_) {
				files = storage_.GetFiles ();
			} else {
				files = BririlinPlugin.GetPreferenceKeys ();
			}
			foreach (string file in files) {
				if (file != null
					&& file.CharAt (0) == '0' + rsId_) {
					// The name without its extension is parsed and reduced modulo 1000 to get the
					// record id, so "2013" gives 13.
					var value = JInteger.ParseInt (System.IO.Path.GetFileNameWithoutExtension (file)) % 1000;
					if (result <= value) {
						result = value + 1;
					}
				}
			}
			return result;
		}
		
		// 指定したrsIdのRecordStoreを返す
		public static RecordStore OpenRecordStore(int rsId) {
			// Each call builds a new instance; CloseRecordStore does nothing, so instances hold no
			// open handles.
			return new RecordStore(rsId, null, null);
		}
		
		public static RecordStore OpenRecordStore(int rsId, string assemblyName, byte[] encryptionKey) {
			return new RecordStore(rsId, assemblyName, encryptionKey);
		}
		
		public static void WriteRecord(int rsId, int rcId, byte[] data) {
			RecordStore rs = null;
			try {
				rs = OpenRecordStore(rsId);
				rs.WriteRecord(rcId, data);
			}
			finally {
				if (rs != null) {
					rs.CloseRecordStore();
				}
				rs = null;
			}
		}
		
		/**
		 * Recordからデータを取得する
		 */
		public static byte[] ReadRecord (int rsId, int rcId) {
			RecordStore rs = null;
			try {
				rs = OpenRecordStore (rsId);
				return rs.ReadRecord (rcId);
			}
			finally {
				if (rs != null) {
					rs.CloseRecordStore ();
				}
				rs = null;
			}
		}
		
		// RecordStoreを閉じる
		public void CloseRecordStore() {
		}
		
		// あと記録できるサイズ
		public int GetSizeAvailable() {
			// A fixed 1 MiB value; because GetSize returns 0, GetCapacity also returns 1048576.
			return 1024 * 1024;
		}
		
		// 全体のサイズ
		public int GetCapacity() {
			return GetSizeAvailable() + GetSize();
		}
		
		// 記録した全体のサイズ
		public int GetSize() {
			return 0;
		}
		
		// RecordのINFOのサイズ
		public static int GetRecordInfoSize() {
			// 25 plus two 4-byte ints, which gives 33.
			return RINFO_SIZE + 2 * 4;
		}
		
		// RecordのHeaderサイズ
		private int GetDataWriteSize(int size) {
			// The CRC header plus one byte, plus the data: a size of 100 gives 109.
			return 1 * (CRC_SIZE + 1) + size;
		}
		
		// レコードストアの変更を監視
		public static void SetListener (RecordStoreListener listener) {
			listener_ = listener;
		}

		public static string GetFileName(int rsId, int rcId) {
			if ( rsId == 1 && resourceFiles_ != null) {
				var file = resourceFiles_ [rcId];
				if (!file.EndsWith (".dat")) { 
					file += ".dat";
				}
				return file;
			}
			// The store id followed by the record id padded to three digits: (0, 7) gives "0007"
			// and (3, 42) gives "3042".
			return rsId
				+ StringUtil.FormatString(JString.ValueOf(rcId), 3, '0', false);
		}
		
		public static void SetResourceFiles(string[] files) {
			resourceFiles_ = files;
		}
		
		public static int CreateResource (string file) {
			if (resourceFiles_ == null) {
				resourceFiles_ = new string[0];
			}
			// The new file goes in the next free slot at the end of the table, and its index is
			// returned.
			var rsId = resourceFiles_.Length;
			RegistResource (rsId, file);
			
			return rsId;
		}
		
		public static void RegistResource (int id, string file) {
			if (resourceFiles_ == null) {
				resourceFiles_ = new string[0];
			}
			if (id >= resourceFiles_.Length) {
				// The table grows to id + 1 entries so that the index is valid before the
				// assignment.
				resourceFiles_ = ArrayUtil.Expand (resourceFiles_, id + 1);
			}
			resourceFiles_[id] = file;
		}

		public static string GetResourceFile(int id) {
			// Returns null when there is no table or the id is past its end.
			if (resourceFiles_ == null || id >= resourceFiles_.Length) {
				return null;
			}
			return resourceFiles_ [id];
		}
		
		public void Dispose () {
			this.CloseRecordStore ();
		}
		
		/// <summary>
		/// Output is one flag byte (1 when compressed, 0 when not) followed by an int record id and
		/// a byte array for each record of store 0 not in exclude. Ids below the count that have no
		/// entry come back as empty arrays.
		/// </summary>
		public static byte[] ReadAllRecords (int[] exclude = null, bool compress = true) {
			var recordStore = RecordStore.OpenRecordStore(0);
			var stream = new ByteArrayOutputStream ();
			for (int i = 0; i < recordStore.GetNumRecords (); i++) {
				if (exclude == null || ArrayUtil.Search (exclude, i, null) == -1) {
					StreamUtil.WriteInt (stream, i);
					StreamUtil.Write (stream, recordStore.ReadRecord (i), true);
				}
			}
			var result = stream.ToByteArray ();
			if (compress) {
				result = Compressor.Compress (result);
			}
			var resultWithFlag = new byte[1 + result.Length];
			resultWithFlag[0] = (byte)(compress ? 1 : 0);
			Array.Copy (result, 0, resultWithFlag, 1, result.Length);
			return resultWithFlag;
		}
		
		public static void WriteAllRecords (byte[] data) {
			var recordStore = RecordStore.OpenRecordStore(0);
			// The first byte is the compression flag written by ReadAllRecords; the rest is copied
			// out before it is expanded.
			bool compressed = data [0] == 1;
			byte[] newData = new byte[data.Length - 1];
			Array.Copy (data, 1, newData, 0, data.Length - 1);
			data = newData;
			
			if (compressed) {
				data = Compressor.Expand (data);
			}
			var stream = new ByteArrayInputStream (data);
			while (stream.Available() > 0) {
				var rcId = StreamUtil.ReadInt (stream);
				data = StreamUtil.Read (stream, true);
				// Empty records are added until the target id exists, so ids can be restored into
				// a store that is empty or shorter.
				while (rcId >= recordStore.GetNumRecords ()) {
					recordStore.AddRecord (0);
				}
				recordStore.WriteRecord (rcId, data);
			}
		}
	}

	/// <summary>
	/// Keeps the ScratchPad static API, but every method returns null, zero or nothing, and the
	/// protected constructor blocks direct instantiation.
	/// </summary>
	public class ScratchPad {
		protected ScratchPad () { }
		public static DataInputStream OpenDataInputStream (int spid, int pos, int length) {
			return null;
		}
		public static DataOutputStream OpenDataOutputStream (int spid, int pos, int length) {
			return null;
		}
		public static object Open(int spid, int pos, int length, int mode) {
			return null;
		}
		public static byte[] ReadByteArray (int spid, int pos, int length) {
			return null;
		}
		public static void WriteByteArray (int spid, int pos, byte[] data) {
		}
		public static int ReadInt (int spid, int pos) {
			return 0;
		}
		public static void WriteInt (int spid, int pos, int data) {
		}
		public static long ReadLong (int spid, int pos) {
			return 0L;
		}
		public static void WriteLong (int spid, int pos, long data) {
		}
		public static int GetSPSize (int spid) {
			return 0;
		}
	}

}
