using System;
using System.Collections.Generic;
using System.IO;
using cytaVio.Logging.Util;

namespace cytaVio.Logging.Journals {
	/// <summary>
	/// Writes analytics records to a file.
	/// </summary>
	public class AnalyticsJournal : FileSystemJournal {
		#region Overhead

		/// <summary>
		/// Constructs a log file stream. The file will be opened lazily. Note that the filename is
		/// synchronously calculated, but the logfile isn't instantiated until the first log entry.
		/// </summary>
		/// <param name="pathTemplate">
		/// Where to write the files. Assign '{#}' to specify a location to put the log number. E.g.
		/// ".\\log-{#}.txt"
		/// </param>
		/// <param name="isRollingEnabled"></param>
		public AnalyticsJournal(string pathTemplate, bool isRollingEnabled = false) : base(ProcessPathTemplate(pathTemplate), isRollingEnabled) {}

		#endregion

		/// <summary>
		/// Only analytics records are written.
		/// </summary>
		public override bool WillWriteRecord(string logId, int detailLevel, string recordType) {
			return recordType == "Analytics";
		}

		/// <summary>
		/// Adds data to a logfile.
		/// </summary>
		public override void Write(string logId, int level, string type, string threadId, LazyValue<object> data) {
			// Checked again here so a direct call to Write still drops every record whose type is
			// not exactly "Analytics" (the comparison is case-sensitive).
			if (!WillWriteRecord(logId, level, type)) return;

			// The data is evaluated before the lock so a slow or throwing delegate never holds
			// WriterMutex.
			bool didEvaluationFail = false;
			object dataValue;
			try {
				dataValue = data.Value;
			}
			catch (Exception ex) {
				didEvaluationFail = true;
				dataValue = ex;
			}

			lock (WriterMutex) { //Because we need to guarantee that data is logged consecutively even if it is on multiple threads.
				TextWriter dest = GetWriterForNewRecord();
				if (dest != null) {
					// A failed evaluation is written as a synthetic ErrorOccurred event that keeps
					// the original id, level, type and thread as tags, rather than as a raw
					// exception.
					if (didEvaluationFail) {
						var timestamp = Log.InternalClock.UtcNow;
						var newData = new Dictionary<string, object>();
						newData.Add("_Timestamp", timestamp);
						newData.Add("_Type", "Analytics.Application.ErrorOccurred");
						var sessionId = Log.AnalyticsContext.SessionId;
						if (sessionId != null) newData.Add("_SessionId", sessionId);

						var tagsToAdd = new Dictionary<string, object> {
							{ "OriginalLogId", logId },
							{ "OriginalLogLevel", level },
							{ "OriginalLogType", type },
							{ "OriginalLogThreadId", threadId },
						};
						AnalyticsLogger.AddErrorOccurredEventDataToDictionary(newData, "EventDataEvaluationFailure", "Failed to evaluate analytics event data while trying to write analytics event to disk.", "cytaVio.Logging.Journals.AnalyticsJournal", dataValue as Exception, tagsToAdd, null);

						WriteFormattedData(dest, newData);
					} else {
						WriteFormattedData(dest, dataValue);
					}
					// Each record ends with CRLF and is flushed at once, so the file holds one
					// record per line even if the process dies.
					dest.Write("\r\n");
					dest.Flush();
				}
			}
		}

		static string ProcessPathTemplate(string pathTemplate) {
			// Only a null template is replaced; any other value, including an empty one, goes to
			// the base constructor unchanged.
			if (pathTemplate == null) pathTemplate = ".\\Analytics-{#}.txt";
			return pathTemplate;
		}
	}
}
