/*
 * Receives a file offered over DCC by connecting out to the sender's host and port and writing
 * every received chunk into a file the delegate supplies. In Send mode it also writes back a
 * 4-byte big-endian acknowledgement of the running byte total. A 333 ms loop pushes speed,
 * progress and percentage to the delegate until Dispose clears the delegate. Resume works in three
 * steps: InitiateResume sends a CTCP DCC RESUME and stores a ResumeRequest whose Offset of
 * ulong.MaxValue means "awaiting reply". ResumeAccepted then fills in the offset. The resumed run
 * starts at once if idle, or from WorkerFinished once the current run ends. Each Start replaces
 * m_abort, so cancelling the previous source makes the earlier worker exit without reporting.
 */
using monochrome.IRCScripts;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using static monochrome.IRC;

namespace monochrome
{
    /// <summary>
    /// Match compares only nick and file name. Port, host and mode are ignored, so a re-offer of
    /// the same file on another port still matches.
    /// </summary>
    public struct DCCDescription
    {
        public string Nick;
        public string FileName;
        public ushort Port;
        public DCCMode Mode;
        public string Host;

        public DCCDescription(string nick, string filename, ushort port, DCCMode mode, string host = "")
        {
            Nick = nick;
            FileName = filename;
            Port = port;
            Mode = mode;
            Host = host;
        }

        static public bool Match(DCCDescription item1, DCCDescription item2) { return item1.Nick == item2.Nick && item1.FileName == item2.FileName; }
    }

    public class DCCReceive : IDisposable
    {
        private CancellationTokenSource m_abort;
        private DCCDescription m_desc;
        private IDCCReceiveDelegate m_delegate;
        private ServerConnection m_connection;
        private bool m_running;
        /// <summary>
        /// Null when no resume is pending. While not null, an Offset of ulong.MaxValue means the
        /// reply has not arrived yet.
        /// </summary>
        private ResumeRequest m_resume;
        /// <summary>
        /// Bytes already in the file before the current run. Progress is added to this for the
        /// displayed position and for acknowledgements.
        /// </summary>
        private ulong m_resumeOffset;

        public DCCDescription Description { get { return m_desc; } }

        /// <summary>
        /// Every assignment notifies the delegate, so m_delegate must still be set when this is
        /// assigned.
        /// </summary>
        public bool Running { get { return m_running; } set { m_running = value; m_delegate.ToggleRunning(value); } }
        IRCUtils.TransferSpeedEstimator SpeedEstimator = new IRCUtils.TransferSpeedEstimator();

        /// <summary>
        /// Counts only bytes received in the current run. WorkerProc writes it and the timer reads
        /// it.
        /// </summary>
        private ulong Progress; // atomicity not required
        /// <summary>
        /// ulong.MaxValue means the size is unknown. That case skips the progress bar and the
        /// short-transfer check in WorkerProc.
        /// </summary>
        private ulong m_fileSize;

        /// <summary>
        /// Registers with the connection and prepares the save name. Path.GetFileName strips any
        /// directory part of the remote name before it is joined with the default directory. Only
        /// the timer starts here; the transfer begins when Start is called.
        /// </summary>
        public DCCReceive(ServerConnection _conn, DCCDescription _desc, IDCCReceiveDelegate _delegate,
            PreferencesData _prefs)
        {
            m_connection = _conn;
            m_desc = _desc;
            m_delegate = _delegate;
            m_fileSize = _delegate.FileSize;
            m_connection.DCCReceiveAdd(this);
            m_delegate.MainText = "Receiving File: " + m_desc.FileName;
            m_delegate.StatusText = "Pending";
            string localFileName = System.IO.Path.GetFileName(m_desc.FileName);
            if (_prefs.xferDefaultDirectory != "")
            {
                m_delegate.SaveDialogFileName = System.IO.Path.Combine(_prefs.xferDefaultDirectory, localFileName);
            }
            else
            {
                m_delegate.SaveDialogFileName = localFileName;
            }
            TimerLoop();
        }

        /// <summary>
        /// Keeps ticking even while idle, which is how a pending resume request gets timed out. The
        /// loop exits on the first tick after Dispose.
        /// </summary>
        async private void TimerLoop() // infinitive loop, task is aborted by setting m_delegate to null
        {
            while (true)
            {
                await Task.Delay(333);
                if (m_delegate == null) { return; }
                TimerTickWorker();
            }
        }

        private void TimerTickWorker()
        {
            uint percentDone = uint.MaxValue;
            if (!Running)
            {
                // After 30 seconds without an answer the request is dropped. A late ACCEPT then
                // finds m_resume null, and ResumeAccepted returns false.
                if (m_resume != null && DateTime.UtcNow - m_resume.Timestamp > TimeSpan.FromSeconds(30))
                {
                    m_resume = null;
                    m_delegate.StatusText = "Resume request timed out.";
                }
            }
            else
            {
                ulong progress = Progress;
                SpeedEstimator.OnProgress(progress);
                if (progress > 0) // avoid capture of inaccurate values whenever we haven't received data yet, due to resume offset and all that
                {
                    m_delegate.StatusText = SpeedEstimator.FormatReport(m_fileSize, m_resumeOffset);
                }
                if (m_fileSize != ulong.MaxValue)
                {
                    // Reports the absolute file position. For example, resuming at 1,000,000 and
                    // receiving 500 bytes reports 1,000,500.
                    m_delegate.SetProgress(progress + m_resumeOffset);
                }
                percentDone = SpeedEstimator.PercentDone(m_fileSize, m_resumeOffset);
            }
            m_delegate.SetPercentDone(percentDone);
        }

