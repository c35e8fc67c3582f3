/*
 * Decides by simple text patterns whether a word looks like a web address.
 */
using System;

namespace monochrome {
    class URLUtils {
        private static string[] prefixes = { "www.", "http://", "https://", "ftp://" };

        /// <summary>
        /// Listed prefixes match ignoring case; any other text containing '@' is rejected, and the
        /// rest counts only if a dot comes before the first slash: 'example.org/x' passes, 'a/b.c'
        /// does not.
        /// </summary>
        public static bool IsURL(string text) {
            foreach (string s in prefixes) {
                if (text.StartsWith(s, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            if (text.Contains("@")) {
                return false;
            }
            int slashPos = text.IndexOf('/');
            if (slashPos >= 0) {
                int dotPos = text.IndexOf('.');
                if (dotPos >= 0 && dotPos < slashPos) {
                    return true;
                }
            }
            return false;
        }
    }
}
