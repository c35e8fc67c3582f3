/*
 * Holds a color as four bytes (alpha, red, green, blue) and exposes each channel both as a byte
 * and as a double in the 0..1 range. The double accessors convert by rounding to and from bytes.
 * It parses hex strings of the form "#RRGGBB" or "#AARRGGBB", blends two colors weighted by their
 * alpha, and converts to and from System.Drawing.Color. Equality, hashing and the platform
 * conversion all go through one packed 32-bit 0xAARRGGBB value. RGB carries three unrounded
 * doubles without alpha and is the form used to set or read channels as a group.
 */
using System;
using System.Drawing;
using System.Xml.Serialization;

namespace monochrome
{
    public struct ColorDesc
    {

        /// <summary>
        /// The setter scales to 0..255 and rounds. For example, 0.5 gives 127.5, which Math.Round's
        /// default to-even rule makes 128. The getter divides by 255, so 128 reads back as about
        /// 0.502 rather than the value that was set.
        /// </summary>
        public double Alpha { set { Alpha8 = (byte)Math.Round(value * 255); } get { return Alpha8 / 255.0; } }
        public double Red { set { Red8 = (byte)Math.Round(value * 255); } get { return Red8 / 255.0; } }
        public double Green { set { Green8 = (byte)Math.Round(value * 255); } get { return Green8 / 255.0; } }
        public double Blue { set { Blue8 = (byte)Math.Round(value * 255); } get { return Blue8 / 255.0; } }

        public byte Alpha8;
        public byte Red8;
        public byte Green8;
        public byte Blue8;

        /// <summary>
        /// Brightness is the unweighted mean of the three channels and ignores alpha. Pure red
        /// (255,0,0) gives about 0.333, so it counts as dark but not as a black background.
        /// </summary>
        public bool LooksLikeBlackBackground { get { return this.Brightness < 0.1; } }
        public bool IsDark { get { return this.Brightness < 0.5; } }
        public double Brightness { get { return (Red + Green + Blue) / 3.0; } }

        /// <summary>
        /// Assigning goes through the double setters, so each channel is rounded to a byte. Alpha
        /// is left unchanged.
        /// </summary>
        public RGB RGB { get { return new RGB() { Red = this.Red, Green = this.Green, Blue = this.Blue }; } set { this.Red = value.Red; this.Green = value.Green; this.Blue = value.Blue; } }

        public static ColorDesc FromRGB(RGB rgb) { return new ColorDesc() { RGB = rgb, Alpha8 = byte.MaxValue }; }

        /// <summary>
        /// IsEmpty tests only alpha, so any fully transparent color counts as empty. Such colors
        /// still differ under == when their RGB bytes differ.
        /// </summary>
        public static ColorDesc Empty { get { return new ColorDesc() { RGB = RGB.Black, Alpha = 0 }; } }

        /// <summary>
        /// Reads the two hex digits starting at 'at'. A non-hex character makes int.Parse throw,
        /// and fewer than two remaining characters make Substring throw.
        /// </summary>
        static private byte ImportHex(string s, int at)
        {
            int v = int.Parse(s.Substring(at, 2), System.Globalization.NumberStyles.HexNumber);
            if (v < 0 || v > 255) { throw new ArgumentException(); }
            return (byte)v;
        }

        /// <summary>
        /// The leading '#' is optional. With 8 digits the first pair is alpha, so "#80FF0000" gives
        /// Alpha8 128 and Red8 255. With 6 digits alpha stays at 255. Any other length throws
        /// ArgumentException.
        /// </summary>
        public static ColorDesc FromString(string s)
        {
            if (s.Length > 0 && s[0] == '#') { s = s.Substring(1); }
            ColorDesc result = new ColorDesc();
            result.Alpha = 1;
            if (s.Length == 8)
            {
                result.Alpha8 = ImportHex(s, 0);
                s = s.Substring(2);
            }
            if (s.Length != 6) { throw new ArgumentException(); }
            result.Red8 = ImportHex(s, 0);
            result.Green8 = ImportHex(s, 2);
            result.Blue8 = ImportHex(s, 4);
            return result;
        }

