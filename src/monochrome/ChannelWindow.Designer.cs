namespace monochrome
{
    using System.Windows.Forms;
    partial class ChannelWindow
    {
        /// <summary> Required designer variable. </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> Clean up any resources being used. </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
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

        /// <summary> Required method for Designer support - do not modify the contents of this method with the code editor. </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.contentBox = new ChannelView();
            this.topicBox = new System.Windows.Forms.TextBox();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.channelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showBanList = new System.Windows.Forms.ToolStripMenuItem();
            this.showBanExemptionList = new System.Windows.Forms.ToolStripMenuItem();
            this.showQuietList = new System.Windows.Forms.ToolStripMenuItem();
            this.showInviteList = new System.Windows.Forms.ToolStripMenuItem();
            this.browseLogsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.nameList = new System.Windows.Forms.ListView();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnStatus = new System.Windows.Forms.ColumnHeader();
            this.columnUserHost = new System.Windows.Forms.ColumnHeader();
            this.nameListContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.labelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.openQueryWindowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.whoisToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sendFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.opCommandsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.voiceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deVoiceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.opToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deOpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.kickToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.kickBanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.queryInformationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.timeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clientVersionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editBox = new monochrome.InputBox();
            this.preferencesNotifyEntry = new monochrome.PreferencesNotifyEntry(this.components);
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.menuStrip.SuspendLayout();
            this.nameListContextMenu.SuspendLayout();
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
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.editBox);
            this.splitContainer1.Size = new System.Drawing.Size(752, 476);
            this.splitContainer1.SplitterDistance = 430;
            this.splitContainer1.SplitterWidth = 2;
            this.splitContainer1.TabIndex = 0;
            this.splitContainer1.TabStop = false;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.contentBox);
            this.splitContainer2.Panel1.Controls.Add(this.topicBox);
            this.splitContainer2.Panel1.Controls.Add(this.menuStrip);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.nameList);
            this.splitContainer2.Size = new System.Drawing.Size(752, 430);
            this.splitContainer2.SplitterDistance = 610;
            this.splitContainer2.SplitterWidth = 2;
            this.splitContainer2.TabIndex = 0;
            // 
            // contentBox
            // 
            this.contentBox.AutoScroll = true;
            this.contentBox.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.contentBox.BackColor = System.Drawing.SystemColors.Window;
            this.contentBox.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.contentBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.contentBox.Location = new System.Drawing.Point(0, 20);
            this.contentBox.Name = "contentBox";
            this.contentBox.Size = new System.Drawing.Size(610, 410);
            this.contentBox.TabIndex = 3;
            this.contentBox.TabStop = false;
            // 
            // topicBox
            // 
            this.topicBox.Dock = System.Windows.Forms.DockStyle.Top;
            this.topicBox.Location = new System.Drawing.Point(0, 0);
            this.topicBox.Name = "topicBox";
            this.topicBox.ReadOnly = true;
            this.topicBox.Size = new System.Drawing.Size(610, 20);
            this.topicBox.TabIndex = 2;
            this.topicBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.topicBox_KeyPress);
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.channelToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(610, 24);
            this.menuStrip.TabIndex = 3;
            this.menuStrip.Text = "menuStrip1";
            this.menuStrip.Visible = false;
            // 
            // channelToolStripMenuItem
            // 
            this.channelToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showBanList,
            this.showBanExemptionList,
            this.showQuietList,
            this.showInviteList,
            this.browseLogsToolStripMenuItem});
            this.channelToolStripMenuItem.Name = "channelToolStripMenuItem";
            this.channelToolStripMenuItem.Size = new System.Drawing.Size(91, 29);
            this.channelToolStripMenuItem.Text = "Channel";
            // 
            // showBanList
            // 
            this.showBanList.Enabled = false;
            this.showBanList.Name = "showBanList";
            this.showBanList.Size = new System.Drawing.Size(312, 34);
            this.showBanList.Text = "Show Ban List";
            this.showBanList.Click += new System.EventHandler(this.showBanList_Click);
            // 
            // showBanExemptionList
            // 
            this.showBanExemptionList.Enabled = false;
            this.showBanExemptionList.Name = "showBanExemptionList";
            this.showBanExemptionList.Size = new System.Drawing.Size(312, 34);
            this.showBanExemptionList.Text = "Show Ban Exemption List";
            this.showBanExemptionList.Click += new System.EventHandler(this.showBanExemptionList_Click);
            // 
            // showQuietList
            // 
            this.showQuietList.Enabled = false;
            this.showQuietList.Name = "showQuietList";
            this.showQuietList.Size = new System.Drawing.Size(312, 34);
            this.showQuietList.Text = "Show Quiet List";
            this.showQuietList.Click += new System.EventHandler(this.showQuietList_Click);
            // 
            // showInviteList
            // 
            this.showInviteList.Enabled = false;
            this.showInviteList.Name = "showInviteList";
            this.showInviteList.Size = new System.Drawing.Size(312, 34);
            this.showInviteList.Text = "Show Invite List";
            this.showInviteList.Click += new System.EventHandler(this.showInviteList_Click);
            // 
            // browseLogsToolStripMenuItem
            // 
            this.browseLogsToolStripMenuItem.Enabled = false;
            this.browseLogsToolStripMenuItem.Name = "browseLogsToolStripMenuItem";
            this.browseLogsToolStripMenuItem.Size = new System.Drawing.Size(312, 34);
            this.browseLogsToolStripMenuItem.Text = "Browse Logs";
            this.browseLogsToolStripMenuItem.Click += new System.EventHandler(this.browseLogsToolStripMenuItem_Click);
            // 
            // nameList
            // 
            this.nameList.AllowColumnReorder = true;
            this.nameList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnName,
            this.columnStatus,
            this.columnUserHost});
            this.nameList.ContextMenuStrip = this.nameListContextMenu;
            this.nameList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nameList.FullRowSelect = true;
            this.nameList.Location = new System.Drawing.Point(0, 0);
            this.nameList.Name = "nameList";
            this.nameList.Size = new System.Drawing.Size(138, 430);
            this.nameList.TabIndex = 4;
            this.nameList.UseCompatibleStateImageBehavior = false;
            this.nameList.View = System.Windows.Forms.View.Details;
            this.nameList.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.nameList_ColumnClick);
            this.nameList.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.nameList_ItemSelectionChanged);
            this.nameList.DoubleClick += new System.EventHandler(this.nameList_DoubleClick);
            // 
            // columnName
            // 
            this.columnName.DisplayIndex = 1;
            this.columnName.Text = "Name";
            this.columnName.Width = 86;
            // 
            // columnStatus
            // 
            this.columnStatus.DisplayIndex = 0;
            this.columnStatus.Text = "Status";
            this.columnStatus.Width = 30;
            // 
            // columnUserHost
            // 
            this.columnUserHost.Text = "Host Name";
            this.columnUserHost.Width = 120;
            // 
            // nameListContextMenu
            // 
            this.nameListContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.labelToolStripMenuItem,
            this.toolStripSeparator5,
            this.openQueryWindowToolStripMenuItem,
            this.whoisToolStripMenuItem,
            this.sendFileToolStripMenuItem,
            this.toolStripSeparator1,
            this.opCommandsToolStripMenuItem,
            this.toolStripSeparator4,
            this.queryInformationToolStripMenuItem});
            this.nameListContextMenu.Name = "nameListContextMenu";
            this.nameListContextMenu.Size = new System.Drawing.Size(186, 154);
            // 
            // labelToolStripMenuItem
            // 
            this.labelToolStripMenuItem.Enabled = false;
            this.labelToolStripMenuItem.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelToolStripMenuItem.Name = "labelToolStripMenuItem";
            this.labelToolStripMenuItem.Size = new System.Drawing.Size(185, 22);
            this.labelToolStripMenuItem.Text = "<label>";
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(182, 6);
            // 
            // openQueryWindowToolStripMenuItem
            // 
            this.openQueryWindowToolStripMenuItem.Name = "openQueryWindowToolStripMenuItem";
            this.openQueryWindowToolStripMenuItem.Size = new System.Drawing.Size(185, 22);
            this.openQueryWindowToolStripMenuItem.Text = "Open Query Window";
            this.openQueryWindowToolStripMenuItem.Click += new System.EventHandler(this.openQueryWindowToolStripMenuItem_Click);
            // 
            // whoisToolStripMenuItem
            // 
            this.whoisToolStripMenuItem.Name = "whoisToolStripMenuItem";
            this.whoisToolStripMenuItem.Size = new System.Drawing.Size(185, 22);
            this.whoisToolStripMenuItem.Text = "Whois";
            this.whoisToolStripMenuItem.Click += new System.EventHandler(this.whoisToolStripMenuItem_Click);
            // 
            // sendFileToolStripMenuItem
            // 
            this.sendFileToolStripMenuItem.Name = "sendFileToolStripMenuItem";
            this.sendFileToolStripMenuItem.Size = new System.Drawing.Size(185, 22);
            this.sendFileToolStripMenuItem.Text = "Send File";
            this.sendFileToolStripMenuItem.Click += new System.EventHandler(this.sendFileToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(182, 6);
            // 
            // opCommandsToolStripMenuItem
            // 
            this.opCommandsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.voiceToolStripMenuItem,
            this.deVoiceToolStripMenuItem,
            this.toolStripSeparator2,
            this.opToolStripMenuItem,
            this.deOpToolStripMenuItem,
            this.toolStripSeparator3,
            this.kickToolStripMenuItem,
            this.kickBanToolStripMenuItem});
            this.opCommandsToolStripMenuItem.Name = "opCommandsToolStripMenuItem";
            this.opCommandsToolStripMenuItem.Size = new System.Drawing.Size(185, 22);
            this.opCommandsToolStripMenuItem.Text = "Op Commands";
            // 
            // voiceToolStripMenuItem
            // 
            this.voiceToolStripMenuItem.Name = "voiceToolStripMenuItem";
            this.voiceToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.voiceToolStripMenuItem.Text = "Voice";
            this.voiceToolStripMenuItem.Click += new System.EventHandler(this.voiceToolStripMenuItem_Click);
            // 
            // deVoiceToolStripMenuItem
            // 
            this.deVoiceToolStripMenuItem.Name = "deVoiceToolStripMenuItem";
            this.deVoiceToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.deVoiceToolStripMenuItem.Text = "De-Voice";
            this.deVoiceToolStripMenuItem.Click += new System.EventHandler(this.deVoiceToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(121, 6);
            // 
            // opToolStripMenuItem
            // 
            this.opToolStripMenuItem.Name = "opToolStripMenuItem";
            this.opToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.opToolStripMenuItem.Text = "Op";
            this.opToolStripMenuItem.Click += new System.EventHandler(this.opToolStripMenuItem_Click);
            // 
            // deOpToolStripMenuItem
            // 
            this.deOpToolStripMenuItem.Name = "deOpToolStripMenuItem";
            this.deOpToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.deOpToolStripMenuItem.Text = "De-Op";
            this.deOpToolStripMenuItem.Click += new System.EventHandler(this.deOpToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(121, 6);
            // 
            // kickToolStripMenuItem
            // 
            this.kickToolStripMenuItem.Name = "kickToolStripMenuItem";
            this.kickToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.kickToolStripMenuItem.Text = "Kick";
            this.kickToolStripMenuItem.Click += new System.EventHandler(this.kickToolStripMenuItem_Click);
            // 
            // kickBanToolStripMenuItem
            // 
            this.kickBanToolStripMenuItem.Name = "kickBanToolStripMenuItem";
            this.kickBanToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.kickBanToolStripMenuItem.Text = "Kick+Ban";
            this.kickBanToolStripMenuItem.Click += new System.EventHandler(this.kickBanToolStripMenuItem_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(182, 6);
            // 
            // queryInformationToolStripMenuItem
            // 
            this.queryInformationToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.timeToolStripMenuItem,
            this.clientVersionToolStripMenuItem,
            this.pingToolStripMenuItem});
            this.queryInformationToolStripMenuItem.Name = "queryInformationToolStripMenuItem";
            this.queryInformationToolStripMenuItem.Size = new System.Drawing.Size(185, 22);
            this.queryInformationToolStripMenuItem.Text = "Query Information";
            // 
            // timeToolStripMenuItem
            // 
            this.timeToolStripMenuItem.Name = "timeToolStripMenuItem";
            this.timeToolStripMenuItem.Size = new System.Drawing.Size(147, 22);
            this.timeToolStripMenuItem.Text = "Time";
            this.timeToolStripMenuItem.Click += new System.EventHandler(this.timeToolStripMenuItem_Click);
            // 
            // clientVersionToolStripMenuItem
            // 
            this.clientVersionToolStripMenuItem.Name = "clientVersionToolStripMenuItem";
            this.clientVersionToolStripMenuItem.Size = new System.Drawing.Size(147, 22);
            this.clientVersionToolStripMenuItem.Text = "Client Version";
            this.clientVersionToolStripMenuItem.Click += new System.EventHandler(this.clientVersionToolStripMenuItem_Click);
            // 
            // pingToolStripMenuItem
            // 
            this.pingToolStripMenuItem.Name = "pingToolStripMenuItem";
            this.pingToolStripMenuItem.Size = new System.Drawing.Size(147, 22);
            this.pingToolStripMenuItem.Text = "Ping";
            this.pingToolStripMenuItem.Click += new System.EventHandler(this.pingToolStripMenuItem_Click);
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
            this.editBox.Size = new System.Drawing.Size(752, 42);
            this.editBox.TabIndex = 1;
            this.editBox.OnInput += new monochrome.InputBox.OnInputFunc(this.editBox_OnInput);
            this.editBox.OnEditBoxKeyDown += new System.Windows.Forms.KeyEventHandler(this.editBox_OnEditBoxKeyDown);
            this.editBox.IsInputAllowed += new monochrome.InputBox.IsInputAllowedFunc(this.editBox_IsInputAllowed);
            // 
            // preferencesNotifyEntry
            // 
            this.preferencesNotifyEntry.PreferencesChanged += new monochrome.PreferencesNotifyEntry.PreferencesChangedHandler(this.OnPreferencesChanged);
            // 
            // ChannelWindow
            // 
            this.ClientSize = new System.Drawing.Size(752, 476);
            this.Controls.Add(this.splitContainer1);
            this.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MainMenuStrip = this.menuStrip;
            this.Name = "ChannelWindow";
            this.Text = "ChannelWindow";
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel1.PerformLayout();
            this.splitContainer2.Panel2.ResumeLayout(false);
            this.splitContainer2.ResumeLayout(false);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.nameListContextMenu.ResumeLayout(false);
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.SplitContainer splitContainer2;
        private System.Windows.Forms.ListView nameList;
        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnStatus;
        private TextBox topicBox;
        private ChannelView contentBox;
        private ContextMenuStrip nameListContextMenu;
        private ToolStripMenuItem openQueryWindowToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem opCommandsToolStripMenuItem;
        private ToolStripMenuItem voiceToolStripMenuItem;
        private ToolStripMenuItem deVoiceToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem opToolStripMenuItem;
        private ToolStripMenuItem deOpToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem kickToolStripMenuItem;
        private ToolStripMenuItem kickBanToolStripMenuItem;
        private ToolStripMenuItem sendFileToolStripMenuItem;
        private PreferencesNotifyEntry preferencesNotifyEntry;
        private System.Windows.Forms.ColumnHeader columnUserHost;
        private System.Windows.Forms.ToolStripMenuItem whoisToolStripMenuItem;
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem channelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showBanList;
        private System.Windows.Forms.ToolStripMenuItem showInviteList;
        private InputBox editBox;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem queryInformationToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem timeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clientVersionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem labelToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripMenuItem browseLogsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showBanExemptionList;
        private System.Windows.Forms.ToolStripMenuItem showQuietList;
    }
}
