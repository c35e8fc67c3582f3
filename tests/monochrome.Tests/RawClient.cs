using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace monochrome.Tests
{
	// A second, plain IRC client of the test: it sees what the program sends to the server.
	public sealed class RawClient : IDisposable
	{
		readonly TcpClient m_tcp;
		readonly StreamWriter m_writer;
		readonly List<string> m_lines = new List<string>();
		int m_seen;
		public readonly string Nick;

		public RawClient(string nick, bool register = true)
		{
			Nick = nick;
			m_tcp = new TcpClient("127.0.0.1", 6667);
			var stream = m_tcp.GetStream();
			m_writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
			var reader = new StreamReader(stream, new UTF8Encoding(false));
			new Thread(() =>
			{
				try
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						// The PING is answered on the reader thread so the server keeps the
						// connection while the test thread sits in Expect.
						if (line.StartsWith("PING "))
							Send("PONG " + line.Substring(5));
						// PulseAll wakes any ExpectWhere waiting on this same lock.
						lock (m_lines) { m_lines.Add(line); Monitor.PulseAll(m_lines); }
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
			if (register)
			{
				Send("NICK " + nick);
				Send("USER " + nick + " 0 * :raw test client");
				// The 001 welcome numeric marks the end of registration, so the constructor
				// returns only once the nick is usable.
				Expect(" 001 ");
			}
		}

		public void Send(string line)
		{
			// The reader thread writes PONG replies while the test thread sends, so every write is
			// serialised here.
			lock (m_writer)
				m_writer.WriteLine(line);
		}

		// Waits for the next line (after the ones already matched) that contains every part.
		public string Expect(params string[] parts)
		{
			return ExpectWhere(l => parts.All(p => l.Contains(p)), string.Join(" ", parts));
		}

		/// <summary>
		/// Throws TimeoutException listing every line received after the last match, to show what
		/// came instead.
		/// </summary>
		public string ExpectWhere(Func<string, bool> match, string what, int timeoutMs = 15000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			lock (m_lines)
			{
				while (true)
				{
					// Lines passed over before the match are skipped along with it, so a later
					// Expect does not see them.
					for (int i = m_seen; i < m_lines.Count; ++i)
					{
						if (match(m_lines[i]))
						{
							m_seen = i + 1;
							return m_lines[i];
						}
					}
					TimeSpan left = end - DateTime.Now;
					if (left <= TimeSpan.Zero)
						throw new TimeoutException(Nick + " did not receive \"" + what + "\"; got:\n" + string.Join("\n", m_lines.Skip(m_seen)));
					// Wait releases the lock until a new line is pulsed or the time is up; the
					// loop then checks again.
					Monitor.Wait(m_lines, left);
				}
			}
		}

		// True if a line containing every part arrives within the time (does not move past other lines).
		public bool Receives(int timeoutMs, params string[] parts)
		{
			int seen = m_seen;
			// Only a timeout restores m_seen; a match moves past it like Expect.
			try { ExpectWhere(l => parts.All(p => l.Contains(p)), "", timeoutMs); return true; }
			catch (TimeoutException) { m_seen = seen; return false; }
		}

		public void Dispose()
		{
			try { Send("QUIT :bye"); } catch (Exception) { }
			m_tcp.Close();
		}
	}
}
