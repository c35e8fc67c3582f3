/*
 * Holds one line of text as an ordered list of styled runs (TextLineElem), each with its own style
 * and tag. Lines are built by factory methods, by the + operators, or by parsing IRC and ANSI
 * control codes in FromIRC, and are then reshaped by substring, filter, retag, style and hyperlink
 * passes that return new lines. Layout follows a fixed path: GetWords measures words with the
 * FontArray calculators, SplitLines turns those measurements into wrapped rows, and DrawEx,
 * HeightFromWords and PointToCharacter all use that same split, so drawing, height and hit testing
 * agree. Character offsets everywhere index into the concatenated text that ToString returns.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace monochrome
{
    /// <summary>
    /// Line of styled text
    /// </summary>
    public class TextLine
    {
        /// <summary>
        /// Transform used by Filter on each run's text; a run whose result is the empty string is
        /// dropped.
        /// </summary>
        public delegate string FilterFunc(string text);
        /// <summary>
        /// Transform used by FilterStyle on each run's style; the text and tag of the run are kept.
        /// </summary>
        public delegate TextStyle FilterStyleFunc(TextStyle style);

        /// <summary>
        /// Shared by DrawSimple: NoPrefix keeps '&amp;' as a literal character instead of a
        /// mnemonic marker, and SingleLine stops TextRenderer from breaking the text itself.
        /// </summary>
        public const TextFormatFlags textFormatFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

        /// <summary>
        /// Runs in display order. When runs are added through Add, empty text is skipped and a run
        /// is merged into the previous one when style and tag match. Filter appends to this list
        /// directly, so it skips merging.
        /// </summary>
        private LinkedList<TextLineElem> Elems;

        /// <summary>
        /// Measurements of one character, filled in by GetWords: Width has the calculator padding
        /// subtracted and is clamped at zero, WidthHT is the padded width, and Height is the
        /// character height.
        /// </summary>
        public struct CharSpecs
        {
            public int Width;
            public int WidthHT;
            public int Height;
            public CharSpecs(int width, int widthHT, int height)
            {
                Width = width;
                WidthHT = widthHT;
                Height = height;
            }
        }

        /// <summary>
        /// Measurements of one word plus the separators that follow it. BaseChar is the offset of
        /// the word's first character in the line. Width sums the unpadded widths of the word
        /// pieces, Spacing is the width of the trailing separators, WidthHT is Width plus one
        /// padding, and CharSpecs covers the word characters only.
        /// </summary>
        public struct WordSpecs
        {
            public int BaseChar;
            public int Height;
            public int Width;
            public int Spacing;
            public int WidthHT;
            public CharSpecs[] CharSpecs;
        }
        /// <summary>
        /// Simple rendering (single line, no word wrap).
        /// </summary>
        /// <param name="target"></param>
        /// <param name="fonts"></param>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="colorResolver"></param>
        public void DrawSimple(Graphics target, FontArray fonts, int X, int Y, TextStyle.ColorResolver colorResolver)
        {
            // Runs are placed side by side. Each run advances curX by its padded width minus
            // padding, so the padding does not open gaps between runs.
            int curX = X;
            foreach (TextLineElem elem in Elems)
            {
                TextStyle style = elem.Style;
                // The calculator is looked up per run because each run can use a different font
                // style.
                CharSizeCalculator calc = fonts.GetCalc(style.FontStyle);
                // determine this particular string's size
                Size spec = calc.WidthOfStringPadded(elem.Text);
                // and make a display rectangle from it
                var bounds = new Rectangle(curX, Y, short.MaxValue, spec.Height); // Mono draws nothing at int.MaxValue
                // resolve element color (for example, timestamps must not be affected by this)
                var color = elem.ResolveColor(colorResolver);
                // The fill uses the same unpadded width as the advance, so filled backgrounds of
                // adjacent runs meet without overlapping.
                if (color.Background.A != 0) // Mono's TextRenderer does not fill the background
                    using (var brush = new SolidBrush(color.Background))
                        target.FillRectangle(brush, curX, Y, Math.Max(0, spec.Width - calc.Padding), spec.Height);
                // draw the text (use calc.Font instead of style.Font as it might have
                // changed due to the fallback stuff)
                TextRenderer.DrawText(target, elem.Text, calc.Font, 
                    bounds, color.Foreground, color.Background, textFormatFlags);
                // move to the next item
                curX += Math.Max(0, spec.Width - calc.Padding);
            }
        }

        /// <summary>
        /// One wrapped row: CharBase and CharCount select its characters, YOffset is its top
        /// relative to the first row, and Height is the tallest item placed on it.
        /// </summary>
        private struct LineSplitEntry 
        {
            public int CharBase;
            public int CharCount;
            public int YOffset;
            public int Height;

            public LineSplitEntry(int _CharBase, int _CharCount, int _YOffset, int _Height)
            {
                CharBase = _CharBase;
                CharCount = _CharCount;
                YOffset = _YOffset;
                Height = _Height;
            }
        }

        /// <summary>
        /// Collects rows while SplitLines runs. Height is the running maximum for the open row, and
        /// CharBase and YOffset are where that row starts.
        /// </summary>
        private class LineSplitHelper 
        {
            private LinkedList<LineSplitEntry> Data;
            private int YOffset;
            private int Height;
            private int CharBase;

            public LineSplitHelper() 
            {
                Data = new LinkedList<LineSplitEntry>();
            }

            public void OnHeight(int newHeight) 
            {
                // Height only grows until AddEntry closes the row, so a row is as tall as its
                // tallest word or character.
                Height = Math.Max(Height, newHeight);
            }

            public void AddEntry(int NewBase) 
            {
                // A break at or before the current base is ignored, so a zero-length row is never
                // recorded.
                if (NewBase > CharBase) {
                    Data.AddLast(new LineSplitEntry(CharBase, NewBase - CharBase, YOffset, Height));
                    CharBase = NewBase;
                    // The next row starts directly below the one just closed, and its height
                    // starts again from zero.
                    YOffset += Height;
                    Height = 0;
                }
            }

            public LinkedList<LineSplitEntry> Finalize() 
            {
                // Closes the open row with CharCount int.MaxValue, which Substring clips to the
                // end of the line. Because of this the result always has at least one entry, even
                // for an empty word list. Call this only once.
                Data.AddLast(new LineSplitEntry(CharBase, int.MaxValue, YOffset, Height));
                return Data;
            }
        }

        
        /// <summary>
        /// Ordinary rendering
        /// </summary>
        /// <param name="target"></param>
        /// <param name="fonts"></param>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="widthLimit"></param>
        /// <param name="colorResolver"></param>
        public void DrawEx(Graphics target, FontArray fonts, int X, int Y, 
            int widthLimit, TextStyle.ColorResolver colorResolver, LinkedList<WordSpecs> words)
        {
            // make the lines
            LinkedList<LineSplitEntry> lines = SplitLines(words, widthLimit);
            // cut and paste
            foreach (LineSplitEntry entry in lines) {
                // Each row is cut out as its own TextLine and drawn unwrapped at its vertical
                // offset. The words must come from GetWords on this same line with the same fonts,
                // or the offsets will not match the text.
                Substring(entry.CharBase, entry.CharCount)
                    .DrawSimple(target, fonts, X, Y + entry.YOffset, colorResolver);
            }
        }

        /// <summary>
        /// Returns '\0' past the end, so the control-code parsers can look ahead without checking
        /// the length first.
        /// </summary>
        private static char readCharGuarded(string text, int index)
        {
            if (index >= text.Length)
                return '\0';
            return text[index];
        }

        /// <summary>
        /// Does the splitting work for DrawEx
        /// </summary>
        /// <param name="words"></param>
        /// <param name="targetWidth"></param>
        /// <returns></returns>
        private static LinkedList<LineSplitEntry> SplitLines(LinkedList<WordSpecs> words, 
            int targetWidth)
        { 
            // initialize line builder
            LineSplitHelper split = new LineSplitHelper();
            // iterate words
            int curWidth = 0;
            // Example: targetWidth 100 and a first word with WidthHT 64, Width 60 and Spacing 5
            // leave curWidth at 65. A next word with WidthHT 40 gives 105, which is over 100, so a
            // row break is placed at that word's BaseChar. Trailing spacing is never part of the
            // fit test.
            foreach (WordSpecs word in words) {
                // The curWidth > 0 check stops a word that starts a row from breaking before
                // itself, since that would produce an empty row.
                if (curWidth > 0 && curWidth + word.WidthHT > targetWidth) {
                    // the word overflown the visible area
                    split.AddEntry(word.BaseChar);
                    curWidth = 0;
                }

                // Reached only when the word is wider than targetWidth even on an empty row, so it
                // is broken between characters instead.
                if (curWidth + word.WidthHT > targetWidth) {
                    // that wasn't a malfunction, it's just this word is really long
                    // enumerate its characters
                    for (int i = 0; i < word.CharSpecs.Length; ++i) {
                        CharSpecs ch = word.CharSpecs[i];
                        // As with words, the first character of a row is always kept, so every row
                        // gets at least one character even when targetWidth is smaller than a
                        // single character.
                        if (curWidth > 0 && curWidth + ch.WidthHT > targetWidth) {
                            // the char overflown the visible area
                            split.AddEntry(word.BaseChar + i);
                            curWidth = 0;
                        }
                        // expand the line
                        split.OnHeight(ch.Height);
                        // character
                        curWidth += ch.Width;
                    }
                    // spacing
                    curWidth += word.Spacing;
                } else {
                    // expand the line
                    split.OnHeight(word.Height);
                    // use the entire width of the word
                    curWidth += word.Width + word.Spacing;
                }
            }
            // finalize
            return split.Finalize();
        }

        /// <summary>
        /// Produce all word measurement information for this line.
        /// </summary>
        /// <param name="fonts"></param>
        /// <returns></returns>
        public LinkedList<WordSpecs> GetWords(FontArray fonts)
        {
            // Essentially just a bunch of rules to tell
            // what makes a word, what are its size, what are its parameters once
            // it doesn't fit
            var result = new LinkedList<WordSpecs>();
            // Offset in the whole line where the next word begins. It moves forward by every
            // character consumed, spacing included.
            int resultCharBase = 0;
            // The cursor (node plus innerCharPos) persists across words, so a word can start
            // partway into a run and can continue into following runs when the style changes
            // mid-word.
            LinkedListNode<TextLineElem> curElemNode = Elems.First;
            int innerCharPos = 0;
            // iterate through elements
            while (curElemNode != null) {
                // word size accumulators
                int awHeight = 0, awWidth = 0, awSpacing = 0;
                // are we on a space?
                bool dlSpacing = false;
                // how much have we parsed?
                int dlArgOffset = 0;
                // current word
                string dlCurText = "";
                // characters in said word (used to generate char-specific info)
                LinkedList<CharSpecs> dlCharSpecs = new LinkedList<CharSpecs>();
                // Set on every pass, so WidthHT uses the padding of the last run the word touched.
                int padding = 0;
                // iterate until a non-empty word is found
                while (curElemNode != null) {
                    TextLineElem curElem = curElemNode.Value;
                    CharSizeCalculator calc = fonts.GetCalc(curElem.Style.FontStyle);
                    padding = calc.Padding;
                    // get next word
                    int wordLen = dlSpacing ? ExtractSpacing(curElemNode.Value.Text, innerCharPos) :
                        ExtractWord(curElemNode.Value.Text, innerCharPos);
                    // In word mode this takes the non-separator characters; in spacing mode it
                    // takes the separators. Either can be empty, for example when a run starts
                    // with a space while in word mode; that only switches modes.
                    string curText = curElemNode.Value.Text.Substring(innerCharPos, wordLen);
                    // measure said word
                    Size curSize = calc.WidthOfStringPadded(curText);
                    // accumulate single pass info
                    dlArgOffset += wordLen;
                    // Each piece is measured on its own and the padding removed, so a word split
                    // across runs is the sum of its pieces.
                    int curWidth = Math.Max(0, curSize.Width - calc.Padding);
                    // small overlap is okay
                    if (dlSpacing) {
                        awSpacing += curWidth;
                    } else {
                        awWidth += curWidth;
                        dlCurText += curText;
                        // time to precalculate this stuff
                        foreach (string ch in CharSizeCalculator.SplitString(curText)) {
                            // Per-character entries are computed ahead of time so SplitLines can
                            // break an overlong word without measuring again.
                            var chSize = calc.WidthOfCharPadded(ch);
                            dlCharSpecs.AddLast(
                                new CharSpecs(Math.Max(0, chSize.Width - calc.Padding),
                                              chSize.Width,
                                              chSize.Height));
                        }
                    }
                    // Height also covers spacing pieces, so a tall space can make its word's row
                    // taller.
                    awHeight = Math.Max(awHeight, curSize.Height);
                    // proceed to next part
                    innerCharPos += wordLen;
                    // this element is over?
                    if (innerCharPos == curElemNode.Value.Text.Length) {
                        // When a run is used up, the scan moves to the next run without changing
                        // mode, so separators or word characters continue across the run boundary.
                        innerCharPos = 0;
                        curElemNode = curElemNode.Next;
                        continue;
                    }
                    // should we stop scanning?
                    if (dlSpacing) {
                        // space after word? Then we're over.
                        break;
                    }
                    // word after space? Good, the word is over.
                    dlSpacing = true;
                }
                // Generate the thing
                WordSpecs specs = new WordSpecs();
                // Example: a single run "ab  cd" gives a first word "ab" with Spacing for the two
                // spaces and BaseChar 0, which consumes 4 characters. The second word is "cd" with
                // BaseChar 4 and Spacing 0. An empty line gives an empty list.
                specs.BaseChar = resultCharBase;
                specs.Height = awHeight;
                specs.Width = awWidth;
                specs.Spacing = awSpacing;
                // Padded width of the word body only. SplitLines uses it to test whether a word
                // fits, while it advances by Width plus Spacing.
                specs.WidthHT = awWidth + padding;
                specs.CharSpecs = ArrayHelper.Arrayify(dlCharSpecs);
                result.AddLast(specs);
                // Includes the trailing separators, so the next word's BaseChar is its true
                // offset.
                resultCharBase += dlArgOffset;
            }
            return result;
        }

        /// <summary>
        /// Calculate height of this word list if wrapped to fit the targetWidth.
        /// </summary>
        /// <param name="words"></param>
        /// <param name="targetWidth"></param>
        /// <returns></returns>
        public static int HeightFromWords(LinkedList<WordSpecs> words, int targetWidth)
        {
            // Uses the same split as DrawEx, so the reported height matches what is drawn.
            var lines = SplitLines(words, targetWidth);
            if (lines.Count == 0)
                return 0;
            var lastLine = lines.Last.Value;
            // The bottom edge of the last row is the total height. With no words this is the
            // single empty row's height, 0.
            return lastLine.YOffset + lastLine.Height;
        }

        /// <summary>
        /// Simple non-AA-breaking word extraction
        /// </summary>
        /// <param name="str"></param>
        /// <param name="extractBase"></param>
        /// <returns></returns>
        private static int ExtractWord(string str, int extractBase)
        {
            // Counts the characters before the first char.IsSeparator match. That test is true
            // only for Unicode space, line and paragraph separators, so tabs stay inside words.
            int offset = extractBase;
            while (offset < str.Length && !char.IsSeparator(str[offset]))
                ++offset;
            return offset - extractBase;
        }

        private static int ExtractSpacing(string str, int extractBase)
        {
            // Mirror of ExtractWord: counts the run of separator characters starting at
            // extractBase.
            int offset = extractBase;
            while (offset < str.Length && char.IsSeparator(str[offset]))
                ++offset;
            return offset - extractBase;
        }

        public int PointToCharacter_SingleLine(int X, FontArray fonts)
        {
            // curX is the left edge of the current character and curChar its offset in the line;
            // both advance together.
            int curX = 0, curChar = 0;
            foreach (TextLineElem elem in Elems)
            {
                CharSizeCalculator calc = fonts.GetCalc(elem.Style.FontStyle);
                // enumerate charactes
                foreach (string ch in CharSizeCalculator.SplitString(elem.Text))
                {
                    // measure string width
                    int awidth = calc.WidthOfChar(ch).Width;
                    // A point counts as on this character until half the padding past its right
                    // edge. Example: curX 0, awidth 10, Padding 4 maps every X below 12 to this
                    // character.
                    if (X < curX + awidth + calc.Padding / 2)
                    { // X is here
                        return curChar;
                    }
                    curX += awidth;
                    // Advances by the string length, so a character that SplitString returns as
                    // two UTF-16 units counts as two offsets.
                    curChar += ch.Length;
                }
            }
            // A point past the last character maps to the offset just after the end.
            return curChar; // thit the end of the line actually!
        }

        public int PointToCharacter(Point pt, FontArray fonts, int targetWidth, LinkedList<WordSpecs> words)
        {
            // Rebuilds the same rows as DrawEx, so pt must be relative to the X and Y that were
            // passed to DrawEx.
            LinkedList<LineSplitEntry> lines = SplitLines(words, targetWidth);
            foreach (LineSplitEntry entry in lines)
            {
                // A row's hit box spans from x 0 to targetWidth across the row's height. The
                // single-line result is relative to the row, so CharBase is added to it.
                if (new Rectangle(0, entry.YOffset, targetWidth, entry.Height).Contains(pt))
                {
                    // this is the line
                    return entry.CharBase + Substring(entry.CharBase, entry.CharCount)
                        .PointToCharacter_SingleLine(pt.X, fonts);
                }
            }
            // hit nothing, consider it to hit the end of the text
            return this.Length;
        }

        public IEnumerable<TextLineElem> Elements
        {
            get
            {
                // Returns the internal run list itself, typed as IEnumerable.
                return Elems;
            }
        }

        /// <summary>
        /// Returns the offset of the next character boundary after idxPrev, stepping by
        /// TextUtils.CharsInString units within the run that contains idxPrev. Example: for a run
        /// "ab" and idxPrev 0 it returns 1. When idxPrev is at or past the end, idxPrev is returned
        /// unchanged.
        /// </summary>
        public int NextChar(int idxPrev)
        {
                int idxCur = 0;
                foreach (var elem in Elems)
                {
                    // Runs that end at or before idxPrev are skipped whole; only the run
                    // containing idxPrev is split into units.
                    int elmEnd = idxCur + elem.Text.Length;
                    if (elmEnd > idxPrev)
                    {
                        // colliding
                        foreach (string subElem in TextUtils.CharsInString(elem.Text))
                        {
                            idxCur += subElem.Length;
                            if (idxCur > idxPrev)
                                return idxCur;
                        }
                        return idxCur;
                    }
                    else
                    {
                        // continue
                        idxCur = elmEnd;
                    }
                }
                return idxPrev;
        }

        /// <summary>
        /// Builds a new line from both operands through Add, so the last run of line1 merges with
        /// the first run of line2 when their style and tag match. Neither operand changes.
        /// </summary>
        public static TextLine operator +(TextLine line1, TextLine line2) 
        {
            var add = new TextLine();
            foreach (var elem in line1.Elems)
                add.Add(elem);
            foreach (var elem in line2.Elems)
                add.Add(elem);
            return add;
        }
        
        /// <summary>
        /// The string becomes a run in TextStyle.Default with no tag, which merges into line2's
        /// first run if that run has the same style and no tag.
        /// </summary>
        public static TextLine operator +(string line1, TextLine line2)
        {
            var add = new TextLine();
            add.Add(line1);
            foreach (var elem in line2.Elems)
                add.Add(elem);
            return add;
        }

        /// <summary>
        /// Same as the other string overload, but the plain text is appended after line1.
        /// </summary>
        public static TextLine operator +(TextLine line1, string line2)
        {
            var add = new TextLine();
            foreach (var elem in line1.Elems)
                add.Add(elem);
            add.Add(line2);
            return add;
        }

        /// <summary>
        /// Starts with no runs; Length is 0 and ToString returns the empty string.
        /// </summary>
        public TextLine()
        {
            Elems = new LinkedList<TextLineElem>();
        }

        /// <summary>
        /// Convenience form that uses TextStyle.Default.
        /// </summary>
        public static TextLine Simple(string text)
        {
            return TextLine.Simple(text, TextStyle.Default);
        }

        /// <summary>
        /// Gray run of the form "[context] " with a trailing space, meant to be prepended to other
        /// text.
        /// </summary>
        public static TextLine ContextPrefix(string context)
        {
            return TextLine.Simple("[" + context + "] ", TextStyle.Gray);
        }

        /// <summary>
        /// An empty text gives a line with no runs, because Add skips empty text.
        /// </summary>
        public static TextLine Simple(string text, TextStyle style)
        {
            TextLine ret = new TextLine();
            ret.Add(text, style, null);
            return ret;
        }

        /// <summary>
        /// Chooses TextStyle.DefaultHighlight or TextStyle.Default based on the flag.
        /// </summary>
        public static TextLine Highlight(string text, bool IsHighlight)
        {
            return Simple(text, IsHighlight ? TextStyle.DefaultHighlight : TextStyle.Default);
        }


        private static byte[] HashString(string str)
        {
            // Returns the byte array from PlatformMethods.StringMD5; HashStringSimple uses only
            // its first four bytes.
            return PlatformMethods.StringMD5(str);
        }

        /// <summary>
        /// Packs the hash bytes little-endian. Example: bytes 0x12, 0x34, 0x56, 0x78 give
        /// 0x78563412. A shorter array leaves the high bytes at zero, and a high fourth byte makes
        /// the result negative.
        /// </summary>
        private static int HashStringSimple(string str)
        {
            // fold the first four bytes of the hash into an integer
            var hash = HashString(str);
            int result = 0;
            for (int i = 0; i < 4; ++i)
            { 
                if(hash.Length > i)
                    result |= hash[i] << (i * 8);
            }
            return result;
        }

        public static TextLine UserName(string text, bool self)
        {
            // The same text always hashes to the same value, so a given name always gets the same
            // style from TextStyle.UserName.
            return Simple(text, TextStyle.UserName(HashStringSimple(text), self));
        }

        public static TextLine UserNameEx(string text, TextStyle baseStyle)
        {
            // Applies TextStyle.NickEx to baseStyle; unlike UserName, no hash of the text is
            // involved.
            return Simple(text, TextStyle.NickEx(baseStyle));
        }

        public TextLine Filter(FilterFunc fn)
        {
            TextLine ret = new TextLine();
            foreach (var elem in Elems)
            {
                // Each run is transformed on its own, and its style is kept. The tag is not
                // carried over, because the two-argument constructor sets Tag to null.
                string fd = fn(elem.Text);
                if (fd != "")
                    ret.Elems.AddLast(new TextLineElem(fd, elem.Style));
            }
            return ret;
        }

        public int Length
        {
            // Counts UTF-16 units over all runs, walking the whole list on every call.
            get
            {
               int ret = 0;
               foreach (var elem in Elems)
                    ret += elem.Text.Length;
               return ret;
            }
        }

        public override string ToString()
        {
            // The joined text that all character offsets in this class refer to.
            string result = "";
            foreach (var elem in Elems)
                result += elem.Text;
            return result;
        }

        private void Add(TextLineElem elem)
        {
            // Goes through the main Add, so the copied run can merge with the previous one.
            Add(elem.Text, elem.Style, elem.Tag);
        }

        private void Add(string text)
        {
            // Adds text in TextStyle.Default with no tag; used by the string + operators.
            Add(text, TextStyle.Default, null);
        }

        private bool TryMergeWithLast(string text, TextStyle style, object tag)
        {
            if (Elems.Count > 0)
            { // try merging with the last one
                TextLineElem last = Elems.Last.Value;
                // Tags are compared with object ==, which is reference equality, so two equal
                // boxed values count as different tags and do not merge. Styles with DoNotMerge
                // set are never merged.
                if (style == last.Style && tag == last.Tag && !style.DoNotMerge)
                { // yeah
                    last.Text += text;
                    // TextLineElem is a struct, so the modified copy has to be written back into
                    // the node.
                    Elems.Last.Value = last;
                    return true;
                }
            }
            return false;
        }

        private void Add(string text, TextStyle style, object tag)
        {
            // Empty text is ignored, so Add never creates a zero-length run.
            if (text.Length > 0 && !TryMergeWithLast(text, style, tag))
            {
                // No, started new
                Elems.AddLast(new TextLineElem(text, style, tag));
            }
        }

        private static string SubstringHelper(string source, int wantedOffset, int wantedLength, int sourceOffset)
        { // shifts wanted offset and clips the result
            // Turns a window given in line offsets into offsets within one run that starts at
            // sourceOffset. Example: run "hello" at 10 with a wanted offset of 8 and length 5
            // gives offset -2, so the length becomes 3 and the result is "hel".
            wantedOffset -= sourceOffset;
            if (wantedOffset < 0)
            { 
                // don't need this part
                wantedLength += wantedOffset;
                wantedOffset = 0;
            }
            // Example: a wanted offset of 13 with length int.MaxValue becomes offset 3 in "hello",
            // clipped to length 2, giving "lo". A run entirely before or after the window ends up
            // with a non-positive length and yields "".
            wantedLength = Math.Min(source.Length - wantedOffset, wantedLength);
            if (wantedLength > 0)
                return source.Substring(wantedOffset, wantedLength);
            return "";
        }

        public TextLine Substring(int offset)
        {
            // int.MaxValue means "to the end"; SubstringHelper clips it per run.
            return Substring(offset, int.MaxValue);
        }

        public TextLine Substring(int offset, int lengthLimit)
        {
            TextLine ret = new TextLine();
            int curCharBase = 0;
            foreach (var elem in Elems)
            {
                // Each run is clipped against the same window, keeping its style and tag. Empty
                // pieces are dropped by Add, and adjacent pieces can merge.
                ret.Add(SubstringHelper(elem.Text, offset, lengthLimit, curCharBase), elem.Style, elem.Tag);
                curCharBase += elem.Text.Length;
            }
            return ret;
        }

        public TextLine Retag(object tag)
        {
            TextLine ret = new TextLine();
            foreach (var elem in Elems)
            {
                // Every run gets the same tag, so adjacent runs with equal styles merge into one.
                ret.Add(elem.Text, elem.Style, tag);
            }
            return ret;
        }

        private static ColorDesc translateMircColor(int index)
        {
            // Indices 0 to 15 map to a fixed palette; any other index returns the same value as
            // index 1.
            switch (index)
            {
                case 0:
                    return ColorDesc.FromString("FFFFFF");
                case 1:
                    return ColorDesc.FromString("000000");
                case 2:
                    return ColorDesc.FromString("0000FF");
                case 3:
                    return ColorDesc.FromString("008000");
                case 4:
                    return ColorDesc.FromString("FF0000");
                case 5:
                    return ColorDesc.FromString("A52A2A");
                case 6:
                    return ColorDesc.FromString("800080");
                case 7:
                    return ColorDesc.FromString("FFA500");
                case 8:
                    return ColorDesc.FromString("FFFF00");
                case 9:
                    return ColorDesc.FromString("90EE90");
                case 10:
                    return ColorDesc.FromString("00FFFF");
                case 11:
                    return ColorDesc.FromString("E0FFFF");
                case 12:
                    return ColorDesc.FromString("ADD8E6");
                case 13:
                    return ColorDesc.FromString("FFC0CB");
                case 14:
                    return ColorDesc.FromString("808080");
                case 15:
                    return ColorDesc.FromString("D3D3D3");
            }
            // fallback
            return ColorDesc.FromString("000000");
        }

        /// <summary>
        /// Reads up to two digits at offset and reports in width how many were consumed. Example:
        /// "12,3" returns 12 with width 2, "7x" returns 7 with width 1, and no digit returns 0 with
        /// width 0. Values up to 99 can come back, and anything above 15 falls through to the
        /// fallback in translateMircColor.
        /// </summary>
        private static int readMircColorNumber(string text, int offset, out int width)
        {
            char c0 = readCharGuarded(text, offset + 0);
            char c1 = readCharGuarded(text, offset + 1);
            if (TextUtils.IsDigitSimple(c0))
            {
                if (TextUtils.IsDigitSimple(c1))
                {
                    width = 2;
                    return Convert.ToInt32(c0.ToString() + c1.ToString());
                }
                width = 1;
                return Convert.ToInt32(c0.ToString());
            }
            width = 0;
            return 0;
        }

        public static TextLine FromIRC(string text, TextStyle defaultStyle)
        {
            TextStyle style = defaultStyle;
            TextLine result = new TextLine();
            // Start of the plain text not yet emitted; it is flushed in the old style each time a
            // control code is reached.
            int linkBase = 0;
            int i = 0;
            while (i < text.Length)
            {
                int c = text[i];
                // Any character below 32 is treated as a code. Codes the switch does not know keep
                // codeLength 1, so they are removed from the output text with no style change.
                if (c < 32)
                {
                    TextStyle newStyle = style;
                    int codeLength = 1;
                    string overrideText = null;
                    switch (c)
                    {
                        case '\x04': /* RGB color */
                            try
                            {
                                // The color is applied only when all six hex digits are present
                                // and parse. Example: "\x04102030" sets red 16, green 32, blue 48
                                // and consumes 7 characters. Malformed input removes only the
                                // \x04.
                                if (i + 6 < text.Length)
                                {
                                    int fgR = Convert.ToInt32(text.Substring(i + 1, 2), 16);
                                    int fgG = Convert.ToInt32(text.Substring(i + 3, 2), 16);
                                    int fgB = Convert.ToInt32(text.Substring(i + 5, 2), 16);
                                    newStyle.CustomColor = ColorDesc.FromARGB(fgR, fgG, fgB);
                                    codeLength = 7;
                                }
                            }
                            catch (Exception e) when (e is FormatException || e is ArgumentException)
                            {
                                // malformed formatting, forget it
                            }
                            break;
                        // Syntax is \x03, then one or two digits, then optionally a comma and one
                        // or two more digits. Example: "\x034,12" consumes 5 characters. A comma
                        // with no digits after it stays in the text, and a bare \x03 reverts the
                        // color.
                        case '\x03': /* MIRC color */
                                codeLength = 1;
                                int instSize;
                                int bg = -1;
                                int fg = readMircColorNumber(text, i + codeLength, out instSize);
                                codeLength += instSize;
                                if (instSize > 0)
                                { /* foreground */
                                    newStyle.SetCustomColor(translateMircColor(fg));
                                    if (readCharGuarded(text, i + codeLength) == ',')
                                    { /* background */
                                        bg = readMircColorNumber(text, i + codeLength + 1, out instSize);
                                        if (instSize > 0)
                                            codeLength += instSize + 1;
                                    }
                                }
                                else
                                { /* none, revert */
                                    newStyle.RevertColor(defaultStyle);
                                }
                            break;
                        // Calls RevertColor with the default style, like a bare \x03.
                        case '\x0f':
                            /* reversion */
                            newStyle.RevertColor(defaultStyle);
                            break;
                        // The codes on this and the following cases toggle their flag, so a second
                        // identical code turns it back off.
                        case '\x02': /* Bold */
                            newStyle.Bold = !newStyle.Bold;
                            break;
                        case '\x12': /* Inversion */
                            newStyle.Inverse = !newStyle.Inverse;
                            break;
                        case '\x1d': /* italics */
                            newStyle.Italic = !newStyle.Italic;
                            break;
                        case '\x1f': /* underline */
                            newStyle.Underline = !newStyle.Underline;
                            break;
                        // Handles ESC [ followed by numbers separated by ';' and ending in 'm'.
                        // Example: "\x1b[1;31mX" sets bold and color 31 and consumes 7 characters,
                        // so scanning resumes at X. Without a '[', only the ESC is removed.
                        case '\x1b': /* ANSI color */
                            {
                                if (readCharGuarded(text, i + 1) == '[')
                                {
                                    int cpos = i + 2;

                                    char t;
                                    do
                                    {
                                        int numLen;
                                        // Each parameter is read as at most two digits, so a
                                        // three-digit number such as 100 ends the sequence early.
                                        for (numLen = 0; numLen < 2 &&
                                            TextUtils.IsDigitSimple(readCharGuarded(text, cpos + numLen));
                                            ++numLen) ;
                                        t = readCharGuarded(text, cpos + numLen);
                                        // On a malformed parameter, the parameters already parsed
                                        // stay applied and consumed, and the remaining characters
                                        // stay visible as text. "\x1b[m" consumes only two
                                        // characters, which leaves the 'm' in the text.
                                        if (numLen < 1 || (t != ';' && t != 'm'))
                                        {
                                            // break the loop
                                            break;
                                        }

                                        switch (Convert.ToInt32(text.Substring(cpos, numLen)))
                                        {
                                            // 0 reverts the color and also clears UserFlags.
                                            case 0: // Reset to factory settings
                                                newStyle.RevertColor(defaultStyle);
                                                newStyle.UserFlags = TextStyleFlags.Default;
                                                break;
                                            #region flags
                                            case 1:
                                                newStyle.Bold = true;
                                                break;
                                            // Parameters 2, 5, 6, 8, 25, 26 and 28 are consumed
                                            // but change nothing.
                                            case 2:
                                                break;
                                            case 3:
                                                newStyle.Italic = true;
                                                break;
                                            case 4:
                                                newStyle.Underline = true;
                                                break;
                                            case 5:
                                                break;
                                            case 6:
                                                break;
                                            case 7:
                                                newStyle.Inverse = true;
                                                break;
                                            case 8:
                                                break;
                                            case 9:
                                                newStyle.StrikeThrough = true;
                                                break;

                                            case 22:
                                                newStyle.Bold = false;
                                                break;
                                            case 23:
                                                newStyle.Italic = false;
                                                break;
                                            case 24:
                                                newStyle.Underline = false;
                                                break;
                                            // blink not implemented
                                            case 25:
                                                break;
                                            case 26: // reserved
                                                break;
                                            case 27:
                                                newStyle.Inverse = false;
                                                break;
                                            case 28:
                                                break;
                                            case 29:
                                                newStyle.StrikeThrough = false;
                                                break;
                                            #endregion
                                            #region color
                                            // 30 to 37 set fixed custom colors, and 39 reverts to
                                            // the default color.
                                            case 30:
                                                newStyle.SetCustomColor(ColorDesc.FromString("000000"));
                                                break;
                                            case 31:
                                                newStyle.SetCustomColor(ColorDesc.FromString("FF0000"));
                                                break;
                                            case 32:
                                                newStyle.SetCustomColor(ColorDesc.FromString("008000"));
                                                break;
                                            case 33:
                                                newStyle.SetCustomColor(ColorDesc.FromString("FFFF00"));
                                                break;
                                            case 34:
                                                newStyle.SetCustomColor(ColorDesc.FromString("0000FF"));
                                                break;
                                            case 35:
                                                newStyle.SetCustomColor(ColorDesc.FromString("FF00FF"));
                                                break;
                                            case 36:
                                                newStyle.SetCustomColor(ColorDesc.FromString("00FFFF"));
                                                break;
                                            case 37:
                                                newStyle.SetCustomColor(ColorDesc.FromString("FFFFFF"));
                                                break;
                                            // 38: ignore. 
                                            case 39:
                                                newStyle.RevertColor(defaultStyle);
                                                break;
                                            #endregion
                                            default:
                                                // strange number
                                                break;
                                        }
                                        // Skips the digits plus the ';' or 'm' that follows them.
                                        cpos += numLen + 1; // 1 for terminator
                                    } while (t != 'm');
                                    codeLength = cpos - i;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                    // Text before the code goes out in the style that was in effect before the
                    // code; when it is empty, Add ignores it.
                    result.Add(text.Substring(linkBase, i - linkBase), style, null);
                    if (overrideText != null)
                        result.Add(overrideText, newStyle, null);
                    style = newStyle;
                    // Both the scan position and the pending-text start jump past the whole code.
                    linkBase = i += codeLength;
                }
                else
                { // regular symbol
                    ++i;
                }
            }
            // Emits the text after the last code.
            if (linkBase < text.Length)
                result.Add(text.Substring(linkBase), style, null);
            return result;
        }

        public static TextLine FromIRC(string input)
        {
            // Parses using TextStyle.Default as the starting style and as the target for color
            // reverts.
            return TextLine.FromIRC(input, TextStyle.Default);
        }

        public TextLine FilterStyle(FilterStyleFunc func)
        {
            TextLine newline = new TextLine();
            // Rebuilds the line through Add, so runs that end up with equal styles and tags merge.
            foreach (var elem in Elems)
                newline.Add(elem.Text, func(elem.Style), elem.Tag);
            return newline;
        }

        /// <summary>
        /// Remove formatting commands that have been used in text but don't come from actual IRC text
        /// </summary>
        /// <param name="style"></param>
        /// <returns></returns>
        private static TextStyle FilterStyle_CustomFormatting(TextStyle style)
        {
            // Resets UserFlags to TextStyleFlags.Default; everything else in the style is kept.
            style.UserFlags = TextStyleFlags.Default;
            return style;
        }

        /// <summary>
        /// Remove colors for cosmetic formatting in text writes
        /// </summary>
        /// <param name="style"></param>
        /// <returns></returns>
        private static TextStyle FilterStyle_CustomColors(TextStyle style)
        {
            // Only custom-colored styles change: they become plain with an empty custom color.
            // Other style types pass through unchanged.
            if (style.Type == TextStyleType.CustomColor)
            {
                style.Type = TextStyleType.Plain;
                style.CustomColor = ColorDesc.Empty;
            }
            return style;
        }

        private static TextStyle FilterStyle_AddHighlight(TextStyle style)
        {
            // Delegates to TextStyle.AddHighlight for each run's style.
            return style.AddHighlight();
        }

        public TextLine AddHighlight()
        {
            // Returns a new line; this one is not changed.
            return FilterStyle(FilterStyle_AddHighlight);
        }

        public TextLine StripCustomFormatting()
        {
            // Returns a new line whose runs have UserFlags reset.
            return FilterStyle(FilterStyle_CustomFormatting);
        }

        public TextLine StripCustomColors()
        {
            // Returns a new line where custom-colored runs are turned plain.
            return FilterStyle(FilterStyle_CustomColors);
        }

        /// <summary>
        /// Each run is scanned on its own, so a URL split across two runs is not detected. Runs
        /// without a URL are copied as they are. Runs with a URL are split into plain pieces and
        /// hyperlink pieces, all keeping the run's tag.
        /// </summary>
        public TextLine DetectHyperlinks()
        {
            TextLine result = new TextLine();
            foreach (TextLineElem elem in Elems)
            {
                // Words are the separator-delimited spans of the run, given as a base and length
                // within the run's text.
                var words = WordInString.SplitEx(elem.Text, char.IsSeparator);
                // determine if this element contains hyperlinks
                bool containsHyperlinks = false;
                foreach (var word in words) {
                    string text = elem.Text.Substring(word.Base, word.Length);
                    if (URLUtils.IsURL(text))
                    {
                        containsHyperlinks = true;
                        break;
                    }
                }
                // if doesn't, just add it to the result and continue
                if (!containsHyperlinks)
                {
                    result.Add(elem);
                    continue;
                }
                // yes. Enumerate words and make it
                int sectionBase = 0;
                int mark = 0;
                foreach(var word in words)
                {
                    string text = elem.Text.Substring(word.Base, word.Length);
                    if (URLUtils.IsURL(text))
                    {
                        // hyperlink, add using hyperlink style
                        mark = word.Base;
                        // add clear stuff
                        if (sectionBase < mark)
                        {
                            // Text between the end of the previous URL and the start of this one,
                            // separators included, keeps the original style.
                            result.Add(elem.Text.Substring(sectionBase, mark - sectionBase), elem.Style,
                                elem.Tag);
                        }
                        // add the hyperlink
                        result.Add(elem.Text.Substring(word.Base, word.Length),
                            elem.Style.TurnToHyperlink(), elem.Tag);
                        // reset base
                        sectionBase = word.Base + word.Length;
                    }
                    mark = word.Base + word.Length;
                }
                // add last part
                mark = elem.Text.Length;
                if (sectionBase < mark)
                {
                    result.Add(elem.Text.Substring(sectionBase, mark - sectionBase), elem.Style,
                        elem.Tag);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// A run of text with one style and an optional tag. It is a value type, so changing a copy
    /// does not update the list node.
    /// </summary>
    public struct TextLineElem
    {
        public TextStyle Style;
        public string Text;
        public object Tag;

        public ColorPair ResolveColor(TextStyle.ColorResolver resolver)
        {
            // The tag is passed to the style, so resolved colors can depend on what the run is
            // tagged with.
            return Style.Resolve(resolver, Tag);
        }

        public TextLineElem(string _text, TextStyle _style, object _tag)
        {
            Text = _text;
            Style = _style;
            Tag = _tag;
        }

        public TextLineElem(string _text, TextStyle _style)
        {
            Text = _text;
            Style = _style;
            Tag = null;
        }

        /// <summary>
        /// Uses the default style and no tag.
        /// </summary>
        public TextLineElem(string _text) : this(_text, TextStyle.Default) { }
    }

    /// <summary>
    /// Colors a run resolves to; DrawSimple fills the background only when its alpha is non-zero.
    /// </summary>
    public struct ColorPair
    {
        public Color Foreground, Background;

        /// <summary>
        /// Color.Transparent has alpha 0, so a run built with this constructor gets no background
        /// fill in DrawSimple.
        /// </summary>
        public ColorPair(Color foreground) : this(foreground, Color.Transparent) { }
        public ColorPair(Color foreground, Color background)
        {
            Foreground = foreground;
            Background = background;
        }
    }
}
