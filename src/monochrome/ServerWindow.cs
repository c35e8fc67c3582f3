/*
 * Form for a server's own window, with a channel view above a multiline input box. Its constructor
 * creates the ServerConnection and passes itself as both of the first two arguments. Typed lines
 * go to the connection's aliasable command runner, and preference changes are applied to both
 * boxes and forwarded to the connection. Window switching, logging and away state go to the owning
 * main window. It creates the query, channel and DCC windows it is asked for, and ignores the
 * other delegate callbacks.
 */
using IRCUtils.Parsing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Win32Utils;

namespace monochrome
{
	public class ServerWindow : IRCWindow, IMessageWindow, IServerConnectionDelegate
	{
		ServerConnection m_theConnection;

		string m_logTarget;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private ChannelView contentBox;
		private PreferencesNotifyEntry preferencesNotifyEntry;
		private InputBox editBox;
		private System.Windows.Forms.MenuStrip menuStrip;
		private System.Windows.Forms.ToolStripMenuItem statusToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem browseLogsToolStripMenuItem;

		#region Public
		public ServerConnection Connection
		{
			get
			{
				return this.m_theConnection;
			}
		}

		public override string GetButtonText()
		{
			return this.Text;
		}
		public override void CloseRequest()
		{
			DialogResult res = MessageBox.Show("Disconnect from \"" + GetButtonText() + "\" ?", "Close",
										MessageBoxButtons.YesNo, MessageBoxIcon.None);
			// The window closes only on Yes. Closing then raises SCWClosed, whose handler calls
			// the connection's WindowClosed.
			if (res == DialogResult.Yes)
			{
				this.Close();
			}
		}
		public ServerWindow(MainWindow _owner, ServerParams _params, string netName): base(_owner, null)
		{
			PreferencesData prefs = PreferencesManager.Current;
			
			this.InitializeComponent();
			this.Text = netName;
			// This runs after InitializeComponent, which sets a fixed Courier New font, so the
			// preferences font wins. The menu text likewise replaces the designer's "Status".
			this.Font = prefs.Font;
			this.statusToolStripMenuItem.Text = "Status: " + netName;
			this.ApplyPreferences(prefs);

			this.m_theConnection = new ServerConnection(this, this, _params, netName);
			this.editBox.ACSource = this.ACSource;
			Connection.PreopenChannels();
			this.Show ();
		}

		private void OnDispose()
		{
			if (this.m_theConnection != null)
			{
				this.m_theConnection.Dispose();
				this.m_theConnection = null;
			}
		}
		#endregion
		#region Internal
		void ApplyPreferences(PreferencesData newData)
		{
			newData.ApplyColors(this.contentBox);
			newData.ApplyColors(this.editBox);
		}
		private void OnPreferencesChanged(PreferencesData newData)
		{
			this.ApplyPreferences(newData);
			if (this.m_theConnection != null)
			{
				this.m_theConnection.OnPreferencesChanged(newData);
			}
		}

		private void editBox_OnEditBoxKeyDown(object sender, KeyEventArgs e)
		{
			// Keys the input box already handled are skipped. Other keys go to the base window's
			// key handling and are marked handled only if it returns true.
			if (!e.Handled)
			{
				if (base.OnEditBoxKey(e.KeyCode))
				{
					e.Handled = true;
				}
			}
		}
		private bool editBox_OnInput(string[] content)
		{
			// handle input
			foreach (string s in content)
			{
				// Each submitted line is processed and run separately, with this window as the
				// context. Returning true accepts every line.
				this.Connection.runCommandAliasable(IRCUtils.Misc.ProcessOutgoing(s), this);
			}
			return true;
		}

		protected override ChannelView GetContentBox()
		{
			return this.contentBox;
		}

		private void ServerWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			this.Connection.WindowClosed();
		}
		public override void SetDefaultFocus()
		{
			editBox.Focus();
		}
		private bool editBox_IsInputAllowed()
		{
			return this.contentBox.EnsureBottomVisible();
		}

