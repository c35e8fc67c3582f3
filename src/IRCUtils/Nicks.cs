using System;
using System.Collections.Generic;
using monochrome;

namespace IRCUtils
{
	// Nick and user-string helpers. Case-insensitivity follows the RFC 1459 casemapping:
	// A-Z and [ ] \ ^ fold to a-z and { } | ~
	public static class Nicks
	{
		private class CaseMappingComparer : IEqualityComparer<string>
		{
			public bool Equals(string a, string b)
			{
				return Nicks.Equals(a, b);
			}

			public int GetHashCode(string s)
			{
				int hash = 17;
				foreach (char c in s)
					hash = hash * 31 + Fold(c);
				return hash;
			}
		}

		private static readonly IEqualityComparer<string> g_comparer = new CaseMappingComparer();
		private static readonly System.Random g_random = new System.Random();

		private const string Consonants = "bcdfghjklmnprstvz";
		private const string Vowels = "aeiou";
		private const string Letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

		public static IEqualityComparer<string> Comparer
		{
			get { return g_comparer; }
		}

		internal static char Fold(char c)
		{
			return (c >= 'A' && c <= '^') ? (char)(c + 32) : c;
		}

		public static bool Equals(string a, string b)
		{
			if (a == null || b == null)
				return a == null && b == null;
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
			{
				if (Fold(a[i]) != Fold(b[i]))
					return false;
			}
			return true;
		}

		// RFC 2812 2.3.1: letter / special ( [ ] \ ` _ ^ { | } )
		private static bool IsNickStartChar(char c)
		{
			return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= '}') || (c >= '[' && c <= '`');
		}

		private static bool IsNickChar(char c)
		{
			return IsNickStartChar(c) || (c >= '0' && c <= '9') || c == '-';
		}

		// "nick!user@host" (or "nick@host") -> "nick"; anything else comes back unchanged
		public static string Extract(string userString)
		{
			if (userString == null)
				return "";
			int cut = userString.IndexOf('!');
			if (cut < 0 && userString.Length > 0 && IsNickStartChar(userString[0]))
				cut = userString.IndexOf('@');
			return cut > 0 ? userString.Substring(0, cut) : userString;
		}

		// "nick!user@host" -> "user@host", "" when there is none
		public static string ExtractUserHost(string userString)
		{
			if (userString == null)
				return "";
			int cut = userString.IndexOf('!');
			return cut >= 0 ? userString.Substring(cut + 1) : "";
		}

		// "user@host" -> "host"
		public static string ExtractHostmask(string userHost)
		{
			if (string.IsNullOrEmpty(userHost))
				return "";
			return userHost.Substring(userHost.LastIndexOf('@') + 1);
		}

		public static bool IsChannel(string name, string chanTypes)
		{
			return !string.IsNullOrEmpty(name) && chanTypes != null && chanTypes.IndexOf(name[0]) >= 0;
		}

		public static bool IsValid(string nick)
		{
			if (string.IsNullOrEmpty(nick) || !IsNickStartChar(nick[0]))
				return false;
			foreach (char c in nick)
			{
				if (!IsNickChar(c))
					return false;
			}
			return true;
		}

		public static string Validate(string nick)
		{
			if (!IsValid(nick))
				throw new InvalidIRCCommand("Invalid nick: " + nick);
			return nick;
		}

		// Strips NAMES prefixes ("@+alice" -> "alice") and a userhost-in-names tail
		public static string Undecorate(string decoratedNick, string prefixList)
		{
			int start = 0;
			while (start < decoratedNick.Length && prefixList != null && prefixList.IndexOf(decoratedNick[start]) >= 0)
				start++;
			return Extract(decoratedNick.Substring(start));
		}

		// Whole-word occurrence of trigger in content (IRC formatting codes count as separators)
		public static bool IsTrigger(string trigger, string content, bool caseSensitive)
		{
			if (string.IsNullOrEmpty(trigger) || content == null)
				return false;
			StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			int index = content.IndexOf(trigger, comparison);
			while (index >= 0)
			{
				int end = index + trigger.Length;
				if ((index == 0 || IsTriggerSeparator(content[index - 1])) &&
					(end == content.Length || IsTriggerSeparator(content[end])))
					return true;
				index = content.IndexOf(trigger, index + 1, comparison);
			}
			return false;
		}

		private static bool IsTriggerSeparator(char c)
		{
			return StringUtils.IsWordSeparator(c) || Char.IsControl(c);
		}

		// Wildcard mask (* and ?) against "nick!user@host"; partial masks are completed
		// the way ban masks are: "nick" -> "nick!*@*", "user@host" -> "*!user@host", "nick!user" -> "nick!user@*"
		public static bool MaskTest(string mask, string userString)
		{
			if (string.IsNullOrEmpty(mask))
				return false;
			bool hasNick = mask.IndexOf('!') >= 0, hasHost = mask.IndexOf('@') >= 0;
			if (!hasNick && !hasHost)
				mask += "!*@*";
			else if (!hasNick)
				mask = "*!" + mask;
			else if (!hasHost)
				mask += "@*";
			return Misc.WildCardTest(mask, userString ?? "");
		}

		private static int NextRandom(int max)
		{
			lock (g_random)
			{
				return g_random.Next(max);
			}
		}

		private static char RandomChar(string set)
		{
			return set[NextRandom(set.Length)];
		}

		// Any valid nick: a letter followed by 3-8 letters/digits
		public static string Random()
		{
			string nick = RandomChar(Letters).ToString();
			for (int n = 3 + NextRandom(6); n > 0; n--)
				nick += RandomChar(Letters + "0123456789");
			return nick;
		}

		// Pronounceable five-letter nick (letters only, also used as a user name)
		public static string RandomEx()
		{
			return new string(new char[] { RandomChar(Consonants), RandomChar(Vowels), RandomChar(Consonants),
				RandomChar(Vowels), RandomChar(Consonants) });
		}

		// Next derivation of baseNick: the tail is replaced with ++progress random digits, so the result
		// stays within max(base length, 6) (NICKLEN is never below 6); random nicks once digits run out
		public static string RandomDerive(string baseNick, ref int progress)
		{
			int digits = ++progress;
			int length = Math.Max(baseNick.Length, 6);
			if (digits > 4 || digits >= length)
				return RandomEx();
			string nick = baseNick.Substring(0, Math.Min(baseNick.Length, length - digits));
			for (int i = 0; i < digits; i++)
				nick += (char)('0' + NextRandom(10));
			return nick;
		}
	}
}
