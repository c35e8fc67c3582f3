using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IRCUtils
{
	// Factories for outgoing commands
	public static class Commands
	{
		public static IRCCommand Message(string target, string text)
		{
			return new IRCCommand("PRIVMSG", target, text);
		}

		// CTCP request (PRIVMSG) / reply (NOTICE); command and data joined as in ServerConnection.runCTCP
		public static IRCCommand CTCP(string target, string commandAndParams)
		{
			return new IRCCommand("PRIVMSG", target, IRCUtils.CTCP.Enclose(commandAndParams));
		}

		public static IRCCommand CTCP(string target, string command, string parameters)
		{
			return CTCP(target, JoinCTCP(command, parameters));
		}

		public static IRCCommand CTCPReply(string target, string commandAndParams)
		{
			return new IRCCommand("NOTICE", target, IRCUtils.CTCP.Enclose(commandAndParams));
		}

		public static IRCCommand CTCPReply(string target, string command, string parameters)
		{
			return CTCPReply(target, JoinCTCP(command, parameters));
		}

		static string JoinCTCP(string command, string parameters)
		{
			return parameters.Length > 0 ? command + " " + parameters : command;
		}

		// DCC file name; quoted when it holds spaces (read back by Misc.SplitWordWithQuotes)
		public static string EncloseFilename(string fileName)
		{
			return fileName.IndexOf(' ') >= 0 ? "\"" + fileName + "\"" : fileName;
		}

		public static IRCCommand Quit(string message)
		{
			if (string.IsNullOrEmpty(message))
				return new IRCCommand("QUIT");

			return new IRCCommand("QUIT", message);
		}

		// JOIN syntax: "<chan>{,<chan>} [<key>{,<key>}]", keys matched by position; no key -> null
		public static IEnumerable<ChannelJoinEntry> SplitChannelJoinList(string list)
		{
			string[] words = list.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			List<ChannelJoinEntry> entries = new List<ChannelJoinEntry>();

			if (words.Length == 0)
				return entries;

			string[] names = words[0].Split(',');
			string[] keys = words.Length > 1 ? words[1].Split(',') : new string[0];

			for (int ix = 0; ix < names.Length; ix++)
			{
				if (names[ix].Length == 0)
					continue;

				ChannelJoinEntry entry;
				entry.Name = names[ix];
				entry.Key = (ix < keys.Length && keys[ix].Length > 0) ? keys[ix] : null;
				entries.Add(entry);
			}

			return entries;
		}

		// The mask/channel of a WHO command line: the first word, as the server echoes it
		public static string ValidateTarget(string target)
		{
			int ix = Misc.ScanSpace(target, 0);
			int len = Misc.ScanWord(target, ix);

			if (len == 0)
				throw new InvalidIRCCommand("No target given");

			return target.Substring(ix, len);
		}
	}

	public static class CTCP
	{
		public static string Enclose(string text)
		{
			return "\x01" + text + "\x01";
		}

		// DCC host: a 32-bit unsigned decimal becomes a dotted IPv4; dotted/IPv6 literals pass unchanged
		public static string ParseDCCHost(string dccHost)
		{
			uint ip;
			if (monochrome.TextUtils.IsStringNumeric(dccHost) &&
				uint.TryParse(dccHost, NumberStyles.None, CultureInfo.InvariantCulture, out ip))
			{
				return (ip >> 24) + "." + ((ip >> 16) & 0xFF) + "." + ((ip >> 8) & 0xFF) + "." + (ip & 0xFF);
			}

			return dccHost;
		}
	}

	public static class Misc
	{
		// Typed line -> command line: drop the characters an IRC line can't carry (NUL, CR, LF)
		public static string ProcessOutgoing(string text)
		{
			StringBuilder result = new StringBuilder(text.Length);

			foreach (char c in text)
			{
				if (c != '\0' && c != '\r' && c != '\n')
					result.Append(c);
			}

			return result.ToString();
		}

		// Number of non-space characters from offset
		public static int ScanWord(string text, int offset)
		{
			int ix = offset;
			while (ix < text.Length && text[ix] != ' ')
				ix++;
			return ix - offset;
		}

		// Number of spaces from offset
		public static int ScanSpace(string text, int offset)
		{
			int ix = offset;
			while (ix < text.Length && text[ix] == ' ')
				ix++;
			return ix - offset;
		}

		// Space-separated words; a word starting with '"' runs to the next '"' (quotes removed)
		public static string[] SplitWordWithQuotes(string text)
		{
			List<string> words = new List<string>();
			int ix = 0;

			while (true)
			{
				ix += ScanSpace(text, ix);
				if (ix >= text.Length)
					break;

				if (text[ix] == '"')
				{
					int end = text.IndexOf('"', ix + 1);
					if (end < 0)
						end = text.Length;

					words.Add(text.Substring(ix + 1, end - ix - 1));
					ix = end + 1;
				}
				else
				{
					int len = ScanWord(text, ix);
					words.Add(text.Substring(ix, len));
					ix += len;
				}
			}

			return words.ToArray();
		}

		// Whole-string match with '*' and '?', rfc1459 case-insensitive
		public static bool WildCardTest(string pattern, string text)
		{
			int p = 0, t = 0;
			int star = -1, starText = 0;

			while (t < text.Length)
			{
				if (p < pattern.Length && pattern[p] == '*')
				{
					star = p++;
					starText = t;
				}
				else if (p < pattern.Length && (pattern[p] == '?' || Nicks.Fold(pattern[p]) == Nicks.Fold(text[t])))
				{
					p++;
					t++;
				}
				else if (star >= 0)
				{
					// let the last '*' swallow one more character
					p = star + 1;
					t = ++starText;
				}
				else
				{
					return false;
				}
			}

			while (p < pattern.Length && pattern[p] == '*')
				p++;

			return p == pattern.Length;
		}
	}

	public static class Time
	{
		static readonly DateTime m_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		// Unix time in seconds -> UTC; FormatException on anything but digits
		public static DateTime IRCtoUTC(string ircTimestamp)
		{
			long seconds = long.Parse(ircTimestamp, NumberStyles.None, CultureInfo.InvariantCulture);
			return m_epoch.AddSeconds(seconds);
		}
	}
}
