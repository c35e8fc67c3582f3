/*
 * Offers a file to a nick over DCC. StartTransfer reserves a listening port from the configured
 * range and announces it by CTCP DCC SEND or TSEND with the address, port and size. ThreadMain
 * then awaits Worker, which accepts one connection and streams the file from the delegate in 64
 * KiB chunks. In Send mode AckLoop reads 4-byte acknowledgements on the same stream at the same
 * time, and Worker waits for it before reporting success. A resume offset requested over IRC is
 * held in ResumeStatus and can change only until Worker reads it to seek. A 333 ms timer reports
 * progress, and Abort or Dispose cancel the current source, which closes the stream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Threading.Tasks;
using static monochrome.IRC;

namespace monochrome
{
    public class DCCSend : IDisposable
    {

        /// <summary>
        /// Shared between IRC handlers calling TryResume and the worker reading the offset, so
        /// ResumeStatus locks its own state.
        /// </summary>
        private ResumeStatus m_resume;
        private CancellationTokenSource m_abort;
        private DCCDescription m_description;
        private IDCCSendDelegate m_delegate;
        private ulong m_fileSize;
        private ServerConnection m_connection;
        /// <summary>
        /// Bytes sent in the current run only. The resume offset is added when progress is
        /// displayed.
        /// </summary>
        private ulong Progress; // atomicity ignored
        IRCUtils.TransferSpeedEstimator SpeedEstimator = new IRCUtils.TransferSpeedEstimator();
        private bool m_running;

        /// <summary>
        /// The offer is sent immediately on construction. The timer starts only after StartTransfer
        /// returns without throwing.
        /// </summary>
        public DCCSend(ServerConnection connection, DCCDescription desc, IDCCSendDelegate delegate_, ulong fileSize)
        {
            m_description = desc;
            m_connection = connection;
            m_resume = new ResumeStatus();
            m_abort = new CancellationTokenSource();
            m_delegate = delegate_;
            m_fileSize = fileSize;
            m_delegate.MainText = "Sending File: " + desc.FileName;
            m_delegate.StatusText = "Waiting";
            connection.DCCSendAdd(this);
            StartTransfer();
            TimerLoop();
        }

        private class ListenThreadParam
        {
            public NetUtils.PortUsage Port;
            public IPAddress ListenAddress;
            public ListenThreadParam(NetUtils.PortUsage port, IPAddress listenAddress)
            {
                this.Port = port;
                this.ListenAddress = listenAddress;
            }
        }

        async private void TimerLoop() // infinitive loop, task is aborted by setting m_delegate to null
        {
            while (true)
            {
                await Task.Delay(333);
                if (m_delegate == null) { return; }
                TimerTickWorker();
            }
        }

        /// <summary>
        /// Reads the offset through PeekTransferOffset so display never blocks a later resume. The
        /// check that the size is above zero keeps an empty file from showing a progress bar, and a
        /// percentage is shown only after the estimator has counted bytes.
        /// </summary>
        private void TimerTickWorker()
        {
            uint percentDone = uint.MaxValue;
            if (Running)
            {
                ulong progress = Progress;
                SpeedEstimator.OnProgress(progress);
                ulong resumeOffset = TransferOffset;
                if (progress > 0) // avoid capture of inaccurate values whenever we haven't sent data yet, due to resume offset and all that
                {
                    m_delegate.StatusText = SpeedEstimator.FormatReport(m_fileSize, resumeOffset);
                }
                if (m_fileSize > 0 && m_fileSize != ulong.MaxValue)
                {
                    m_delegate.SetProgress(progress + resumeOffset);
                }
                if (SpeedEstimator.BytesDone > 0)
                {
                    percentDone = SpeedEstimator.PercentDone(m_fileSize, resumeOffset);
                }
            }
            m_delegate.SetPercentDone(percentDone);
        }

        /// <summary>
        /// Once the worker calls GetTransferOffset, SetTransferOffset refuses every new offset.
        /// This way a RESUME arriving after the seek cannot change an offset already in use. Reset
        /// reopens it for Resend.
        /// </summary>
        private class ResumeStatus // DCC resume acknowledge may arrive any moment after we requested it and before the next read/write operation
        {
            public ResumeStatus() { m_alreadyRunning = false; m_resumeOffset = 0; }
            public void Reset() { lock (this) { m_alreadyRunning = false; m_resumeOffset = 0; } }
            public ulong GetTransferOffset() { lock (this) { m_alreadyRunning = true; return m_resumeOffset; } }
            public ulong PeekTransferOffset() { lock (this) { return m_resumeOffset; } }
            public bool SetTransferOffset(ulong offset) { lock (this) { if (m_alreadyRunning) { return false; } m_resumeOffset = offset; return true; } }
            private bool m_alreadyRunning;
            private ulong m_resumeOffset;
        }

        /// <summary>
        /// Aborting first makes the running worker return without reporting, before the object is
        /// unregistered and the delegate cleared.
        /// </summary>
        public void Dispose()
        {
            Abort();
            m_connection.DCCSendRemove(this);
            m_delegate = null;
        }
        /// <summary>
        /// The token is taken from the m_abort current at entry. If that run is cancelled its
        /// result is discarded, even when a newer source has replaced m_abort since.
        /// </summary>
        private async void ThreadMain(NetUtils.PortUsage port, IPAddress listenAddress)
        {
            var abort = m_abort.Token;
            Exception status = null;
            UInt64 bytesDone = 0;
            var started = DateTime.UtcNow;
            TimeSpan elapsed;
            try { bytesDone = await Worker(port, listenAddress, abort); }
            catch (Exception e) { status = e; }
            if (abort.IsCancellationRequested) { return; } // aborted, don't do anything else (object may be already unregistered)
            elapsed = DateTime.UtcNow - started;
            OnFinished(status, bytesDone, elapsed);
        }

        /// <summary>
        /// Each acknowledgement is the low 32 bits of an absolute position, sent big-endian, and
        /// may arrive split across reads, so 'got' collects four bytes. A value below the last
        /// position gets the last position's upper 32 bits and, if still lower, one more 2^32.
        /// Example: at 0xFFFF_FF00 an ack of 0x100 becomes 0x1_0000_0100. The loop stops once the
        /// acknowledged count reaches size minus offset, or when the stream ends.
        /// </summary>
        private async Task<ulong> AckLoop(NetStream stream, ulong transferOffset, ulong fileSize, CancellationToken abort)
        {
            Byte[] temp = new Byte[4];
            int got = 0;
            ulong bytesAcknowledged = 0;
            ulong readUntil = checked(fileSize - transferOffset);
            while (bytesAcknowledged < readUntil)
            {
                int read = await stream.ReadAsync(temp, got, temp.Length - got, abort);
                if (read <= 0) { break; }
                got += read;
                if (got == 4)
                {
                    got = 0;
                    ulong current = (uint)((temp[0] << 24) | (temp[1] << 16) | (temp[2] << 8) | (temp[3] << 0));
                    ulong required = bytesAcknowledged + transferOffset;
                    if (current < required)
                    {
                        current += ((required) & (~(UInt64)(uint.MaxValue)));
                        if (current < required) { current += (1UL << 32); }
                        // A value that is still lower after one wrap cannot follow the previous
                        // acknowledgement, so it is rejected.
                        if (current < required) { throw new System.IO.InvalidDataException(); }
                    }
                    bytesAcknowledged = checked(current - transferOffset);
                }
            }
            return bytesAcknowledged;
        }

        /// <summary>
        /// Only one connection is accepted, and the port reservation is released as soon as it
        /// arrives. The offset is fetched after the accept, which closes the window for TryResume.
        /// AckLoop starts before any data is sent, so acknowledgements are drained while sending
        /// continues.
        /// </summary>
        private async Task<ulong> Worker(NetUtils.PortUsage port, IPAddress listenAddress, CancellationToken aborter)
        {
            using (var stream = new NetStream())
            using (aborter.Register(stream.Close)) // an abort ends a pending read or write
            {
                using (port)
                {
                    await stream.Accept(listenAddress, port.Port, aborter);
                }
                using (var file = await m_delegate.OpenFile())
                {
                    ulong transferOffset = m_resume.GetTransferOffset();
                    await file.Seek(transferOffset);
                    bool mustReadAcknowledgements = this.Description.Mode == DCCMode.Send;

                    ulong bytesSent = 0;
                    byte[] buffer = new byte[1 << 16];
                    int bufferUsed = 0;

                    Task<ulong> taskAck = null;
                    if (mustReadAcknowledgements)
                    {
                        taskAck = AckLoop(stream, transferOffset, m_fileSize, aborter);
                    }

                    while (true)
                    {
                        if (aborter.IsCancellationRequested) { return bytesSent; }

                        bufferUsed = (int)await file.Read(buffer);

                        // A read of zero bytes means the file is fully sent.
                        if (bufferUsed <= 0) { break; } // done!

                        await stream.SendAsync(buffer, 0, bufferUsed, aborter);
                        bytesSent += (uint)bufferUsed;
                        this.Progress = bytesSent;
                    }
                    // Success waits for the receiver to acknowledge everything or close. Awaiting
                    // also rethrows AckLoop's errors, such as InvalidDataException.
                    if (taskAck != null) { await taskAck; }
                    return bytesSent;
                }
            }
        }

        /// <summary>
        /// Running is cleared before the abort check so the delegate's running state is updated
        /// even for an aborted run.
        /// </summary>
        private void OnFinished(Exception e, ulong bytesDone, TimeSpan elapsed)
        {
            // Stop running
            Running = false;

            // Discard if the task has been aborted
            if (Aborting) { return; } // aborted, don't do anything else (object may be already unregistered)

            // Get status message
            string msg;
            if (e == null)
            {
                msg = IRCUtils.TransferSpeedEstimator.FormatFinishedMessage(bytesDone, elapsed);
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
        }
        /// <summary>
        /// Reflects the current source, which StartTransfer replaces on each run.
        /// </summary>
        private bool Aborting { get { return m_abort.IsCancellationRequested; } }

        public void Abort()
        {
            m_abort.Cancel();
        }

        /// <summary>
        /// Clears the stored offset and reopens it for a new RESUME, then sends a fresh offer on a
        /// newly reserved port.
        /// </summary>
        public void Resend()
        {
            m_resume.Reset();
            m_delegate.SetPercentDone(0);
            m_delegate.SetProgress(0);
            StartTransfer();
        }

        public ulong TransferOffset
        {
            get
            {
                return m_resume.PeekTransferOffset();
            }
        }

        /// <summary>
        /// An offset equal to the file size is accepted, while a larger one is refused. The method
        /// also returns false once the worker has taken its offset.
        /// </summary>
        public bool TryResume(ulong resumeOffset)
        {
            if (resumeOffset > m_fileSize) { return false; } // seriously, what is this guy even smoking??
            if (m_resume.SetTransferOffset(resumeOffset)) { return true; }
            return false; // transfer had already started
        }

        /// <summary>
        /// Listens on the wildcard address of the same family as the advertised host, so an IPv6
        /// host gets IPv6Any. An unparsable host falls back to IPv4 Any.
        /// </summary>
        static private IPAddress DetermineListenAddress(string ipString)
        {
            if (IPAddress.TryParse(IRCUtils.CTCP.ParseDCCHost(ipString), out IPAddress ipAddr))
            {
                switch (ipAddr.AddressFamily)
                {
                    case AddressFamily.InterNetwork: return IPAddress.Any;
                    case AddressFamily.InterNetworkV6: return IPAddress.IPv6Any;
                }
                return IPAddress.Any; // shouldn't happen, can't accept connections over anything other than ipv4 or v6
            }
            return IPAddress.Any; // shouldn't happen, IRC is broken
        }

        /// <summary>
        /// The port is stored in the description before the CTCP is built, so both the message and
        /// Description carry it. If anything throws, the reserved port is closed and the exception
        /// rethrown.
        /// </summary>
        public void StartTransfer()
        {
            NetUtils.PortUsage port = null;
            try
            {
                m_abort = new CancellationTokenSource();
                SpeedEstimator.Reset();
                Progress = 0;
                port = new NetUtils.PortUsage(NetUtils.PortRange.ParseString(PreferencesManager.Current.xferPortRange));
                m_description.Port = port.Port;
                string ipString = m_connection.DCCIPString;
                IPAddress listenAddress = DetermineListenAddress(ipString);
                switch (this.Description.Mode)
                {
                    // The CTCP carries the quoted file name, the advertised address string, the
                    // port and the file size.
                    case DCCMode.Send: m_connection.addCommand(IRCUtils.Commands.CTCP(Description.Nick, "DCC SEND " + IRCUtils.Commands.EncloseFilename(Description.FileName) + " " + ipString + " " + Description.Port + " " + m_fileSize)); break;
                    case DCCMode.TSend: m_connection.addCommand(IRCUtils.Commands.CTCP(Description.Nick, "DCC TSEND " + IRCUtils.Commands.EncloseFilename(Description.FileName) + " " + ipString + " " + Description.Port + " " + m_fileSize)); break;
                    default: throw new ArgumentException();
                }
                Running = true;
                // ThreadMain returns to this caller at its first await, so StartTransfer does not
                // wait for the transfer.
                ThreadMain(port, listenAddress);
            }
            catch
            {
                if (port != null) { port.Close(); }
                throw;
            }
        }

        public DCCDescription Description { get { return m_description; } }
        // might be false, although running (e.g. pending resume acknowledge, as this kinda cancels the file transfer until it's over)
        private bool Running
        {
            get { return m_running; }
            // The null check lets OnFinished clear the flag even after Dispose has cleared the
            // delegate.
            set
            {
                m_running = value;
                if (m_delegate != null) { m_delegate.ToggleRunning(value); }
            }
        }
    }
}
