using System;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Net;

namespace monochrome
{
    class NetStreamText : IDisposable
    {
        private NetStream impl;

        private Encoding textEncoding;
        private Encoding textEncodingIn;
        private byte[] recvBuffer;
        private int recvBufferUsed;

        // bufferParseOffset records the number of bytes in recvBuffer that have
        //  been processed since the last read (after which the buffer resets).
        // This is used to apply RecvBufferAdvance to work out how far into
        //  recvBuffer ProcessIncoming needs to look.
        // This starts at 0 when recvBufferUsed is 0, and should always
        // be less than or equal to recvBufferUsed.
        private int m_bufferParseOffset;

        public NetStreamText(Encoding _textEncoding, NetStream netStreamTakeOver = null)
        {
            textEncoding = _textEncoding;
            // Incoming text uses a throwing copy of the same code page, so invalid bytes raise
            // DecoderFallbackException and DecodeString can retry with the fallback encoding.
            textEncodingIn = Encoding.GetEncoding(_textEncoding.CodePage,
                                                  EncoderFallback.ExceptionFallback,
                                                  DecoderFallback.ExceptionFallback);
            // Fixed 64 KiB buffer; a single line longer than this fills it and ends ReadLinesLoop
            // through the overflow path.
            recvBuffer = new byte[65536];
            impl = netStreamTakeOver;
            if (impl == null)
                impl = new NetStream();
        }

        public async Task Accept(IPAddress address, int port, CancellationToken token)
        {
            await impl.Accept(address, port, token);
        }

        public async Task Open(NetStreamArg arg, CancellationToken token)
        {
            await impl.Open(arg, token);
        }

        // variable to hold the time last read was performed
        private DateTime m_lastRead;

        // a thread-safe accessor to the time last read was performed 
        public DateTime LastRead
        {
            get
            {
                lock (this)
                {
                    return m_lastRead; 
                }
            }
            set
            {
                lock (this)
                {
                    m_lastRead = value; 
                }
            }
        }
 
        public async Task CloseGracefully()
        {
            using (CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2.0)))
            {
                // Reads and discards lines until the peer closes, a read fails, or two seconds
                // pass.
                await ReadLinesLoop((s) => { }, cancel.Token);
            }
            Close();
        }

        public async Task SendLine(string Line)
        {
            await SendLine(Line, CancellationToken.None);
        }

        public async Task SendLine(string line, CancellationToken token)
        {
            byte[] buf = textEncoding.GetBytes(line + "\r\n");
            await impl.SendAsync(buf, 0, buf.Length, token);
        }

        public void Close()
        {
            impl.Close();
        }

        void IDisposable.Dispose()
        {
            Close();
        }

        // Read one line, for use with Await
        //  Cancellation and/or errors cause a return of null
        public async Task<string> ReadLine(CancellationToken token)
        {
            string ret = null;
            // numRead of 1 stops after the first line; if none arrives before close or a read
            // error, ret stays null.
            await ReadLinesLoop((string s) => { ret = s; }, token, 1);
            return ret;
        }

        // Read at most numRead lines (or until error or cancel)
        // Call recv on each line read.
        public async Task ReadLinesLoop(Action<string> recv, CancellationToken token, int numRead = -1)
        {
            // decrementable num read
            int decrement = numRead;

            // complete lines left in the buffer by an earlier call come first
            if (recvBufferUsed > 0)
                ProcessIncoming(recv, token, ref decrement);

            // decrement counts down from numRead; the default -1 never reaches zero, so reading
            // continues until close, error or cancellation.
            while (decrement != 0)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // throw overflow exception as we cannot do anything useful after this
                    if (recvBuffer.Length == recvBufferUsed)
                        throw new OverflowException();

                    // New bytes are appended after any partial line left unparsed by earlier
                    // calls.
                    int rcvd = await impl.ReadAsync(recvBuffer, recvBufferUsed, recvBuffer.Length - recvBufferUsed, token);
                    // Zero bytes means the peer closed the stream.
                    if (rcvd <= 0)
                        break;
                    recvBufferUsed += rcvd;
                    // Goes through the locked setter because LastRead may be read from other
                    // threads.
                    LastRead = DateTime.Now;
                }
                catch
                {
                    // we don't process data received in error / exit
                    break;
                }

                ProcessIncoming(recv, token, ref decrement);
            }
        }

        private string DecodeString(byte[] bytes, int index, int count)
        {
            try
            {
                return textEncodingIn.GetString(bytes, index, count);
            }
            catch (DecoderFallbackException)
            {
                // On invalid bytes the whole line is decoded again with the fallback encoding.
                return Encoding.GetEncoding(ServerParams.fallbackCharEncodingName).GetString(bytes, index, count);
            }
        }

        private void ProcessIncoming(Action<string> recv, CancellationToken abort, ref int decrement)
        {
            // maximum buflen - don't use recvBuffer.Length as that is length of array, not used
            byte[] buf = recvBuffer;
            int buflen = recvBufferUsed;
            byte LF = (byte)'\n';
            byte CR = (byte)'\r';

            // beginning of string to parse
            int strBegin = 0;

            // position in the buffer to start looking at 
            int index = m_bufferParseOffset;
            while (index < buflen)
            {
                // index moves past the LF before the test, so inside this block it is one past the
                // LF.
                if (buf[index++] == LF)
                {
                    // LF
                    int end = index;

                    // length of string to send to recv, without CR or LF
                    int slen = index - 1 - strBegin;

                    // cut off trailing CRs (this needs to be strBegin relative)
                    while (slen > 0 && buf[strBegin + slen - 1] == CR)
                        slen--;

                    // A bare CRLF yields an empty string, not a skipped line.
                    recv(DecodeString(buf, strBegin, slen));

                    strBegin = end;

                    if (abort.IsCancellationRequested)
                        break;

                    // so we can read a particular # of lines
                    // decrement:
                    // negative == no limit
                    // 0 == exit now
                    // 1+ == this will eventually cause an exit due to break
                    if (decrement > 0 && --decrement == 0)
                        break;
                }
            }
            // Example: buffer "ab\ncd" (5 bytes) gives strBegin 3 and index 5, so the offset
            // becomes 2; after the shift "cd" sits at 0 and the next scan starts at 2, not
            // rescanning it.
            m_bufferParseOffset = index - strBegin;

            // Drops completed lines so the partial line starts at 0, which the offset above
            // assumes.
            RecvBufferAdvance(strBegin);
            // Throws only after the buffer and offset are consistent, so a later call can resume
            // with the remaining lines.
            abort.ThrowIfCancellationRequested();
        }

        private void RecvBufferAdvance(int delta)
        {
            if (delta > recvBufferUsed)
                throw new ArgumentOutOfRangeException();

            if (delta > 0)
            {
                // delta <= recvBufferUsed
                int left = recvBufferUsed - delta;
                // Forward copy is correct because the destination always lies before the source.
                for (int i = 0; i < left; i++)
                    recvBuffer[i] = recvBuffer[i + delta];
                recvBufferUsed = left;
            }
        }
    }
}