        /// <summary>
        /// Cancelling closes the socket through the registration in WorkerProc. Nulling the
        /// delegate stops the timer loop.
        /// </summary>
        public void Dispose()
        {
            m_connection.DCCReceiveRemove(this);
            if (m_abort != null) { m_abort.Cancel(); }
            m_delegate = null;
        }

        /// <summary>
        /// The offset and description are copied before the await, so resume calls that change
        /// m_desc or m_resumeOffset during the run do not affect it. Any earlier run's source is
        /// cancelled before the new one is stored. If this run's own source was cancelled, by
        /// Dispose or by a newer Start, it returns without touching shared state.
        /// </summary>
        public async void Start()
        {
            Running = true;
            SpeedEstimator.Reset();
            Progress = 0;
            m_delegate.StatusText = "Connecting to: " + this.Description.Host + " : " + this.Description.Port;
            ulong resumeOffset = m_resumeOffset;
            CancellationTokenSource aborter = m_abort;
            DCCDescription desc = m_desc;
            if (aborter != null) { aborter.Cancel(); }
            aborter = m_abort = new CancellationTokenSource();
            var startTime = DateTime.UtcNow;
            Exception status = null;
            ulong bytesTransferred = 0;
            // Exceptions from the worker are caught here and passed to WorkerFinished as the
            // failure reason.
            try { bytesTransferred = await WorkerProc(resumeOffset, aborter.Token, desc); }
            catch (Exception e) { status = e; }
            if (aborter.IsCancellationRequested) { return; } // aborted, don't do anything else (object may be already unregistered)
            TimeSpan elapsed = DateTime.UtcNow - startTime;
            await WorkerFinished(status, bytesTransferred, elapsed);
        }

        /// <summary>
        /// Running is cleared first, so a ResumeAccepted arriving from now on starts the transfer
        /// itself rather than waiting for this method.
        /// </summary>
        private async Task WorkerFinished(Exception e, ulong bytesTransferred, TimeSpan elapsed)
        {
            // Stop timer if running
            Running = false;

            // Get status message
            string msg;
            if (e == null)
            {
                msg = IRCUtils.TransferSpeedEstimator.FormatFinishedMessage(bytesTransferred, elapsed);
                m_delegate.SetProgress(ulong.MaxValue);
            }
            else
            {
                msg = "Failure: " + e.Message;
            }

            // Update the status
            m_delegate.StatusText = msg;
            m_delegate.SetPercentDone(uint.MaxValue);
            m_delegate.OnFinished(e);

            // Resume transfer as soon as possible
            await Task.Yield();
            // Task.Yield defers this check, so the new Start runs only after the current call
            // chain has unwound.
            if (ResumeReady)
            {
                StartResumedTransfer(); // this will destroy the old task (we're inside of it right now!)
            }
        }


