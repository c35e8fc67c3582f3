/*
 * Shared UI definitions: a nick-prefix change callback, DCC send modes, and socket connection
 * settings.
 */
namespace monochrome
{
    public delegate void ChannelUserPrefixChangedHandler(string nick, string newPrefix);

    public enum DCCMode { Send, TSend };

    struct NetStreamArg
    {
        public string remoteHost;
        public int remotePort;
        public bool useSSL;
        public bool verifySSL;
    }

}
