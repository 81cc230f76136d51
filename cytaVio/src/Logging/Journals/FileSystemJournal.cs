using System;
using System.IO;
using Newtonsoft.Json;
using cytaVio.Common.Misc;
using cytaVio.Logging.Util;

namespace cytaVio.Logging.Journals {
	/// <summary>
	/// Writes human readable log lines to a file.
	/// </summary>
	public class FileSystemJournal : Journal {
		#region Overhead
		string pathTemplate;
		static readonly TimeSpan LogRollingUnit = TimeSpan.FromDays(1);
		bool isRollingEnabled;

		DateTime fileCreated;
		private DateTime fileCreatedDay;
		string filename;
		StreamWriter writer;

		object guard = new Object();

		/// <summary>
		/// Constructs a log file stream. The file will be opened lazily. Note that the filename is
		/// synchronously calculated, but the logfile isn't instantiated until the first log entry.
		/// </summary>
		/// <param name="pathTemplate">
		/// Where to write the files. Assign '{#}' to specify a location to put the log number. E.g.
		/// ".\\log-{#}.txt"
		/// </param>
		/// <param name="isRollingEnabled"></param>
		public FileSystemJournal(string pathTemplate, bool isRollingEnabled = false) {
			// A "{0}" placeholder is accepted and rewritten to "{#}", so both forms select where
			// the day and counter go.
			if (pathTemplate == null) pathTemplate = ".\\Log-{#}.txt";
			else if (pathTemplate.Contains("{0}")) pathTemplate = pathTemplate.Replace("{0}", "{#}");
			// The path is made absolute once, so later changes to the working directory don't move
			// the log files.
			this.pathTemplate = Path.GetFullPath(pathTemplate);
			this.isRollingEnabled = isRollingEnabled;
		}

		#endregion

		/// <summary>
		/// Adds data to a logfile.
		/// </summary>
		public override void Write(string logId, int level, string type, string threadId, LazyValue<object> data) {
			// The timestamp is taken before the data is evaluated and before waiting on the lock,
			// so it records when Write was called.
			DateTime timestamp = Log.InternalClock.UtcNow;
			object dataValue;
			try {
				dataValue = data
					.Value;
			}
			catch (Exception error) {
				dataValue = error;
			}

			lock (WriterMutex) { //Because we need to guarantee that data is logged consecutively even if it is on multiple threads.
				TextWriter dest = GetWriterForNewRecord();
				if (dest != null) {
					WriteFormattedTimestamp(dest, timestamp);

					dest.Write('\t');
					WriteFormattedThreadId(dest, threadId);

					dest.Write('\t');
					WriteFormattedRecordType(dest, type, level);

					dest.Write('\t');
					WriteFormattedLogId(dest, logId);

					dest.Write('\t');
					WriteFormattedData(dest, dataValue);

					dest.Write("\r\n");
					dest.Flush();
				}
			}
		}

		/// <summary>
		/// Closes the current log file.
		/// </summary>
		public override void Dispose() {
			lock (WriterMutex) {
				if (writer != null) {
					writer.Dispose();
					writer = null;
				}
			}
		}

		///<summary>used to control access to the open file.</summary>
		protected object WriterMutex {	 get { return guard;	}}

		#region Writing Records [Protected]

		/// <summary>
		/// Sets up the logging system to write a record, creating and rolling logs if necessary.
		/// </summary>
		protected StreamWriter GetWriterForNewRecord() {
			bool needNew = false;
			if (writer == null) {
				needNew = true;
			}
			else if (isRollingEnabled) {
				// Rolling compares local now with the floored creation day, so a file opened at
				// 23:50 rolls at the next midnight, not 24 hours later.
				needNew = (Log.InternalClock.Now - fileCreatedDay >= LogRollingUnit);
			}

			if (needNew) OpenFile();

			return writer;
		}

		void OpenFile() {
			// Local time names the file; Write stamps records in UTC.
			DateTime now = Log.InternalClock.Now;

			//Create a new filename every day.
			string day = now.ToString("yyyyMMdd");
			// Probes counters 000 to 099 for a name not yet on disk, e.g. "Log-20240105-003.txt".
			// If all 100 exist, the loop ends on 099 and FileMode.Create overwrites it.
			for (int i = 0; i < 100; i++) {
				filename = pathTemplate.Replace("{#}", day + "-" + i.ToString("D3"));
				if (!File.Exists(filename)) {
					break;
				}
			}

			//Roll the current file if exists.
			if (writer != null) {
				// The roll note is written into the old file before it is closed; a failure there
				// must not stop the new file from opening.
				try {
					var nextFileName = Path.GetFileName(filename);
					WriteRollMessage(nextFileName);
				}
				catch {
					//Ignore.
				}
				writer.Flush();
				writer.Dispose();
				writer = null;
			}

			//Create the directory if it doesn't exist.
			try {
				var fileinfo = new FileInfo(filename);
				fileinfo.Directory.Create();
			}
			catch {
				/*Ignore*/
			}

			//Open the new file.
			try {
				// FileShare.Read lets other processes read the log while it is open for writing.
				FileStream fs = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
				writer = new StreamWriter(fs, System.Text.Encoding.UTF8);
				fileCreated = Log.InternalClock.Now;
				fileCreatedDay = fileCreated.Floor( LogRollingUnit);
			}
			catch (Exception) {
				// On failure writer stays null, so GetWriterForNewRecord returns null and callers
				// skip the record; the next record tries to open a file again.
				filename = null;
				writer = null;
			}
		}

		void WriteRollMessage(string newFileName) {
			writer.Write("...continued in '{0}'...", newFileName);
			writer.Write("\r\n");
			writer.Flush();
		}
		#endregion
	}
}
