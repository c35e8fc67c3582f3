using System;
using System.Text;

namespace IRCUtils
{
	// One outgoing IRC command
	public class IRCCommand
	{
		public string command;
		public string[] parameters;

		// Not echoed locally (set on messages that carry passwords)
		public bool quiet;

		public IRCCommand(string command, params string[] parameters)
		{
			this.command = command;
			this.parameters = parameters;
		}

		// First token is the command, the rest are parameters
		public IRCCommand(string[] tokens)
		{
			command = tokens[0];
			parameters = new string[tokens.Length - 1];
			Array.Copy(tokens, 1, parameters, 0, parameters.Length);
		}

		bool IsCommand(params string[] names)
		{
			foreach (string name in names)
			{
				if (string.Equals(command, name, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		// Goes through flood control: messages and mode/kick runs
		public bool Floodable
		{
			get { return IsCommand("PRIVMSG", "NOTICE", "MODE", "KICK"); }
		}

		// Commands the server always answers (used for the reply time-out)
		public bool ExpectsServerReply
		{
			get
			{
				return IsCommand("WHO", "WHOIS", "WHOWAS", "USERHOST", "ISON", "NAMES", "LIST",
					"MODE", "JOIN", "PART", "TOPIC", "AWAY", "INVITE", "KICK", "OPER", "PING",
					"MOTD", "LUSERS", "VERSION", "TIME");
			}
		}

		// Target nick of a PRIVMSG/NOTICE ("nick@server" gives "nick"); null for channels and other commands
		public string MsgTargetNick
		{
			get
			{
				if (!IsCommand("PRIVMSG", "NOTICE") || parameters.Length < 1)
					return null;

				string target = parameters[0];
				int cut = target.IndexOfAny(new char[] { '!', '%', '@' });
				if (cut > 0)
					target = target.Substring(0, cut);

				return Nicks.IsValid(target) ? target : null;
			}
		}

		// Wire format without CR LF; ':' on the last parameter only when needed
		public string MakeString()
		{
			StringBuilder line = new StringBuilder(command);

			for (int ix = 0; ix < parameters.Length; ix++)
			{
				string param = parameters[ix];
				line.Append(' ');

				if (ix == parameters.Length - 1 &&
					(param.Length == 0 || param.IndexOf(' ') >= 0 || param[0] == ':'))
					line.Append(':');

				line.Append(param);
			}

			return line.ToString();
		}

		// "/MSG <nick> <text>" (or /PRIVMSG) and "/NOTICE <nick> <text>" from user configuration
		public static IRCCommand MakeAuthCommand(string line)
		{
			int ix = Misc.ScanSpace(line, 0);
			int len = Misc.ScanWord(line, ix);
			string keyword = line.Substring(ix, len).TrimStart('/').ToUpperInvariant();
			ix += len;
			ix += Misc.ScanSpace(line, ix);

			len = Misc.ScanWord(line, ix);
			string target = line.Substring(ix, len);
			ix += len;
			ix += Misc.ScanSpace(line, ix);

			string text = line.Substring(ix);

			string what;
			if (keyword == "MSG" || keyword == "PRIVMSG")
				what = "PRIVMSG";
			else if (keyword == "NOTICE")
				what = "NOTICE";
			else
				throw new ArgumentException("Expected /MSG or /NOTICE: " + keyword);

			if (target.Length == 0 || text.Length == 0)
				throw new ArgumentException("Expected \"/" + keyword + " <nick> <message>\"");

			IRCCommand cmd = new IRCCommand(what, target, text);
			cmd.quiet = true;
			return cmd;
		}
	}

	public class InvalidIRCCommand : Exception
	{
		public InvalidIRCCommand()
			: base("Invalid command")
		{
		}

		public InvalidIRCCommand(string message)
			: base(message)
		{
		}
	}
}
