using System.Threading;

namespace cytaVio.Logging.Util {
    public static class Threading {
        /// <summary>
        /// The managed id of the current thread, which stays the same for the thread's lifetime.
        /// </summary>
        public static string GetThreadId() {
            return Thread.CurrentThread.ManagedThreadId.ToString();
        }
    }
}
