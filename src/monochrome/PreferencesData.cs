/*
 * Holds every user preference as plain fields and moves them through an IPreferencesIO in Process,
 * one named entry per field. The multi-line text fields stay as raw strings; the get methods and
 * list properties split them on demand through SplitLines, building a new array or set on each
 * call. Because it is a struct, each copy is independent: Process and field assignments change
 * only the copy they are called on, and each PreferencesChanged handler receives its own copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace monochrome
{
    // Snapshot of the user preferences; copied by value, stored through IPreferencesIO
    public struct PreferencesData
    {
        // IRC real name
        public string fullName;
        // One alias per line: "name=command"
        public string aliases;
        // Event types (JOIN, PART, QUIT, ...) not shown in the windows, separated by spaces or lines
        public string hideMessageTypes;
        // Refuse to message users that are not visible on a shared channel
        public bool outgoingMsgSecurity;
        public string timestampFormat;
        public bool displayColors;
        public bool displayFormatting;
        // Maximum bytes per sent line, <= 0: don't split
        public int splitLines;
        // Masks, one per line
        public string ignore;
        // Masks or "#channel[@network]", one per line
        public string halfIgnore;
        // One per line
        public string triggerWords;
        public bool triggerWordsCaseSensitive;
        public bool useIdent;
        public string identName;
        public bool useLogging;
        // Relative paths (".\\Logs") are taken from PreferencesManager.AppPath
        public string loggingPath;
        public bool splitLogsByDays;
        public string loggingTimestampFormat;
        // "" = ask for every file
        public string xferDefaultDirectory;
        // "from-to"
        public string xferPortRange;
        // DCC auto-accept: user masks and "#channel[@network]" masks, one per line
        public string xferAAUsers;
        public string xferAAChannels;
        public string awayMessage;
        public string partMessage;
        public string kickMessage;
        public string quitMessage;
        public string fontName;
        // Points
        public int fontSize;
        // Empty = system colors
        public ColorDesc colorBackground;
        public ColorDesc colorText;

        /// <summary>
        /// Shared by every SplitLines call; with RemoveEmptyEntries a "\r\n" pair yields no empty
        /// item between its two characters.
        /// </summary>
        static readonly char[] m_lineSeparators = new char[] { '\r', '\n' };

        /// <summary>
        /// Each field goes by ref with its entry name, so the io can fill it, read it, or both. The
        /// names are the keys handed to the io, so a renamed string here no longer matches entries
        /// kept under the old name.
        /// </summary>
        public void Process(IPreferencesIO io)
        {
            io.Process(ref fullName, "fullName");
            io.Process(ref aliases, "aliases");
            io.Process(ref hideMessageTypes, "hideMessageTypes");
            io.Process(ref outgoingMsgSecurity, "outgoingMsgSecurity");
            io.Process(ref timestampFormat, "timestampFormat");
            io.Process(ref displayColors, "displayColors");
            io.Process(ref displayFormatting, "displayFormatting");
            io.Process(ref splitLines, "splitLines");
            io.Process(ref ignore, "ignore");
            io.Process(ref halfIgnore, "halfIgnore");
            io.Process(ref triggerWords, "triggerWords");
            io.Process(ref triggerWordsCaseSensitive, "triggerWordsCaseSensitive");
            io.Process(ref useIdent, "useIdent");
            io.Process(ref identName, "identName");
            io.Process(ref useLogging, "useLogging");
            io.Process(ref loggingPath, "loggingPath");
            io.Process(ref splitLogsByDays, "splitLogsByDays");
            io.Process(ref loggingTimestampFormat, "loggingTimestampFormat");
            io.Process(ref xferDefaultDirectory, "xferDefaultDirectory");
            io.Process(ref xferPortRange, "xferPortRange");
            io.Process(ref xferAAUsers, "xferAAUsers");
            io.Process(ref xferAAChannels, "xferAAChannels");
            io.Process(ref awayMessage, "awayMessage");
            io.Process(ref partMessage, "partMessage");
            io.Process(ref kickMessage, "kickMessage");
            io.Process(ref quitMessage, "quitMessage");
            io.Process(ref fontName, "fontName");
            io.Process(ref fontSize, "fontSize");
            io.Process(ref colorBackground, "colorBackground");
            io.Process(ref colorText, "colorText");
        }

        /// <summary>
        /// Builds a new case-insensitive set on each get. The text is split on spaces, commas, tabs
        /// and line breaks, and every item is upper-cased, so "join, Part\nJOIN" gives {JOIN,
        /// PART}; null gives an empty set.
        /// </summary>
        public SortedSet<string> hideMessageTypeList
        {
            get
            {
                SortedSet<string> ret = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                if (hideMessageTypes != null)
                {
                    foreach (string type in hideMessageTypes.Split(new char[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        ret.Add(type.ToUpperInvariant());
                }
                return ret;
            }
        }

        /// <summary>
        /// Split only on line breaks, so a line holding several words stays one entry.
        /// </summary>
        public IEnumerable<string> triggerWordList
        {
            get { return SplitLines(triggerWords); }
        }

        /// <summary>
        /// One mask per returned item; blank lines and surrounding whitespace are dropped.
        /// </summary>
        public string[] getIgnoreList()
        {
            return SplitLines(ignore);
        }

        public string[] getHalfIgnoreList()
        {
            return SplitLines(halfIgnore);
        }

        public string[] getXferAAUsers()
        {
            return SplitLines(xferAAUsers);
        }

        public string[] getXferAAChannels()
        {
            return SplitLines(xferAAChannels);
        }

        /// <summary>
        /// Null or empty gives null, so callers can tell "no default" from a message; a message of
        /// only spaces is returned unchanged.
        /// </summary>
        public string defaultAwayMessage()
        {
            return NullIfEmpty(awayMessage);
        }

        public string defaultPartMessage()
        {
            return NullIfEmpty(partMessage);
        }

        public string defaultKickMessage()
        {
            return NullIfEmpty(kickMessage);
        }

        public string defaultQuitMessage()
        {
            return NullIfEmpty(quitMessage);
        }

        /// <summary>
        /// A new Font on every get, built from the stored point size; nothing here disposes it.
        /// </summary>
        public Font Font
        {
            get { return new Font(fontName, fontSize, FontStyle.Regular, GraphicsUnit.Point); }
        }

        // A new Font on every call, the caller disposes it
        public Font ListFont
        {
            get { return new Font(fontName, fontSize, FontStyle.Regular, GraphicsUnit.Point); }
        }

        /// <summary>
        /// An empty color resets the control to its system default instead of keeping an earlier
        /// custom color; a set color is applied with alpha forced to 255, so any stored
        /// transparency is dropped.
        /// </summary>
        public void ApplyColors(Control control)
        {
            if (colorBackground.IsEmpty)
                control.ResetBackColor();
            else
                control.BackColor = Color.FromArgb(255, colorBackground.PlatformColor);

            if (colorText.IsEmpty)
                control.ResetForeColor();
            else
                control.ForeColor = Color.FromArgb(255, colorText.PlatformColor);
        }

        // Non-empty trimmed lines
        internal static string[] SplitLines(string text)
        {
            // Also used by ServerParams. Example: " a \r\n\r\n  \r\n b" gives ["a", "b"]: the
            // split removes the empty items between the separators, and the trim check removes the
            // spaces-only line. Null gives an empty array.
            List<string> ret = new List<string>();
            if (text != null)
            {
                foreach (string line in text.Split(m_lineSeparators, StringSplitOptions.RemoveEmptyEntries))
                {
                    string trimmed = line.Trim();
                    if (trimmed != "")
                        ret.Add(trimmed);
                }
            }
            return ret.ToArray();
        }

        static string NullIfEmpty(string text)
        {
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }
}
