/*
 * Adds channel-only events to a message window: joins, parts and quits, nick membership lookup,
 * ban-list results, and mode changes interpreted using the server's mode specs.
 */
using System.Collections.Generic;

namespace monochrome
{
    public interface IChannelWindow: IMessageWindow
    {
        void UserJoined(string user, bool isSelf);
        void UserParted(string user, bool isSelf);
        void UserQuit(string nick);
        bool HasNick(string nick);
        void OnBanList(char type, IEnumerable<IRCUtils.BanDescription> items);
        void HandleMode(IRCUtils.IRCEvent ev, IRCUtils.ServerModeSpecs modeSpecs);
    };
}
