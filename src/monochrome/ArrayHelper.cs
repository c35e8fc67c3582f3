/*
 * Copies collections into arrays and joins any enumerable into one string, putting the separator
 * only between items and returning a fallback value when nothing was enumerated; the short
 * overload joins with a comma and space and falls back to an empty string.
 */
using System.Collections.Generic;

namespace monochrome {
    class ArrayHelper {
        public static T[] Arrayify<T>(ICollection<T> col) {
            // The array is sized from Count before enumerating, so the collection must not change
            // while it is copied.
            T[] arr = new T[col.Count];
            int i = 0;
            foreach (T item in col) {
                arr[i++] = item;
            }
            return arr;
        }

        public static string MakeListString(System.Collections.IEnumerable source, string separator, string emptyval) {
            bool first = true;
            string output = "";
            foreach (object o in source) {
                if (first) {
                    first = false;
                } else {
                    output += separator;
                }
                output += o.ToString();
            }
            // first still being true means the loop never ran, so an empty source yields emptyval
            // instead of the empty output.
            if (!first) {
                return output;
            }
            return emptyval;
        }

        public static string MakeListString(System.Collections.IEnumerable source) {
            return MakeListString(source, ", ", "");
        }
    }
}