		private void browseLogsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (m_logTarget != null)
			{
				Shell.OpenContainingFolder(m_logTarget);
			}
		}

		public void SetLogTarget(object target)
		{
			// A target that is not a string is stored as null but still enables Browse Logs, so a
			// click then does nothing. A null target disables the item.
			this.m_logTarget = target as string;
			this.browseLogsToolStripMenuItem.Enabled = target != null;
		}

		#endregion
		#region IServerConnectionDelegate

		public void SetUserAway(string nick, bool state, string reasonOptional)
		{
			// do nothing
		}

		public void UserHostHint(string nick, string userHost)
		{
			// do nothing
		}

		public void HandleDisconnection()
		{
			// nop
		}

		public void HandleNickChange(string oldNick, string newNick, bool queryClash)
		{
			// nop
		}
		public void OnActivity()
		{
			// nop
		}
		public IMessageWindow NewQueryWindow(string forUser)
		{
			return new UserWindow(this, forUser);
		}
		public IChannelWindow NewChannelWindow(string forChannel, ChannelStatus status)
		{
			return new ChannelWindow(this, forChannel, status);
		}
		#endregion

		// IMessageWindow
		public bool SwitchToWindowIndex(int index)
		{
			return this.ownerMainWnd.SwitchToChild(index);
		}
		public void SwitchToWindowDelta(int delta)
		{
			this.ownerMainWnd.SwitchToChildDelta(delta);
		}
		public void MoveWindowDelta(IMessageWindow window, int delta)
		{
			// The cast requires the window to be a SwitchableChildWindow; any other type throws
			// InvalidCastException.
			this.ownerMainWnd.MoveChildDelta((SwitchableChildWindow)window, delta);
		}
		public bool MoveWindowTo(IMessageWindow window, int index)
		{
			return this.ownerMainWnd.MoveChildToIndex((SwitchableChildWindow)window, index);
		}
		public bool CanExternalUpdatePreferences()
		{
			return this.ownerMainWnd.canExternalUpdatePreferences;
		}
		public void ExternalUpdatePreferences(PreferencesData prefs)
		{
			this.ownerMainWnd.externalUpdatePreferences(prefs);
		}

		public void LogActivity(string context, TextLine line, int level)
		{
			this.ownerMainWnd.LogActivity(this, context, line, level);
		}

		public void OnManualAway(bool isAway)
		{
			this.ownerMainWnd.OnManualAway(isAway);
		}
		public void OpenFileForDCCSend(Action<object, string> callMe, IMessageWindow contextWindow)
		{
			using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
			{
				// A cancelled dialog does nothing. The callback gets the full path and the bare
				// file name, and any exception it throws is printed to contextWindow instead of
				// propagating.
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					
					try
					{
						string path = dlg.FileName;
						string localName = Path.GetFileName(path);
						callMe.Invoke(path, localName);
					} catch (Exception ex)
					{
						contextWindow.PrintOutputV2(TextLine.Simple("Could not initiate DCC SEND: " + ex.Message));
					}
				}
			}
		}
		public void BeginDCCSend(object pathObj, DCCDescription desc)
		{
			string path = (string)pathObj;
			ulong fileSize;
			// The file is opened only to read its length and is closed before the send window is
			// created. Errors from OpenRead are not caught here.
			using (System.IO.FileStream stream = System.IO.File.OpenRead(path))
			{
				fileSize = (ulong)stream.Length;
			}
			new DCCSendWindow(this, desc, path, fileSize);
		}
		public void BeginDCCReceive(DCCDescription desc, ulong _fileSize, PreferencesData _prefs, bool _autoAcceptTrigger)
		{
			new DCCReceiveWindow(this, desc, _fileSize, _prefs, _autoAcceptTrigger);
		}

		protected override void Dispose(bool disposing)
		{
			// The designer components are released first and then the connection is disposed and
			// cleared, both only when disposing is true.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			if (disposing)
			{
				OnDispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// The horizontal split puts contentBox above editBox, and the menu strip is hidden. The
		/// input box events, the preferences notifier, the Browse Logs click and SCWClosed are
		/// wired to this window's handlers.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.contentBox = new ChannelView();
			this.editBox = new InputBox();
			this.preferencesNotifyEntry = new PreferencesNotifyEntry(this.components);
			this.menuStrip = new System.Windows.Forms.MenuStrip();
			this.statusToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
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
			this.statusToolStripMenuItem});
			this.menuStrip.Location = new System.Drawing.Point(0, 0);
			this.menuStrip.Name = "menuStrip";
			this.menuStrip.Size = new System.Drawing.Size(752, 24);
			this.menuStrip.TabIndex = 4;
			this.menuStrip.Text = "menuStrip1";
			this.menuStrip.Visible = false;
			// 
			// statusToolStripMenuItem
			// 
			this.statusToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.browseLogsToolStripMenuItem});
			this.statusToolStripMenuItem.Name = "statusToolStripMenuItem";
			this.statusToolStripMenuItem.Size = new System.Drawing.Size(51, 20);
			this.statusToolStripMenuItem.Text = "Status";
			// 
			// browseLogsToolStripMenuItem
			// 
			this.browseLogsToolStripMenuItem.Enabled = false;
			this.browseLogsToolStripMenuItem.Name = "browseLogsToolStripMenuItem";
			this.browseLogsToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.browseLogsToolStripMenuItem.Text = "Browse Logs";
			this.browseLogsToolStripMenuItem.Click += new System.EventHandler(this.browseLogsToolStripMenuItem_Click);
			// 
			// ServerWindow
			// 
			this.ClientSize = new System.Drawing.Size(752, 476);
			this.Controls.Add(this.menuStrip);
			this.MainMenuStrip = this.menuStrip;
			this.Controls.Add(this.splitContainer1);
			this.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Name = "ServerWindow";
			this.Text = "ServerWindow";
			this.SCWClosed += new System.Windows.Forms.FormClosedEventHandler(this.ServerWindow_FormClosed);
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
