/*
 * Holds one server's connection settings and converts them to and from named entries in Process.
 * Composite fields are flattened to text before their io call and rebuilt from it afterwards, so
 * the nick array, the auto-join collection and the encoding pass through the io as strings and
 * come back normalized. Process also fills defaults: null strings become empty before the io sees
 * them, an unusable encoding name becomes UTF-8, and a non-positive port becomes the standard IRC
 * port.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IRCUtils;

namespace monochrome
{
    // Per-server connection settings, stored in a <server> node through IPreferencesIO
    public struct ServerParams
    {
        // Used to decode incoming lines that are not valid in textEncoding
        public static string fallbackCharEncodingName = "iso-8859-1";

        public string hostName;
        public int hostPort;
        public bool useSSL;
        public bool verifySSL;
        public bool useSASL;
        public string serverUser;
        public string serverPassword;
        public string[] nickList;
        public string nickPassword;
        public string nickAccount;
        public string userModes;
        public bool allowRandomNick;
        public bool autoConnect;
        public ICollection<ChannelJoinEntry> autoJoinChannelsList;
        public Encoding textEncoding;
        // One per line: "#channel /MSG bot text"
        public string inviteHandlers;
        // One per line: "/MSG bot text" or "wait <ms>"
        public string extraStartupCommands;

        public void Process(IPreferencesIO io)
        {
            // Blanking nulls first means the io is always handed a string, and a value the io
            // leaves untouched ends up as "" instead of null.
            if (hostName == null)
                hostName = "";
            if (serverUser == null)
                serverUser = "";
            if (serverPassword == null)
                serverPassword = "";
            if (nickPassword == null)
                nickPassword = "";
            if (nickAccount == null)
                nickAccount = "";
            if (userModes == null)
                userModes = "";
            if (inviteHandlers == null)
                inviteHandlers = "";
            if (extraStartupCommands == null)
                extraStartupCommands = "";

            io.Process(ref hostName, "hostName");
            io.Process(ref hostPort, "hostPort");
            io.Process(ref useSSL, "useSSL");
            io.Process(ref verifySSL, "verifySSL");
            io.Process(ref useSASL, "useSASL");
            io.Process(ref serverUser, "serverUser");
            io.Process(ref serverPassword, "serverPassword");

            // Round trip through one space-joined string. After the io call, the text is split on
            // spaces, commas, tabs and line breaks, so a stored "alpha, beta" yields ["alpha",
            // "beta"]. Empty text yields an empty array, which isValid rejects.
            string nicks = (nickList != null) ? string.Join(" ", nickList) : "";
            io.Process(ref nicks, "nickList");
            nickList = nicks.Split(new char[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            io.Process(ref nickPassword, "nickPassword");
            io.Process(ref nickAccount, "nickAccount");
            io.Process(ref userModes, "userModes");
            io.Process(ref allowRandomNick, "allowRandomNick");
            io.Process(ref autoConnect, "autoConnect");

            // Same flatten, process and rebuild pattern; the result is always a new LinkedList,
            // even when the io leaves the text unchanged.
            string channels = FormatChannelList(autoJoinChannelsList);
            io.Process(ref channels, "autoJoinChannels");
            autoJoinChannelsList = ParseChannelList(channels);

            // The stored form is the encoding's web name, defaulting to UTF-8. A name that
            // GetEncoding rejects, or any other exception there, falls back to UTF-8 instead of
            // failing the whole call.
            string encodingName = (textEncoding != null) ? textEncoding.WebName : Encoding.UTF8.WebName;
            io.Process(ref encodingName, "textEncoding");
            try
            {
                textEncoding = Encoding.GetEncoding(encodingName);
            }
            catch
            {
                textEncoding = Encoding.UTF8;
            }

            io.Process(ref inviteHandlers, "inviteHandlers");
            io.Process(ref extraStartupCommands, "extraStartupCommands");

            // Runs after the io, so a port left at 0 or stored as negative becomes 6697 with SSL
            // or 6667 without; a port above 65535 is left for isValid to reject.
            if (hostPort <= 0)
                hostPort = useSSL ? 6697 : 6667;
        }

        /// <summary>
        /// Requires a non-blank host, a port from 1 to 65535 and at least one nick; no other field
        /// is checked.
        /// </summary>
        public bool isValid()
        {
            return hostName != null && hostName.Trim() != "" &&
                hostPort > 0 && hostPort <= 65535 &&
                nickList != null && nickList.Length > 0;
        }

        // channel -> invite request line, e.g. "/MSG ChanServ INVITE #channel"
        public Dictionary<string, string> GetInviteHandlers()
        {
            // Each line is cut at its first space or tab, so "#chan /MSG ChanServ INVITE #chan"
            // maps "#chan" to "/MSG ChanServ INVITE #chan". The Trim drops any further separators
            // left at the start of the command. Lines with no command are skipped, and a repeated
            // channel keeps its last line.
            Dictionary<string, string> ret = new Dictionary<string, string>(Nicks.Comparer);
            foreach (string line in PreferencesData.SplitLines(inviteHandlers))
            {
                string[] parts = line.Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                    ret[parts[0]] = parts[1].Trim();
            }
            return ret;
        }

        public string[] GetExtraStartupCommands()
        {
            return PreferencesData.SplitLines(extraStartupCommands);
        }

        // One entry per line: "#channel" or "#channel key"; commas also separate entries
        static string FormatChannelList(ICollection<ChannelJoinEntry> list)
        {
            // Null gives "". A key is written after a space only when it is non-empty, which
            // matches what ParseChannelList reads back.
            StringBuilder ret = new StringBuilder();
            if (list != null)
            {
                foreach (ChannelJoinEntry entry in list)
                {
                    if (ret.Length > 0)
                        ret.Append("\r\n");
                    ret.Append(entry.Name);
                    if (!string.IsNullOrEmpty(entry.Key))
                        ret.Append(' ').Append(entry.Key);
                }
            }
            return ret.ToString();
        }

        static LinkedList<ChannelJoinEntry> ParseChannelList(string text)
        {
            // "#a secret,#b" gives #a with key "secret" and #b with a null key; any tokens after
            // the second on an item are ignored.
            LinkedList<ChannelJoinEntry> ret = new LinkedList<ChannelJoinEntry>();
            foreach (string item in text.Split(new char[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = item.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0)
                    ret.AddLast(new ChannelJoinEntry { Name = parts[0], Key = (parts.Length > 1) ? parts[1] : null });
            }
            return ret;
        }
    }
}
