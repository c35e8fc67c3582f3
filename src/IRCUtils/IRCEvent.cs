using System;
using System.Collections.Generic;

namespace IRCUtils
{
	// One incoming IRC message: [":" prefix SPACE] command params (RFC 1459/2812 2.3.1)
	public class IRCEvent
	{
		// Prefix without ':' ("" when absent), command or 3-digit numeric, parameters (trailing last)
		public string Source { get; private set; }
		public string What { get; private set; }
		public string[] Data { get; private set; }

		// The line as received; null for constructed and bounced events
		public string Raw { get; private set; }

		// Local echo of one of our own commands (see BounceCommand)
		public bool Bounced { get; private set; }

		public IRCEvent(string source, string what, string[] data)
		{
			Source = source;
			What = what;
			Data = data;
		}

		public static IRCEvent FromInput(string line)
		{
			int ix = 0;
			string source = "";

			if (line.Length > 0 && line[0] == ':')
			{
				int prefixLen = Misc.ScanWord(line, 1);
				source = line.Substring(1, prefixLen);
				ix = 1 + prefixLen;
			}

			ix += Misc.ScanSpace(line, ix);
			int whatLen = Misc.ScanWord(line, ix);

			if (whatLen == 0)
				throw new InvalidIRCEvent("Message without a command");

			string what = line.Substring(ix, whatLen).ToUpperInvariant();
			ix += whatLen;

			List<string> data = new List<string>();

			while (true)
			{
				ix += Misc.ScanSpace(line, ix);
				if (ix >= line.Length)
					break;

				// Trailing parameter: rest of the line (also after 14 middle parameters, RFC 2812)
				if (line[ix] == ':')
				{
					data.Add(line.Substring(ix + 1));
					break;
				}
				if (data.Count == 14)
				{
					data.Add(line.Substring(ix));
					break;
				}

				int len = Misc.ScanWord(line, ix);
				data.Add(line.Substring(ix, len));
				ix += len;
			}

			IRCEvent ev = new IRCEvent(source, what, data.ToArray());
			ev.Raw = line;
			return ev;
		}

		// Our own PRIVMSG/NOTICE as the server would relay it to others; null for anything else,
		// since the server confirms those commands itself (no false positives)
		public static IRCEvent BounceCommand(string ownNick, IRCCommand command)
		{
			if (command.quiet || command.parameters.Length != 2)
				return null;

			string what = command.command.ToUpperInvariant();
			if (what != "PRIVMSG" && what != "NOTICE")
				return null;

			IRCEvent ev = new IRCEvent(ownNick, what,
				new string[] { command.parameters[0], command.parameters[1] });
			ev.Bounced = true;
			return ev;
		}

		public bool IsThreeDigitCode
		{
			get { return What.Length == 3 && monochrome.TextUtils.IsStringNumeric(What); }
		}

		// Human-readable text of a numeric reply: its last parameter
		public bool StatusMessageAvailable
		{
			get { return IsThreeDigitCode && Data.Length >= 2; }
		}

		public string StatusMessage
		{
			get { return Data[Data.Length - 1]; }
		}

		public string OptionalParam(int index)
		{
			return index < Data.Length ? Data[index] : null;
		}

		public bool IsMsgFrom(string nick)
		{
			return (What == "PRIVMSG" || What == "NOTICE")
				&& Nicks.Equals(Nicks.Extract(Source), nick);
		}

		// ERR_UNAVAILRESOURCE (437) about a nickname rather than a channel
		public bool IsNickTemporarilyUnavailable()
		{
			return What == "437" && Data.Length >= 2 && Nicks.IsValid(Data[1]);
		}
	}

	public static class Events
	{
		public static bool IsNickTemporarilyUnavailable(IRCEvent ev)
		{
			return ev.IsNickTemporarilyUnavailable();
		}
	}

	public class InvalidIRCEvent : Exception
	{
		public InvalidIRCEvent()
			: base("Invalid IRC event")
		{
		}

		public InvalidIRCEvent(string message)
			: base(message)
		{
		}
	}
}