        /// <summary>
        /// Open is called with CancellationToken.None, so an abort reaches the socket only through
        /// the Close registration. A resumed run appends to the file, and a fresh run creates it.
        /// </summary>
        private async Task<ulong> WorkerProc(ulong resumeOffset, CancellationToken aborter, DCCDescription desc)
        {
            using (var socket = new NetStream())
            using (aborter.Register(socket.Close)) // an abort ends a pending read or write
            {
                await socket.Open(new NetStreamArg() { remoteHost = desc.Host, remotePort = desc.Port }, CancellationToken.None);

                ulong bytesProcessed = 0;

                using (var file = (resumeOffset > 0) ? (await m_delegate.AppendFile()) : (await m_delegate.CreateFile()))
                {
                    if (resumeOffset > 0)
                    {
                        // A file shorter than the offset is an error. A longer one is truncated to
                        // the offset, so any bytes past it are overwritten by the new data.
                        if (resumeOffset > (await file.GetLength())) { throw new Exception("Resume offset out of range"); }
                        await file.SetLength(resumeOffset);
                        await file.Seek(resumeOffset);
                    }

                    Byte[] buffer = new Byte[1 << 20];
                    Byte[] ackTemp = new Byte[4];
                    bool bNeedAck = false;
                    bool done = false;

                    // Only Send mode expects acknowledgements; every other mode, such as TSend,
                    // just reads until the stream ends.
                    bool bProcessAck = desc.Mode == DCCMode.Send;
                    Task<int> task_read = null;
                    // At most one read is outstanding at a time. After each chunk in Send mode one
                    // acknowledgement is owed. A pending read is awaited only if it has already
                    // completed or no ack is owed; otherwise the ack is sent while the read stays
                    // pending. The loop ends once the stream has ended, no ack is owed and no read
                    // is pending.
                    while (!done || bNeedAck || task_read != null)
                    {
                        if (aborter.IsCancellationRequested) { return bytesProcessed; }
                        if (task_read == null && !done)
                        {
                            task_read = socket.ReadAsync(buffer, 0, buffer.Length, CancellationToken.None);
                            await Task.Yield(); // desperately try to get async to work async
                        }
                        if(task_read != null && (task_read.IsCompleted || !bNeedAck))
                        {
                            int received = await task_read;
                            task_read = null;
                            // A zero or negative count means end of stream. The continue lets a
                            // still-owed final ack go out before the loop exits.
                            if (received <= 0) { done = true; continue; }
                            await file.Write(buffer, (uint)received);
                            if (bProcessAck) { bNeedAck = true; }
                            bytesProcessed += (uint)received;
                            this.Progress = bytesProcessed;
                        }
                        else if(bNeedAck)
                        {
                            // The ack holds the absolute position, and checked throws on ulong
                            // overflow. Only the low 32 bits are sent, most significant first, so
                            // 0x1_0000_0010 goes out as 00 00 00 10; the sending side reconstructs
                            // the upper bits.
                            ulong sendSize = checked(bytesProcessed + resumeOffset);
                            ackTemp[3] = (byte)(sendSize & 0xFF);
                            ackTemp[2] = (byte)((sendSize >> 8) & 0xFF);
                            ackTemp[1] = (byte)((sendSize >> 16) & 0xFF);
                            ackTemp[0] = (byte)((sendSize >> 24) & 0xFF);
                            await socket.SendAsync(ackTemp, 0, ackTemp.Length, CancellationToken.None);
                            bNeedAck = false;
                        }
                    }
                }

                if (m_fileSize != ulong.MaxValue)
                {
                    // With a known size, a stream that ends early is reported as a failure even
                    // though the data received so far has been written.
                    if ((bytesProcessed + resumeOffset) < m_fileSize)
                    {
                        throw new Exception("Transfer aborted on remote side");
                    }
                }
                return bytesProcessed;
            }
        }

        public void InitiateResume(ulong requestResumePos)
        {
            InitiateResume(this.Description, requestResumePos);
        }

        /// <summary>
        /// The Offset of ulong.MaxValue marks the request as unanswered. The request names the
        /// file, the port and the byte position. A transfer already running is not stopped.
        /// </summary>
        public void InitiateResume(DCCDescription desc, ulong resumeRequestPos)
        {
            m_resume = new ResumeRequest(desc, ulong.MaxValue);
            m_connection.addCommand(IRCUtils.Commands.CTCP(desc.Nick, "DCC", "RESUME " + IRCUtils.Commands.EncloseFilename(desc.FileName) + " " + desc.Port + " " + resumeRequestPos));
            m_delegate.StatusText = "Attempting to resume at " + resumeRequestPos + " bytes...";
        }

        private bool ResumeReady { get { return m_resume != null && m_resume.Offset != ulong.MaxValue; } }

        /// <summary>
        /// Asks the remote side to resume at the absolute position reached so far, which is this
        /// run's bytes plus the earlier offset.
        /// </summary>
        public bool TryInitiateResume(DCCDescription desc)
        {
            if(!m_delegate.CanAcceptResume) { return false; }
            m_desc = desc; // the ACCEPT names the port of this new offer
            InitiateResume(desc, this.Progress + this.m_resumeOffset);
            return true;
        }

        /// <summary>
        /// Takes the description and offset from the accepted request and clears it before
        /// starting, so a later ResumeAccepted returns false.
        /// </summary>
        private void StartResumedTransfer()
        {
            m_desc = m_resume.Description;
            m_resumeOffset = m_resume.Offset;
            m_resume = null;
            Start();
        }

        /// <summary>
        /// Returns false when no request is pending, or when it has already been answered, so a
        /// duplicate reply has no effect.
        /// </summary>
        public bool ResumeAccepted(ulong resumeOffset)
        {
            if (m_resume == null) { return false; } // not trying to resume? nothing to do...
            if (m_resume.Offset != ulong.MaxValue) { return false; } // if different from mark, it means we already got a response, and this is a duplicated packet or an earlier one...
            m_resume.Offset = resumeOffset;
            if (!Running) { StartResumedTransfer(); } // no longer running, do it now! 
            // running? then let it finish first. We don't need to really check this, we already set that accordingly by checking governing variables...
            return true;
        }

        private class ResumeRequest
        {
            public DCCDescription Description;
            public ulong Offset;
            /// <summary>
            /// Used only by the 30-second timeout in TimerTickWorker.
            /// </summary>
            public System.DateTime Timestamp;
            public ResumeRequest(DCCDescription desc, ulong offset)
            {
                this.Description = desc;
                this.Offset = offset;
                this.Timestamp = DateTime.UtcNow;
            }
        }
    }

}
