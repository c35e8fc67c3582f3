/*
 * Keeps one CharSizeCalculator for each FontStyle key, starting from a private clone of a base
 * font. Other styles are created on first request and cached, and Dispose or Reinitialize disposes
 * every font it holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace monochrome
{
	public class FontArray : IDisposable
	{
		Dictionary<FontStyle, CharSizeCalculator> m_data;

		public FontArray(Font fontBase)
		{
			Reinitialize(fontBase);
		}
		public void Reinitialize(Font fontBase)
		{
			this.Dispose();
			m_data = new Dictionary<FontStyle, CharSizeCalculator>();
			m_data.Add(FontStyle.Regular, new CharSizeCalculator((Font)fontBase.Clone()));
		}
		
		public CharSizeCalculator GetCalc(FontStyle flags)
		{
			CharSizeCalculator result;
			if (!m_data.TryGetValue(flags, out result))
			{
				CharSizeCalculator baseData;
				if (!m_data.TryGetValue(FontStyle.Regular, out baseData))
				{
					throw new InvalidOperationException();
				}
				Font baseFont = baseData.Font;

				// The flags are XORed with the base font's style, so a bold base with Bold |
				// Italic requested gives an italic, non-bold font.
				result = new CharSizeCalculator(new Font(baseFont, (baseFont.Style ^ flags)));
				m_data.Add(flags, result);
			}
			return result;
		}

		public Font GetFont(FontStyle flags)
		{
			return GetCalc(flags).Font;
		}

		public Font BaseFont
		{
			get
			{
				return GetFont(FontStyle.Regular);
			}
		}

		public void Dispose()
		{
			if (m_data != null)
			{
				foreach (CharSizeCalculator calc in m_data.Values)
				{
					calc.Font.Dispose();
				}
				m_data = null;
			}
		}
	}
}
