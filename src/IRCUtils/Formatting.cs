/*
 * Turns parsed IRC data into styled display lines by joining TextLine pieces with +, and converts
 * dotted IPv4 addresses into the numeric form a DCC host uses. The string overloads of
 * formatMiscAction wrap the action with TextLine.FromIRC and pass it on to the TextLine version. A
 * caller that gives no style or reason gets TextStyle.Default and no reason part.
 */
using System.Linq;
using monochrome;

namespace IRCUtils
{
	// Display text of IRC events
	public static class Formatting
	{
		// Dotted IPv4 -> DCC host (the address as an unsigned 32-bit number); anything else unchanged
		public static string formatDCCIP(string ipv4)
		{
			if (!TextUtils.IsStringIPv4(ipv4))
				return ipv4;
			ulong address = 0;
			foreach (string part in ipv4.Split('.'))
				address = (address << 8) | ulong.Parse(part);
			return address.ToString();
		}

		// "nick (user@host) <action> (<reason>)"
		public static TextLine formatMiscAction(string source, TextLine action, string reasonOrNull, TextStyle style)
		{
			TextLine line = TextLine.UserNameEx(Nicks.Extract(source), style);
			string userHost = Nicks.ExtractUserHost(source);
			// A source without '!', such as a server name, has no user@host, so the parenthesised
			// part is left out.
			if (userHost != "")
				line += TextLine.Simple(" (" + userHost + ")", style);
			line += TextLine.Simple(" ", style) + action;
			if (reasonOrNull != null)
				line += TextLine.Simple(" (", style) + TextLine.FromIRC(reasonOrNull, style) + TextLine.Simple(")", style);
			return line;
		}

		public static TextLine formatMiscAction(string source, string action, string reasonOrNull, TextStyle style)
		{
			return formatMiscAction(source, TextLine.FromIRC(action, style), reasonOrNull, style);
		}

		public static TextLine formatMiscAction(string source, string action)
		{
			return formatMiscAction(source, action, null, TextStyle.Default);
		}

		public static TextLine formatNickChange(string oldNick, string newNick)
		{
			TextStyle style = TextStyle.Gray;
			return TextLine.UserNameEx(oldNick, style) + TextLine.Simple(" is now known as ", style) +
				TextLine.UserNameEx(newNick, style);
		}

		// "nick sets mode: +o alice"; user modes (shown in the server window) name the target
		public static TextLine formatPrintMode(IRCEvent ev, ServerConnection connection)
		{
			TextStyle style = TextStyle.Gray;
			// A MODE event without parameters gives an empty target and an empty mode list instead
			// of an index error.
			string target = ev.Data.Length > 0 ? ev.Data[0] : "";
			string modes = monochrome.ArrayHelper.MakeListString(ev.Data.Skip(1), " ", "");
			string text = Nicks.Equals(target, connection.ownNick) ? " sets mode on " + target + ": " : " sets mode: ";
			return TextLine.UserNameEx(Nicks.Extract(ev.Source), style) + TextLine.Simple(text + modes, style);
		}
	}
}
