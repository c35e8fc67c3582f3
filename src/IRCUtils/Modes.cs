using System.Collections.Generic;

namespace IRCUtils
{
	// Mode information of a server (ISUPPORT CHANMODES and PREFIX)
	public struct ServerModeSpecs
	{
		public PrefixMap Prefixes;

		// CHANMODES groups: A (lists), B (param always), C (param on set), D (no param)
		public string[] ChanModes;

		// RFC 1459 modes, used until the server sends ISUPPORT
		public static ServerModeSpecs Defaults
		{
			get
			{
				ServerModeSpecs specs;
				specs.Prefixes = PrefixMap.Default;
				specs.ChanModes = new string[] { "b", "k", "l", "imnpst" };
				return specs;
			}
		}
	}

	// Channel user prefixes, ISUPPORT PREFIX=(modes)symbols, highest rank first
	public class PrefixMap
	{
		private string m_modes;
		private string m_prefixes;

		private PrefixMap(string modes, string prefixes)
		{
			m_modes = modes;
			m_prefixes = prefixes;
		}

		public static PrefixMap Default
		{
			get { return new PrefixMap("ov", "@+"); }
		}

		// Prefix symbols in rank order, e.g. "@+"
		public string PrefixList
		{
			get { return m_prefixes; }
		}

		// Mode letters in rank order, e.g. "ov" (same positions as PrefixList)
		public string ModeList
		{
			get { return m_modes; }
		}

		// The highest-ranked symbol found in prefix ("@+" -> "@"), "" if none
		public string SimplifyPrefix(string prefix)
		{
			if (prefix != null)
			{
				foreach (char c in m_prefixes)
				{
					if (prefix.IndexOf(c) >= 0)
						return c.ToString();
				}
			}
			return "";
		}

		public static bool TryParse(string value, out PrefixMap result)
		{
			result = null;
			if (value == null)
				return false;
			if (value == "")
			{
				result = new PrefixMap("", "");
				return true;
			}
			int close = value.IndexOf(')');
			if (value[0] != '(' || close < 0)
				return false;
			string modes = value.Substring(1, close - 1);
			string prefixes = value.Substring(close + 1);
			if (modes.Length != prefixes.Length)
				return false;
			result = new PrefixMap(modes, prefixes);
			return true;
		}
	}

	// One mode change of a MODE event
	public class ModeChange
	{
		public bool sign;		// true = '+'
		public char action;		// mode letter
		public string param;	// argument, or null

		public ModeChange(bool _sign, char _action, string _param)
		{
			sign = _sign;
			action = _action;
			param = _param;
		}
	}

	public static class Modes
	{
		// MODE <target> <modes> [params...]: CHANMODES and PREFIX decide which letters take a parameter
		public static IEnumerable<ModeChange> Parse(IRCEvent modeEvent, ServerModeSpecs modeSpecs)
		{
			var result = new List<ModeChange>();
			string[] data = modeEvent.Data;
			if (data == null || data.Length < 2)
				return result;

			string[] chanModes = modeSpecs.ChanModes ?? ServerModeSpecs.Defaults.ChanModes;
			string prefixModes = modeSpecs.Prefixes != null ? modeSpecs.Prefixes.ModeList : "";
			bool sign = true;
			int next = 2;
			foreach (char c in data[1])
			{
				if (c == '+' || c == '-')
				{
					sign = c == '+';
					continue;
				}
				bool takesParam = prefixModes.IndexOf(c) >= 0 ||
					chanModes[0].IndexOf(c) >= 0 ||
					chanModes[1].IndexOf(c) >= 0 ||
					(sign && chanModes[2].IndexOf(c) >= 0);
				string param = null;
				if (takesParam && next < data.Length)
					param = data[next++];
				result.Add(new ModeChange(sign, c, param));
			}
			return result;
		}
	}
}
