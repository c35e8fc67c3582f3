/*
 * Services a running IRC script gets from its host: a cancellation token, command sending, event
 * streams, completion or failure reporting, own nick, output printing and server host name.
 */
using System;
using System.Threading;
using IRCUtils;

namespace monochrome.IRCScripts
{
    interface IScriptContext
    {
        CancellationToken GetAborter();
        void Command(IRCCommand cmd);
        void CommandFloodable(IRCCommand cmd);
        EventStream MakeEventStream();
        void Done();
        void DoneQuiet();
        void Failure(Exception e);
        string GetOwnNick();
        void PrintOutput(string message);
        string ServerHostName();
    }
}
