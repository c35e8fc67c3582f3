using System;
using System.Collections.Generic;
using System.ComponentModel;
using IRCUtils;

namespace monochrome
{
	// Model of one channel: topic, mode and members (prefix, last activity).
	// Changed by ServerConnection from the GUI thread; ChannelWindow follows it through the events.
	public class ChannelStatus : INotifyPropertyChanged
	{
		private ServerConnection m_connection;
		private string m_channelName;
		private string m_topic = "";
		private string m_channelMode = "";
		private Dictionary<string, ChannelStatusRecord> m_nicks = new Dictionary<string, ChannelStatusRecord>(Nicks.Comparer);

		public event PropertyChangedEventHandler PropertyChanged;
		public event ChannelUserPrefixChangedHandler UserPrefixChanged;

		public ChannelStatus(ServerConnection connection, string channelName)
		{
			m_connection = connection;
			m_channelName = channelName;
		}

		public string ChannelName
		{
			get { return m_channelName; }
		}

		public string Topic
		{
			get { return m_topic; }
			set
			{
				if (value == m_topic)
					return;
				m_topic = value;
				raise("Topic");
			}
		}

		// Mode letters and their parameters as in the 324 reply ("+ntk key")
		public string ChannelMode
		{
			get { return m_channelMode; }
			set
			{
				if (value == m_channelMode)
					return;
				bool couldSetTopic = CanSetTopic;
				m_channelMode = value;
				raise("ChannelMode");
				if (couldSetTopic != CanSetTopic)
					raise("CanSetTopic");
			}
		}

		public bool IsOn
		{
			get { return HaveNick(m_connection.ownNick); }
		}

		// Own prefix ranks at least as high as '@'
		public bool HaveOp
		{
			get
			{
				string prefixList = PrefixList;
				int opRank = prefixList.IndexOf('@');
				foreach (char c in PrefixOfNick(m_connection.ownNick))
				{
					int rank = prefixList.IndexOf(c);
					if (rank >= 0 && rank <= opRank)
						return true;
				}
				return false;
			}
		}

		// On the channel, and either an operator or the topic is not locked (+t)
		public bool CanSetTopic
		{
			get
			{
				if (!IsOn)
					return false;
				string[] words = m_channelMode.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				bool topicLocked = words.Length > 0 && words[0].IndexOf('t') >= 0;
				return !topicLocked || HaveOp;
			}
		}

		// A copy: callers keep it while the channel changes
		public IEnumerable<string> UserNicks
		{
			get { return new List<string>(m_nicks.Keys); }
		}

		public bool HaveNick(string nick)
		{
			return nick != null && m_nicks.ContainsKey(nick);
		}

		public string PrefixOfNick(string nick)
		{
			ChannelStatusRecord record;
			if (nick != null && m_nicks.TryGetValue(nick, out record))
				return record.Prefix;
			return "";
		}

		public DateTime LastActivityOfNick(string nick)
		{
			ChannelStatusRecord record;
			if (m_nicks.TryGetValue(nick, out record))
				return record.Activity;
			return DateTime.MinValue;
		}

		public void HandleActivity(string nick)
		{
			ChannelStatusRecord record;
			if (m_nicks.TryGetValue(nick, out record))
				record.OnActivity();
		}

		// The window adds the nick itself (UserJoined), so no "UserNicks" here
		public void AddNick(string nick, string prefix)
		{
			bool hadOp = HaveOp, couldSetTopic = CanSetTopic;
			m_nicks.Remove(nick);
			m_nicks.Add(nick, new ChannelStatusRecord(prefix ?? ""));
			ownStateChanged(hadOp, couldSetTopic);
		}

		public void RemoveNick(string nick)
		{
			bool hadOp = HaveOp, couldSetTopic = CanSetTopic;
			if (m_nicks.Remove(nick))
				ownStateChanged(hadOp, couldSetTopic);
		}

		public void NickChanged(string oldNick, string newNick)
		{
			ChannelStatusRecord record;
			if (!m_nicks.TryGetValue(oldNick, out record))
				return;
			m_nicks.Remove(oldNick);
			m_nicks.Remove(newNick);
			m_nicks.Add(newNick, record);
		}

