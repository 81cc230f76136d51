using System;

namespace cytaVio.Common.Misc {
    internal static class StringExtensions {
        /// <summary>
        /// Appends the character unless the string already ends with it.
        /// </summary>
        public static string UntrimEnd(this string value, char end) {
            return (value.Length > 0 && value[value.Length - 1] == end) ? value : value + end;
        }

        /// <summary>
        /// Removes one occurrence of the suffix from the end, if the string ends with it.
        /// </summary>
        public static string TrimEnd(this string value, string suffix, StringComparison comparison) {
            return value.EndsWith(suffix, comparison) ? value.Substring(0, value.Length - suffix.Length) : value;
        }

        /// <summary>
        /// The first index at which any of the strings occurs, or -1 if none does.
        /// </summary>
        public static int IndexOfAny(this string value, string[] anyOf) {
            int first = -1;
            foreach (string item in anyOf) {
                int index = value.IndexOf(item, StringComparison.Ordinal);
                if (index != -1 && (first == -1 || index < first)) {
                    first = index;
                }
            }
            return first;
        }

        /// <summary>
        /// The run of characters from the start index for which the predicate holds.
        /// </summary>
        public static string SubstringWhile(this string value, int start, Func<char, bool> predicate) {
            int end = start;
            while (end < value.Length && predicate(value[end])) {
                end++;
            }
            return value.Substring(start, end - start);
        }

        public static bool EndsWithAny(this string value, char[] anyOf) {
            return value.Length > 0 && Array.IndexOf(anyOf, value[value.Length - 1]) != -1;
        }

        public static bool Contains(this string value, string part, StringComparison comparison) {
            return value.IndexOf(part, comparison) != -1;
        }
    }
}
