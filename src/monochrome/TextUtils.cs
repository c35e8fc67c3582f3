/*
 * Helpers for chat text: colouring each character with IRC colour codes, reversing text with
 * brackets mirrored, finding where a string passes a byte limit in a given encoding, strict checks
 * for digit strings and dotted IPv4 addresses, and splitting a string into characters with
 * surrogate pairs kept together.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace monochrome {
    public class TextUtils {
        /// <summary>
        /// Puts the colour control code and a two-digit colour number before every character,
        /// cycling through 02 to 13: 'abc' becomes code 02 'a', code 03 'b', code 04 'c'.
        /// </summary>
        public static string Rainbow(string str) {
            string s = "";
            for (int i = 0; i < str.Length; i++) {
                s += "\x0003";
                s += ((i % 12) + 2).ToString("00");
                s += str[i];
            }

            return s;
        }

        private static void swapItems<T>(ref T item1, ref T item2) {
            T temp = item1;
            item1 = item2;
            item2 = temp;
        }

        /// <summary>
        /// Bracket pairs sit at even and odd indexes, so index ^ 1 gives the partner: '(' at 0 maps
        /// to ')' at 1 and back.
        /// </summary>
        private static char[] CharSwapTable = { '(', ')', '[', ']', '{', '}', '<', '>' };
        private static char ReverseChar(char c) {
            for (int i = 0; i < CharSwapTable.Length; i++) {
                if (CharSwapTable[i] == c) {
                    return CharSwapTable[i ^ 1];
                }
            }

            return c;
        }
        /// <summary>
        /// Reverses the char array, then swaps back any CRLF and surrogate pairs that the reversal
        /// turned around, then mirrors brackets so that '(ab)' becomes '(ba)' and not ')ba('.
        /// </summary>
        public static string Reverse(string s) {
            char[] array = s.ToCharArray();
            int i, j;
            for (i = 0; i < array.Length / 2; i++) {
                j = array.Length - i - 1;
                swapItems(ref array[i], ref array[j]);
            }

            i = 0;
            while (i + 1 < array.Length) {
                // After reversal a CRLF reads LF then CR and a surrogate pair reads low then high;
                // swapping them and skipping both restores the pair.
                if ((array[i] == '\n' && array[i + 1] == '\r') || (char.IsLowSurrogate(array[i]) && char.IsHighSurrogate(array[i + 1]))) {
                    swapItems(ref array[i], ref array[i + 1]);
                    i += 2;
                    continue;
                }
                i++;
            }

            for (i = 0; i < array.Length; i++) {
                array[i] = ReverseChar(array[i]);
            }

            return new string(array);
        }

        public static bool FindTruncationPoint(Encoding encoding, string text, int truncationBytes, out int truncatLenChars) {
            return FindTruncationPoint(encoding, text, truncationBytes, 0, out truncatLenChars);
        }

        /// <summary>
        /// Adds up the byte count of each char from baseOffset and, as soon as the total passes
        /// truncationBytes, returns how many chars fit before it. Example, UTF-8 with a limit of 4
        /// and 'aébc': 1+2+1 is 4 and fits, 'c' makes 5, so 3 chars fit and the result is true.
        /// False with length 0 means the whole rest fits.
        /// </summary>
        public static bool FindTruncationPoint(Encoding encoding, string text, int truncationBytes, int baseOffset, out int truncatLenChars) {
            int count = 0;
            for (int i = baseOffset; i < text.Length; i++) {
                count += encoding.GetByteCount(new char[] { text[i] });
                if (count > truncationBytes) {
                    truncatLenChars = i - baseOffset;
                    return true;
                }
            }
            truncatLenChars = 0;
            return false;
        }

        /// <summary>
        /// Only the ASCII digits 0 to 9 count, and an empty string is not numeric.
        /// </summary>
        public static bool IsStringNumeric(string s) {
            bool hasChars = false;
            foreach (char c in s) {
                if (!IsDigitSimple(c)) {
                    return false;
                }
                hasChars = true;
            }
            return hasChars;
        }

        public static bool IsStringIPv4(string hostname) {
            string[] parts = hostname.Split(new char[] { '.' });
            if (parts.Length != 4) {
                return false;
            }
            foreach (string item in parts) {
                if (!IsStringNumeric(item)) {
                    return false;
                }
            }
            foreach (string item in parts) {
                try {
                    ulong value = ulong.Parse(item);
                    if (value > 255) {
                        return false;
                    }
                } catch {
                    return false;
                }
            }
            return true;
        }

        public static bool IsDigitSimple(char c) {
            switch (c) {
            case '0':
            case '1':
            case '2':
            case '3':
            case '4':
            case '5':
            case '6':
            case '7':
            case '8':
            case '9':
                return true;
            default:
                return false;
            }
        }
        /// <summary>
        /// Returns each character as its own string, with a high surrogate joined to the low one
        /// right after it. A lone low surrogate is dropped, as is a high surrogate that is not
        /// followed by a low one.
        /// </summary>
        public static LinkedList<string> CharsInString(string s) {
            LinkedList<string> list = new LinkedList<string>();
            char high = '\0';
            foreach (char c in s) {
                if (char.IsLowSurrogate(c)) {
                    if (high != '\0') {
                        list.AddLast(high.ToString() + c);
                    }
                    high = '\0';
                } else if (char.IsHighSurrogate(c)) {
                    high = c;
                } else {
                    list.AddLast(c.ToString());
                    high = '\0';
                }
            }
            return list;
        }
    }
}
