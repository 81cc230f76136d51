using System.Collections.Generic;
using System.Linq;
using cytaVio.Logging.Util;

namespace cytaVio.Logging.Journals {
	///<summary>
	/// Used to write the same log information to multiple sources.
	///</summary>
	public class MultiJournal : Journal {
		///<summary>
	  /// The journals to write to.
	  ///</summary>
		public List<Journal> Journals { get; protected set; }
		public MultiJournal(params Journal[] journals) {
			Journals = journals.ToList();
		}

		///<summary>Determines is a Journal will use a record.</summary>
		public override bool WillWriteRecord(string logId, int detailLevel, string recordType) {
			for (int i = 0; i < Journals.Count; i++) {
				// True if any child accepts the record.
				if (Journals[i].WillWriteRecord(logId, detailLevel, recordType)) return true;
			}
			return false;
		}

		public override void Write(string logId, int level, string type, string threadId, LazyValue<object> data) {
			for (int i = 0; i < Journals.Count; i++) {
				Journal j = Journals[i];
				// Null entries and children whose own filter rejects the record are skipped. Each
				// child evaluates the lazy data itself.
				if (j != null && j.WillWriteRecord(logId, level, type)) j.Write(logId, level, type, threadId, data);
			}
		}
	}
}
