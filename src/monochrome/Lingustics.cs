/*
 * Recognizes replies from IRC services about passwords, nick registration and identification by
 * splitting a message into words and comparing them case-insensitively. The helpers check for
 * single words anywhere, contiguous word sequences, all of a list, or any of a list. The message
 * checks combine these, so the result does not depend on exact punctuation or capitalization.
 */
using System;
using static monochrome.IRC;

namespace monochrome
{
    class Lingustics
    {
        /// <summary>
        /// Ordinal ignore-case comparison, so "PASSWORD" matches "password".
        /// </summary>
        static public StringComparer WordComparer { get { return StringComparer.OrdinalIgnoreCase; } }
        static public bool WordPresent(string[] words, string word)
        {
            StringComparer comparer = WordComparer;
            foreach (string item in words)
            {
                if (comparer.Equals(item, word)) { return true; }
            }
            return false;
        }
        /// <summary>
        /// The caller's loop bound guarantees that wordsBase plus the sequence length never exceeds
        /// the word count.
        /// </summary>
        static private bool __WordSequencePresent_Match(string[] words, string[] sequence, int wordsBase)
        {
            StringComparer comparer = WordComparer;
            for (int i = 0; i < sequence.Length; i++)
            {
                if (!comparer.Equals(words[wordsBase + i], sequence[i])) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Words must be adjacent and in order. An empty sequence matches at position 0, and a
        /// sequence longer than the message never matches.
        /// </summary>
        static public bool WordSequencePresent(string[] words, string[] sequence)
        {
            for (int i = 0; i <= words.Length - sequence.Length; i++)
            {
                if (__WordSequencePresent_Match(words, sequence, i)) { return true; }
            }
            return false;
        }
        /// <summary>
        /// An empty list returns true here, while WordsPresentAny returns false for one.
        /// </summary>
        static public bool WordsPresent(string[] words, string[] list)
        {
            foreach (var item in list)
            {
                if (!WordPresent(words, item)) { return false; }
            }
            return true;
        }
        static public bool WordsPresentAny(string[] words, string[] list)
        {
            foreach (var item in list)
            {
                if (WordPresent(words, item)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Runs of separators produce no empty words, so "Password accepted." gives "Password" and
        /// "accepted". Other punctuation stays attached, so "nick:" does not match "nick".
        /// </summary>
        static public string[] StringToWords(string msg) // spaces, dots and commas mark the end of a word (so, both are words)
        {
            return msg.Split(new char[] { ' ', '.', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // X password incorrect.
        static public bool IsMsgPasswordIncorrect(string msg)
        {
            string[] words = StringToWords(msg);
            // The two words may appear anywhere and in either order.
            return WordPresent(words, "password") && WordPresent(words, "incorrect");
        }

        // N?ickNAMEserv: nick is not registered
        static public bool IsMsgNickNotRegistered(string msg)
        {
            string[] words = StringToWords(msg);
            // Needs "nick" or "nickname" anywhere, plus "not registered" as adjacent words.
            // "Nickname is not registered" matches, but "is not yet registered" does not.
            return (WordPresent(words, "nick") || WordPresent(words, "nickname")) && WordSequencePresent(words, new[] { "not", "registered" });
        }

        // P?assword accepted.
        static public bool IsMsgPasswordAccepted(string msg)
        {
            string[] words = StringToWords(msg);
            return WordPresent(words, "password") && WordPresent(words, "accepted");
        }

        static public bool WordSequencePresent(string[] words, string sequence)
        {
            // The phrase is split by the same rules as the message, so "now, logged in" still
            // matches the three-word sequence.
            return WordSequencePresent(words, StringToWords(sequence));
        }
        static public bool WordSequencePresent(string msg, string sequence)
        {
            return WordSequencePresent(StringToWords(msg), sequence);
        }

        static public bool IsMsgSuccessfullyIdentified(string msg)
        {
            // Any one of the four phrases is enough. For example, "You are now identified for this
            // nick." matches "now identified".
            string[] words = StringToWords(msg);
            if (WordSequencePresent(words, "successfully identified")) { return true; }
            if (WordSequencePresent(words, "password accepted")) { return true; }
            if (WordSequencePresent(words, "now logged in")) { return true; }
            if (WordSequencePresent(words, "now identified")) { return true; }
            return false;
        }

    }
}
