/*
 * Shows one incoming DCC file offer and its transfer. The window is the delegate of a DCCReceive,
 * which writes the label texts and the save path through this window's properties, reports
 * progress and running state, and asks for a FileWriter to create or append to the target file.
 * The transfer starts at once when auto-accepted; otherwise it starts on Accept, or after Resume
 * once the sender agrees. The save path has to be set by DCCReceive before CanResumeExisting or a
 * FileWriter uses it. Closing the window disposes the DCCReceive and with it the transfer.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace monochrome
{
	public class DCCReceiveWindow : SwitchableChildWindow, IDCCReceiveDelegate
	{
		DCCReceive m_receive;
		ulong m_fileSize;
		string m_fileName;
		string m_title;
		/// <summary>
		/// Set by the first ToggleRunning(true) and never cleared; together with m_succeeded it
		/// decides the Cancel/Close caption and CanAcceptResume.
		/// </summary>
		bool m_started;
		bool m_succeeded;

		private System.Windows.Forms.Label mainLabel;
		private System.Windows.Forms.Label fileLabel;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Button acceptButton;
		private System.Windows.Forms.Button resumeButton;
		private System.Windows.Forms.Button cancelButton;

		public DCCReceiveWindow(ServerWindow owner, DCCDescription desc, ulong fileSize, PreferencesData prefs, bool autoAccept) : base(owner.ownerMainWnd, owner)
		{
			m_fileSize = fileSize;
			m_title = "DCC Receive: " + desc.FileName + " from " + desc.Nick;

			// The controls must exist before DCCReceive is built, because its constructor writes
			// the label texts through MainText, StatusText and SaveDialogFileName.
			this.InitializeComponent();
			this.Text = m_title;

			// sets MainText, StatusText and SaveDialogFileName
			m_receive = new DCCReceive(owner.Connection, desc, this, prefs);

			if (autoAccept)
			{
				this.StartReceive();
			}
			else
			{
				this.resumeButton.Enabled = this.CanResumeExisting();
			}
			this.Show();
			// Flash level 2 marks an offer that waits on the user, and level 1 a transfer that
			// already started by itself.
			this.Flash(autoAccept ? 1 : 2);
		}

		bool CanResumeExisting()
		{
			FileInfo info = new FileInfo(m_fileName);
			// Resume is offered only for an existing file shorter than the offered size: 400 bytes
			// on disk for a 1000-byte offer qualifies, while 1000 or more does not.
			return info.Exists && (ulong)info.Length < m_fileSize;
		}

		void StartReceive()
		{
			this.acceptButton.Enabled = false;
			this.resumeButton.Enabled = false;
			m_receive.Start();
		}

		private void acceptButton_Click(object sender, EventArgs e)
		{
			this.StartReceive();
		}

		private void resumeButton_Click(object sender, EventArgs e)
		{
			// The length is read again at click time, so the resume offset is the file's current
			// size.
			FileInfo info = new FileInfo(m_fileName);
			if (info.Exists)
			{
				// the transfer starts when the sender answers with DCC ACCEPT
				m_receive.InitiateResume((ulong)info.Length);
			}
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			// Closing the window aborts the transfer (Dispose)
			this.Close();
		}

		#region IDCCReceiveDelegate
		public ulong FileSize
		{
			get { return m_fileSize; }
		}

		/// <summary>
		/// Create mode makes or truncates the file for a fresh transfer, whereas AppendFile opens
		/// with FileMode.Open, which needs the file to exist.
		/// </summary>
		public Task<IDCCFileWriter> CreateFile()
		{
			return Task.FromResult<IDCCFileWriter>(new FileWriter(m_fileName, FileMode.Create));
		}

		public Task<IDCCFileWriter> AppendFile()
		{
			return Task.FromResult<IDCCFileWriter>(new FileWriter(m_fileName, FileMode.Open));
		}

		public void SetProgress(ulong bytesTransferred)
		{
			int max = this.progressBar.Maximum;
			// Scales into the bar's 0..1000 range, so 250 of 1000 bytes gives 250. A zero size, or
			// a count at or past the size, fills the bar and avoids dividing by zero.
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
			// uint.MaxValue leaves the plain title without a percentage; the caption is assigned
			// only when it actually changes.
			string text = (percentDone == uint.MaxValue) ? m_title : percentDone + "% " + m_title;
			if (this.Text != text)
			{
				this.Text = text;
			}
		}

		public string MainText
		{
			get { return this.mainLabel.Text; }
			set { this.mainLabel.Text = value; }
		}

		public string StatusText
		{
			get { return this.statusLabel.Text; }
			set { this.statusLabel.Text = value; }
		}

		public string SaveDialogFileName
		{
			get { return m_fileName; }
			set
			{
				// Stored as a full path, so later FileInfo checks and the label both use an
				// absolute name.
				m_fileName = Path.GetFullPath(value);
				this.fileLabel.Text = "Save to: " + m_fileName;
			}
		}

		public void OnFinished(Exception e = null)
		{
			// Only a null exception counts as success, and success turns CanAcceptResume false.
			m_succeeded = (e == null);
			this.Flash(1);
		}

		public void ToggleRunning(bool bRunning)
		{
			if (bRunning)
			{
				m_started = true;
				this.acceptButton.Enabled = false;
				this.resumeButton.Enabled = false;
			}
			// The caption reads Cancel while running or before any start, and Close once a started
			// transfer has stopped.
			this.cancelButton.Text = (bRunning || !m_started) ? "Cancel" : "Close";
		}

		// A new offer of the same file from the same nick continues this transfer
		public bool CanAcceptResume
		{
			// m_succeeded stays false while a transfer runs, so a running transfer also accepts
			// the new offer.
			get { return m_started && !m_succeeded; }
		}
		#endregion

		class FileWriter : IDCCFileWriter
		{
			FileStream m_stream;

			public FileWriter(string path, FileMode mode)
			{
				if (mode == FileMode.Create)
				{
					// A fresh file gets its folder created first; appending skips this because the
					// file must already exist.
					Directory.CreateDirectory(Path.GetDirectoryName(path));
				}
				// Opened for asynchronous writing with a 64 KiB buffer, while other processes may
				// still read the file.
				m_stream = new FileStream(path, mode, FileAccess.Write, FileShare.Read, 1 << 16, true);
			}

			public Task Seek(ulong position)
			{
				m_stream.Seek((long)position, SeekOrigin.Begin);
				return Task.CompletedTask;
			}

			public Task SetLength(ulong length)
			{
				m_stream.SetLength((long)length);
				return Task.CompletedTask;
			}

			public Task<ulong> GetLength()
			{
				return Task.FromResult((ulong)m_stream.Length);
			}

			public Task Write(byte[] buffer, uint length)
			{
				// The uint length is cast to int for the stream call.
				return m_stream.WriteAsync(buffer, 0, (int)length);
			}

			public void Dispose()
			{
				m_stream.Dispose();
			}
		}

		protected override void Dispose(bool disposing)
		{
			// m_receive is nulled so that a repeated Dispose call skips it.
			if (disposing && m_receive != null)
			{
				m_receive.Dispose();
				m_receive = null;
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mainLabel = new System.Windows.Forms.Label();
			this.fileLabel = new System.Windows.Forms.Label();
			this.statusLabel = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.acceptButton = new System.Windows.Forms.Button();
			this.resumeButton = new System.Windows.Forms.Button();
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
			// fileLabel
			// 
			this.fileLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.fileLabel.AutoEllipsis = true;
			this.fileLabel.Location = new System.Drawing.Point(12, 32);
			this.fileLabel.Name = "fileLabel";
			this.fileLabel.Size = new System.Drawing.Size(400, 17);
			this.fileLabel.TabIndex = 1;
			// 
			// statusLabel
			// 
			this.statusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.statusLabel.AutoEllipsis = true;
			this.statusLabel.Location = new System.Drawing.Point(12, 55);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(400, 17);
			this.statusLabel.TabIndex = 2;
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar.Location = new System.Drawing.Point(12, 79);
			this.progressBar.Maximum = 1000;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(400, 23);
			this.progressBar.TabIndex = 3;
			// 
			// acceptButton
			// 
			this.acceptButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.acceptButton.Location = new System.Drawing.Point(175, 113);
			this.acceptButton.Name = "acceptButton";
			this.acceptButton.Size = new System.Drawing.Size(75, 23);
			this.acceptButton.TabIndex = 4;
			this.acceptButton.Text = "Accept";
			this.acceptButton.UseVisualStyleBackColor = true;
			this.acceptButton.Click += new System.EventHandler(this.acceptButton_Click);
			// 
			// resumeButton
			// 
			this.resumeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.resumeButton.Enabled = false;
			this.resumeButton.Location = new System.Drawing.Point(256, 113);
			this.resumeButton.Name = "resumeButton";
			this.resumeButton.Size = new System.Drawing.Size(75, 23);
			this.resumeButton.TabIndex = 5;
			this.resumeButton.Text = "Resume";
			this.resumeButton.UseVisualStyleBackColor = true;
			this.resumeButton.Click += new System.EventHandler(this.resumeButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.Location = new System.Drawing.Point(337, 113);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 6;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// DCCReceiveWindow
			// 
			this.ClientSize = new System.Drawing.Size(424, 148);
			this.Controls.Add(this.mainLabel);
			this.Controls.Add(this.fileLabel);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.acceptButton);
			this.Controls.Add(this.resumeButton);
			this.Controls.Add(this.cancelButton);
			this.Name = "DCCReceiveWindow";
			this.Text = "DCCReceiveWindow";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
