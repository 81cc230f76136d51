using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using cytaVio.Common.Misc;
using cytaVio.Logging.Util;

namespace cytaVio.Logging.Journals {
	/// <summary>
	/// Data is written to the StdErr console.
	/// </summary>
	public class ConsoleJournal : Journal {
		/// <summary>
		/// Zero-width space placed at the start of every line, so the lines can be picked out
		/// without being visible.
		/// </summary>
		public const char MagicPrefix = '\u200B';
		StringBuilder buffer;
		StringWriter writer;

		/// <summary>
		/// Constructor.
		/// </summary>
		public ConsoleJournal() {
			buffer = new StringBuilder();
			writer = new StringWriter(buffer);
		}

		/// <summary>
		/// Determines if a Journal will use a record. This is overridden to only write gui output if there is a debugger.
		/// </summary>
		public override bool WillWriteRecord(string logId, int detailLevel, string recordType) {
			// Console output is produced only while a debugger is attached.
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
			//Careful not to lock around the write, or you risk deadlocking(Because of the requirement to lock the console).
			String line;
			// Only building the line is locked; the console write happens after release.
			lock (buffer) { //Because we need to guarantee that data is logged consecutively even if it is on multiple threads.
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

				// Lines over 4096 characters are cut to 4081 and end with "...truncated...", 4096
				// characters before the CRLF.
				if (buffer.Length > 4096) {
					buffer.Length = 4096 - "...truncated...".Length;
					writer.Write("...truncated...");
				}
				
				writer.Write("\r\n");
				writer.Flush();
				line = buffer.ToString();
			}

			//Write to console in an appropriate color.
			//Note saving old color, because it sometimes matters.
			var oldColor = Console.ForegroundColor;
			var newColor = oldColor;
			// The match is exact and case-sensitive; other types, including "Debug", keep the
			// current colour.
			switch (recordType) {
				case "Warn":
					newColor = ConsoleColor.Yellow;
					break;
				case "Error":
					newColor = ConsoleColor.Red;
					break;
				case "Exception":
					newColor = ConsoleColor.DarkRed;
					break;
				case "Debug":
					break;
			}

			// Colour change and restore are not atomic, so concurrent writers can interleave
			// colours.
			Console.ForegroundColor = newColor;
			Console.Error.Write(line);
			//Restore original color.
			Console.ForegroundColor = oldColor;
		}
	}
}
