using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace monochrome
{
    public class TriggerLog : SwitchableChildWindow
    {
        void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.contentBox = new monochrome.ChannelView();
            this.preferencesNotifyEntry = new monochrome.PreferencesNotifyEntry(this.components);
            this.SuspendLayout();
            this.contentBox.AutoScroll = true;
            this.contentBox.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.contentBox.BackColor = System.Drawing.SystemColors.Window;
            this.contentBox.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.contentBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.contentBox.Location = new System.Drawing.Point(0, 0);
            this.contentBox.Name = "contentBox";
            this.contentBox.Size = new System.Drawing.Size(515, 405);
            this.contentBox.TabIndex = 3;
            this.preferencesNotifyEntry.PreferencesChanged += new monochrome.PreferencesNotifyEntry.PreferencesChangedHandler(OnPreferencesChanged);
            this.ClientSize = new System.Drawing.Size(515, 405);
            this.Controls.Add(this.contentBox);
            this.Name = "TriggerLog";
            this.Text = "Trigger Log";
            this.ResumeLayout(false);
        }

        System.ComponentModel.IContainer components;

        ChannelView contentBox;

        #region Preferences
        PreferencesNotifyEntry preferencesNotifyEntry;

        void OnPreferencesChanged(PreferencesData newData)
        {
            Font = newData.Font;
            newData.ApplyColors(contentBox);
        }
        #endregion

        public TriggerLog() : this(null, "")
        {
        }

        public TriggerLog(MainWindow owner, string label)
            : base(owner, null)
        {
            InitializeComponent();

            Text = label;

            // Applies the current font and colors once so the window is styled before any change
            // notice arrives.
            OnPreferencesChanged(PreferencesManager.Current);
        }

        public void AddLine(TextLine line)
        {
            this.contentBox.addLine(line);
			this.Flash(1);
        }

        void OnDispose()
        {
            ownerMainWnd.TriggerLogClosed(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // The owner is notified only on explicit disposal, not on the finalizer path.
                OnDispose();
            }
            base.Dispose(disposing);
        }
    }
}
