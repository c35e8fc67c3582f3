using System;
using System.Windows.Forms;

namespace monochrome
{
	// Base of the server, channel and query windows: a content view fed by the connection and an input box.
	public abstract class IRCWindow : SwitchableChildWindow
	{
		ServerWindow m_owningServer;
		string m_context;

		// server window
		public IRCWindow(MainWindow owner, SwitchableChildWindow parentChild)
			: base(owner, parentChild)
		{
			this.m_context = "";
		}

		// channel and query windows, shown after their server window
		public IRCWindow(ServerWindow owningServer)
			: base(owningServer.ownerMainWnd, owningServer)
		{
			this.m_owningServer = owningServer;
			this.m_context = "";
		}

		public ServerWindow OwningServer
		{
			get
			{
				return this.m_owningServer != null ? this.m_owningServer : this as ServerWindow;
			}
		}

		// channel or nick name; "" for the server window
		public string Context
		{
			get
			{
				return this.m_context;
			}
			set
			{
				this.m_context = value;
				if (this.ownerMainWnd != null)
				{
					this.ownerMainWnd.ChildTextChanged(this);
				}
			}
		}

		public IAutoCompleteSource ACSource
		{
			get
			{
				ServerWindow server = this.OwningServer;
				if (server == null || server.Connection == null)
				{
					return null;
				}
				return server.Connection.AutoComplete(this.Context);
			}
		}

		public override string GetButtonText()
		{
			return this.Context;
		}

		protected abstract ChannelView GetContentBox();

		// window keys of the input box: Ctrl+Tab / Ctrl+Shift+Tab switch to the next / previous window
		protected bool OnEditBoxKey(Keys key)
		{
			if (key == Keys.Tab && (Control.ModifierKeys & Keys.Control) != 0 && this.ownerMainWnd != null)
			{
				this.ownerMainWnd.SwitchToChildDelta((Control.ModifierKeys & Keys.Shift) != 0 ? -1 : +1);
				return true;
			}
			return false;
		}

		public void PrintOutputV2(TextLine line)
		{
			ChannelView view = this.GetContentBox();
			if (view != null)
			{
				view.addLine(line);
			}
		}

		public void Clear()
		{
			ChannelView view = this.GetContentBox();
			if (view != null)
			{
				view.Clear();
			}
		}
	}
}
