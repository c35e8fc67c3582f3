/*
 * Holds the conversation with one nick, whose name is kept in Context. Lines typed in the input
 * box are turned into commands by IRCUtils.Misc.ProcessOutgoing and run on the owning server's
 * connection. The connection reports back through the IMessageWindow methods, which change the
 * away flag, the user@host, the nick or the log path, and each of these rebuilds the title.
 * Closing the window raises SCWClosed, and its handler tells the connection the window is gone.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace monochrome
{
	// Query window: the conversation with one remote nick.
	public class UserWindow : IRCWindow, IMessageWindow
	{
		string m_logTarget;
		string m_userHost;
		bool m_isAway;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private ChannelView contentBox;
		private PreferencesNotifyEntry preferencesNotifyEntry;
		private InputBox editBox;
		private System.Windows.Forms.MenuStrip menuStrip;
		private System.Windows.Forms.ToolStripMenuItem queryToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem browseLogsToolStripMenuItem;

		public UserWindow(ServerWindow _owner, string user)
			: base(_owner)
		{
			// Context is set before the controls are built because UpdateTitle and ACSource both
			// read it.
			this.Context = user;
			this.InitializeComponent();
			// This runs after InitializeComponent so the preferences font replaces the designer's
			// Courier New.
			this.Font = PreferencesManager.Current.Font;
			// UpdateTitle writes to queryToolStripMenuItem, so it only works once
			// InitializeComponent has created that item.
			this.UpdateTitle();
			this.editBox.ACSource = this.ACSource;
			// Colours are applied once here; later changes arrive through preferencesNotifyEntry's
			// PreferencesChanged event.
			this.OnPreferencesChanged(PreferencesManager.Current);
		}

		private ServerConnection Connection
		{
			get
			{
				return this.OwningServer.Connection;
			}
		}

		/// <summary>
		/// For example, nick "bob" with host "u@h" while away gives the title "bob (u@h) [away]".
		/// </summary>
		void UpdateTitle()
		{
			string title = this.Context;
			if (!String.IsNullOrEmpty(this.m_userHost))
			{
				title += " (" + this.m_userHost + ")";
			}
			if (this.m_isAway)
			{
				title += " [away]";
			}
			this.Text = title;
			this.queryToolStripMenuItem.Text = "Query: " + this.Context;
		}

		private void OnPreferencesChanged(PreferencesData newData)
		{
			newData.ApplyColors(this.contentBox);
			newData.ApplyColors(this.editBox);
		}

		protected override ChannelView GetContentBox()
		{
			return this.contentBox;
		}

		public override void SetDefaultFocus()
		{
			this.editBox.Focus();
		}

		private void editBox_OnEditBoxKeyDown(object sender, KeyEventArgs e)
		{
			if (!e.Handled && this.OnEditBoxKey(e.KeyCode))
			{
				e.Handled = true;
			}
		}

		private bool editBox_IsInputAllowed()
		{
			return this.contentBox.EnsureBottomVisible();
		}

		private bool editBox_OnInput(string[] content)
		{
			// done counts the lines already sent. With three lines where the second is refused,
			// done is 1, so the box keeps lines two and three and false is returned; if the first
			// line is refused, the box keeps everything.
			int done = 0;
			foreach (string s in content)
			{
				string command = IRCUtils.Misc.ProcessOutgoing(s);
				// text and /ME go to the user: refused (and kept in the box) when the user is offline
				bool toUser = !command.StartsWith("/") || command.StartsWith("/ME ", StringComparison.OrdinalIgnoreCase);
				// Other slash commands run even when allowInput refuses.
				if (toUser && !this.Connection.allowInput(this.Context, this))
				{
					// the lines that already ran are not kept, so they don't run again
					if (done > 0)
						this.editBox.Text = string.Join(Environment.NewLine, content, done, content.Length - done);
					return false;
				}
				// Each line runs with this window as its context.
				this.Connection.runContextCommandAliasable(this.Context, command, this);
				done++;
			}
			return true;
		}

		private void browseLogsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (this.m_logTarget != null)
			{
				Win32Utils.Shell.OpenContainingFolder(this.m_logTarget);
			}
		}

		#region IMessageWindow
		public void SetLogTarget(object target)
		{
			this.m_logTarget = target as string;
			this.browseLogsToolStripMenuItem.Enabled = (target != null);
		}

		public void HandleDisconnection()
		{
			// After a disconnect the away state is unknown, so the marker is dropped.
			this.m_isAway = false;
			this.UpdateTitle();
		}

		public void SetUserAway(string nick, bool isAway, string reasonOptional)
		{
			// The title is only rebuilt for this window's nick, and only when the flag actually
			// changes.
			if (IRCUtils.Nicks.Equals(nick, this.Context) && isAway != this.m_isAway)
			{
				this.m_isAway = isAway;
				this.UpdateTitle();
			}
		}

		// the connection re-keys the window under the new nick unless a window for it exists (clash)
		public void HandleNickChange(string oldNick, string newNick, bool clash)
		{
			if (!clash && IRCUtils.Nicks.Equals(oldNick, this.Context))
			{
				this.Context = newNick;
				// ACSource is given to the box again because Context has changed.
				this.editBox.ACSource = this.ACSource;
				this.UpdateTitle();
			}
		}

		public void UserHostHint(string nick, string userHost)
		{
			if (IRCUtils.Nicks.Equals(nick, this.Context) && userHost != this.m_userHost)
			{
				this.m_userHost = userHost;
				this.UpdateTitle();
			}
		}
		#endregion

		/// <summary>
		/// Wired to SCWClosed, which fires from OnFormClosed before the window is removed from the
		/// MainWindow.
		/// </summary>
		private void UserWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			if (this.Connection != null)
			{
				this.Connection.WindowClosed(this.Context, this);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// components owns preferencesNotifyEntry, because it was created with that container.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.contentBox = new ChannelView();
			this.editBox = new InputBox();
			this.preferencesNotifyEntry = new PreferencesNotifyEntry(this.components);
			this.menuStrip = new System.Windows.Forms.MenuStrip();
			this.queryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.browseLogsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.menuStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.contentBox);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.editBox);
			this.splitContainer1.Size = new System.Drawing.Size(752, 476);
			this.splitContainer1.SplitterDistance = 427;
			this.splitContainer1.SplitterWidth = 2;
			this.splitContainer1.TabIndex = 2;
			this.splitContainer1.TabStop = false;
			// 
			// contentBox
			// 
			this.contentBox.AutoScroll = true;
			this.contentBox.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
			this.contentBox.BackColor = System.Drawing.SystemColors.Window;
			this.contentBox.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.contentBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.contentBox.Location = new System.Drawing.Point(0, 0);
			this.contentBox.Name = "contentBox";
			this.contentBox.Size = new System.Drawing.Size(752, 427);
			this.contentBox.TabIndex = 1;
			this.contentBox.TabStop = false;
			// 
			// editBox
			// 
			this.editBox.AcceptsReturn = true;
			this.editBox.AcceptsTab = true;
			this.editBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.editBox.Location = new System.Drawing.Point(0, 0);
			this.editBox.Multiline = true;
			this.editBox.Name = "editBox";
			this.editBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.editBox.Size = new System.Drawing.Size(752, 45);
			this.editBox.TabIndex = 0;
			this.editBox.OnEditBoxKeyDown += new System.Windows.Forms.KeyEventHandler(this.editBox_OnEditBoxKeyDown);
			this.editBox.IsInputAllowed += new InputBox.IsInputAllowedFunc(this.editBox_IsInputAllowed);
			this.editBox.OnInput += new InputBox.OnInputFunc(this.editBox_OnInput);
			// 
			// preferencesNotifyEntry
			// 
			this.preferencesNotifyEntry.PreferencesChanged += new PreferencesNotifyEntry.PreferencesChangedHandler(this.OnPreferencesChanged);
			// 
			// menuStrip
			// 
			this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.queryToolStripMenuItem});
			this.menuStrip.Location = new System.Drawing.Point(0, 0);
			this.menuStrip.Name = "menuStrip";
			this.menuStrip.Size = new System.Drawing.Size(752, 24);
			this.menuStrip.TabIndex = 4;
			this.menuStrip.Text = "menuStrip1";
			this.menuStrip.Visible = false;
			// 
			// queryToolStripMenuItem
			// 
			this.queryToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.browseLogsToolStripMenuItem});
			this.queryToolStripMenuItem.Name = "queryToolStripMenuItem";
			this.queryToolStripMenuItem.Size = new System.Drawing.Size(51, 20);
			this.queryToolStripMenuItem.Text = "Query";
			// 
			// browseLogsToolStripMenuItem
			// 
			this.browseLogsToolStripMenuItem.Enabled = false;
			this.browseLogsToolStripMenuItem.Name = "browseLogsToolStripMenuItem";
			this.browseLogsToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.browseLogsToolStripMenuItem.Text = "Browse Logs";
			this.browseLogsToolStripMenuItem.Click += new System.EventHandler(this.browseLogsToolStripMenuItem_Click);
			// 
			// UserWindow
			// 
			this.ClientSize = new System.Drawing.Size(752, 476);
			this.Controls.Add(this.menuStrip);
			this.Controls.Add(this.splitContainer1);
			this.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.MainMenuStrip = this.menuStrip;
			this.Name = "UserWindow";
			this.Text = "UserWindow";
			this.SCWClosed += new System.Windows.Forms.FormClosedEventHandler(this.UserWindow_FormClosed);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.Panel2.PerformLayout();
			this.splitContainer1.ResumeLayout(false);
			this.menuStrip.ResumeLayout(false);
			this.menuStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