        /// <summary>
        /// Each int is cast to a byte, which in the default unchecked context keeps only its low 8
        /// bits, so 256 becomes 0. This overload always produces an opaque color.
        /// </summary>
        public static ColorDesc FromARGB(int r, int g, int b)
        {
            return new ColorDesc() { Red8 = (byte)r, Green8 = (byte)g, Blue8 = (byte)b, Alpha8 = byte.MaxValue };
        }
        public static ColorDesc FromARGB(int a, int r, int g, int b)
        {
            return new ColorDesc() { Red8 = (byte)r, Green8 = (byte)g, Blue8 = (byte)b, Alpha8 = (byte)a };
        }
        [XmlIgnore]
        public bool IsEmpty { get { return this.Alpha == 0; } }

        [XmlIgnore]
        public int AsInt
        {
            // Peels off the low byte for each channel in turn. For 0x80FF0000, a negative int, the
            // shifts sign-extend, but the final byte cast still yields alpha 0x80.
            set
            {
                int o = value;
                Blue8  = (byte)(o & 0xFF); o >>= 8;
                Green8 = (byte)(o & 0xFF); o >>= 8;
                Red8   = (byte)(o & 0xFF); o >>= 8;
                Alpha8 = (byte)(o);
            }
            // The same 0xAARRGGBB layout as Color.ToArgb. Any alpha of 128 or more makes the
            // result negative.
            get { return Blue8 | (Green8 << 8) | (Red8 << 16) | (Alpha8 << 24); }
        }

        static public ColorDesc FromInt(int i) { ColorDesc r = new ColorDesc(); r.AsInt = i; return r; }

        /// <summary>
        /// Compares all four bytes at once through the packed value. Hashing uses the same packed
        /// int, which keeps hashing consistent with equality.
        /// </summary>
        private static bool Equals(ColorDesc d1, ColorDesc d2) { return d1.AsInt == d2.AsInt; }

        public override int GetHashCode() { return this.AsInt; }
        public override bool Equals(object obj) { return (obj is ColorDesc) && ColorDesc.Equals(this, (ColorDesc)obj); }
        public static bool operator ==(ColorDesc item1, ColorDesc item2) { return ColorDesc.Equals(item1, item2); }
        public static bool operator !=(ColorDesc item1, ColorDesc item2) { return !ColorDesc.Equals(item1, item2); }

        /// <summary>
        /// Position 0 yields color1 and 1 yields color2. Each side's weight is scaled by its own
        /// alpha, so a transparent color contributes no hue. Example: opaque red blended with
        /// transparent blue at 0.5 gives factor1 0.5 and factor2 0, so the result is red 1.0 with
        /// alpha 0.5. When both weights are zero, Empty is returned before the division.
        /// </summary>
        public static ColorDesc Blend(ColorDesc color1, ColorDesc color2, double position)
        {
            double factor1 = color1.Alpha * (1 - position);
            double factor2 = color2.Alpha * position;
            double totalWeight = factor1 + factor2;
            if (totalWeight == 0) { return ColorDesc.Empty; }
            totalWeight = 1 / totalWeight;
            return new ColorDesc() { Red = (color1.Red * factor1 + color2.Red * factor2) * totalWeight,
                Green = (color1.Green * factor1 + color2.Green * factor2) * totalWeight,
                Blue = (color1.Blue * factor1 + color2.Blue * factor2) * totalWeight,
                Alpha = factor1 + factor2 };
        }
        static public ColorDesc FromPlatformColor(Color c) { return new ColorDesc() { PlatformColor = c }; }
        /// <summary>
        /// ToArgb and Color.FromArgb use the same byte layout as AsInt, so converting round-trips
        /// all four bytes.
        /// </summary>
        public Color PlatformColor { set { this.AsInt = value.ToArgb(); } get { return Color.FromArgb(this.AsInt); } }
    }

    /// <summary>
    /// Unlike ColorDesc, these doubles are stored as given, without rounding.
    /// </summary>
    public struct RGB
    {
        public double Red;
        public double Green;
        public double Blue;
        public bool IsDark { get { return (Red + Green + Blue) / 3.0 < 0.5; } }

        static public RGB Gray(double v)
        {
            // Assigning all three fields before the return satisfies definite assignment for the
            // local struct.
            RGB result;
            result.Red = v;
            result.Green = v;
            result.Blue = v;
            return result;
        }

        static public RGB Black { get { return Gray(0); } }
        static public RGB White { get { return Gray(1); } }
    }
}
