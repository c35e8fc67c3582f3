/*
 * Completes the word before the caret in an edit box from a list of strings supplied by a source,
 * cycling forwards or backwards through the matches on repeated triggers. AutoCompleteHandler
 * finds the token, keeps the text after it, and asks AutoCompleteContext for the next entry whose
 * start matches the token. Between triggers the handler keeps the caret offset where completion
 * began and the end of the last inserted completion, so each trigger replaces the previous
 * completion instead of extending it. Any text change the handler did not make itself, or a call
 * to Reset, discards this state. ChannelStatusRecord pairs a prefix with the UTC time of its last
 * activity.
 */
using System;
using System.Collections.Generic;

using IRCUtils;

namespace monochrome
{
    public class AutoCompleteContext
    {
        private LinkedList<string> values;
        /// <summary>
        /// Node of the last returned match, or null before any match, which makes the next call
        /// scan from an end of the list.
        /// </summary>
        private LinkedListNode<string> walk;

        public AutoCompleteContext(LinkedList<string> _values)
        {
            values = _values;
        }

        /// <summary>
        /// Case-insensitive-style prefix test through Nicks.Equals: "bo" against "bob" compares
        /// "bo" with "bo". Empty input, or input longer than the candidate, never matches.
        /// </summary>
        static private bool Compare(string input, string test)
        {
            int len = input.Length;
            if (len < 1 || len > test.Length)
            {
                return false;
            }

            return Nicks.Equals(input, test.Substring(0, len));
        }

        /// <summary>
        /// Steps one node and wraps past either end, so the list is walked as a circle.
        /// </summary>
        private LinkedListNode<string> CircularNext(LinkedListNode<string> walk, bool reverse)
        {
            if (reverse)
            {
                LinkedListNode<string> next = walk.Previous;
                if (next == null)
                {
                    next = values.Last;
                }

                return next;
            }
            else
            {
                LinkedListNode<string> next = walk.Next;
                if (next == null)
                {
                    next = values.First;
                }

                return next;
            }
        }

        /// <summary>
        /// The first successful call leaves walk on the match it returns. Later calls search from
        /// the node after it and wrap around the list.
        /// </summary>
        public string Next(string input, bool reverse)
        {
            if (walk == null)
            {
                if (reverse)
                {
                    walk = values.Last;
                    while (walk != null)
                    {
                        if (Compare(input, walk.Value))
                        {
                            return walk.Value;
                        }

                        walk = walk.Previous;
                    }
                }
                else
                {
                    walk = values.First;
                    while (walk != null)
                    {
                        if (Compare(input, walk.Value))
                        {
                            return walk.Value;
                        }

                        walk = walk.Next;
                    }
                }
            }
            else
            {
                // The starting node is not checked again unless it is the list's only element. If
                // nothing else matches, null is returned and walk stays where it was.
                LinkedListNode<string> guard = walk;
                walk = CircularNext(walk, reverse);

                do
                {
                    if (Compare(input, walk.Value))
                    {
                        return walk.Value;
                    }

                    walk = CircularNext(walk, reverse);
                }
                while (walk != guard);
            }

            return null;
        }

    }

    public class AutoCompleteHandler
    {
        private IAutoCompleteSource Source;
        private AutoCompleteContext autoComplete = null;
        private IAutoCompleteEditBox EditBox;
        private int autoCompleteOffset;
        private int autoCompleteOffsetEnd;
        private bool m_ownUpdate = false;

        public AutoCompleteHandler(IAutoCompleteSource source, IAutoCompleteEditBox editBox)
        {
            EditBox = editBox;
            Source = source;
        }

        public void OnTriggerAutoComplete(bool bShift)
        {
            if (Source != null) Run(bShift);
        }

        /// <summary>
        /// m_ownUpdate is true only while Run writes its own completion, so only outside edits end
        /// the completion cycle.
        /// </summary>
        public void OnTextChanging()
        {
            if (!m_ownUpdate)
            {
                Reset();
            }
        }

        public void OnEnterLeave()
        {
            Reset();
        }

