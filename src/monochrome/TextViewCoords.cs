/*
 * A line and character position in a text view, ordered by line first and then by character, with
 * (-1,-1) used as the invalid position. Compare drives all six operators, and ==, != and Equals
 * all test both fields, so sorting and equality agree.
 */
namespace monochrome {
    public struct TextViewCoords {
        public int Line;
        public int Character;
        public TextViewCoords(int line, int character) {
            Line = line;
            Character = character;
        }
        public static TextViewCoords Invalid {
            get { return new TextViewCoords(-1, -1); }
        }
        /// <summary>
        /// Any negative field makes a position invalid, not just the (-1,-1) that Invalid returns.
        /// </summary>
        public bool Valid {
            get {
                return Line >= 0 && Character >= 0;
            }
        }

        /// <summary>
        /// Equal positions give equal hashes, but different ones can collide: (0,10000) and (1,0)
        /// both give 10000.
        /// </summary>
        public override int GetHashCode() {
            return Line * 10000 + this.Character;
        }
        public override bool Equals(object obj) {
            if (obj is TextViewCoords) {
                TextViewCoords point = (TextViewCoords)obj;
                return Line == point.Line && Character == point.Character;
            }
            return false;
        }
        /// <summary>
        /// Lines are compared first, so (2,0) comes after (1,50); characters only decide within the
        /// same line.
        /// </summary>
        public static int Compare(TextViewCoords item1, TextViewCoords item2) {
            if (item1.Line > item2.Line) {
                return 1;
            }
            if (item1.Line < item2.Line) {
                return -1;
            }
            if (item1.Character > item2.Character) {
                return 1;
            }
            if (item1.Character < item2.Character) {
                return -1;
            }

            return 0;
        }

        public static bool operator >(TextViewCoords item1, TextViewCoords item2) {
            return Compare(item1, item2) > 0;
        }
        public static bool operator <(TextViewCoords item1, TextViewCoords item2) {
            return Compare(item1, item2) < 0;
        }
        public static bool operator ==(TextViewCoords item1, TextViewCoords item2) {
            return Compare(item1, item2) == 0;
        }
        public static bool operator !=(TextViewCoords item1, TextViewCoords item2) {
            return Compare(item1, item2) != 0;
        }
        public static bool operator >=(TextViewCoords item1, TextViewCoords item2) {
            return Compare(item1, item2) >= 0;
        }
        public static bool operator <=(TextViewCoords item1, TextViewCoords item2) {
            return Compare(item1, item2) <= 0;
        }
        public override string ToString() {
            return "(" + Line.ToString() + "," + Character.ToString() + ")";
        }
    }
}
