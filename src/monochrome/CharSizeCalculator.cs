/*
 * Measures text in one font by measuring each character once, caching its width with
 * TextRenderer's padding included, and summing characters for strings. The constructor derives the
 * padding once; string widths either drop it entirely or keep it once at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace monochrome
{
	public class CharSizeCalculator
	{
		
		public static LinkedList<string> SplitString(string s)
		{
			return TextUtils.CharsInString(s);
		}

		int m_padding;
		#region Singleton
		Font m_font;
		Dictionary<string, Size> m_sizes;
		public CharSizeCalculator(Font font)
		{
			m_font = font;
			this.m_padding = MeasureFontPaddingWidth(this.m_font);
			m_sizes = new Dictionary<string, Size>();
		}
		public Size WidthOfCharPadded(string c)
		{
			Size result;
			if (m_sizes.TryGetValue(c, out result))
			{
				return result;
			}

			// measure

			// between two '#': Mono measures a lone character without its advance (a space as nothing)
			result = __MeasureText("#" + c + "#", m_font);
			// Worked example: "#" is 15 and "##" is 22, so the padding is 8; if "#c#" is 30, the
			// result is 30 - (22 - 8) = 16, which is the character's 8 plus the padding of 8. The
			// height comes from the three-character measurement.
			result.Width -= __MeasureText("##", m_font).Width - m_padding;
			
			this.m_sizes.Add(c, result);

			return result;
		}
		public Size WidthOfChar(string strChar)
		{
			Size result = WidthOfCharPadded(strChar);
			result.Width = Math.Max(result.Width - m_padding, 0);
			return result;
		}

		public Size WidthOfStringPadded(string s)
		{
			if (s.Length > 0)
			{
				Size result = new Size(0, 0);
				int paddingX = 0;
				foreach(string c in SplitString(s))
				{
					Size thisChar = WidthOfCharPadded(c);
					int destWidth = Math.Max(thisChar.Width - this.m_padding, 0);

					// The padding is removed from every character, and only the last character's
					// padding is added back after the loop, so a run counts as one drawn string.
					// Widths below the padding clamp to 0, and that character then adds back its
					// whole width.
					paddingX = thisChar.Width - destWidth;
					thisChar.Width = destWidth;

					result = SizeMerge(result, thisChar);
				}
				result.Width += paddingX;
				return result;
			}

			return new Size(0, 0);
		}
		public Size WidthOfString(string s)
		{
			// subtract padding from each letter
			Size result = new Size(0, 0);
			
			foreach (string c in SplitString(s))
			{
				result = SizeMerge(result, WidthOfChar(c));
			}

			return result;
		}

		public static Size SizeMerge(Size s1, Size s2)
		{
			return new Size(s1.Width + s2.Width, Math.Max(s1.Height, s2.Height));
		}

		public int Padding
		{
			get
			{
				return this.m_padding;
			}
		}

		public Font Font
		{
			get
			{
				return m_font;
			}
		}
		#endregion

		#region TextMetrics
		static Size __MeasureText(char c, Font font)
		{
			return __MeasureText(c.ToString(), font);
		}
		static Size __MeasureText(string text, Font font)
		{
			return System.Windows.Forms.TextRenderer.MeasureText(text, font, new Size(Int32.MaxValue, Int32.MaxValue),
											TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
		}
		static int MeasureFontPaddingWidth(Font font)
		{
			Size measure1 = __MeasureText('#', font);
			Size measure2 = __MeasureText("##", font);
			// This is 2 * width("#") - width("##"). Removing the second glyph's advance from the
			// single measurement leaves only the padding.
			return measure1.Width - (measure2.Width - measure1.Width);
		}
		#endregion
	}
}
