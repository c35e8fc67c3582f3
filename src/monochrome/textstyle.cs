/*
 * Describes how a run of text is drawn: a colour kind (Type, with CustomColor or TypeParam as its
 * argument), a highlight mark and style bits kept in two flag sets. The boolean style properties
 * read the union of Flags and UserFlags but write only UserFlags, and FontStyle and AlterFont turn
 * those bits into a font for drawing. Colour is not computed here; Resolve passes the style and a
 * caller tag to a supplied ColorResolver. Static presets and the helper methods return new values,
 * and because the type is a struct each copy changes independently.
 */
using System;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace monochrome
{
    public struct TextStyle
    {
        public TextStyleType Type;
        public ColorDesc CustomColor;
        public int TypeParam;
        public bool Highlight;
        public TextStyleFlags Flags, UserFlags;

        /// <summary>
        /// Builds a new Font only when some style bit is set. The XOR toggles those bits against
        /// the base font, so a Bold base font with Bold|Italic here yields Italic. With no bits
        /// set, the base font itself is returned.
        /// </summary>
        public Font AlterFont(Font baseFont)
        {
            return (FontStyle != FontStyle.Regular) ? new Font(baseFont, baseFont.Style ^ FontStyle) : baseFont;
        }
                
        public FontStyle FontStyle
        {
            get
            {
                // Regular is zero and each flag is a distinct bit, so these XORs act as ORs; Bold
                // plus Underline gives Bold|Underline.
                FontStyle result = FontStyle.Regular;
                if (Bold)
                    result ^= FontStyle.Bold;
                if (Italic)
                    result ^= FontStyle.Italic;
                if (Underline)
                    result ^= FontStyle.Underline;
                if (StrikeThrough)
                    result ^= FontStyle.Strikeout;
                return result;
            }
        }
        public delegate ColorPair ColorResolver(TextStyle style, object tag);
        public ColorPair Resolve(ColorResolver resolver, object tag) { return resolver(this, tag); }

        /// <summary>
        /// A struct constructor must assign every field before it calls an instance method, hence
        /// the resets ahead of SetCustomColor, which then sets Type to CustomColor.
        /// </summary>
        public TextStyle(ColorDesc _Color)
        {
            Type = TextStyleType.Plain;
            CustomColor = ColorDesc.Empty;
            TypeParam = 0;
            Flags = TextStyleFlags.Default;
            UserFlags = TextStyleFlags.Default;
            Highlight = false;
            SetCustomColor(_Color);
        }

        public TextStyle AddHighlight()
        {
            // Works on a copy, so the style this is called on keeps its own Highlight value.
            TextStyle ts = this;
            ts.Highlight = true;
            return ts;
        }
   

        public static TextStyle UserName(int UserData, bool IsSelf) { return new TextStyle { Type = TextStyleType.UserName, TypeParam = UserData, Bold = IsSelf }; }

        /// <summary>
        /// Keeps only Highlight from this style; colour, TypeParam and all other flag bits are
        /// dropped, and Underline is set in UserFlags.
        /// </summary>
        public TextStyle TurnToHyperlink()
        {
            return new TextStyle { Underline = true, Type = TextStyleType.Hyperlink, Highlight = Highlight };
        }
    

        public static TextStyle NickEx(TextStyle baseStyle)
        {
            return baseStyle.AddHighlight();
        }

        public static TextStyle Nick { get { return NickEx(new TextStyle()); } }

     
        public static TextStyle OwnNick { get { TextStyle r = Nick; r.Bold = true; return r; } }
            
        /// <summary>
        /// True only when every bit of flag is present in either set. A bit held in Flags still
        /// reads true after its setter is given false, because SetFlag changes only UserFlags.
        /// </summary>
        private bool GetFlag(TextStyleFlags flag) { return ((UserFlags | Flags) & flag) == flag; }
        private void SetFlag(TextStyleFlags flag, bool state)
        {
            if (state)
                UserFlags |= flag;
            else
                UserFlags &= ~flag;
        }

        /// <summary>
        /// Clears only the colour fields and leaves flags and Highlight untouched, which
        /// SetCustomColor relies on before it sets the new colour.
        /// </summary>
        private void RevertColor()
        {
            Type = TextStyleType.Plain;
            CustomColor = ColorDesc.Empty;
            TypeParam = 0;
        }

        /// <summary>
        /// Copies the colour fields from orig, leaving this style's flags and Highlight unchanged.
        /// </summary>
        public void RevertColor(TextStyle orig)
        {
            Type = orig.Type;
            CustomColor = orig.CustomColor;
            TypeParam = orig.TypeParam;
        }

        public void SetCustomColor(ColorDesc c)
        {
            RevertColor();            
            Type = TextStyleType.CustomColor;
            CustomColor = c;
        }

        public bool Bold { get => GetFlag(TextStyleFlags.Bold); set => SetFlag(TextStyleFlags.Bold, value); }


        public bool Italic { get => GetFlag(TextStyleFlags.Italic); set => SetFlag(TextStyleFlags.Italic, value); }


        public bool Underline { get => GetFlag(TextStyleFlags.Underline); set => SetFlag(TextStyleFlags.Underline, value); }


        public bool Inverse { get => GetFlag(TextStyleFlags.Inverse); set => SetFlag(TextStyleFlags.Inverse, value); }


        public bool StrikeThrough { get => GetFlag(TextStyleFlags.StrikeThrough); set => SetFlag(TextStyleFlags.StrikeThrough, value); }


        public bool DoNotMerge { get => GetFlag(TextStyleFlags.DoNotMerge); set => SetFlag(TextStyleFlags.DoNotMerge, value); }


        /// <summary>
        /// Every style hashes to zero, so styles that Equals treats as equal always share a hash
        /// code.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        /// <summary>
        /// Highlight is not compared, so Default and DefaultHighlight are equal under this method
        /// and under ==.
        /// </summary>
        public static bool Equals(TextStyle elem1, TextStyle elem2)
        {
            return elem1.Type == elem2.Type && elem1.CustomColor == elem2.CustomColor && elem1.TypeParam == elem2.TypeParam &&
                elem1.Flags == elem2.Flags && elem1.UserFlags == elem2.UserFlags;
        }

        public static bool operator ==(TextStyle elem1, TextStyle elem2)
        {
            return Equals(elem1, elem2);
        }

        public static bool operator !=(TextStyle elem1, TextStyle elem2)
        {
            return !Equals(elem1, elem2);
        }

        public override bool Equals(object obj)
        {
            return (obj is TextStyle) && Equals(this, (TextStyle)obj);
        }


        /// <summary>
        /// Object initializers start from the default struct value, so every field not named here
        /// is zeroed.
        /// </summary>
        public static TextStyle FromType(TextStyleType type) { return new TextStyle { Type = type }; }
        public static TextStyle FromTypeHL(TextStyleType type) { return new TextStyle { Type = type, Highlight = true }; }

        public static TextStyle Gray { get => FromType(TextStyleType.Gray); }
        public static TextStyle GrayHighlight { get => FromTypeHL(TextStyleType.Gray); }

        public static TextStyle Default { get => FromType(TextStyleType.Plain); }
        public static TextStyle DefaultHighlight { get => FromTypeHL(TextStyleType.Plain); }

        public static TextStyle UserJoin { get => FromType(TextStyleType.UserJoin); }
        public static TextStyle UserJoinHighlight { get => FromTypeHL(TextStyleType.UserJoin); }

        public static TextStyle UserPart { get => FromType(TextStyleType.UserPart); }
        public static TextStyle UserPartHighlight { get => FromTypeHL(TextStyleType.UserPart); }


    } // struct TextStyle
} // namespace
