using System;
using cytaVio.Logging.Journals;
using cytaVio.Logging.Util;

namespace cytaVio.Logging {
    /// <summary>
    /// Filters records by the detail level set for its id and hands those that pass to the journal
    /// in <see cref="LogOptions.Journal"/>. A record that does not pass is neither formatted nor
    /// evaluated; a journal's exception never reaches the caller.
    /// </summary>
    public class SimpleLogger {
        private readonly SimpleLogger parent;

        public SimpleLogger(string id, SimpleLogger parent) {
            this.Id = id;
            this.parent = parent;
        }

        public string Id { get; private set; }

        public bool WillLog(Journal journal, int level, string type) {
            var options = cytaVio.Logging.Log.Options;

            return journal != null
                && level <= (options.GetFineDetailLevel(this.Id) ?? options.GetCoarseDetailLevel())
                && journal.WillWriteRecord(this.Id, level, type);
        }

        public void Log(int level, string type, string threadId, string message) {
            var journal = cytaVio.Logging.Log.Options.Journal;
            if (this.WillLog(journal, level, type)) {
                this.Write(journal, level, type, threadId, Value(message));
            }
        }

        public void Log(int level, string type, string threadId, object data) {
            var journal = cytaVio.Logging.Log.Options.Journal;
            if (this.WillLog(journal, level, type)) {
                this.Write(journal, level, type, threadId, Value(data));
            }
        }

        public void Log(int level, string type, string threadId, Func<string> message) {
            this.Log(level, type, threadId, (Func<object>) message);
        }

        public void Log(int level, string type, string threadId, Func<object> data) {
            var journal = cytaVio.Logging.Log.Options.Journal;
            if (this.WillLog(journal, level, type)) {
                this.Write(journal, level, type, threadId, data);
            }
        }

        public void Log(int level, string type, string threadId, string format, params object[] values) {
            var journal = cytaVio.Logging.Log.Options.Journal;
            if (this.WillLog(journal, level, type)) {
                this.Write(journal, level, type, threadId, Formatted(format, values));
            }
        }

        public void Log<T1>(int level, string type, string threadId, string format, T1 arg1) {
            var journal = cytaVio.Logging.Log.Options.Journal;
            if (this.WillLog(journal, level, type)) {
                this.Write(journal, level, type, threadId, Formatted(format, new object[] { arg1 }));
            }
        }

        public void Log<T1, T2>(int level, string type, string threadId, string format, T1 arg1, T2 arg2) {
            var journal = cytaVio.Logging.Log.Options.Journal;
            if (this.WillLog(journal, level, type)) {
                this.Write(journal, level, type, threadId, Formatted(format, new object[] { arg1, arg2 }));
            }
        }

        public void Log<T1, T2, T3>(int level, string type, string threadId, string format, T1 arg1, T2 arg2, T3 arg3) {
            var journal = cytaVio.Logging.Log.Options.Journal;
            if (this.WillLog(journal, level, type)) {
                this.Write(journal, level, type, threadId, Formatted(format, new object[] { arg1, arg2, arg3 }));
            }
        }

        /// <summary>
        /// The condition is evaluated only when the record would pass; <paramref name="outcome"/> is
        /// null otherwise. The data is written only when the condition is false.
        /// </summary>
        public void Log(int level, string type, string threadId, Func<object> data, Func<bool> condition, out bool? outcome) {
            var journal = cytaVio.Logging.Log.Options.Journal;

            if (!this.WillLog(journal, level, type)) {
                outcome = null;
                return;
            }

            outcome = condition();

            if (outcome == false) {
                this.Write(journal, level, type, threadId, data);
            }
        }

        // The delegates are made here, apart from the public methods, so that nothing is allocated
        // for a record that does not pass the filter.
        private static Func<object> Value(object data) {
            return () => data;
        }

        private static Func<object> Formatted(string format, object[] values) {
            return () => (values == null) ? format : string.Format(format, values);
        }

        private void Write(Journal journal, int level, string type, string threadId, Func<object> data) {
            try {
                journal.Write(this.Id, level, type, threadId, new LazyValue<object>(data));
            } catch {
                // Logging must never break the caller.
            }
        }
    }
}
