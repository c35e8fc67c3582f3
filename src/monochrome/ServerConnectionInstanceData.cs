/*
 * Holds the changing state of one server session: pending WHO and WHOIS bookkeeping, the channel
 * prefix characters, the mode settings and nick length limit, the outgoing flood queue with its
 * rate limiter, the ident name, login flags, and the ban-style list being gathered. The
 * constructor fills in defaults and reads the ident setting from the current preferences.
 * SetCurrentBanListChannel and ResetBanList control which list is being collected.
 */
using System;
using IRCUtils;
using System.Net.Sockets;
using System.Collections.Generic;

namespace monochrome {
    public class ServerConnectionInstanceData {
        public IRCObjectList ExpectedWhoResponses;
        public string CurrentWhoReplyOutput;
        public string OwnHostName;
        public string OwnIPForDCC;
        public string CurrentWhoisResponseNick;
        public bool StartupScriptFinished;
        public string ChanTypes;
        public ServerModeSpecs ModeSpecs;
        public LinkedList<IRCCommand> FloodQueue;
        public FloodControl FloodControl;
        public string IdentName;
        public ServerErrorHelper ServerErrorHelper;
        public string NameListChannel;
        public int Modes;

        public string CurrentBanListChannel;
        public LinkedList<BanDescription> CurrentBanList;
        public char CurrentBanListType;

        public int Connect_RandomNickProgress;
        public int Connect_OwnNickProgress;
        public int NickLen;

        public bool LoggedIn;
        public bool SASLSuccessful;
        public bool ReceivingNetworkSpecs;

        public ServerConnectionInstanceData() {
            PreferencesData prefs = PreferencesManager.Current;
            ExpectedWhoResponses = new IRCObjectList();
            // Only names starting with '#' count as channels until ChanTypes is changed.
            ChanTypes = "#";
            ModeSpecs.Prefixes = PrefixMap.Default;
            FloodControl = new FloodControl();
            FloodQueue = new LinkedList<IRCCommand>();
            // IdentName stays null when ident is disabled in the preferences.
            if (prefs.useIdent) {
                IdentName = prefs.identName;
            }
            ServerErrorHelper = new ServerErrorHelper();
            Modes = 3;
            ModeSpecs = ServerModeSpecs.Defaults;
            NickLen = 10;
        }

        /// <summary>
        /// Starts a new empty list when the type or the channel differs from what is being
        /// gathered, or when nothing is being gathered; repeated calls for the same type and
        /// channel keep the entries collected so far. Channels are compared with Nicks.Equals.
        /// </summary>
        public void SetCurrentBanListChannel(char type, string channel) {
            if (CurrentBanListType != type ||
                CurrentBanList == null ||
                CurrentBanListChannel == null ||
              !Nicks.Equals(channel, CurrentBanListChannel)) {
                CurrentBanList = new LinkedList<BanDescription>();
                CurrentBanListChannel = channel;
                CurrentBanListType = type;
            }
        }
        /// <summary>
        /// Clearing the list and channel makes the next SetCurrentBanListChannel start a new list,
        /// whatever type it is given.
        /// </summary>
        public void ResetBanList() {
            CurrentBanListChannel = null;
            CurrentBanList = null;
            CurrentBanListType = '\0';
        }
        public bool IsChannelName(string name) {
            return Nicks.IsChannel(name, ChanTypes);
        }
    }
}
