/*
 * Callbacks for record changes, each given the store and the id of the record concerned.
 */
namespace bririlin.unity.io {
	/// <summary>
	/// レコードストアの変更を受け取る
	/// </summary>
	public interface RecordStoreListener {
		void RecordAdded (RecordStore recordStore, int recordId);
		void RecordChanged (RecordStore recordStore, int recordId);
		void RecordDeleted (RecordStore recordStore, int recordId);
	}
}
