using IRCUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace monochrome
{
	public class BanListWindow : SwitchableChildWindow
	{
		ChannelWindow m_owner;
		char m_listType;

		private System.Windows.Forms.ListView listView;
		private System.Windows.Forms.ColumnHeader columnMask;
		private System.Windows.Forms.ColumnHeader columnBy;
		private System.Windows.Forms.ColumnHeader columnDate;
		private System.Windows.Forms.Panel buttonPanel;
		private System.Windows.Forms.Button removeButton;

		public BanListWindow(ChannelWindow owner, char listType) : base(owner.ownerMainWnd, owner.OwningServer)
		{
			m_owner = owner;
			m_listType = listType;

			this.InitializeComponent();
			this.Text = ListName(listType) + ": " + owner.ChannelName;
			PreferencesData prefs = PreferencesManager.Current;
			Font listFont = prefs.ListFont; // kept alive: Mono's ListView reads it later
			{
				this.listView.Font = listFont;
			}
			prefs.ApplyColors(this.listView);
		}

		public char ListType
		{
			get { return m_listType; }
		}

		public void SetData(IEnumerable<BanDescription> items)
		{
			this.listView.BeginUpdate();
			this.listView.Items.Clear();
			foreach (BanDescription item in items)
			{
				this.listView.Items.Add(MakeItem(item));
			}
			this.listView.EndUpdate();
			UpdateRemoveButton();
		}

		public void OnEntryAdded(BanDescription item)
		{
			ListViewItem existing = FindItem(item.Mask);
			if (existing != null)
			{
				this.listView.Items.Remove(existing);
			}
			this.listView.Items.Add(MakeItem(item));
		}

		public void OnEntryRemoved(string mask)
		{
			ListViewItem existing = FindItem(mask);
			if (existing != null)
			{
				this.listView.Items.Remove(existing);
				UpdateRemoveButton();
			}
		}

		static string ListName(char listType)
		{
			switch (listType)
			{
				case 'b': return "Ban List";
				case 'e': return "Ban Exemption List";
				case 'q': return "Quiet List";
				case 'I': return "Invite List";
				default: return "+" + listType + " List";
			}
		}

		static ListViewItem MakeItem(BanDescription item)
		{
			string date = (item.Date == DateTime.MinValue) ? "" : item.Date.ToLocalTime().ToString();
			return new ListViewItem(new string[] { item.Mask, item.ByWhom ?? "", date });
		}

		ListViewItem FindItem(string mask)
		{
			foreach (ListViewItem item in this.listView.Items)
			{
				if (String.Equals(item.Text, mask, StringComparison.OrdinalIgnoreCase))
				{
					return item;
				}
			}
			return null;
		}

		void UpdateRemoveButton()
		{
			this.removeButton.Enabled = this.listView.SelectedItems.Count > 0;
		}

		private void listView_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateRemoveButton();
		}

		private void removeButton_Click(object sender, EventArgs e)
		{
			// The list is updated when the server echoes the MODE change (ChannelWindow.HandleMode)
			List<string> masks = new List<string>();
			foreach (ListViewItem item in this.listView.SelectedItems)
			{
				masks.Add(item.Text);
			}
			if (masks.Count > 0)
			{
				m_owner.RemoveListEntries(m_listType, masks);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_owner.ListWindowClosed(this);
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.listView = new System.Windows.Forms.ListView();
			this.columnMask = new System.Windows.Forms.ColumnHeader();
			this.columnBy = new System.Windows.Forms.ColumnHeader();
			this.columnDate = new System.Windows.Forms.ColumnHeader();
			this.buttonPanel = new System.Windows.Forms.Panel();
			this.removeButton = new System.Windows.Forms.Button();
			this.buttonPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// listView
			// 
			this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.columnMask,
			this.columnBy,
			this.columnDate});
			this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView.FullRowSelect = true;
			this.listView.HideSelection = false;
			this.listView.Location = new System.Drawing.Point(0, 0);
			this.listView.Name = "listView";
			this.listView.Size = new System.Drawing.Size(600, 331);
			this.listView.TabIndex = 0;
			this.listView.UseCompatibleStateImageBehavior = false;
			this.listView.View = System.Windows.Forms.View.Details;
			this.listView.SelectedIndexChanged += new System.EventHandler(this.listView_SelectedIndexChanged);
			// 
			// columnMask
			// 
			this.columnMask.Text = "Mask";
			this.columnMask.Width = 250;
			// 
			// columnBy
			// 
			this.columnBy.Text = "By";
			this.columnBy.Width = 180;
			// 
			// columnDate
			// 
			this.columnDate.Text = "Date";
			this.columnDate.Width = 150;
			// 
			// buttonPanel
			// 
			this.buttonPanel.Controls.Add(this.removeButton);
			this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.buttonPanel.Location = new System.Drawing.Point(0, 331);
			this.buttonPanel.Name = "buttonPanel";
			this.buttonPanel.Size = new System.Drawing.Size(600, 35);
			this.buttonPanel.TabIndex = 1;
			// 
			// removeButton
			// 
			this.removeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.removeButton.Enabled = false;
			this.removeButton.Location = new System.Drawing.Point(513, 6);
			this.removeButton.Name = "removeButton";
			this.removeButton.Size = new System.Drawing.Size(75, 23);
			this.removeButton.TabIndex = 0;
			this.removeButton.Text = "Remove";
			this.removeButton.UseVisualStyleBackColor = true;
			this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
			// 
			// BanListWindow
			// 
			this.ClientSize = new System.Drawing.Size(600, 366);
			this.Controls.Add(this.listView);
			this.Controls.Add(this.buttonPanel);
			this.Name = "BanListWindow";
			this.Text = "BanListWindow";
			this.buttonPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
