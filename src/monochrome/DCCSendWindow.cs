/*
 * Shows an outgoing DCC file offer and its transfer. The window is the delegate of a DCCSend
 * created in the constructor, which writes the label texts, reports progress and running state,
 * and opens the file through a FileReader when it needs the data. Resend asks DCCSend to offer the
 * file again after a run has stopped, and closing the window disposes DCCSend.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace monochrome
{
	public class DCCSendWindow : SwitchableChildWindow, IDCCSendDelegate
	{
		DCCSend m_send;
		string m_path;
		ulong m_fileSize;
		string m_title;

		private System.Windows.Forms.Label mainLabel;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Button resendButton;
		private System.Windows.Forms.Button cancelButton;

		public DCCSendWindow(ServerWindow owner, DCCDescription desc, string path, ulong fileSize) : base(owner.ownerMainWnd, owner)
		{
			m_path = path;
			m_fileSize = fileSize;
			m_title = "DCC Send: " + desc.FileName + " to " + desc.Nick;

			this.InitializeComponent();
			this.Text = m_title;
			try
			{
				// DCCSend offers the file at once (CTCP DCC SEND) and waits for the peer
				m_send = new DCCSend(owner.Connection, desc, this, fileSize);
			}
			catch
			{
				// If DCCSend fails, the half-built window is disposed before the exception passes
				// on to the caller, so no window is left behind; Show is reached only on success.
				this.Dispose();
				throw;
			}
			this.Show();
		}

		#region IDCCSendDelegate
		public Task<IDCCFileReader> OpenFile()
		{
			// Each call opens a new reader on the stored path, with the file shared for reading.
			return Task.FromResult<IDCCFileReader>(new FileReader(m_path));
		}

		public void OnFinished(Exception e)
		{
			this.Flash(1);
		}

		public string StatusText
		{
			get { return this.statusLabel.Text; }
			set { this.statusLabel.Text = value; }
		}

		public string MainText
		{
			get { return this.mainLabel.Text; }
			set { this.mainLabel.Text = value; }
		}

		public void SetProgress(ulong bytesTransferred)
		{
			int max = this.progressBar.Maximum;
			// Uses the same scaling as the receive window: the 0..1000 range, with a full bar for
			// a zero size or a finished count.
			if (m_fileSize == 0 || bytesTransferred >= m_fileSize)
			{
				this.progressBar.Value = max;
			}
			else
			{
				this.progressBar.Value = (int)((double)bytesTransferred / m_fileSize * max);
			}
		}

		public void SetPercentDone(uint percentDone)
		{
			string text = (percentDone == uint.MaxValue) ? m_title : percentDone + "% " + m_title;
			if (this.Text != text)
			{
				this.Text = text;
			}
		}

		public void ToggleRunning(bool bRunning)
		{
			// Resend is only possible while no transfer runs, and at that point the cancel button
			// reads Close.
			this.resendButton.Enabled = !bRunning;
			this.cancelButton.Text = bRunning ? "Cancel" : "Close";
		}
		#endregion

		class FileReader : IDCCFileReader
		{
			FileStream m_stream;

			public FileReader(string path)
			{
				m_stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
			}

			public Task Seek(ulong position)
			{
				m_stream.Seek((long)position, SeekOrigin.Begin);
				return Task.CompletedTask;
			}

			public async Task<uint> Read(byte[] buffer)
			{
				// Returns the number of bytes read, which ReadAsync gives as 0 at the end of the
				// file.
				return (uint)await m_stream.ReadAsync(buffer, 0, buffer.Length);
			}

			public void Dispose()
			{
				m_stream.Dispose();
			}
		}

		private void resendButton_Click(object sender, EventArgs e)
		{
			try
			{
				m_send.Resend();
			}
			catch (Exception ex)
			{
				// A failing resend is reported in the status label instead of escaping the click
				// handler.
				this.StatusText = "Failure: " + ex.Message;
			}
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			// Closing the window aborts the transfer (Dispose)
			this.Close();
		}

		protected override void Dispose(bool disposing)
		{
			// m_send is nulled so that a repeated Dispose does not dispose DCCSend again.
			if (disposing && m_send != null)
			{
				m_send.Dispose();
				m_send = null;
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mainLabel = new System.Windows.Forms.Label();
			this.statusLabel = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.resendButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// mainLabel
			// 
			this.mainLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.mainLabel.AutoEllipsis = true;
			this.mainLabel.Location = new System.Drawing.Point(12, 9);
			this.mainLabel.Name = "mainLabel";
			this.mainLabel.Size = new System.Drawing.Size(400, 17);
			this.mainLabel.TabIndex = 0;
			// 
			// statusLabel
			// 
			this.statusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.statusLabel.AutoEllipsis = true;
			this.statusLabel.Location = new System.Drawing.Point(12, 32);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(400, 17);
			this.statusLabel.TabIndex = 1;
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar.Location = new System.Drawing.Point(12, 56);
			this.progressBar.Maximum = 1000;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(400, 23);
			this.progressBar.TabIndex = 2;
			// 
			// resendButton
			// 
			this.resendButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.resendButton.Enabled = false;
			this.resendButton.Location = new System.Drawing.Point(256, 90);
			this.resendButton.Name = "resendButton";
			this.resendButton.Size = new System.Drawing.Size(75, 23);
			this.resendButton.TabIndex = 3;
			this.resendButton.Text = "Resend";
			this.resendButton.UseVisualStyleBackColor = true;
			this.resendButton.Click += new System.EventHandler(this.resendButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.Location = new System.Drawing.Point(337, 90);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// DCCSendWindow
			// 
			this.ClientSize = new System.Drawing.Size(424, 125);
			this.Controls.Add(this.mainLabel);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.resendButton);
			this.Controls.Add(this.cancelButton);
			this.Name = "DCCSendWindow";
			this.Text = "DCCSendWindow";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
