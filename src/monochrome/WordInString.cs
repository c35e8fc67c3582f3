/*
 * Splits a string into words, each kept as a start index and a length into the original string,
 * with the text itself never copied.
 */
using System.Collections.Generic;

namespace monochrome {
    struct WordInString {
        public int Base;
        public int Length;

        public static LinkedList<WordInString> Split(string s) {
            return SplitEx(s, StringUtils.IsWordSeparator);
        }
        /// <summary>
        /// Each run of non-separator characters becomes one span; repeated separators give no empty
        /// spans, and a word reaching the end of the string is closed after the loop. Example: 'hi,
        /// you' with the default filter gives spans (0,2) and (4,3).
        /// </summary>
        public static LinkedList<WordInString> SplitEx(string s, StringUtils.CharFilter filter) {
            LinkedList<WordInString> words = new LinkedList<WordInString>();

            int nWordBase = 0;
            bool fInWord = false;

            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (filter(c)) {
                    if (fInWord) {
                        fInWord = false;
                        words.AddLast(new WordInString() { Base = nWordBase, Length = i - nWordBase });
                    }
                } else {
                    if (!fInWord) {
                        fInWord = true;
                        nWordBase = i;
                    }
                }
            }
            if (fInWord) {
                words.AddLast(new WordInString() { Base = nWordBase, Length = s.Length - nWordBase });
            }

            return words;
        }
    }
}
