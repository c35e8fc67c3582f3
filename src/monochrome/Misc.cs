using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using IRCUtils;

namespace monochrome
{
	// Imported with "using static" by several files; holds nothing itself
	public static class IRC
	{
	}

	public static class Globals
	{
		// Appended to "Monochrome " in the CTCP VERSION reply
		public static string VersionForCTCP
		{
			get { return typeof(Globals).Assembly.GetName().Version.ToString(); }
		}
	}

	// Last filter before a line is logged and printed: drops lines with nothing to show
	public static class BSFilter
	{
		public static bool Test(string[] lines)
		{
			foreach (string line in lines)
			{
				if (!string.IsNullOrWhiteSpace(line))
					return true;
			}
			return false;
		}
	}

	// Shows an away message only when it differs from the one last shown for the nick
	public class AwayMessageFilter
	{
		private Dictionary<string, string> m_lastReason = new Dictionary<string, string>(Nicks.Comparer);

		public bool Filter(string nick, string reason)
		{
			string last;
			if (m_lastReason.TryGetValue(nick, out last) && last == reason)
				return false;

			m_lastReason[nick] = reason;
			return true;
		}
	}

	// User aliases, one per line: "name=command line" (name with or without the leading '/')
	public class AliasList
	{
		private Dictionary<string, string> m_aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public AliasList(string aliases)
		{
			if (aliases == null)
				return;

			foreach (string line in aliases.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = line.IndexOf('=');
				if (eq <= 0)
					continue;

				string name = line.Substring(0, eq).Trim().TrimStart('/');
				string expansion = line.Substring(eq + 1).Trim();
				if (name.Length > 0 && expansion.Length > 0)
					m_aliases[name] = expansion;
			}
		}

		// "/name params" -> the alias' command line with the params appended; null when no alias matches
		public object EvalAlias(string command, string context)
		{
			if (command == null || !command.StartsWith("/"))
				return null;

			int ix = 0;
			ix += Misc.ScanWord(command, ix);
			string name = command.Substring(1, ix - 1);
			ix += Misc.ScanSpace(command, ix);
			string param = command.Substring(ix);

			string expansion;
			if (!m_aliases.TryGetValue(name, out expansion))
				return null;

			return (param.Length > 0) ? expansion + " " + param : expansion;
		}
	}

	public static class NetUtils
	{
		// Inclusive port range, "from-to" or a single port
		public class PortRange
		{
			internal int From;
			internal int To;

			public static PortRange ParseString(string range)
			{
				var result = new PortRange();
				if (string.IsNullOrWhiteSpace(range))
				{
					// no range configured: any unprivileged port
					result.From = 1024;
					result.To = 65535;
					return result;
				}

				string[] parts = range.Split('-');
				if (parts.Length > 2)
					throw new FormatException("Invalid port range: " + range);

				result.From = int.Parse(parts[0].Trim());
				result.To = (parts.Length == 2) ? int.Parse(parts[1].Trim()) : result.From;
				if (result.From < 1 || result.To > 65535 || result.From > result.To)
					throw new FormatException("Invalid port range: " + range);
				return result;
			}
		}

		// A port of the range reserved for one DCC listener (the listener itself is opened by the user of the port)
		public class PortUsage : IDisposable
		{
			private static HashSet<int> g_reserved = new HashSet<int>();

			private ushort m_port;
			private bool m_held;

			public PortUsage(PortRange range)
			{
				lock (g_reserved)
				{
					for (int port = range.From; port <= range.To; port++)
					{
						if (g_reserved.Contains(port) || !isFree(port))
							continue;

						g_reserved.Add(port);
						m_port = (ushort)port;
						m_held = true;
						return;
					}
				}
				throw new IOException("No free port in range " + range.From + "-" + range.To);
			}

			private static bool isFree(int port)
			{
				var listener = new TcpListener(IPAddress.Any, port);
				try
				{
					listener.Start();
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
				finally
				{
					listener.Stop();
				}
			}

			public ushort Port
			{
				get { return m_port; }
			}

			public void Close()
			{
				lock (g_reserved)
				{
					if (m_held)
						g_reserved.Remove(m_port);
					m_held = false;
				}
			}

			public void Dispose()
			{
				Close();
			}
		}
	}
}
