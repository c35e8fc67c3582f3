/*
 * Plain pair of a channel name and its key, used when joining.
 */
namespace IRCUtils
{
    public struct ChannelJoinEntry
    {
        public string Name, Key;
    }
}
