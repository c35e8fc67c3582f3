/*
 * Keeps a list of TextLines with their measured words and wrapped heights and paints them in a
 * double-buffered control, where the scroll bar value is the pixel offset of the top of the
 * content. addLine appends a line and keeps the view pinned to the bottom if it was there before.
 * Size and font changes recompute every height through Relayout and UpdateScrollBar. A left-button
 * drag records an anchor and an end as line/character coordinates, and painting shows that range
 * with a selection tag. On release the range is copied to the clipboard, or, after a plain click,
 * a hyperlink under the anchor is opened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace monochrome
{
	/// <summary>
	/// The scrolling view of a window's text: word-wrapped, styled TextLines (TextLine layout and
	/// drawing), a vertical scroll bar, mouse selection (copied to the clipboard) and clickable links.
	/// </summary>
	public class ChannelView : UserControl
	{
		/// <summary>
		/// Cached layout of one line: the line with hyperlinks detected, its words measured with
		/// m_fonts, and its wrapped pixel height for the current TextWidth; Words must be rebuilt
		/// when the fonts change and Height when the width changes.
		/// </summary>
		class LineEntry
		{
			public TextLine Line;
			public LinkedList<TextLine.WordSpecs> Words;
			public int Height;
		}

		/// <summary>
		/// Margin in pixels on every side of the text; it is added twice to ContentHeight and
		/// subtracted twice from TextWidth.
		/// </summary>
		const int TextPadding = 3;

		/// <summary>
		/// Lines in display order; an index into this list is the Line part of a TextViewCoords.
		/// </summary>
		List<LineEntry> m_lines = new List<LineEntry>();
		FontArray m_fonts;
		VScrollBar m_scroll;
		/// <summary>
		/// Text width the current heights were computed for; -1 makes the first OnSizeChanged run
		/// Relayout.
		/// </summary>
		int m_layoutWidth = -1;
		/// <summary>
		/// Sum of all entry heights, kept in step by addLine, Clear and Relayout.
		/// </summary>
		int m_totalHeight;
		/// <summary>
		/// Client height as last seen by UpdateScrollBar; starting at 1 keeps MaxScroll well
		/// defined before the first update.
		/// </summary>
		int m_viewHeight = 1;
		/// <summary>
		/// Where the drag started and where it currently ends; either may come first, and
		/// GetSelection puts them in order. Invalid means no selection.
		/// </summary>
		TextViewCoords m_selAnchor = TextViewCoords.Invalid;
		TextViewCoords m_selEnd = TextViewCoords.Invalid;
		bool m_selecting;
		/// <summary>
		/// Private marker: parts of a line retagged with it are drawn in the system highlight
		/// colours by ResolveColor.
		/// </summary>
		readonly object m_selectionTag = new object();

		public ChannelView()
		{
			// All painting is done in OnPaint, double buffered, and a resize repaints the whole
			// control.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
			Cursor = Cursors.IBeam;
			m_fonts = new FontArray(Font);
			m_scroll = new VScrollBar();
			m_scroll.Dock = DockStyle.Right;
			// Stays disabled until the content is taller than the view; see UpdateScrollBar.
			m_scroll.Enabled = false;
			m_scroll.Cursor = Cursors.Default;
			m_scroll.ValueChanged += new EventHandler(scroll_ValueChanged);
			Controls.Add(m_scroll);
		}

		#region Public

		public void addLine(TextLine line)
		{
			// Read before the new height is added, because the larger total would make IsAtBottom
			// false and stop the view from following new lines.
			bool atBottom = IsAtBottom;
			LineEntry entry = new LineEntry();
			entry.Line = line.DetectHyperlinks();
			entry.Words = entry.Line.GetWords(m_fonts);
			entry.Height = LineHeight(entry);
			m_lines.Add(entry);
			m_totalHeight += entry.Height;
			UpdateScrollBar(atBottom);
			Invalidate();
		}

		public void Clear()
		{
			m_lines.Clear();
			m_totalHeight = 0;
			// Old coordinates would point into lines that no longer exist.
			m_selAnchor = m_selEnd = TextViewCoords.Invalid;
			m_selecting = false;
			UpdateScrollBar(true);
			Invalidate();
		}

		/// <summary>
		/// Scrolls to the newest line. Returns true if it was already visible (nothing changed),
		/// false if the view had to be scrolled, so that input is only accepted once the user has seen
		/// the latest lines.
		/// </summary>
		public bool EnsureBottomVisible()
		{
			if (IsAtBottom)
			{
				return true;
			}
			UpdateScrollBar(true);
			return false;
		}

		#endregion

		#region Layout

		int TextWidth
		{
			// The text column between the padding and the docked scroll bar, never below 1, so
			// wrapping always gets a positive width.
			get { return Math.Max(1, ClientSize.Width - m_scroll.Width - 2 * TextPadding); }
		}

		int ContentHeight
		{
			get { return m_totalHeight + 2 * TextPadding; }
		}

		int MaxScroll
		{
			// Highest scroll value. For example, 500 px of lines plus 6 px of padding in a 200 px
			// view gives 306; content shorter than the view gives 0.
			get { return Math.Max(0, ContentHeight - m_viewHeight); }
		}

		bool IsAtBottom
		{
			// Uses >= so that a value left above a reduced MaxScroll still counts as the bottom.
			get { return m_scroll.Value >= MaxScroll; }
		}

		int LineHeight(LineEntry entry)
		{
			// An empty line still takes one line of the control's font.
			return Math.Max(Font.Height, TextLine.HeightFromWords(entry.Words, TextWidth));
		}

		void Relayout()
		{
			// Captured before the heights change, because a new total moves MaxScroll.
			bool atBottom = IsAtBottom;
			m_layoutWidth = TextWidth;
			m_totalHeight = 0;
			foreach (LineEntry entry in m_lines)
			{
				entry.Height = LineHeight(entry);
				m_totalHeight += entry.Height;
			}
			UpdateScrollBar(atBottom);
			Invalidate();
		}

		void UpdateScrollBar(bool toBottom)
		{
			m_viewHeight = Math.Max(1, ClientSize.Height);
			int max = MaxScroll;
			// Without toBottom, the current position is kept but clamped to the new maximum.
			int value = toBottom ? max : Math.Min(m_scroll.Value, max);
			// Value is lowered first and its final assignment comes only after Maximum is set, so
			// each assignment stays inside the range the scroll bar accepts.
			if (m_scroll.Value > value)
			{
				m_scroll.Value = value;
			}
			// Maximum is the last content pixel and LargeChange the view height, so the highest
			// reachable value is Maximum - LargeChange + 1, which equals MaxScroll. For example,
			// content 506 and view 200 give Maximum 505 and a highest value of 306.
			m_scroll.Maximum = Math.Max(0, ContentHeight - 1);
			m_scroll.LargeChange = m_viewHeight;
			m_scroll.SmallChange = Math.Max(1, Font.Height);
			m_scroll.Value = value;
			m_scroll.Enabled = max > 0;
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// Heights depend only on the width, so a change in height alone just re-clamps the
			// scroll bar, staying at the bottom if it was there.
			if (TextWidth != m_layoutWidth)
			{
				Relayout();
			}
			else
			{
				UpdateScrollBar(IsAtBottom);
			}
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			// A new font changes the measured words as well as the heights, so the words are
			// rebuilt before Relayout.
			m_fonts.Reinitialize(Font);
			foreach (LineEntry entry in m_lines)
			{
				entry.Words = entry.Line.GetWords(m_fonts);
			}
			Relayout();
		}

		void scroll_ValueChanged(object sender, EventArgs e)
		{
			Invalidate();
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			// Delta counts in units of MouseWheelScrollDelta. For example, one notch up (120) with
			// 3 lines per notch and a 15 px font gives 120*3*15/120 = 45 px up.
			int value = m_scroll.Value - e.Delta * SystemInformation.MouseWheelScrollLines * Font.Height / SystemInformation.MouseWheelScrollDelta;
			// Clamped to 0..MaxScroll; setting Value raises ValueChanged, which repaints.
			m_scroll.Value = Math.Max(0, Math.Min(MaxScroll, value));
		}

		#endregion

		#region Painting

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int width = TextWidth;
			// y is the top of each line in client coordinates. Lines ending above the clip
			// rectangle are skipped, and the loop stops at the first line starting below it.
			int y = TextPadding - m_scroll.Value;
			TextStyle.ColorResolver resolver = new TextStyle.ColorResolver(ResolveColor);
			for (int i = 0; i < m_lines.Count && y < e.ClipRectangle.Bottom; ++i)
			{
				LineEntry entry = m_lines[i];
				if (y + entry.Height > e.ClipRectangle.Top)
				{
					DisplayedLine(i).DrawEx(e.Graphics, m_fonts, TextPadding, y, width, resolver, entry.Words);
				}
				y += entry.Height;
			}
		}

		/// <summary>
		/// The line as drawn: the selected part is retagged so that ResolveColor shows it selected.
		/// </summary>
		TextLine DisplayedLine(int index)
		{
			TextLine line = m_lines[index].Line;
			TextViewCoords start, end;
			if (!GetSelection(out start, out end) || index < start.Line || index > end.Line)
			{
				return line;
			}
			// The selection may start and end inside this line, or cover all of it when the line
			// lies strictly between start.Line and end.Line.
			int from = (index == start.Line) ? start.Character : 0;
			int to = (index == end.Line) ? end.Character : line.Length;
			return line.Substring(0, from) + line.Substring(from, to - from).Retag(m_selectionTag) + line.Substring(to);
		}

		static Color Blend(Color color1, Color color2, double position)
		{
			return ColorDesc.Blend(ColorDesc.FromPlatformColor(color1), ColorDesc.FromPlatformColor(color2), position).PlatformColor;
		}

		/// <summary>
		/// Maps a TextStyle to colours derived from ForeColor/BackColor (set by PreferencesData.ApplyColors);
		/// the background stays transparent unless the text is selected, highlighted or inverse.
		/// </summary>
		ColorPair ResolveColor(TextStyle style, object tag)
		{
			if (tag == m_selectionTag)
			{
				return new ColorPair(SystemColors.HighlightText, SystemColors.Highlight);
			}
			// Fixed colours come in a lighter variant for dark backgrounds and a darker one for
			// light backgrounds.
			bool dark = ColorUtils.LooksLikeBlackBackground(BackColor);
			Color fore;
			switch (style.Type)
			{
				case TextStyleType.Gray:
					fore = Blend(ForeColor, BackColor, 0.45);
					break;
				case TextStyleType.UserJoin:
					fore = dark ? Color.FromArgb(96, 208, 96) : Color.FromArgb(0, 128, 0);
					break;
				case TextStyleType.UserPart:
					fore = dark ? Color.FromArgb(224, 96, 96) : Color.FromArgb(160, 0, 0);
					break;
				case TextStyleType.UserName:
					// Only the low byte of TypeParam is passed on.
					fore = ColorUtils.RandomColor(style.TypeParam & 0xFF, 0.8, dark ? 0.7 : 0.35);
					break;
				case TextStyleType.CustomColor:
					fore = style.CustomColor.IsEmpty ? ForeColor : style.CustomColor.PlatformColor;
					break;
				case TextStyleType.Hyperlink:
					fore = dark ? Color.FromArgb(128, 160, 255) : Color.FromArgb(0, 0, 224);
					break;
				default:
					fore = ForeColor;
					break;
			}
			Color back = style.Highlight ? Blend(BackColor, Color.Gold, 0.4) : BackColor;
			// Inverse swaps the pair, so the text takes the background colour and the background
			// takes the text colour.
			if (style.Inverse)
			{
				return new ColorPair(back, fore);
			}
			return new ColorPair(fore, style.Highlight ? back : Color.Transparent);
		}

		#endregion

		#region Selection and links

		bool GetSelection(out TextViewCoords start, out TextViewCoords end)
		{
			// The two ends are ordered with TextViewCoords' < operator; an invalid end, or both
			// ends at the same point, means no selection.
			start = (m_selAnchor < m_selEnd) ? m_selAnchor : m_selEnd;
			end = (m_selAnchor < m_selEnd) ? m_selEnd : m_selAnchor;
			return start.Valid && end.Valid && start != end;
		}

		TextViewCoords HitTest(Point pt)
		{
			if (m_lines.Count == 0)
			{
				return TextViewCoords.Invalid;
			}
			int width = TextWidth;
			// x is clamped into the text column, so a press in the margin maps to the nearest edge
			// character; adding the scroll offset turns y into content coordinates.
			int x = Math.Max(0, Math.Min(width - 1, pt.X - TextPadding));
			int y = pt.Y - TextPadding + m_scroll.Value;
			// A point above the first line maps to the start of the text.
			if (y < 0)
			{
				return new TextViewCoords(0, 0);
			}
			for (int i = 0; i < m_lines.Count; ++i)
			{
				LineEntry entry = m_lines[i];
				if (y < entry.Height)
				{
					return new TextViewCoords(i, entry.Line.PointToCharacter(new Point(x, y), m_fonts, width, entry.Words));
				}
				y -= entry.Height;
			}
			// A point below the last line maps to the end of that line.
			int last = m_lines.Count - 1;
			return new TextViewCoords(last, m_lines[last].Line.Length);
		}

		string SelectedText()
		{
			TextViewCoords start, end;
			if (!GetSelection(out start, out end))
			{
				return "";
			}
			StringBuilder result = new StringBuilder();
			for (int i = start.Line; i <= end.Line; ++i)
			{
				string text = m_lines[i].Line.ToString();
				int from = (i == start.Line) ? start.Character : 0;
				int to = (i == end.Line) ? end.Character : text.Length;
				if (i > start.Line)
				{
					// Lines are joined with the platform newline; the first and last lines keep
					// only their selected characters.
					result.Append(Environment.NewLine);
				}
				result.Append(text, from, to - from);
			}
			return result.ToString();
		}

		string LinkAt(TextViewCoords pos)
		{
			if (!pos.Valid)
			{
				return null;
			}
			int elemStart = 0;
			foreach (TextLineElem elem in m_lines[pos.Line].Line.Elements)
			{
				// The element containing the character decides; for a hyperlink the element's
				// whole text is returned as the link.
				if (pos.Character < elemStart + elem.Text.Length)
				{
					return (elem.Style.Type == TextStyleType.Hyperlink) ? elem.Text : null;
				}
				elemStart += elem.Text.Length;
			}
			return null;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button == MouseButtons.Left)
			{
				// Anchor and end start out equal, so a click without a drag selects nothing.
				m_selAnchor = m_selEnd = HitTest(e.Location);
				m_selecting = true;
				// Capture keeps delivering moves and the release to this control when the pointer
				// leaves it during a drag.
				Capture = true;
				Invalidate();
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (m_selecting)
			{
				TextViewCoords pos = HitTest(e.Location);
				if (pos != m_selEnd)
				{
					m_selEnd = pos;
					Invalidate();
				}
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (!m_selecting || e.Button != MouseButtons.Left)
			{
				return;
			}
			m_selecting = false;
			Capture = false;
			// A non-empty selection is copied; otherwise the release counts as a click, and the
			// link under the press point, if any, is opened.
			m_selEnd = HitTest(e.Location);
			string selected = SelectedText();
			if (selected.Length > 0)
			{
				Clipboard.SetText(selected);
			}
			else
			{
				OpenLink(LinkAt(m_selAnchor));
			}
			Invalidate();
		}

		void OpenLink(string link)
		{
			if (link == null)
			{
				return;
			}
			try
			{
				Process.Start(link.Contains("://") ? link : "http://" + link);
			}
			catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
			{
				// A failure to start is shown in a message box rather than escaping the mouse
				// handler.
				MessageBox.Show(this, "Could not open " + link + ": " + ex.Message, "Open link");
			}
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The view owns m_fonts and disposes of it together with the control.
				m_fonts.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
