using System.Collections.Generic;

namespace cytaVio.Common.Collections {
    internal static class ListExtensions {
        /// <summary>
        /// Removes repeated items in place, keeping the first of each in its position.
        /// </summary>
        public static void RemoveDuplicates<T>(this List<T> list) {
            var seen = new HashSet<T>();
            list.RemoveAll(item => !seen.Add(item));
        }
    }
}