		// Replaces the member list with a NAMES reply ("@+alice", "bob", ...)
		public void SetNameList(IEnumerable<string> decoratedNicks)
		{
			bool hadOp = HaveOp, couldSetTopic = CanSetTopic;
			string prefixList = PrefixList;
			var oldNicks = m_nicks;
			m_nicks = new Dictionary<string, ChannelStatusRecord>(Nicks.Comparer);

			foreach (string entry in decoratedNicks)
			{
				string nick = Nicks.Undecorate(entry, prefixList);
				int prefixLength = 0;
				while (prefixLength < entry.Length && prefixList.IndexOf(entry[prefixLength]) >= 0)
					prefixLength++;

				var record = new ChannelStatusRecord(sortPrefix(entry.Substring(0, prefixLength), prefixList));
				ChannelStatusRecord oldRecord;
				if (oldNicks.TryGetValue(nick, out oldRecord))
					record.Activity = oldRecord.Activity;
				m_nicks[nick] = record;
			}

			raise("UserNicks");
			ownStateChanged(hadOp, couldSetTopic);
		}

		// MODE on the channel: prefix modes change member prefixes, the other non-list modes ChannelMode
		public void HandleMode(IRCEvent modeEvent, ServerModeSpecs modeSpecs)
		{
			bool hadOp = HaveOp, couldSetTopic = CanSetTopic;
			string prefixModes = modeSpecs.Prefixes != null ? modeSpecs.Prefixes.ModeList : "";
			string[] chanModes = modeSpecs.ChanModes ?? ServerModeSpecs.Defaults.ChanModes;

			var letters = new List<char>();
			var args = new Dictionary<char, string>();
			parseChannelMode(chanModes, letters, args);
			bool modeChanged = false;

			foreach (var mode in Modes.Parse(modeEvent, modeSpecs))
			{
				int rank = prefixModes.IndexOf(mode.action);
				if (rank >= 0)
				{
					char symbol = modeSpecs.Prefixes.PrefixList[rank];
					ChannelStatusRecord record;
					if (mode.param == null || !m_nicks.TryGetValue(mode.param, out record))
						continue;

					string newPrefix = record.Prefix.Replace(symbol.ToString(), "");
					if (mode.sign)
						newPrefix = sortPrefix(newPrefix + symbol, modeSpecs.Prefixes.PrefixList);
					if (newPrefix == record.Prefix)
						continue;

					record.Prefix = newPrefix;
					if (UserPrefixChanged != null)
						UserPrefixChanged(mode.param, newPrefix);
				}
				else if (chanModes[0].IndexOf(mode.action) < 0)
				{
					letters.Remove(mode.action);
					args.Remove(mode.action);
					if (mode.sign)
					{
						letters.Add(mode.action);
						if (mode.param != null)
							args.Add(mode.action, mode.param);
					}
					modeChanged = true;
				}
			}

			if (modeChanged)
			{
				string newMode = "+" + new string(letters.ToArray());
				foreach (char c in letters)
				{
					string arg;
					if (args.TryGetValue(c, out arg))
						newMode += " " + arg;
				}
				if (newMode != m_channelMode)
				{
					m_channelMode = newMode;
					raise("ChannelMode");
				}
			}
			ownStateChanged(hadOp, couldSetTopic);
		}

		// We left the channel or lost the connection: nothing is known about it any more
		public void Unsubscribe()
		{
			m_nicks.Clear();
			m_topic = "";
			m_channelMode = "";
			raise(null);
		}

		private string PrefixList
		{
			get { return m_connection.InstanceData.ModeSpecs.Prefixes.PrefixList; }
		}

		// Splits ChannelMode into its letters and the parameters of the letters that carry one (CHANMODES B and C)
		private void parseChannelMode(string[] chanModes, List<char> letters, Dictionary<char, string> args)
		{
			string[] words = m_channelMode.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
				return;

			int nextArg = 1;
			foreach (char c in words[0])
			{
				if (c == '+' || c == '-' || letters.Contains(c))
					continue;
				letters.Add(c);
				bool hasArg = chanModes.Length > 2 && (chanModes[1].IndexOf(c) >= 0 || chanModes[2].IndexOf(c) >= 0);
				if (hasArg && nextArg < words.Length)
					args[c] = words[nextArg++];
			}
		}

		// Prefix symbols in rank order, as PrefixList has them
		private static string sortPrefix(string prefix, string prefixList)
		{
			string result = "";
			foreach (char c in prefixList)
			{
				if (prefix.IndexOf(c) >= 0)
					result += c;
			}
			return result;
		}

		private void ownStateChanged(bool hadOp, bool couldSetTopic)
		{
			if (hadOp != HaveOp)
				raise("HaveOp");
			if (couldSetTopic != CanSetTopic)
				raise("CanSetTopic");
		}

		private void raise(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	// Tag of a user-list item in ChannelWindow
	public class ChannelUserData
	{
		public string Nick;
		public string UserHost;
	}
}
