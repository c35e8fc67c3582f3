using System;
using System.Windows.Forms;

namespace monochrome
{
	// A child window shown inside the MainWindow: one of them is visible at a time, the others are
	// reached through their buttons on the MainWindow's window bar.
	public class SwitchableChildWindow : Form
	{
		MainWindow m_ownerMainWnd;
		SwitchableChildWindow m_parentChild;

		public event FormClosedEventHandler SCWClosed;

		// parentChild: the window this one belongs to (a channel's server window); its button goes after the parent's group
		public SwitchableChildWindow(MainWindow owner, SwitchableChildWindow parentChild)
		{
			this.m_ownerMainWnd = owner;
			this.m_parentChild = parentChild;
			if (owner != null)
			{
				this.TopLevel = false;
				this.FormBorderStyle = FormBorderStyle.None;
				this.Dock = DockStyle.Fill;
				owner.AddChild(this);
			}
		}

		public MainWindow ownerMainWnd
		{
			get
			{
				return this.m_ownerMainWnd;
			}
		}

		public SwitchableChildWindow ParentChild
		{
			get
			{
				return this.m_parentChild;
			}
		}

		// 1 = activity, 2 = message, 3 = highlight
		public void Flash(int flashLevel)
		{
			if (this.m_ownerMainWnd != null)
			{
				this.m_ownerMainWnd.FlashChild(this, flashLevel);
			}
		}

		public void SwitchTo()
		{
			if (this.m_ownerMainWnd != null)
			{
				this.m_ownerMainWnd.SwitchToChild(this);
			}
			else
			{
				this.Show();
				this.Activate();
			}
		}

		public virtual string GetButtonText()
		{
			return this.Text;
		}

		public virtual void CloseRequest()
		{
			this.Close();
		}

		public virtual void SetDefaultFocus()
		{
		}

		// Show() of a hosted window only makes it the visible one when nothing else is shown yet;
		// otherwise it waits behind its button.
		protected override void SetVisibleCore(bool value)
		{
			if (value && this.m_ownerMainWnd != null && !this.m_ownerMainWnd.IsActiveChild(this))
			{
				this.m_ownerMainWnd.ChildShown(this);
				return;
			}
			base.SetVisibleCore(value);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			if (this.m_ownerMainWnd != null)
			{
				this.m_ownerMainWnd.ChildTextChanged(this);
			}
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			if (this.SCWClosed != null)
			{
				this.SCWClosed(this, e);
			}
			if (this.m_ownerMainWnd != null)
			{
				this.m_ownerMainWnd.RemoveChild(this);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.m_ownerMainWnd != null)
			{
				this.m_ownerMainWnd.RemoveChild(this);
			}
			base.Dispose(disposing);
		}
	}
}
