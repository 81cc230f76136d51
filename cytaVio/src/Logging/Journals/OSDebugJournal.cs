using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using cytaVio.Logging.Util;

namespace cytaVio.Logging.Journals {
	/// <summary>
	/// Data is written to the OutputDebugString windows function.
	/// </summary>
	public class OSDebugJournal : Journal {
		string prefix; //Prefix before each log line.
		StringBuilder buffer; //Buffer.
		StringWriter writer;

		/// <summary>
		/// Text longer than this is cut before OutputDebugString is called.
		/// </summary>
		private const int MaxLength = 4091;

		/// <summary>
		/// Note OutputDebugString only works if the calling process has a security context that allows UI input. E.g. a windows service can't call this successfully.
		/// </summary>
		/// <param name="lpOutputString"></param>
		[DllImport("kernel32.dll")]
		static extern void OutputDebugString(StringBuilder lpOutputString);

		/// <summary>
		/// Constructor.
		/// </summary>
		public OSDebugJournal() : this("") {}

		public OSDebugJournal(string prefix) {
			buffer = new StringBuilder();
			writer = new StringWriter(buffer);
			this.prefix = prefix ?? "";
		}

		public override void Write(string logId, int detailLevel, string recordType, string threadId, LazyValue<object> data) {
			object dataValue;
			try {
				dataValue = data.Value;
			}
			catch (Exception ex) {
				dataValue = ex;
			}

			// The buffer is shared by every call, so the whole build-and-send sequence is
			// serialized.
			lock (buffer) {
				writer.Flush();
				// The previous record is cleared before the new one is built.
				buffer.Length = 0;
				writer.Write(prefix);
				WriteFormattedThreadId(writer, threadId);
				writer.Write('\t');
				WriteFormattedRecordType(writer, recordType, detailLevel);
				writer.Write('\t');
				WriteFormattedLogId(writer, logId);
				writer.Write('\t');
				WriteFormattedData(writer, dataValue);
				writer.Flush();

				// Truncation can split a record mid-character-sequence; no marker is added.
				if (buffer.Length > MaxLength) buffer.Length = MaxLength;
				OutputDebugString(buffer);
			}
		}
	}
}
