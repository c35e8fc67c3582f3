/*
 * Keeps the application's child windows in one ordered list, mirrored by one button per child in
 * the window bar, and shows only the active child inside a single panel. Children register as they
 * are constructed and unregister on removal. Switching hides the previous child, merges the new
 * child's menu into the menu bar, resets its flash level and updates the title. Flash levels color
 * the buttons of inactive children and only rise until that child is shown again. Highlighted
 * lines from any server window are copied into a trigger log window, which is created when first
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace monochrome
{
	// The top-level window: hosts the child windows (server, channel, query, trigger log, ...) in one panel,
	// shows one of them at a time and lists them all as buttons on the window bar.
	public class MainWindow : Form
	{
		/// <summary>
		/// The order here equals the button order in windowBar: each button is inserted at the same
		/// index, and the right-aligned Close button stays after them as the last item.
		/// </summary>
		List<SwitchableChildWindow> m_children;
		Dictionary<SwitchableChildWindow, ToolStripButton> m_buttons;
		/// <summary>
		/// Holds one level per child, where 0 means nothing new; a higher level replaces a lower
		/// one and UpdateButton shows it.
		/// </summary>
		Dictionary<SwitchableChildWindow, int> m_flashLevels;
		SwitchableChildWindow m_activeChild;
		/// <summary>
		/// Remembers whose menu is merged, so that merge can be reverted before the next one or
		/// when that child is removed.
		/// </summary>
		SwitchableChildWindow m_mergedChild;
		TriggerLog m_triggerLog;
		Font m_boldFont;
		bool m_isAway;

		private System.Windows.Forms.MenuStrip menuStrip;
		private System.Windows.Forms.ToolStrip windowBar;
		private System.Windows.Forms.ToolStripButton closeButton;
		private System.Windows.Forms.Panel childPanel;

		public MainWindow()
		{
			this.m_children = new List<SwitchableChildWindow>();
			this.m_buttons = new Dictionary<SwitchableChildWindow, ToolStripButton>();
			this.m_flashLevels = new Dictionary<SwitchableChildWindow, int>();
			this.InitializeComponent();
			// Needs windowBar, so this must come after InitializeComponent.
			this.m_boldFont = new Font(this.windowBar.Font, FontStyle.Bold);
		}

		#region Child windows
		// called by the SwitchableChildWindow constructor
		public void AddChild(SwitchableChildWindow child)
		{
			// A child with a listed parent goes after that parent and the children already
			// following it: with [S1, #a, #b, S2], a new child of S1 lands at index 3. Any other
			// child is appended.
			int index = this.m_children.Count;
			SwitchableChildWindow parent = child.ParentChild;
			if (parent != null && this.m_children.Contains(parent))
			{
				index = this.m_children.IndexOf(parent) + 1;
				while (index < this.m_children.Count && this.m_children[index].ParentChild == parent)
				{
					index++;
				}
			}

			ToolStripButton button = new ToolStripButton();
			button.DisplayStyle = ToolStripItemDisplayStyle.Text;
			button.Click += new EventHandler(this.windowButton_Click);
			button.Tag = child;

			this.m_children.Insert(index, child);
			this.m_buttons.Add(child, button);
			this.m_flashLevels.Add(child, 0);
			this.windowBar.Items.Insert(index, button);
			this.childPanel.Controls.Add(child);
			// Fills in the new button's text and tooltip.
			this.ChildTextChanged(child);
		}

		public void RemoveChild(SwitchableChildWindow child)
		{
			int index = this.m_children.IndexOf(child);
			if (index < 0)
			{
				return;
			}
			// The leaving child's merged menu is taken out of the menu bar first.
			if (this.m_mergedChild == child)
			{
				ToolStripManager.RevertMerge(this.menuStrip);
				this.m_mergedChild = null;
				this.menuStrip.Visible = false;
			}
			ToolStripButton button = this.m_buttons[child];
			this.windowBar.Items.Remove(button);
			button.Dispose();
			this.m_buttons.Remove(child);
			this.m_flashLevels.Remove(child);
			this.m_children.RemoveAt(index);
			this.childPanel.Controls.Remove(child);

			if (this.m_activeChild == child)
			{
				this.m_activeChild = null;
				// The child now at the removed index takes over, or else the last one: removing
				// index 3 of four leaves three children and selects index 2. No switch happens
				// once the main window is disposed.
				if (this.m_children.Count > 0 && !this.IsDisposed)
				{
					this.SwitchToChild(this.m_children[Math.Min(index, this.m_children.Count - 1)]);
				}
				else
				{
					this.UpdateTitle();
				}
			}
		}

		public bool IsActiveChild(SwitchableChildWindow child)
		{
			return this.m_activeChild == child;
		}

		// Show() on a child: it becomes the visible one only if no other is shown yet
		public void ChildShown(SwitchableChildWindow child)
		{
			if (this.m_activeChild == null)
			{
				this.SwitchToChild(child);
			}
		}

		public void ChildTextChanged(SwitchableChildWindow child)
		{
			ToolStripButton button;
			if (this.m_buttons.TryGetValue(child, out button))
			{
				string text = child.GetButtonText();
				button.Text = String.IsNullOrEmpty(text) ? child.Text : text;
				button.ToolTipText = child.Text;
			}
			if (child == this.m_activeChild)
			{
				this.UpdateTitle();
			}
		}

		public void FlashChild(SwitchableChildWindow child, int flashLevel)
		{
			int oldLevel;
			// Ignored for the shown child, for unknown children and for levels not above the
			// current one, so a level 1 flash never hides a pending level 3.
			if (child == this.m_activeChild || !this.m_flashLevels.TryGetValue(child, out oldLevel) || flashLevel <= oldLevel)
			{
				return;
			}
			this.m_flashLevels[child] = flashLevel;
			this.UpdateButton(child);
		}

		public void SwitchToChild(SwitchableChildWindow child)
		{
			if (!this.m_children.Contains(child))
			{
				return;
			}
			SwitchableChildWindow previous = this.m_activeChild;
			if (previous != child)
			{
				this.m_activeChild = child;
				if (previous != null)
				{
					// The old child is hidden and its button unchecked before the new child is
					// shown.
					previous.Visible = false;
					this.UpdateButton(previous);
				}
				this.MergeMenu(child);
				child.Visible = true;
				child.BringToFront();
			}
			// Runs even when the child was already active, so clicking its button clears the flash
			// and restores focus.
			this.m_flashLevels[child] = 0;
			this.UpdateButton(child);
			this.UpdateTitle();
			child.SetDefaultFocus();
		}

		public bool SwitchToChild(int index)
		{
			if (index < 0 || index >= this.m_children.Count)
			{
				return false;
			}
			this.SwitchToChild(this.m_children[index]);
			return true;
		}

		public void SwitchToChildDelta(int delta)
		{
			int count = this.m_children.Count;
			if (count == 0)
			{
				return;
			}
			// With no active child, IndexOf gives -1 and counting starts from 0.
			int index = Math.Max(0, this.m_children.IndexOf(this.m_activeChild));
			// The double modulo wraps negative steps: with four children, index 0 and delta -1,
			// (-1 % 4 + 4) % 4 gives 3.
			this.SwitchToChild(((index + delta) % count + count) % count);
		}

		public void MoveChildDelta(SwitchableChildWindow child, int delta)
		{
			int index = this.m_children.IndexOf(child);
			if (index >= 0)
			{
				// The target index is clamped into the list, so moving past either end stops
				// there.
				this.MoveChild(child, Math.Max(0, Math.Min(this.m_children.Count - 1, index + delta)));
			}
		}

		public bool MoveChildToIndex(SwitchableChildWindow child, int index)
		{
			if (index < 0 || index >= this.m_children.Count || !this.m_children.Contains(child))
			{
				return false;
			}
			this.MoveChild(child, index);
			return true;
		}

		void MoveChild(SwitchableChildWindow child, int index)
		{
			ToolStripButton button = this.m_buttons[child];
			// The list and the bar both remove and then insert at the same index, which keeps them
			// aligned.
			this.m_children.Remove(child);
			this.m_children.Insert(index, child);
			this.windowBar.Items.Remove(button);
			this.windowBar.Items.Insert(index, button);
		}

		void UpdateButton(SwitchableChildWindow child)
		{
			ToolStripButton button = this.m_buttons[child];
			int level = this.m_flashLevels[child];
			button.Checked = (child == this.m_activeChild);
			// Level 3 or more shows red and bold, 2 blue, 1 dark red, and 0 the normal color.
			button.ForeColor = (level >= 3) ? Color.Red : (level == 2) ? Color.Blue : (level == 1) ? Color.DarkRed : SystemColors.ControlText;
			button.Font = (level >= 3) ? this.m_boldFont : this.windowBar.Font;
		}

		// the active child's menu (ChannelWindow's MainMenuStrip) is shown in the main window's menu bar
		void MergeMenu(SwitchableChildWindow child)
		{
			// Only one child's menu is merged at a time, so the previous merge is undone first.
			if (this.m_mergedChild != null)
			{
				ToolStripManager.RevertMerge(this.menuStrip);
				this.m_mergedChild = null;
			}
			if (child.MainMenuStrip != null)
			{
				ToolStripManager.Merge(child.MainMenuStrip, this.menuStrip);
				this.m_mergedChild = child;
			}
			// The menu bar shows only while it holds items.
			this.menuStrip.Visible = this.menuStrip.Items.Count > 0;
		}

		void UpdateTitle()
		{
			string title = "monochrome";
			// For example, an active #chan while away gives "#chan - monochrome [away]".
			if (this.m_activeChild != null && this.m_activeChild.Text != "")
			{
				title = this.m_activeChild.Text + " - " + title;
			}
			if (this.m_isAway)
			{
				title += " [away]";
			}
			this.Text = title;
		}

		private void windowButton_Click(object sender, EventArgs e)
		{
			this.SwitchToChild((SwitchableChildWindow)((ToolStripButton)sender).Tag);
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			if (this.m_activeChild != null)
			{
				this.m_activeChild.CloseRequest();
			}
		}

		private void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
		{
			// close every child so that the server windows disconnect
			foreach (SwitchableChildWindow child in this.m_children.ToArray())
			{
				child.Close();
			}
		}
		#endregion

		#region Called by the child windows
		// there is no Preferences window whose edits an outside update could overwrite
		public bool canExternalUpdatePreferences
		{
			get
			{
				return true;
			}
		}

		public void externalUpdatePreferences(PreferencesData prefs)
		{
			PreferencesManager.Current = prefs;
		}

		// highlighted lines (level 3) of every connection are collected in the trigger log
		public void LogActivity(ServerWindow source, string context, TextLine line, int level)
		{
			// Only lines of level 3 or more are logged, and the log window is created for the
			// first such line.
			if (level < 3)
			{
				return;
			}
			if (this.m_triggerLog == null)
			{
				this.m_triggerLog = new TriggerLog(this, "Trigger Log");
			}
			string timestamp;
			try
			{
				// A format string that date formatting rejects throws, and a placeholder is
				// printed instead.
				timestamp = DateTime.Now.ToString(PreferencesManager.Current.timestampFormat);
			}
			catch
			{
				timestamp = "[timestamp error]";
			}
			string where = source.GetButtonText();
			// The place reads as the server's button text, followed by "/" and the channel or nick
			// when one is given.
			if (!String.IsNullOrEmpty(context))
			{
				where += "/" + context;
			}
			this.m_triggerLog.AddLine(TextLine.Simple(timestamp, TextStyle.Gray) + " " + TextLine.ContextPrefix(where) + line);
		}

		public void TriggerLogClosed(TriggerLog log)
		{
			// Forgets only the log it holds, so the next highlight opens a fresh one.
			if (this.m_triggerLog == log)
			{
				this.m_triggerLog = null;
			}
		}

		public void OnManualAway(bool isAway)
		{
			this.m_isAway = isAway;
			this.UpdateTitle();
		}
		#endregion

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.menuStrip = new System.Windows.Forms.MenuStrip();
			this.windowBar = new System.Windows.Forms.ToolStrip();
			this.closeButton = new System.Windows.Forms.ToolStripButton();
			this.childPanel = new System.Windows.Forms.Panel();
			this.windowBar.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip
			// 
			this.menuStrip.Location = new System.Drawing.Point(0, 0);
			this.menuStrip.Name = "menuStrip";
			this.menuStrip.Size = new System.Drawing.Size(760, 24);
			this.menuStrip.TabIndex = 2;
			this.menuStrip.Visible = false;
			// 
			// windowBar
			// 
			this.windowBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.windowBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.closeButton});
			this.windowBar.Location = new System.Drawing.Point(0, 24);
			this.windowBar.Name = "windowBar";
			this.windowBar.Size = new System.Drawing.Size(760, 25);
			this.windowBar.TabIndex = 1;
			this.windowBar.TabStop = false;
			// 
			// closeButton
			// 
			this.closeButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
			this.closeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.closeButton.Name = "closeButton";
			this.closeButton.Text = "Close";
			this.closeButton.ToolTipText = "Close the current window";
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// childPanel
			// 
			this.childPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.childPanel.Location = new System.Drawing.Point(0, 49);
			this.childPanel.Name = "childPanel";
			this.childPanel.Size = new System.Drawing.Size(760, 476);
			this.childPanel.TabIndex = 0;
			// 
			// MainWindow
			// 
			this.ClientSize = new System.Drawing.Size(760, 525);
			this.Controls.Add(this.childPanel);
			this.Controls.Add(this.windowBar);
			this.Controls.Add(this.menuStrip);
			this.MainMenuStrip = this.menuStrip;
			this.Name = "MainWindow";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "monochrome";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainWindow_FormClosing);
			this.windowBar.ResumeLayout(false);
			this.windowBar.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