        /// <summary>
        /// Characters that separate tokens; a token starts after the nearest one before the caret.
        /// </summary>
        private static bool isSpacing(char c)
        {
            switch (c)
            {
                case ' ':
                case ',':
                case '.':
                case ':':
                case ';': return true;
                default: return false;
            }
        }

        private void Run(bool reverse)
        {
            if (autoComplete == null)
            {
                if (Source == null)
                {
                    return;
                }

                LinkedList<string> autoStrings = Source.GetACStrings();

                if (autoStrings == null)
                {
                    return;
                }

                autoComplete = new AutoCompleteContext(autoStrings);
            }


            // The caret is taken as the end of the selection.
            int nCaretPos = EditBox.GetSelectionEnd();

            // Store first offset for reset between incrementals
            if (autoCompleteOffset < 0)
            {
                autoCompleteOffset = nCaretPos;
            }

            if (autoCompleteOffset < 0)
            {
                return;
            }

            // Walk backwards to start of token
            int wordStart = autoCompleteOffset;
            string edText = EditBox.GetText();
            // Clamped because the text may have become shorter than the stored offset.
            if (wordStart > edText.Length) wordStart = edText.Length;

            while (true)
            {
                if (wordStart == 0 || isSpacing(edText[wordStart - 1])) break;
                wordStart--;
            }

            // Determine size of token
            int wordSize = 0;
            while (true)
            {
                // The token stops at the original offset, so the typed prefix stays the search
                // key. For "hello bo" with offset 8, a later "hello bob" still yields token "bo".
                if (wordStart + wordSize >= edText.Length || wordStart + wordSize >= autoCompleteOffset || isSpacing(edText[wordStart + wordSize])) break;
                wordSize++;
            }

            // Get the bit we're not editing
            string endString;
            // On the first trigger, the text after the token is kept minus leading separators. On
            // later triggers, everything after the previous completion's end is kept.
            if (autoCompleteOffsetEnd < autoCompleteOffset)
            {
                int o = wordStart + wordSize;
                while (true)
                {
                    if (o < edText.Length && isSpacing(edText[o]))
                    {
                        ++o;
                        continue;
                    }
                    break;
                }
                endString = edText.Substring(o);
            }
            else if (autoCompleteOffsetEnd < edText.Length)
            {
                endString = edText.Substring(autoCompleteOffsetEnd);
            }
            else
            {
                endString = "";
            }

            // Get the bit we're iterating
            string current = edText.Substring(wordStart, wordSize);
            string next = autoComplete.Next(current, reverse);
            if (next != null)
            {
                // A completion at the start of the line that is not a channel gets ": " appended,
                // so "bo" becomes "bob: ".
                string nickSuffix = wordStart == 0 && !Nicks.IsChannel(next, Source.GetACChanTypes()) ? ": " : "";
                string newText = edText.Substring(0, wordStart) + next + nickSuffix;
                // The end of the inserted text becomes both the new caret position and the
                // boundary the next trigger replaces up to.
                int off = autoCompleteOffsetEnd = newText.Length;
                newText += endString;

                try
                {
                    // The flag keeps OnTextChanging from resetting during this write, and finally
                    // clears it even if SetText throws.
                    m_ownUpdate = true;
                    EditBox.SetText(newText, off);
                } finally { m_ownUpdate = false; }
            }
        }


        public void Reset()
        {
            // -1 marks that no completion is in progress, so the next Run records a fresh offset
            // and builds a new context.
            autoCompleteOffset = autoCompleteOffsetEnd = -1;
            autoComplete = null;
        }

        /// <summary>
        /// Switches to another source and drops any completion built from the old one.
        /// </summary>
        public void Reset(IAutoCompleteSource source)
        {
            Source = source;
            Reset();
        }

    }

    public sealed class ChannelStatusRecord
    {
        public string Prefix;
        public DateTime Activity;


        /// <summary>
        /// Activity starts at the creation time.
        /// </summary>
        public ChannelStatusRecord(string prefix = "")
        {
            Prefix = prefix;
            OnActivity();
        }

        public void OnActivity()
        {
            Activity = DateTime.UtcNow;
        }

    }
}
