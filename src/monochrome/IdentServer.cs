/*
 * Answers ident queries on TCP port 113 of one listen address from a background thread started by
 * the constructor. The listener checks for connections every 10 ms and hands each accepted client
 * to its own thread, which reads one request line and answers with that line followed by a USERID
 * response of type UNIX naming the configured user. The loop ends once shutdown is requested or
 * when a minute passes without a Bump. The shutdown flag and the last-request time are shared
 * between these threads and are read and written only under a lock on the instance.
 */
using System;
using IRCUtils;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace monochrome {
    class IdentServer {
        private bool m_shutdown;
        private string m_userName;
        private DateTime m_lastRequest;
        private IPAddress m_listenAddress;

        public IdentServer(string userName, IPAddress listenAddress) {
            m_shutdown = false;
            m_userName = userName;
            m_lastRequest = DateTime.UtcNow;
            m_listenAddress = listenAddress;
            
            // Listening starts at construction, so a new instance tries to bind the port at once;
            // a failure to bind is only logged and marks this instance as shut down.
            Thread thread = new Thread(this.listenProcV2);
            thread.Start();
        }

        public void RequestShutdown() {
            lock (this) {
                m_shutdown = true;
            }
        }

        /// <summary>
        /// Returns false once shut down, so the owner creates a new server instead of reviving a
        /// stopped one.
        /// </summary>
        public bool Bump() {
            lock (this) {
                if (m_shutdown) {
                    return false;
                }
                m_lastRequest = DateTime.UtcNow;
                return true;
            }
        }

        /// <summary>
        /// Checked on every poll cycle; when the one-minute idle limit has passed it also sets the
        /// shutdown flag, so any later Bump fails.
        /// </summary>
        private bool QuitSwitch() {
            lock (this) {
                if (m_shutdown) {
                    return true;
                }
                TimeSpan death = TimeSpan.FromMinutes(1.0);
                if ((DateTime.UtcNow - m_lastRequest) > death) {
                    m_shutdown = true;
                    return true;
                }
                return false;
            }
        }

        private void identProcV2(object _client) {
            try {
                System.Text.Encoding enc = System.Text.Encoding.ASCII;
                using (TcpClient client = (TcpClient)_client) {
                    // A client that sends nothing is dropped after 60 seconds of waiting for the
                    // request line.
                    client.ReceiveTimeout = 60000;
                    using (System.IO.Stream s = client.GetStream()) {
                        using (System.IO.TextReader reader = new System.IO.StreamReader(s, enc)) {
                            using (System.IO.TextWriter writer = new System.IO.StreamWriter(s, enc)) {
                                string input = reader.ReadLine();
                                string rest = "USERID : UNIX : " + m_userName;
                                // Disposing the writer at the end of its using block flushes the
                                // reply before the connection is closed.
                                writer.WriteLine(input + " : " + rest);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Debug.WriteLine("Ident failure: " + e.Message);
            }
        }

        private void listenProcV2() {
            Debug.WriteLine("Initializing ident listener...");
            try {
                TcpListener listener = new TcpListener(m_listenAddress, 113);
                try {
                    listener.Start(13);
                    while (!QuitSwitch()) {
                        // Waits at most 10 ms for a pending connection, so the quit check keeps
                        // running instead of blocking inside AcceptTcpClient.
                        if (listener.Server.Poll(10000, SelectMode.SelectRead)) {
                            Debug.WriteLine("Accepting ident request...");
                            TcpClient client = listener.AcceptTcpClient();
                            try {
                                Thread thread = new Thread(this.identProcV2);
                                thread.Start(client);
                            } catch {
                                // If the worker thread cannot be started, the accepted connection
                                // is closed here before the error ends the listener.
                                client.Close();
                                throw;
                            }
                        }
                    }
                } finally {
                    listener.Stop();
                }
            } catch (Exception e) {
                Debug.WriteLine("Ident listener failure: " + e.Message);
                // Marking shutdown makes the next Bump return false, so the manager replaces this
                // server.
                RequestShutdown();
            }
            Debug.WriteLine("Ident listener shut down.");
        }
    }
}
