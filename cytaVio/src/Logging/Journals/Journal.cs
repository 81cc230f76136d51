/*
 * Base for journals that receive log records. WillWriteRecord filters records, and Write receives
 * a record whose data is evaluated lazily. Subclasses build each line by calling the protected
 * helpers in turn, each writing one field to a TextWriter. Data that is neither null nor
 * IConvertible goes through the serializer created in the constructor.
 */
using System;
using System.IO;
using cytaVio.Logging.Serialization;
using cytaVio.Logging.Util;

namespace cytaVio.Logging.Journals {
	/// <summary>
	/// Base for log journals. Logjournals log information on behalf of the logging system.
	/// </summary>
	public class Journal : IDisposable {
		private ObjectSerializer _serializer;
		public Journal() {
			_serializer = new ObjectSerializer();
		}

		#region Utility, Protected

		/// <summary>
		/// Clean up.
		/// </summary>
		public virtual void Dispose() {
			//Stub
		}

		/// <summary>
		/// Accepts every record; subclasses override this to filter.
		/// </summary>
		public virtual bool WillWriteRecord(string logId, int detailLevel, string recordType) {
			return true;
		}

		/// <summary>
		/// Writes a record to the Journal.
		/// </summary>
		/// <param name="logId"></param>
		/// <param name="detailLevel"></param>
		/// <param name="recordType"></param>
		/// <param name="threadId"></param>
		/// <param name="data"></param>
		public virtual void Write(string logId, int detailLevel, string recordType, string threadId, LazyValue<object> data) {
			//Stub
		}
		#endregion

		#region Output Helper Functions

		protected void WriteFormattedTimestamp(TextWriter destination, DateTime timestamp) {
			WriteFormattedTimestamp(destination, timestamp, false, false);
		}

		protected void WriteFormattedTimestamp(TextWriter destination, DateTime timestamp, bool useLocalTime, bool excludeDate) {
			DateTime timestampFixed; 
			if (useLocalTime) {
				timestampFixed = timestamp.ToLocalTime();
			} else {
				timestampFixed = timestamp;
			}
			string format;
			if (!excludeDate) {
				// The full form writes the date, a T, the time with milliseconds and a literal Z;
				// excludeDate keeps only hours, minutes, seconds and milliseconds.
				format="{0:yyyy-MM-dd}T{0:HH:mm:ss.fff}Z";
			} else {
				format="{0:HH:mm:ss.fff}";
			}
			destination.Write(format, timestampFixed);
		}


		protected void WriteFormattedLogId(TextWriter destination, string logId) {
			destination.Write("[{0}]", logId);
		}
		protected void WriteFormattedDetailLevel(TextWriter destination, int detailLevel) {
			destination.Write("({0})", detailLevel);
		}

		protected void WriteFormattedThreadId(TextWriter destination, string threadId) {
			// The doubled braces are escapes, so thread id 7 is written as {7}.
			destination.Write("{{{0}}}", threadId);
		}

		protected void WriteFormattedRecordType(TextWriter destination, string recordType) {
			destination.Write((recordType ?? "  ??  ").PadRight(10, ' '));
		}
		
		protected void WriteFormattedRecordType(TextWriter destination, string recordType, int detailLevel) {
			string type = string.Format("{0}({1})", recordType ?? "  ??  ", detailLevel);
			// A Warn record at level 2 becomes "Warn(2)" padded to 16 characters; a null type
			// shows as "  ??  (2)".
			destination.Write(type.PadRight(16, ' '));
		}

		protected void WriteFormattedData(TextWriter destination, object data) {
			if (data == null) {
				destination.Write("null");
				return;
			}

			// Strings, numbers, dates and enums implement IConvertible and are written through
			// ToString; anything else is serialized, and a serializer failure writes a fixed
			// message instead.
			IConvertible convertible = data as IConvertible;
			if (convertible != null) {
				destination.Write(convertible.ToString());
				return;
			}

			try {
				_serializer.Serialize(destination, data);
			} catch {
				destination.Write("Error while converting object to JSON.");
			}
		}

		protected object SafeEvaluate(Func<object> data) {
			try {
				return data();
			}
			catch (Exception ex) {
				// Returns an anonymous object holding the exception instead of throwing, so a
				// failing delegate still yields loggable data.
				return new { Message = "Error evaluating data delegate.", Exception = ex };
			}
		}
		#endregion
	}
}
