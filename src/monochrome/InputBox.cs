/*
 * Routes the key presses of one text box. Tab and Enter are claimed from dialog navigation; Tab
 * drives the AutoCompleteHandler, which edits the text back through the IAutoCompleteEditBox
 * methods, and Enter splits the text into lines for the OnInput handler.
 */
using System;
using System.Windows.Forms;

namespace monochrome
{
	/// <summary>
	/// Command input box: Enter submits the text (one entry per line), Tab / Shift+Tab complete nicks
	/// and channels through AutoCompleteHandler, other keys go to OnEditBoxKeyDown first.
	/// </summary>
	public class InputBox : TextBox, IAutoCompleteEditBox
	{
		public delegate bool OnInputFunc(string[] content);
		public delegate bool IsInputAllowedFunc();

		public event OnInputFunc OnInput;
		public event IsInputAllowedFunc IsInputAllowed;
		public event KeyEventHandler OnEditBoxKeyDown;

		static readonly string[] m_lineBreaks = new string[] { "\r\n", "\n", "\r" };

		AutoCompleteHandler m_autoComplete;
		IAutoCompleteSource m_acSource;

		public InputBox()
		{
			// The handler starts without a source; setting ACSource later resets it with the real
			// one.
			m_autoComplete = new AutoCompleteHandler(null, this);
			m_autoComplete.Reset();
		}

		public IAutoCompleteSource ACSource
		{
			get { return m_acSource; }
			set
			{
				m_acSource = value;
				m_autoComplete.Reset(value);
			}
		}

		void SubmitInput()
		{
			if (IsInputAllowed != null && !IsInputAllowed())
			{
				return;
			}
			// Splits on CRLF, LF and CR and drops empty entries, so "a\r\n\r\nb" gives two lines
			// and text made only of line breaks submits nothing. The box is cleared only when the
			// handler returns true.
			string[] lines = Text.Split(m_lineBreaks, StringSplitOptions.RemoveEmptyEntries);
			if (lines.Length > 0 && OnInput != null && OnInput(lines))
			{
				Clear();
			}
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Shift is masked off so that Shift+Tab and Shift+Enter also reach OnKeyDown.
			Keys key = keyData & ~Keys.Shift;
			if (key == Keys.Tab || key == Keys.Enter)
			{
				return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Ctrl+Tab and Alt+Tab skip completion and fall through to OnEditBoxKeyDown.
			if (e.KeyCode == Keys.Tab && !e.Control && !e.Alt)
			{
				e.Handled = e.SuppressKeyPress = true;
				m_autoComplete.OnTriggerAutoComplete(e.Shift);
				return;
			}
			if (e.KeyCode == Keys.Enter)
			{
				e.Handled = e.SuppressKeyPress = true;
				SubmitInput();
				return;
			}
			if (OnEditBoxKeyDown != null)
			{
				OnEditBoxKeyDown(this, e);
			}
			// A key that a handler marks as handled also has its character suppressed and skips
			// the base TextBox handling.
			if (e.Handled)
			{
				e.SuppressKeyPress = true;
				return;
			}
			base.OnKeyDown(e);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			// The autocomplete handler hears of the change before any TextChanged subscribers do.
			m_autoComplete.OnTextChanging();
			base.OnTextChanged(e);
		}

		protected override void OnEnter(EventArgs e)
		{
			m_autoComplete.OnEnterLeave();
			base.OnEnter(e);
		}

		protected override void OnLeave(EventArgs e)
		{
			m_autoComplete.OnEnterLeave();
			base.OnLeave(e);
		}

		#region IAutoCompleteEditBox

		public void SetText(string newText, int newSelOffset)
		{
			Text = newText;
			Select(newSelOffset, 0);
		}

		public int GetSelectionEnd()
		{
			return SelectionStart + SelectionLength;
		}

		public string GetText()
		{
			return Text;
		}

		#endregion
	}
}
