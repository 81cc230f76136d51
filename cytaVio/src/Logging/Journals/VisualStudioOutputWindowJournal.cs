using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using cytaVio.Common.Misc;
using cytaVio.Logging.Util;

namespace cytaVio.Logging.Journals {
	/// <summary>
	/// Data is written to the Visual Studio output window.
	/// </summary>
	public class VisualStudioOutputWindowJournal : Journal {
		public const char MagicPrefix = '\u200B';
		StringBuilder buffer;
		StringWriter writer;

		/// <summary>
		/// Constructor.
		/// </summary>
		public VisualStudioOutputWindowJournal() {
			buffer = new StringBuilder();
			writer = new StringWriter(buffer);
    }

		/// <summary>
		/// Determines if a Journal will use a record. This is overridden to only write gui output if there is a debugger.
		/// </summary>
		public override bool WillWriteRecord(string logId, int detailLevel, string recordType) {
			if (!Debugger.IsAttached) return false;
			return base.WillWriteRecord(logId, detailLevel, recordType);
		}

		public override void Write(string logId, int detailLevel, string recordType, string threadId, LazyValue<object> data) {
			DateTime timestamp = Log.InternalClock.UtcNow;
			object dataValue;
			try {
				dataValue = data.Value;
			}
			catch (Exception ex) {
				dataValue = ex;
			}

			string line;
			lock (buffer) { //Because we need to guarantee that data is logged consecutively even if it is on multiple threads.
				//Create the log line.
				buffer.Length = 0;
				// Always start with a magic string.
				buffer.Append(MagicPrefix);
				WriteFormattedTimestamp(writer, timestamp, true, excludeDate: true);
				writer.Write(' ');

				WriteFormattedThreadId(writer, threadId);
				writer.Write('\t');

				WriteFormattedRecordType(writer, recordType, detailLevel);
				writer.Write(' ');

				WriteFormattedLogId(writer, logId);
				writer.Write('\t');

				WriteFormattedData(writer, dataValue);

				// Same truncation as the console: 4081 characters plus the 15-character marker.
				if (buffer.Length > 4096) {
					buffer.Length = 4096 - "...truncated...".Length;
					writer.Write("...truncated...");
				}

				writer.Write("\r\n");
				writer.Flush();
				line = buffer.ToString();
			}

			// Trace.Write adds no newline; the line already ends with CRLF.
			Trace.Write(line);
		}
	}
}
