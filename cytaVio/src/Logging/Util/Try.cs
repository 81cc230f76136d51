using System;

namespace cytaVio.Logging.Util {
    /// <summary>
    /// Runs a probe that may fail, giving a fallback value in place of its exception.
    /// </summary>
    public static class Try {
        public static T This<T>(Func<T> function) {
            return This(function, default(T));
        }

        public static T This<T>(Func<T> function, T fallback) {
            try {
                return function();
            } catch {
                return fallback;
            }
        }
    }
}
