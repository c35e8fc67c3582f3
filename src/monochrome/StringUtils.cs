/*
 * Finds the word or link around a character position. DetectWordEx scans left and right from
 * baseChar until it meets a character the given filter calls a separator. DetectWord also stops at
 * punctuation, while DetectLink stops only at separator characters so dots and slashes stay in the
 * word, then checks the result with URLUtils.IsURL.
 */
using System;

namespace monochrome {
    class StringUtils {
        public delegate bool CharFilter(char c);

        public static bool IsWordSeparator(char c) {
            return Char.IsSeparator(c) || Char.IsPunctuation(c);
        }

        public static bool DetectWord(string text, int baseChar, out int wordBase, out int wordLen) {
            return DetectWordEx(text, baseChar, out wordBase, out wordLen, IsWordSeparator);
        }

        public static bool DetectLink(string text, int baseChar, out int wordBase, out int wordLen) {
            if (!DetectWordEx(text, baseChar, out wordBase, out wordLen, Char.IsSeparator)) {
                return false;
            }
            string word = text.Substring(wordBase, wordLen);
            return URLUtils.IsURL(word);
        }

        /// <summary>
        /// Example: 'hi there' with baseChar 5 gives wordBase 3 and wordLen 5. baseChar may equal
        /// text.Length, and a position with separators on both sides gives length 0 and false.
        /// </summary>
        public static bool DetectWordEx(string text, int baseChar, out int wordBase, out int wordLen, StringUtils.CharFilter separatorCheck) {
            int i;
            for (i = baseChar; i > 0 && !separatorCheck(text[i - 1]); --i) ;
            wordBase = i;
            for (i = baseChar; i < text.Length && !separatorCheck(text[i]); ++i) ;
            wordLen = i - wordBase;
            return wordLen > 0;
        }
    }
}
