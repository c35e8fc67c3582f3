/*
 * Callback that inspects an IRC event and returns an object result, or null to ignore it.
 */
namespace monochrome
{
    public delegate object EventFilter(IRCUtils.IRCEvent e);
}
