/*
 * Wraps one IRC server connection. WorkerProc opens the socket and logs in, then sends the items
 * of a shared command queue while a read loop turns each incoming line into an IRCEvent. User
 * input goes through runContextCommand and runCommand, which turn slash commands into IRCCommand
 * objects queued by addCommand; floodable commands first pass through a per-instance flood queue.
 * Incoming events go through processReceivedEvent, which sets CurEvent, applies ignore lists,
 * feeds script event streams and updates channel records and windows. Per-connection state lives
 * in m_instanceData, which is replaced on each disconnect so loops holding the old instance stop,
 * while a static list of connections shares the away state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using monochrome.IRCScripts;
using IRCUtils;

namespace monochrome
{
    // Wrapper around an IRC connection
    public class ServerConnection: IDisposable
    {
        // Server window
        private IMessageWindow m_serverWindow;

        // We call stuff here once in a while
        private IServerConnectionDelegate m_delegate;

        /// <summary>
        /// DCC sends registered through DCCSendAdd and DCCSendRemove; DCCResumeRequested searches
        /// this list to match an incoming RESUME by nick, file name and port.
        /// </summary>
        private LinkedList <DCCSend> m_activeDCCSends;
        /// <summary>
        /// DCC receives registered through DCCReceiveAdd and DCCReceiveRemove; DCCTryInitiateResume
        /// and DCCResumeAccepted search it for a transfer matching an incoming offer or ACCEPT.
        /// </summary>
        private LinkedList <DCCReceive> m_activeDCCReceives;

        /// <summary>
        /// Every constructed connection, added first thing in the constructor and removed in
        /// Dispose; the static away setters, QuitAll and EchoAllServers walk this list.
        /// </summary>
        private static LinkedList <ServerConnection> g_connections =
            new LinkedList <ServerConnection> ();

        // Command queue
        private LinkedList <object> commandQueue;

        // number of items in commandQueue
        private SemaphoreSlim commandQueueReady;

        // Other windows by name (nick!userhost for queries)
        private Dictionary <string, IMessageWindow> IRCWindows;

        // Event streams receiving all incoming events
        private LinkedList <EventStream> eventStreams;

        // List of helper tasks running
        private LinkedList <ScriptContextImpl> scriptsRunning;

        // Channels dropped on disconnect, rejoined by the startup script
        private IRCObjectList m_droppedChannels;

        // Server-reported own nick (read-only; changed only by events)
        private string m_ownNick;

        // Full name set (read-only)
        private string m_fullName;

        // Server params (read-only)
        private ServerParams serverParams;

        // Requested quit message when closing/aborting
        private String m_requestedQuitMessage;

        // Nicks valid so far
        private List <string> nameList;

        // Abort main loop on closing/exiting
        private CancellationTokenSource m_abortHandler;
        /// <summary>
        /// Non-null only while a connection is established, which is what the Connected property
        /// reports; ClearConnectedState cancels and disposes it, and that cancellation ends
        /// AwayCheckLoop.
        /// </summary>
        private CancellationTokenSource m_connectionAbortHandler;

        // Spam filter
        AwayMessageFilter m_awayFilter;

        // Name of the network defined by user
        string m_netName;

        // Network instance data
        ServerConnectionInstanceData m_instanceData;

        // This is not set in a mutlithreaded environment, only written to in the GUI thread 
        // (via the synchronization context)
        IRCEvent CurEvent;

        /// <summary>
        /// Rebuilt from the preferences in OnPreferencesChanged, which the constructor calls, and
        /// read by TryAlias, which also checks for null.
        /// </summary>
        AliasList m_aliases = null;
        /// <summary>
        /// Shared by all connections; SetAwayWithMessage stores null for an empty message, and
        /// AwayMessage substitutes a default when this holds null or "".
        /// </summary>
        static String g_awayMessage = "";
        /// <summary>
        /// Shared away flag; changing it through IsAway makes every connection in g_connections
        /// send its AWAY state.
        /// </summary>
        static bool g_isAway = false;
        /// <summary>
        /// Upper-case message types, such as "JOIN" or "QUIT", whose status lines
        /// ShowStatusMessages suppresses; copied from preferences in OnPreferencesChanged.
        /// </summary>
        SortedSet <string> m_hideMessages;
        /// <summary>
        /// When set, allowInput refuses input to a target that is neither a channel name nor a nick
        /// listed in any channel record.
        /// </summary>
        bool m_outMsgSecurity;
        /// <summary>
        /// Set when the host name ends in ".debug"; addCommand then skips flood control so
        /// simulated commands reach DebugInputParser at once.
        /// </summary>
        bool m_debug;

        // Channel status records indexed by name (upper)
        Dictionary <string, ChannelStatus> m_channelStatus =
            new Dictionary <string, ChannelStatus> (Nicks.Comparer);

        /// <summary>
        /// The completion source holds only a weak reference, so an open completion object does not
        /// keep this connection alive after it is disposed.
        /// </summary>
        public IAutoCompleteSource AutoComplete (string context)
        {
            return new AutoCompleteSource
            {
                m_connection = new WeakReference <ServerConnection> (this),
                m_context = context
            };
        }

        /// <summary>
        /// Maps an empty message to null, which means "back". For example, "/AWAY lunch" while not
        /// away stores "lunch" and sets IsAway, which sends AWAY :lunch on every connection;
        /// "/AWAY" alone stores null and clears IsAway, which sends a bare AWAY.
        /// </summary>
        static void SetAwayWithMessage (string message)
        {
            if (message == "")
                message = null;

            // Nothing is sent when the same message is given again, because only a change reaches
            // the code below.
            if (g_awayMessage != message)
            {
                g_awayMessage = message;

                // A new reason while away leaves IsAway unchanged: send it here
                if (g_isAway && message != null)
                    foreach (var conn in g_connections)
                        conn.applyAway ();

                // Runs after the reason is stored, so the AWAY lines that the IsAway setter
                // triggers read the new message through AwayMessage.
                IsAway = message != null;
            }
        }

        /// <summary>
        /// The setter acts only on a real change; repeated assignments of the same value send
        /// nothing to the servers.
        /// </summary>
        static public bool IsAway
        {
            get
            {
                return g_isAway;
            }

            set
            {
                if (value != g_isAway)
                {
                    // Assigned before the loop because applyAwayEx reads g_isAway to decide
                    // between a bare AWAY and AWAY with a reason.
                    g_isAway = value;

                    foreach (var conn in g_connections)
                        conn.applyAway ();
                }
            }
        }

        /// <summary>
        /// Treats null and "" alike; both count as no usable away reason.
        /// </summary>
        static bool isValidAwayMsg (String msg)
        {
            return (msg != null && msg != "");
        }

        /// <summary>
        /// Fallback chain: the stored shared message, then the preferences default, then ".". The
        /// result is never null or empty, so AWAY sent with it always has a reason, which keeps it
        /// from reading as a return from away.
        /// </summary>
        String AwayMessage
        {
            get
            {
                String result = g_awayMessage;

                if (!isValidAwayMsg (result))
                {
                    result = Prefs.defaultAwayMessage ();

                    if (!isValidAwayMsg (result))
                        result = ".";
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the preferences default away reason, or "." when that is empty, for a true
        /// state, and null for false; the stored shared message plays no part here.
        /// </summary>
        String queryAwayMessage (bool state)
        {
            if (state)
            {
                String result = Prefs.defaultAwayMessage ();

                if (result == null || result == "")
                    return ".";

                return result;
            }

            return null;
        }

        /// <summary>
        /// Registers the connection, builds all containers, applies the current preferences and
        /// then starts either the debug simulator or the network worker. Both are async methods
        /// called without await, so each runs on this thread until its first await and the
        /// constructor then returns.
        /// </summary>
        public ServerConnection (
            IServerConnectionDelegate _delegate,
            IMessageWindow _serverWindow,
            ServerParams _params,
            String netName)
        {
            // Ideally we would initialize members in the order they are declared
            g_connections.AddLast (this);

            m_delegate = _delegate;
            m_serverWindow = _serverWindow;

            serverParams = _params;
            m_netName = netName;

            m_activeDCCSends = new LinkedList <DCCSend> ();
            m_activeDCCReceives = new LinkedList <DCCReceive> ();

            m_instanceData = new ServerConnectionInstanceData ();

            m_droppedChannels = new IRCObjectList ();

            m_awayFilter = new AwayMessageFilter ();

            m_abortHandler = new CancellationTokenSource ();

            // Starts with the first configured nick, cut down by PreprocessNick; the nick list
            // must therefore hold at least one entry. Truncation happens only once the instance
            // data carries a positive NickLen.
            m_ownNick = PreprocessNick (serverParams.nickList [0]);

            // Falls back to "." so the USER line sent in WorkerProc always carries a non-empty
            // real name.
            m_fullName = Prefs.fullName;
            if (m_fullName == null || m_fullName == "")
                m_fullName = ".";

            // Keyed with Nicks.Comparer, the same comparer as m_channelStatus, so window lookups
            // for channels and nicks match under the same equality the event handlers use.
            IRCWindows = new Dictionary <string, IMessageWindow> (Nicks.Comparer);

            commandQueue = new LinkedList <object> ();
            // Starts at zero and is released once per item added to commandQueue, so each
            // successful wait in pollCommand matches one queued item.
            commandQueueReady = new SemaphoreSlim (0);

            scriptsRunning = new LinkedList <ScriptContextImpl> ();

            eventStreams = new LinkedList <EventStream> ();

            // Applied before any output so m_hideMessages and m_aliases exist before the first
            // printContextOutput or TryAlias call.
            OnPreferencesChanged (Prefs);

            printContextOutput (null, "Client initialized.");

            // The whole host name selects the mode: any name ending in ".debug" runs the
            // simulator, and DebugProc compares the full name with "infinite-text.debug" and
            // "100-lines.debug".
            string task = serverParams.hostName;
            if (task.EndsWith (".debug"))
            {
                // Debug mode bypasses the flood controller, see addCommand
                m_debug = true;
                DebugProc (task);
            }
            else
            {
                WorkerProc ();
            }
        }

        /// <summary>
        /// Returns the record for a name, creating and storing one on first use. Because every call
        /// adds an entry for an unknown name, event handlers that call it get a record even for
        /// names seen only in a MODE, TOPIC or list reply.
        /// </summary>
        ChannelStatus ChannelStatus (string channel)
        {
            ChannelStatus status = null;
            if (!m_channelStatus.TryGetValue (channel, out status))
            {
                status = new ChannelStatus (this, channel);
                m_channelStatus.Add (channel, status);
            }
            return status;
        }

        /// <summary>
        /// Reuses a channel window already registered under the name. If a non-channel window holds
        /// that name, only its map entry is dropped, and a new channel window built by the delegate
        /// takes its place.
        /// </summary>
        IChannelWindow OpenChannel (string channel)
        {
            IMessageWindow window = null;
            if (IRCWindows.TryGetValue (channel, out window))
            {
                if (window is IChannelWindow)
                    return (IChannelWindow)window;

                // Removes only the map entry; the displaced window object is not closed here.
                IRCWindows.Remove (channel);
            }

            // The channel record is created or fetched here so the new window and the event
            // handlers share one ChannelStatus for the channel.
            window = m_delegate.NewChannelWindow (channel, this.ChannelStatus (channel));
            IRCWindows.Add (channel, window);
            return (IChannelWindow)window;
        }

        /// <summary>
        /// Opens windows for every auto-join channel ahead of time, so JOIN events find an existing
        /// window instead of creating one in UserJoined.
        /// </summary>
        public void PreopenChannels ()
        {
            foreach (ChannelJoinEntry entry in serverParams.autoJoinChannelsList)
                OpenChannel (entry.Name);
        }

        // Small utility function that provides string source for tab completion
        // Absolutely NOT THREAD SAFE
        public LinkedList <String> GetACStrings ()
        {
            return GetACStringsFor ("");
        }

        /// <summary>
        /// Builds the completion order: channel members other than ourselves, most recently active
        /// first, then our own nick, then the context name, then every window name except the
        /// context. For example, in #a with bob active at 10:05 and carol at 10:01 and windows #a
        /// and dave, the result is bob, carol, own nick, #a, dave.
        /// </summary>
        public LinkedList <String> GetACStringsFor (string ChannelOrUserName)
        {
            LinkedList <string> result = new LinkedList <String> ();

            if (ChannelOrUserName != null && ChannelOrUserName != "")
            {
                ChannelStatus status;

                // Lookup fails for query names and for channels without a record; the list then
                // holds only our nick, the context name and the window names.
                if (m_channelStatus.TryGetValue (ChannelOrUserName, out status))
                {
                    List <KeyValuePair <string, DateTime>> userNicks =
                        new List <KeyValuePair <string, DateTime>> ();

                    foreach (string nick in status.UserNicks)
                    {
                        // Don't include our own nick
                        if (!Nicks.Equals (nick, ownNick))
                            userNicks.Add (new KeyValuePair <string, DateTime>
                                (nick, status.LastActivityOfNick (nick)));
                    }

                    // The negated comparison sorts by descending activity time, so the nick that
                    // spoke last comes first.
                    userNicks.Sort ((x,y) => - x.Value.CompareTo (y.Value));

                    foreach (var nickTime in userNicks)
                        result.AddLast (nickTime.Key);
                }
            }

            // Always add own nick
            result.AddLast (ownNick);

            // Then nicks from global list, discounting ChannelOrUserName if given
            LinkedList <string> otherItems = new LinkedList <string> ();

            // Collects every window name, channels and queries alike, into a separate list so the
            // context name can be placed ahead of them.
            grabAutoCompleteGlobals (otherItems);

            if (ChannelOrUserName != null && ChannelOrUserName != "")
                result.AddLast (ChannelOrUserName);

            // A nick that is both a channel member and the name of a query window appears twice,
            // once from each source.
            foreach (string item in otherItems)
                if (item != ChannelOrUserName)
                    result.AddLast (item);

            return result;
        }

        /// <summary>
        /// Returns the CHANTYPES string learned from the server's 005 reply.
        /// </summary>
        public String GetACChanTypes ()
        {
            return ChanTypes;
        }

        /// <summary>
        /// Rebuilds the alias list and copies the hidden message types and the outgoing message
        /// security flag; the constructor calls this too, so the fields are set before any command
        /// runs.
        /// </summary>
        public void OnPreferencesChanged (PreferencesData newData)
        {
            // Called from GUI thread only
            m_aliases = new AliasList (newData.aliases);
            m_hideMessages = newData.hideMessageTypeList;
            m_outMsgSecurity = newData.outgoingMsgSecurity;
        }

        /// <summary>
        /// Returns only the window names, without channel members or our own nick.
        /// </summary>
        LinkedList <String> GrabACData ()
        {
            LinkedList <String> result = new LinkedList <String> ();
            grabAutoCompleteGlobals (result);
            return result;
        }

        // Called from any thread
        public void grabAutoCompleteGlobals (LinkedList <String> output)
        {
            // Window names are the keys of IRCWindows, so this yields channel names and query nick
            // names in dictionary order.
            foreach (string nick in IRCWindows.Keys)
                output.AddLast (nick);
        }

        // Called from any thread
        public bool isUserVisible (string nick)
        {
            // A nick counts as visible if any channel record reports it through HaveNick, whether
            // or not we are still on that channel.
            foreach (ChannelStatus status in m_channelStatus.Values)
                if (status.HaveNick (nick))
                    return true;

            return false;
        }

        // Apply away state to our connection (synchronized via cmd queue)
        void applyAwayEx (bool isStartup)
        {
            // Does nothing until the server login is detected. OnLoggedIn calls this with
            // isStartup true, so an away state set while disconnected is sent right after login,
            // while a user who is not away gets no redundant bare AWAY.
            if (InstanceData.LoggedIn)
            {
                if (!g_isAway)
                {
                    // Don't reset at startup, if the user isn't away
                    if (!isStartup)
                        addCommand (new IRCCommand ("AWAY"));
                }
                else
                    // AwayMessage ensures a non-null, non-empty message
                    addCommand (new IRCCommand ("AWAY", AwayMessage));
            }
        }

        /// <summary>
        /// Used by the static away setters for each connection; a bare AWAY is sent when the shared
        /// flag is false.
        /// </summary>
        public void applyAway ()
        {
            // non-startup away handling
            applyAwayEx (false);
        }

        /// <summary>
        /// Sends PART through runContextCommand only for a channel window whose record says we are
        /// still on the channel, then drops the map entry, so later output for that name goes to
        /// the server window with a context prefix.
        /// </summary>
        public void WindowClosed (string context, IMessageWindow window)
        {
            ChannelStatus status;

            if (window is IChannelWindow &&
                m_channelStatus.TryGetValue (context, out status) &&
                status.IsOn)
            {
                // part if we are still on channel
                runContextCommand (context, "/PART", window);
            }

            // remove reference
            IRCWindows.Remove (context);
        }

        // Simulate result of a Command i.e. simulate receiving input from server
        void bounceCommand (IRCCommand command)
        {
            // RULE: FALSE POSITIVES ARE A NO-NO
            // PLACING THIS COMMENT HERE BECAUSE A LOT OF FP'S HAVE HAPPENED AFTER CODE CHANGES RELATED
            // TO THIS FUNCTION. FP's AFFECT THE USER'S EXPERIENCE
            IRCEvent simEvent = IRCEvent.BounceCommand (ownNick, command);

            // IRCEvent.BounceCommand builds the event the server would send back for our own
            // command, or null when there is nothing to show. Feeding it through the normal event
            // path makes our own messages appear locally, and handlers check CurEvent.Bounced to
            // skip highlights and most CTCP processing for such echoes.
            if (simEvent != null)
                processReceivedEvent (simEvent);
        }

        /// <summary>
        /// Drains the current instance's flood queue every 100 ms while FloodControl allows
        /// sending. It is async void and started without await only when a command goes into an
        /// empty flood queue. It returns when the queue is empty, when the connection is closing,
        /// or when a disconnect has replaced m_instanceData, so the old instance's queue is
        /// abandoned.
        /// </summary>
        async void floodTimerLoop ()
        {
            var instance = m_instanceData;
            var abort = m_abortHandler.Token;

            while (!abort.IsCancellationRequested)
            {
                // Wait until flood control may have cleared the send queue
                try
                {
                    // A cancelled delay throws, and the catch turns the cancellation into a plain
                    // exit from the loop.
                    await Task.Delay (100, abort);
                }
                catch
                {
                    break;
                }

                if (m_abortHandler.IsCancellationRequested)
                    return;
                // Stops once onDisconnected has installed new instance data, so commands queued
                // for the old connection are never sent on the new one.
                if (instance != m_instanceData)
                    return;

                // Reads the head without removing it and removes it only after the send is
                // accepted, so a refused command stays first and queue order is kept.
                while (instance.FloodQueue.Count > 0)
                {
                    // Try to flush the queue as long as we are allowed to send
                    if (!tryAddFloodControlledCommand (instance.FloodQueue.First.Value))
                        break;  // no more, try again shortly

                    instance.FloodQueue.RemoveFirst ();
                }

                // Returns once everything is sent; the next command that finds the queue empty
                // starts a new loop.
                if (instance.FloodQueue.Count == 0)
                    return;
            }
        }

        // Add command to top of queue - DO NOT CALL THIS MULTIPLE TIMES
        // IN THE SAME EXECUTION BRANCH
        void addCommandImmediate (object command)
        {
            // Bounce the command
            if (command is IRCCommand)
            {
                // The local echo is processed on the caller's thread before the command is even
                // queued, so it appears before the line reaches the network.
                bounceCommand ((IRCCommand)command);
            }

            // Main thread
            commandQueue.AddLast (command);
            // Released after the item is added, so a woken pollCommand finds the item already in
            // the list.
            commandQueueReady.Release ();
        }

        // Add flood-controlled command to top of queue - DO NOT CALL THIS MULTIPLE TIMES
        // IN THE SAME EXECUTION BRANCH
        bool tryAddFloodControlledCommand (IRCCommand command)
        {
            // RequestSend returns true when the flood controller allows one more line now; a false
            // answer leaves the caller to queue or retry.
            if (InstanceData.FloodControl.RequestSend ())
            {
                addCommandImmediate (command);
                return true;
            }
            else
            {
                return false;
            }
        }

        // Add flood-controlled command to top of queue - DO NOT CALL THIS MULTIPLE TIMES
        // IN THE SAME EXECUTION BRANCH
        void addFloodControlledCommand_mainThreadOnly (IRCCommand command)
        {
            // The empty check keeps order: if earlier commands are still waiting, a new one goes
            // behind them even when the controller would allow a send. For example, with A waiting
            // and B typed, B is queued after A instead of going out first.
            bool wasEmpty = InstanceData.FloodQueue.Count == 0;

            // Only a command that finds the queue empty may try to bypass it; after a refused send
            // it is queued and the timer loop below is started.
            if (wasEmpty && tryAddFloodControlledCommand (command))
            {
                // The command was queued immediately
                return;
            }

            // Main thread
            InstanceData.FloodQueue.AddLast (command);

            // Loop to handle throttling: cannot send all queued commands immediately,
            // but send them as soon as it is possible
            if (wasEmpty)
                floodTimerLoop ();
        }

        // Inject a "fake" reconnect request
        public void addReconnectRequest (TimeSpan delay)
        {
            // The request travels through the same command queue, so it takes effect only after
            // the commands queued before it; WorkerProc turns it into a ReconnectException.
            addCommand (new ReconnectRequest (delay));
        }

        // Add command to bottom of queue
        // If the object is an IRCCommand, some actions may be performed on it before
        // it goes to the network thread
        public void addCommand (object command)
        {
            // Floodable IRCCommands are routed through InMainThread into the flood path unless in
            // debug mode; InMainThread drops them while closing. Raw strings, non-floodable
            // commands and ReconnectRequests go straight into the command queue.
            if (command is IRCCommand)
            {
                IRCCommand _command = (IRCCommand)command;
                if (_command.Floodable && !m_debug)
                {
                    InMainThread (() => addFloodControlledCommand_mainThreadOnly (_command));
                    return;
                }
            }

            // not floodable or debug
            addCommandImmediate (command);
        }

        // Combine modes into (for example):
        // +ooooo-ooovv <nick1> <nick2> <nick3> ..
        // This takes a collection of strings, where each one is just "[+-]mode nick"
        public String MergeModes (IEnumerable <String> modes)
        {
            // Groups consecutive entries with the same sign under one sign character. For example
            // "+o a", "+o b", "-v c", "+o d" give "+oo-v+o a b c d". Each entry must be a
            // two-character mode with an optional single argument; anything else throws
            // ArgumentException, and a mode without an argument adds only its letter.
            String modePart = "";
            String nickPart = "";

            bool adding = false, addingValid = false;

            foreach (string modeSpec in modes)
            {
                // Splitting on spaces with empty entries removed tolerates repeated spaces between
                // the mode and its argument.
                String [] components = modeSpec.Split (
                    new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (components.Length != 1 && components.Length != 2)
                    throw new ArgumentException ();

                String mode = components [0];
                if (mode.Length != 2)
                    throw new ArgumentException ();

                bool newAdding = false;

                switch (mode [0])
                {
                    case '+': newAdding = true; break;
                    case '-': newAdding = false; break;
                    default:
                        throw new ArgumentException ();
                }

                // A sign is written for the first entry and again only when it flips, which yields
                // the compact "+ooo-vv" form.
                if (!addingValid || newAdding != adding)
                {
                    adding = newAdding;
                    addingValid = true;
                    modePart += (newAdding ? '+' : '-');
                }

                modePart += mode [1];

                if (components.Length >= 2)
                    nickPart += " " + components [1];
            }

            return modePart + nickPart;
        }

        /// <summary>
        /// Resolves the window for the context first; if the context has no open window and is not
        /// null, nothing is sent at all.
        /// </summary>
        public void addModeCommands (string context, IEnumerable<String> modes)
        {
            // a list of +-mode, prefixed by "/MODE #channel ", to be executed on the server
            IMessageWindow window;

            if (printContextOutput_ResolveWindow (context, out window))
            {
                addModeCommands (context, modes, window);
            }
        }

        /// <summary>
        /// Sends the modes in batches of InstanceData.Modes, the per-command limit from the
        /// server's MODES parameter. With Modes = 3 and five op entries, this sends "/MODE #c +ooo
        /// a b c" and then "/MODE #c +oo d e". An exception prints its message in the window, and
        /// batches already sent stay sent.
        /// </summary>
        public void addModeCommands (string context, IEnumerable<String> modes, IMessageWindow contextWindow)
        {
            try
            {
                LinkedList <string> pendingModes = new LinkedList <string> ();

                foreach (string mode in modes)
                {
                    pendingModes.AddLast (mode);

                    // The batch is flushed once it reaches the limit, so no MODE line carries more
                    // changes than the server announced.
                    if (pendingModes.Count >= InstanceData.Modes)
                    {
                        runCommand ("/MODE " + context + " "
                            + MergeModes (pendingModes), contextWindow);

                        pendingModes.Clear ();
                    }
                }

                // Sends the remainder left after the last full batch, if any.
                if (pendingModes.Count > 0)
                {
                    runCommand ("/MODE " + context + " " + 
                        MergeModes (pendingModes), contextWindow);
                }
            }
            catch (Exception excp)
            {
                printOutputHere (contextWindow, excp.Message);
            }
        }

        /// <summary>
        /// Wraps the plain text as a simple TextLine and prints it with the timestamp and
        /// preferences applied.
        /// </summary>
        void printOutputHere (IMessageWindow context, String message)
        {
            printOutputHere (context, TextLine.Simple (message));
        }

        /// <summary>
        /// Writes one line straight into a window: prefixes a gray timestamp, strips colors or
        /// formatting per preferences and adds highlight styling. Unlike printContextOutput it does
        /// not log, filter or report activity.
        /// </summary>
        void printOutputHere (IMessageWindow context, TextLine message, bool isHighlight = false)
        {
            String timestamp;
            try
            {
                // An invalid timestamp format in preferences makes ToString throw, and the catch
                // substitutes a fixed marker instead of losing the line.
                timestamp = DateTime.Now.ToString (PreferencesManager.Current.timestampFormat);
            }
            catch
            {
                timestamp = "[timestamp error]";
            }

            TextLine	stampedLine = TextLine.Simple (timestamp, TextStyle.Gray) + " " + message;

            PreferencesData prefs = PreferencesManager.Current;
            if (!prefs.displayColors)
                stampedLine = stampedLine.StripCustomColors ();
            if (!prefs.displayFormatting)
                stampedLine = stampedLine.StripCustomFormatting ();

            if (isHighlight)
                stampedLine = stampedLine.AddHighlight ();

            context.PrintOutputV2 (stampedLine);
        }

        /// <summary>
        /// The "O:" prefix plus UTC ticks lets the PING reply handler compute the round trip and
        /// print only pings this client started. For example, a reply carrying "O:1000" handled at
        /// tick 5000 shows a 4000-tick (0.4 ms) difference.
        /// </summary>
        public string GetPingParam ()
        {
            return "O:" + DateTime.UtcNow.Ticks.ToString ();
        }

        public void runPING (String target)
        {
            runCTCP (target, "PING", GetPingParam ());
        }

        /// <summary>
        /// Builds "COMMAND data", or just "COMMAND" when data is empty, and sends it wrapped by
        /// CTCP.Enclose inside a PRIVMSG. The data argument must not be null, since its Length is
        /// read.
        /// </summary>
        public void runCTCP (String target, String command, String data)
        {
            String text = command;
            if (data.Length > 0)
                text += " " + data;

            addCommand (new IRCCommand ("PRIVMSG", new String [] { target, CTCP.Enclose (text) }));
        }

        /// <summary>
        /// Counts bytes in the server's text encoding, since line limits apply to encoded bytes
        /// rather than characters.
        /// </summary>
        private int outgoingStringBytes (string s)
        {
            return serverParams.textEncoding.GetByteCount (s);
        }

        /// <summary>
        /// Builds the message for the context through Commands.Message and queues it, so flood
        /// control applies when the command is floodable.
        /// </summary>
        private void sendContextInputLine (String context, string input)
        {
            addCommand (Commands.Message (context, input));
        }

        /// <summary>
        /// Returns the character index where the encoded prefix fits the byte limit, or -1 when
        /// TextUtils.FindTruncationPoint fails. The minimum of 1 makes the split loop consume at
        /// least one character even when a single character exceeds the limit.
        /// </summary>
        int findSplitMarker (string line, int limit)
        {
            int splitMark;
            
            if (!TextUtils.FindTruncationPoint (serverParams.textEncoding, line, limit, out splitMark))
                return -1;

            return Math.Max (splitMark, 1);
        }

        /// <summary>
        /// Moves the split back to just after the last whitespace before it, so words stay whole
        /// and the space ends the earlier chunk. For "hello world foo" with split 13, the scan
        /// stops at the space at index 11 and returns 12, giving "hello world " and "foo".
        /// </summary>
        static int adjustWordSplitMark (string line, int split)
        {
            int wordStart = split - 1;

            while (true)
            {
                // The scan stops before index 0, so a line with no earlier whitespace keeps the
                // hard split and a chunk is never cut down to nothing.
                if (wordStart <= 0)
                    return split;    // Don't bother about it

                if (Char.IsWhiteSpace (line [wordStart]))
                    return wordStart + 1;

                wordStart--;
            }
        }

        /// <summary>
        /// Splits a line into chunks that each fit the byte limit; a limit of zero or less disables
        /// splitting. For instance, with a limit of 10 bytes, "aaaa bbbb cccc" becomes "aaaa bbbb "
        /// and "cccc".
        /// </summary>
        private IEnumerable <string> handleLineSplit (string line, int limit)
        {
            LinkedList <String> result = new LinkedList <string> ();

            if (limit > 0 && outgoingStringBytes (line) > limit)
            {
                // The line is too long.
                // Two approaches:
                // a) Pretrunace the string
                // b) Run it through an encoder with a buffer, read until buffer is full (potentially complex)

                // We'll implement the less complex solution for now, could be improved
                while (line.Length > 0)
                {
                    int split = findSplitMarker (line, limit);

                    // If no truncation point can be found, the rest of the line is sent as one
                    // chunk rather than looping forever.
                    if (split <= 0)
                    {
                        // conversion didn't work? WTH?
                        result.AddLast (line);
                        break;
                    }

                    // Try to break the line cleanly
                    split = adjustWordSplitMark (line, split);
                    // The chunk keeps its trailing whitespace, and the remainder starts at the
                    // next word.
                    result.AddLast (line.Substring (0, split));
                    line = line.Substring (split);
                }
            }
            else
                result.AddLast (line);

            // Always holds at least one element for non-empty input; an unsplit line comes back as
            // a single entry.
            return result;
        }

        private void sendContextInput (String context, string input)
        {
            // Reports user activity to the delegate before sending, regardless of how many lines
            // result.
            m_delegate.OnActivity ();

            // Sanitize \r and \n
            String[] lines = input.Split (
                new Char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Split line down if too long
            int splitLines = Prefs.splitLines;

            // Each line is split to the byte limit set in preferences and every chunk goes out as
            // its own message.
            foreach (String line in lines)
                foreach (String chunk in handleLineSplit (line, splitLines))
                    sendContextInputLine (context, chunk);
        }

        /// <summary>
        /// Asks the alias list to evaluate the input. A string result is run through runCommand,
        /// which does no alias lookup, so aliases do not expand recursively; an IRCCommand result
        /// is queued directly. It returns false when there is no list, no match or another result
        /// type, and the caller then handles the input itself.
        /// </summary>
        bool TryAlias (string context, String command, IMessageWindow contextWindow)
        {
            // Try to resolve alias
            if (m_aliases != null)
            {
                object resolveResult = m_aliases.EvalAlias (command, context);

                if (resolveResult != null)
                {
                    if (resolveResult is String)
                    {
                        Debug.WriteLine ("Alias evaluated to: " + resolveResult);
                        runCommand ((String)resolveResult, contextWindow);
                        return true;
                    }
                    else if (resolveResult is IRCCommand)
                    {
                        addCommand (resolveResult);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Blocks input only when message security is on, the context is not a channel name, and no
        /// channel record lists the nick; the refusal is printed in the window.
        /// </summary>
        public bool allowInput (string context, IMessageWindow contextWindow)
        {
            if (m_outMsgSecurity && !InstanceData.IsChannelName (context) && !isUserVisible (context))
            {
                contextWindow.PrintOutputV2 (TextLine.Simple ("User is currently offline!"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Aliases take precedence; only input that no alias handles reaches the built-in context
        /// commands.
        /// </summary>
        public void runContextCommandAliasable (string context, String command, IMessageWindow contextWindow)
        {
            if (!TryAlias (context, command, contextWindow))
                runContextCommand (context, command, contextWindow);
        }

        /// <summary>
        /// Handles window input. Plain text is sent to the context, and slash commands that target
        /// a channel or nick get the window's context filled in before runCommand handles them. Any
        /// exception is printed in the window instead of propagating.
        /// </summary>
        public void runContextCommand (String context, String command, IMessageWindow contextWindow)
        {
            try
            {
                if (command.Length > 0)
                {
                    if (command [0] == '/')
                    {
                        int ix = 0;
                        // ScanWord measures the first word and ScanSpace the spaces after it, so
                        // "/kick bob spam" gives action "/KICK" and param "bob spam".
                        ix += Misc.ScanWord (command, ix);
                        String action = command.Substring (0, ix).ToUpperInvariant ();
                        ix += Misc.ScanSpace (command, ix);
                        String param = command.Substring (ix);

                        if (action == "/ME")
                        {
                            // /ME sends a CTCP ACTION to the context; the bounce in
                            // addCommandImmediate then shows it locally through handleAction.
                            runCTCP (context, "ACTION", param);
                        }
                        else if (action == "/REMOVE" || action == "/TOPIC" || action == "/KICK" || action == "/PART" ||
                            action == "/MODE" || action == "/OP" || action == "/DEOP" || action == "/VOICE" || action == "/DEVOICE")
                        {
                            // Want to make target channel / target nick optional
                            if (param.Length > 0 && IsKnownChanType (param [0]))
                            {
                                // Target already specified
                                runCommand (command, contextWindow);
                            }
                            else
                            {
                                // The target was omitted, so the window's context is inserted. In
                                // #chan, "/kick bob" becomes "/KICK #chan bob", while "/topic
                                // #other text" passes through unchanged because '#' is one of the
                                // server's CHANTYPES.
                                runCommand (action + " " + context + " " + param, contextWindow);
                            }
                        }
                        else if (action == "/RKICK")
                        {
                            // Kicks every listed nick from the context with one fixed reason, one
                            // KICK per nick.
                            String [] kickees =
                                param.Split (new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                            foreach (String kickee in kickees)
                            {
                                runCommand (
                                    "/KICK " + context + " " + kickee +
                                        " ROUNDHOUSE KICK", contextWindow);
                            }
                        }
                        else if (action == "/BAN")
                        {
                            // Re-enters this method so the /MODE branch above inserts the channel:
                            // "/ban bob!*@*" in #c becomes "/MODE #c +b bob!*@*".
                            runContextCommand (context, "/MODE +b " + param, contextWindow);
                        }
                        else if (action == "/UNBAN")
                        {
                            // Same route as /BAN with the sign reversed.
                            runContextCommand (context, "/MODE -b " + param, contextWindow);
                        }
                        else if (action == "/" ) {
                            // A lone "/" sends the rest as a literal message, which lets the user
                            // send text starting with a slash: "/ /help" sends "/help".
                            if(0 < param.Length)
                                addCommand(Commands.Message(context, param));
                        }
                        else if (action == "/LGBT")
                        {
                            // The recolored text goes through sendContextInput, so line breaks are
                            // stripped and long lines split as for normal input.
                            sendContextInput (context, TextUtils.Rainbow (param));
                        }
                        else
                        {
                            // For anything unknown, "/" shouldn't be prepended to a channel
                            // Reasoning: / sequences are unlikely at the beginning (people
                            // would most often mean filenames or commands)
                            runCommand (command, contextWindow);
                        }
                    }
                    else
                        sendContextInput (context, command);
                }
            }
            catch (Exception excp)
            {
                // Errors from any branch, including runCommand and sendContextInput, are printed
                // in the window instead of propagating.
                printOutputHere (contextWindow, excp.Message);
            }
        }

        public bool contextWindowPresent (String context)
        {
            // Checks only for a registered window name, whatever the window type.
            return IRCWindows.ContainsKey (context);
        }

        public void printContextOutput (string context, String message)
        {
            // Wraps the text as a simple TextLine and uses the normal-level output path, which
            // logs and reports activity.
            printContextOutput (context, TextLine.Simple (message));
        }

        public void openQuery (string user, bool activate)
        {
            // No new windows are created once shutdown has begun.
            if (IsClosing)
                return;

            IMessageWindow window;
            // Reuses any window already registered under the name, channel windows included; only
            // unknown names get a new query window.
            if (!IRCWindows.TryGetValue (user, out window))
            {
                window = m_delegate.NewQueryWindow (user);
                IRCWindows.Add (user, window);
            }

            // Incoming messages call this with activate false, so a new query never steals focus.
            if (activate)
                window.SwitchTo ();
        }

        /// <summary>
        /// Strips a leading "/" and splits the parameters on spaces into at most maxArgs parts, the
        /// last keeping its inner spaces. With maxArgs 2, "/TOPIC" and "#c new topic here" give
        /// TOPIC ["#c", "new topic here"].
        /// </summary>
        void runStandardCommand (String command, String parameters, int maxArgs)
        {
            if (command.Length > 0)
            {
                if (command [0] == '/')
                    command = command.Substring (1);

                String [] splitOne = parameters.Split (new Char [] { ' ' }, maxArgs, StringSplitOptions.RemoveEmptyEntries);
                addCommand (new IRCCommand (command, splitOne));
            }
        }

        void runStandardCommand (String command, String parameters)
        {
            // Int32.MaxValue lets every space-separated word become its own parameter.
            runStandardCommand (command, parameters, Int32.MaxValue);
        }

        /// <summary>
        /// Same parsing as runStandardCommand, but the command skips flood control and goes
        /// straight to the command queue.
        /// </summary>
        void runStandardCommandImmediate (String command, String parameters, int maxArgs)
        {
            if (command.Length > 0)
            {
                if (command [0] == '/')
                    command = command.Substring (1);

                String [] splitOne = parameters.Split (new Char [] { ' ' }, maxArgs, StringSplitOptions.RemoveEmptyEntries);
                addCommandImmediate (new IRCCommand (command, splitOne));
            }
        }

        void runStandardCommandImmediate (String command, String parameters)
        {
            // Every word becomes a parameter, as in the unlimited runStandardCommand overload.
            runStandardCommandImmediate (command, parameters, Int32.MaxValue);
        }

        // Called on the main thread
        static string preprocessDCCFilename (string fn)
        {
            // Replace '"' with '_'
            return fn.Replace ('"', '_');
        }

        /// <summary>
        /// Null until a USERHOST reply for our nick lets SetOwnHostName resolve an address; a
        /// disconnect clears it along with the rest of the instance data.
        /// </summary>
        public string DCCIPString
        {
            get
            {
                // This is on the main thread only as of 13 Mar 2013
                return m_instanceData.OwnIPForDCC;
            }
        }

        /// <summary>
        /// Sends a file to each space-separated nick. It needs our own DCC address, then asks the
        /// delegate for a file; the callback builds a DCCDescription per target with port 0 and no
        /// host, and hands each to BeginDCCSend. An exception in the callback is printed in the
        /// window.
        /// </summary>
        public void runSendFile (string targetNicks, IMessageWindow contextWindow)
        {
            string [] targets = targetNicks.Split (new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (targets.Length == 0)
                return;

            // Own IP address is needed for DCC
            if (DCCIPString == null)
            {
                printOutputHere (contextWindow, "Own host name unknown, can't send file at this time.");
                return;
            }

            Action <object, String> handleFileNameResult =
                (pathObj, fileName) => 
            {
                // fileName = null if no file selected
                try
                {
                    DCCMode mode = DCCMode.Send;
                    // Double quotes in the chosen name are replaced with underscores, so the name
                    // carries none when it is sent in the DCC offer.
                    String name = preprocessDCCFilename (fileName);

                    foreach (string target in targets)
                    {
                        DCCDescription description = new DCCDescription (
                            target, name, 0, mode, "");

                        m_delegate.BeginDCCSend (pathObj, description);
                    }
                }
                catch (Exception excp)
                {
                    printOutputHere (contextWindow, "Could not initiate DCC SEND: " + excp.Message);
                }
            };

            // Starts a file dialog, or lets the pipeline terminate
            m_delegate.OpenFileForDCCSend (handleFileNameResult, contextWindow);
        }

        /// <summary>
        /// True only for a non-empty string of digits; "" returns false because no character set
        /// atLeastOne.
        /// </summary>
        static bool IsNumber (string str)
        {
            bool atLeastOne = false;

            foreach (Char c in str)
            {
                if (!Char.IsDigit (c))
                    return false;

                atLeastOne = true;
            }

            return atLeastOne;
        }

        /// <summary>
        /// Parses "/WIN" arguments after upper-casing them. One token is a 1-based window number or
        /// NEXT, PREV or CLOSE; two tokens are MOVE with UP, LEFT, DOWN, RIGHT or a 1-based
        /// position. For example, "/win 3" switches to index 2. Anything else throws
        /// UnknownWINCommand, which runCommand prints.
        /// </summary>
        void runWinCommand (String command, IMessageWindow contextWindow)
        {
            String [] tokens = command.ToUpper().Split (
                new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length == 1)
            {
                if (tokens.Length == 1 && IsNumber (tokens [0]))
                {
                    // WIN #
                    if (!m_delegate.SwitchToWindowIndex (Convert.ToInt32 (tokens [0]) - 1))
                    {
                        // index out of range
                        printOutputHere (contextWindow, "No such window.");
                    }
                }
                else if (tokens [0] == "NEXT")
                {
                    m_delegate.SwitchToWindowDelta (+1);
                }
                else if (tokens [0] == "PREV")
                {
                    m_delegate.SwitchToWindowDelta (-1);
                }
                else if (tokens [0] == "CLOSE")
                {
                    contextWindow.Close ();
                }
                else
                    throw new UnknownWINCommand ();
            }
            else if (tokens.Length == 2)
            {
                if (tokens [0] == "MOVE")
                {
                    String param = tokens [1].ToUpperInvariant ();

                    if (param == "UP" || param == "LEFT")
                    {
                        m_delegate.MoveWindowDelta (contextWindow, -1);
                    }
                    else if (param == "DOWN" || param == "RIGHT")
                    {
                        m_delegate.MoveWindowDelta (contextWindow, +1);
                    }
                    else
                    {
                        // Move to position
                        if (!m_delegate.MoveWindowTo (contextWindow,
                            Convert.ToInt32 (param) - 1))
                        {
                            printOutputHere (contextWindow, "Specified index out of range.");
                        }
                    }
                }
                else
                {
                    throw new UnknownWINCommand ();
                }
            }
            else
                throw new UnknownWINCommand ();
        }

        void PrintOutput (string msg)
        {
            // Writes directly to the server window, without logging or activity reporting.
            printOutputHere (m_serverWindow, msg);
        }

        static string grabBanMask (string nick)
        {
            // Builds a nick-only ban mask, for example "bob" becomes "bob!*@*" after
            // Nicks.Validate.
            return Nicks.Validate (nick) + "!*@*";
        }

        public void beginShowList (string channel, char mode)
        {
            // MODE with a sign and letter but no mask asks the server for the list. The list
            // replies are collected in CurrentBanList and handed to the channel window when the
            // matching end-of-list numeric arrives.
            addCommand (new IRCCommand ("MODE", new string [] {
                channel, "+" + mode }));
        }

        /// <summary>
        /// Handles commands that exist only in channel windows and passes everything else to
        /// runContextCommandAliasable. Errors are printed through printContextOutput, so unlike the
        /// other command paths they are also logged.
        /// </summary>
        public void runChannelCommand (String command, String channelName, IChannelWindow context)
        {
            try
            {
                int ix = 0;
                ix += Misc.ScanWord (command, ix);
                String action = command.Substring (0, ix).ToUpperInvariant ();
                ix += Misc.ScanSpace (command, ix);
                String param = command.Substring (ix);

                if (action == "/KICKBAN")
                {
                    // Splits off the nick and keeps the rest, spaces included, as the kick reason.
                    String [] kickTokens = param.Split (
                            new Char [] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);

                    // An empty /KICKBAN does nothing instead of throwing.
                    if (kickTokens.Length == 0)
                        return;

                    string kickNick = kickTokens [0];

                    string kickCommand = "/KICK " + kickNick;
                    if (kickTokens.Length > 1)
                        kickCommand += " " + kickTokens [1];

                    runContextCommand (channelName, kickCommand, context);
                    // Both steps go through runContextCommand so the channel is inserted:
                    // "/kickban bob flood" in #c runs "/KICK #c bob flood" and then "/MODE #c +b
                    // bob!*@*".
                    runContextCommand (channelName, "/MODE +b " + grabBanMask (kickNick), context);
                }
                else if (action == "/BANLIST")
                {
                    beginShowList (channelName, 'b');
                }
                else if (action == "/EXEMPTIONLIST")
                {
                    beginShowList (channelName, 'e');
                }
                else
                {
                    runContextCommandAliasable (channelName, command, context);
                }
            }
            catch (Exception excp)
            {
                printContextOutput (channelName, excp.Message);
            }
        }

        public void runCommandAliasable (String command, IMessageWindow contextWindow)
        {
            // Passes a null context, so the alias list evaluates without a channel or nick.
            if (!TryAlias (null, command, contextWindow))
                runCommand (command, contextWindow);
        }

        /// <summary>
        /// Closes every connection with the same quit message; one failing close is written to the
        /// debug output and the rest still run.
        /// </summary>
        public static void QuitAll (string arg)
        {
            // Iterate a copy because RequestClose changes g_connections
            foreach (ServerConnection conn in new LinkedList <ServerConnection> (g_connections))
            {
                try
                {
                    conn.RequestClose (arg);
                }
                catch (Exception excp)
                {
                    // just to be sure ... unlikely to happen
                    Debug.WriteLine ("/QUITALL RequestClose failure: " + excp.Message);
                    Debug.WriteLine ("On: " + conn.NetName);
                }
            }
        }

        public void EchoAllServers (string what)
        {
            // Iterates a copy of the connection list and prints the text in each server window.
            foreach (ServerConnection conn in new LinkedList <ServerConnection> (g_connections))
            {
                conn.PrintServerOutput (what);
            }
        }

        /// <summary>
        /// Central dispatcher for slash commands; input arriving here is never alias-expanded. Each
        /// branch builds and queues IRCCommands or acts locally, and every exception, including
        /// "Unknown Command", is printed in the context window.
        /// </summary>
        public void runCommand (String command, IMessageWindow contextWindow)
        {
            try
            {
                if (command.Length > 0)
                {
                    int ix = 0;
                    ix += Misc.ScanWord (command, ix);
                    String action = command.Substring (0, ix).ToUpperInvariant ();
                    ix += Misc.ScanSpace (command, ix);
                    String param = command.Substring (ix);

                    if (action == "/QUIT")
                    {
                        // RequestClose cancels the abort token, and the worker loop then sends
                        // QUIT with this message at its next poll.
                        RequestClose (param);
                    }
                    else if (action == "/ECHOALL")
                    {
                        EchoAllServers (param);
                    }
                    else if (action == "/QUITALL")
                    {
                        QuitAll (param);
                    }
                    else if (action == "/JOIN" || action == "/J")    // alias: /J
                    {
                        // Join, part, nick change, services, ghost, identify and raw commands are
                        // refused while the startup script still runs.
                        if (TestStartupInterrupt (contextWindow))
                        {
                            // Maps channel names to extra actions from the server settings; a
                            // channel without one leaves extraAction null.
                            Dictionary <String, String> invitesHandlers =
                                serverParams.GetInviteHandlers ();

                            foreach (ChannelJoinEntry entry in Commands.SplitChannelJoinList (param))
                            {
                                String extraAction;
                                invitesHandlers.TryGetValue (entry.Name, out extraAction);

                                // Each join runs as its own script; the ScriptContextImpl
                                // constructor registers it in scriptsRunning, so a disconnect
                                // aborts it.
                                new ChannelJoinScript (new ScriptContextImpl (this, null),
                                    entry.Name, entry.Key, extraAction);
                            }
                        }
                    }
                    else if (action == "/PART")
                    {
                        if (TestStartupInterrupt (contextWindow))
                        {
                            // Splits into the channel and an optional message that keeps its
                            // spaces.
                            String [] splitOne = param.Split (
                                new Char [] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);

                            // An empty /PART throws, and the catch prints the exception's message.
                            if (splitOne.Length < 1)
                                throw new InvalidIRCCommand ();

                            // Add default message if unspecified
                            if (splitOne.Length == 1)
                            {
                                // The default part message is added only when preferences define
                                // one; otherwise PART goes out without a reason.
                                String defaultMessage = Prefs.defaultPartMessage ();
                                if (defaultMessage != null)
                                    splitOne = new String [] { splitOne [0], defaultMessage };
                            }

                            addCommand (new IRCCommand ("PART", splitOne));
                        }
                    }
                    else if (action == "/NICK")
                    {
                        if (TestStartupInterrupt (contextWindow))
                            runStandardCommand (action, param, 1);
                    }
                    else if (action == "/KICK")
                    {
                        // Splits into channel, nick and a reason that keeps its spaces.
                        String [] splitKick = param.Split (new Char [] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);

                        if (splitKick.Length < 2)
                            throw new InvalidIRCCommand ();

                        // Add default message if unspecified
                        if (splitKick.Length == 2)
                        {
                            // The default kick message is appended only when no reason was given
                            // and preferences define one.
                            String kickMsg = Prefs.defaultKickMessage ();
                            if (kickMsg != null)
                                splitKick = new String [] { splitKick [0], splitKick [1], kickMsg };
                        }

                        addCommand (new IRCCommand ("KICK", splitKick));
                    }
                    else if (action == "/REMOVE")
                    {
                        // Channel, nick and reason, the last keeping its spaces.
                        runStandardCommand (action, param, 3);
                    }
                    else if (action == "/QUERY")
                    {
                        // Opens and activates a query window for every listed name.
                        String [] targets = param.Split (
                            new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (String target in targets)
                            openQuery (target, true);
                    }
                    else if (action == "/NOTICE" || action == "/^NOTICE")
                    {
                        // The "^" forms, checked at index 1 of the action, go out through
                        // addCommandImmediate and so skip flood control.
                        IRCCommand notice = new IRCCommand ("NOTICE",
                            param.Split (new Char [] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries));

                        if (action [1] == '^')
                            addCommandImmediate (notice);
                        else
                            addCommand (notice);
                    }
                    else if (action == "/MSG" || action == "/^MSG" ||
                        action == "/PRIVMSG" || action == "/^PRIVMSG")
                    {
                        // Privmsg is an alias to /msg
                        String [] split = param.Split (
                            new Char [] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);

                        // Both a target and the text are required; otherwise only a usage line is
                        // printed.
                        if (split.Length != 2)
                        {
                            printOutputHere (contextWindow,
                                "Usage: " + action + " <nickname> <message>");
                        }
                        else
                        {
                            IRCCommand cmd = new IRCCommand ("PRIVMSG", split);

                            // Like /^NOTICE, the "^" variants bypass the flood queue.
                            if (action [1] == '^')
                                addCommandImmediate (cmd);
                            else
                                addCommand (cmd);
                        }
                    }
                    else if (action == "/NICKSERV" || action == "/CHANSERV" ||
                        action == "/MEMOSERV" || action == "/SEENSERV")
                    {
                        if (TestStartupInterrupt (contextWindow))
                        {
                            // Bouncers add PRIVMSGs to the queue. This is highly undesirable
                            // for NickServ, ChanServ, ... since identify/signin operations interfere
                            // with normal, user-issued actions

                            runStandardCommand (action, param);
                        }
                    }
                    else if (action == "/GHOST")
                    {
                        if (TestStartupInterrupt (contextWindow))
                        {
                            String [] tokens = param.Split (
                                new Char [] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);

                            if (tokens.Length < 1)
                            {
                                printOutputHere (contextWindow, "Usage: /GHOST <nick> [<password>]");
                            }
                            else
                            {
                                // The password comes from the second token when given, else from
                                // the configured nick password.
                                String nick = tokens [0];
                                String pass;

                                if (tokens.Length > 1)
                                    pass = tokens [1];
                                else
                                    pass = serverParams.nickPassword;

                                if (pass == "")
                                    printOutputHere (contextWindow, "No password specified.");
                                else
                                    new GhostScript (new ScriptContextImpl (this, "Ghost Script"), nick, pass);
                            }
                        }
                    }
                    else if (action == "/IDENTIFY")
                    {
                        if (TestStartupInterrupt (contextWindow))
                        {
                            // With a count of 1 the whole parameter, spaces included, is kept as
                            // one password token.
                            String [] splitOne = param.Split (
                                new Char [] { ' ' }, 1, StringSplitOptions.RemoveEmptyEntries);

                            String pass;
                            string account = "";

                            // User-specified vs. from Config
                            if (splitOne.Length != 0)
                            {
                                pass = splitOne [0];
                            }
                            else
                            {
                                // Only the configured path supplies an account name; a typed
                                // password always sends the short IDENTIFY form.
                                pass = serverParams.nickPassword;
                                account = serverParams.nickAccount;
                            }

                            if (pass == "")
                            {
                                printOutputHere (contextWindow, "No password specified.");
                            }
                            else
                            {
                                String[] nickTokens;

                                // "IDENTIFY account password" when an account is configured,
                                // otherwise "IDENTIFY password".
                                if (account.Length > 0)
                                    nickTokens = new String[] { "IDENTIFY", account, pass };
                                else
                                    nickTokens = new String[] { "IDENTIFY", pass };

                                addCommand (new IRCCommand ("NICKSERV", nickTokens));
                            }
                        }
                    }
                    else if (action == "/TOPIC")
                    {
                        // Channel and topic text, the topic keeping its spaces.
                        runStandardCommand (action, param, 2);
                    }
                    else if (action == "/MODE")
                    {
                        // Every word is a separate MODE parameter.
                        runStandardCommand (action, param);
                    }
                    else if (action == "/UMODE")
                    {
                        // Rewritten as a MODE on our own nick and dispatched again through this
                        // method.
                        runCommand ("/MODE " + ownNick + " " + param, contextWindow);
                    }
                    else if (action == "/INVITE")
                    {
                        // Nick and channel as two parameters.
                        runStandardCommand (action, param, 2);
                    }
                    else if (action == "/^MODE")
                    {
                        // Same as /MODE but bypassing flood control.
                        runStandardCommandImmediate ("/MODE", param);
                    }
                    else if (action == "/RECONNECT")
                    {
                        // A request with the default 5-second delay. While connected it ends the
                        // session; during the reconnect wait it restarts the countdown with that
                        // delay.
                        addCommand (new ReconnectRequest ());
                    }
                    else if (action == "/RAW")
                    {
                        if (TestStartupInterrupt (contextWindow))
                        {
                            // RFC Raw command
                            addCommand (param);
                        }
                    }
                    else if (action == "/PING")
                    {
                        // Can *almost* use /CTCP to simulate this functionality, but pre-parsing
                        // of parameters is necessary to set action / # send time accurately
                        addCommand (Commands.CTCP (param, "PING", GetPingParam ()));
                    }
                    else if (action == "/AWAY")
                    {
                        // Updates the shared away state on all connections, then tells the
                        // delegate the resulting state.
                        SetAwayWithMessage (param);
                        m_delegate.OnManualAway (IsAway);
                    }
                    else if (action == "/LIST")
                    {
                        // Any parameter after /LIST is dropped.
                        addCommand (new IRCCommand ("LIST"));
                    }
                    else if (action == "/WHO")
                    {
                        // Recording the target means the 352 replies for it are printed; WHO
                        // requests sent by UserJoined or AwayCheckLoop are not recorded and only
                        // update away flags.
                        String chan = Commands.ValidateTarget (param);
                        m_instanceData.ExpectedWhoResponses.Add (chan);
                        runStandardCommand (action, param);
                    }
                    else if (action == "/WHOIS" || action == "/WHOWAS")
                    {
                        String[] split = param.Split (
                            new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        // The command name is the action without its slash, so "WHOIS" or
                        // "WHOWAS".
                        String commandName = action.Substring (1);

                        switch (split.Length)
                        {
                            case 1:
                                // A single nick is sent as both parameters.
                                addCommand (new IRCCommand (commandName, new string[] { split[0], split[0] }));
                                break;

                            case 2:
                                addCommand (new IRCCommand (commandName, new string[] { split[0], split[1] }));
                                break;

                            default:
                                // Zero or more than two words only print the usage line.
                                printOutputHere (contextWindow, "Usage: " + action + " [server] nick");
                                break;
                        }
                    }
                    else if (action == "/CTCP" || action == "/CTCPREPLY")
                    {
                        // Splits into target, CTCP command and an optional parameter that keeps
                        // its spaces.
                        String[] split = param.Split (
                            new Char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);

                        if (split.Length < 2)
                        {
                            printOutputHere (contextWindow, "Usage: /CTCP nick command [parameters]");
                            // Throwing after the usage line makes the catch print the exception's
                            // message as well.
                            throw new InvalidIRCCommand ();
                        }

                        // CTCP command names are upper-cased before sending.
                        String ctcpCommand = split [1].ToUpperInvariant ();
                        String nickOrChannel = split [0];
                        bool isReply = (action == "/CTCPREPLY");

                        if (split.Length < 3)
                        {
                            if (isReply)
                                addCommand (Commands.CTCPReply (nickOrChannel, ctcpCommand));
                            else
                                addCommand (Commands.CTCP (nickOrChannel, ctcpCommand));
                        }
                        else
                        {
                            if (isReply)
                                addCommand (Commands.CTCPReply (nickOrChannel, ctcpCommand, split [2]));
                            else
                                addCommand (Commands.CTCP (nickOrChannel, ctcpCommand, split [2]));
                        }
                    }
                    else if (action == "/SENDFILE")
                    {
                        // File sending prompts through the delegate; see runSendFile.
                        runSendFile (param, contextWindow);
                    }
                    else if (action == "/WIN")
                    {
                        // Window management is local only; nothing is sent to the server.
                        runWinCommand (param, contextWindow);
                    }
                    else if (action == "/ECHO")
                    {
                        // Prints the text in the current window only, without logging.
                        printOutputHere (contextWindow, param);
                    }
                    else if (action == "/CLEAR")
                    {
                        // Clears only the current window's display.
                        contextWindow.Clear ();
                    }
                    else if (action == "/OPER")
                    {
                        // Operator name and password as two parameters.
                        runStandardCommand (action, param, 2);
                    }
                    else if (action == "/STOP")
                    {
                        // Purges only what is still waiting in the flood queue; commands already
                        // moved to the command queue still go out, and floodTimerLoop exits at its
                        // next tick once it sees the empty queue.
                        if (InstanceData.FloodQueue.Count > 0)
                        {
                            InstanceData.FloodQueue.Clear ();
                            printOutputHere (contextWindow, "Flood control: queue purged.");
                        }
                        else
                        {
                            printOutputHere (contextWindow, "Flood control: no queued messages.");
                        }
                    }
                    else if (action == "/OP" || action == "/DEOP" || action == "/VOICE" || action == "/DEVOICE")
                    {
                        // Here the first token must be the channel; runContextCommand has already
                        // inserted it when the user left it out.
                        String[] split = param.Split (new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        if (split.Length < 2)
                        {
                            printOutputHere (contextWindow, "Usage: " + action + " [#channel] user [user ..]");
                        }
                        else
                        {
                            // Parse command and implement

                            char mode;
                            bool adding;

                            if (action == "/OP")
                            {
                                mode = 'o';
                                adding = true;
                            }
                            else if (action == "/DEOP")
                            {
                                mode = 'o';
                                adding = false;
                            }
                            else if (action == "/VOICE")
                            {
                                mode = 'v';
                                adding = true;
                            }
                            else if (action == "/DEVOICE")
                            {
                                mode = 'v';
                                adding = false;
                            }
                            else
                            {
                                throw new System.ArgumentException ();
                            }

                            string context = split [0];
                            // Builds "+o", "-o", "+v" or "-v"; "/op #c bob carol" yields "+o bob"
                            // and "+o carol", which addModeCommands merges into "MODE #c +oo bob
                            // carol".
                            string pfixed = (adding ? "+" : "-") + mode;    // "[+-]m"

                            // indices above 0 contain nicks / params
                            LinkedList <String> nicks = new LinkedList <String> ();

                            for (int nickIx = 1; nickIx < split.Length; nickIx ++)
                                nicks.AddLast (pfixed + " " + split[nickIx]);

                            // Batching respects the server's MODES limit; see addModeCommands.
                            addModeCommands (context, nicks, contextWindow);
                        }
                    }
                    else if (action == "/DNS")
                    {
                        // Each host is resolved by its own unawaited task, so results print as
                        // they arrive and may come in any order.
                        String [] hostNames = param.Split (
                            new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (String hostName in hostNames)
                            HandleDNS (hostName, contextWindow);
                    }
                    else if (action == "/IGNORE")
                    {
                        // The two flags pick the list (full or half ignore) and the direction (add
                        // or remove).
                        UpdateIgnore (param, false, true, contextWindow);
                    }
                    else if (action == "/HALFIGNORE")
                    {
                        UpdateIgnore (param, true, true, contextWindow);
                    }
                    else if (action == "/UNIGNORE")
                    {
                        UpdateIgnore (param, false, false, contextWindow);
                    }
                    else if (action == "/UNHALFIGNORE")
                    {
                        UpdateIgnore (param, true, false, contextWindow);
                    }
                    else
                    {
                        // The message names the whole input; the catch below prints it in the
                        // window.
                        throw new Exception ("Unknown Command: " + command);
                    }
                }
            }
            catch (Exception excp)
            {
                printOutputHere (contextWindow, excp.Message);
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison, so "Bob" and "bob" count as different entries.
        /// </summary>
        static bool _updateIgnoreHaveItem (String [] input, String param)
        {
            foreach (String item in input)
                if (item == param)
                    return true;

            return false;
        }

        /// <summary>
        /// Rewrites the full or half ignore list in preferences. Adding keeps every old entry and
        /// appends new ones not yet present; removing keeps entries not named. Entries are joined
        /// with CRLF. For example, with ["a", "b"], "/UNIGNORE b c" stores "a\r\n" and reports only
        /// b. Preferences are written back only when something changed, and never while the
        /// preferences window is open.
        /// </summary>
        void UpdateIgnore (String param, bool half, bool add, IMessageWindow contextWindow)
        {
            if (!m_delegate.CanExternalUpdatePreferences ())
            {
                printOutputHere (contextWindow,
                    "Cannot update ignore lists while the Preferences window is open.");
                return;
            }

            // The current preferences object is edited and then handed to
            // ExternalUpdatePreferences.
            PreferencesData curPrefs = Prefs;
            String [] input = param.Split (new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            String [] currentList;

            currentList = half ? curPrefs.getHalfIgnoreList () : curPrefs.getIgnoreList ();

            String newList = "";
            bool hasChanges = false;
            String lineFeed = "\r\n";
            String action = half ? "halfignored" : "ignored";

            if (add)
            {
                foreach (String old in currentList)
                {
                    // Every existing entry is kept, including ones that are about to be reported
                    // as duplicates.
                    newList += old + lineFeed;
                }

                foreach (String fresh in input)
                {
                    if (!_updateIgnoreHaveItem (currentList, fresh))
                    {
                        newList += fresh + lineFeed;
                        hasChanges = true;
                        printOutputHere (contextWindow, fresh + " " + action + ".");
                    }
                    else
                    {
                        printOutputHere (contextWindow, fresh + " already " + action + "!");
                    }
                }
            }
            else
            {
                foreach (String old in currentList)
                {
                    // Names given that are not on the list are silently skipped.
                    if (!_updateIgnoreHaveItem (input, old))
                    {
                        newList += old + lineFeed;
                    }
                    else
                    {
                        hasChanges = true;
                        printOutputHere (contextWindow, old + " un" + action + ".");
                    }
                }
            }

            if (hasChanges)
            {
                if (half)
                    curPrefs.halfIgnore = newList;
                else
                    curPrefs.ignore = newList;

                m_delegate.ExternalUpdatePreferences (curPrefs);
            }
        }

        // Do this on the thread pool (as async, but with context)
        async Task HandleDNS (String inHostName, IMessageWindow contextWindow)
        {
            // Resolution runs after the first await; the "Resolving" line is printed synchronously
            // before that.
            printOutputHere (contextWindow, "Resolving: " + inHostName);

            try
            {
                String hostName = await NetStream.ResolveHostName (inHostName);

                // A result that arrives after shutdown has begun is dropped instead of printed.
                if (IsClosing)
                    return;

                printOutputHere (contextWindow,
                    "Resolved " + inHostName + " to: " + hostName);
            }
            catch (Exception excp)
            {
                printOutputHere (contextWindow,
                    "Could not resolve " + inHostName + " : " + excp.Message);
            }
        }

        /// <summary>
        /// Waits up to the timeout for a queued item and returns null when the wait times out.
        /// While closing, cancellation of the wait or disposal of the semaphore also gives null.
        /// Callers treat null as nothing to do.
        /// </summary>
        async Task <object> pollCommand (TimeSpan timeout)
        {
            try
            {
                if (!await commandQueueReady.WaitAsync (timeout, AbortToken))
                    return null;
            }
            catch (Exception) when (IsClosing) // also the semaphore disposed under a pending wait
            {
                return null;
            }

            object command = null;
            // The count check lets a release that finds the list empty end in null instead of an
            // exception.
            if (commandQueue.Count > 0)
            {
                command = commandQueue.First.Value;
                commandQueue.RemoveFirst ();
            }
            return command;
        }

        // Print output on the network thread
        void printOutput_threadSafe (String message)
        {
            // Goes straight to PrintOutput; the name describes where it is called from, not any
            // marshalling of its own.
            PrintOutput (message);
        }

        // Parse into IRC command structure
        static IRCCommand parseCommand (String cmd)
        {
            // Splits on spaces only: the first word is the command and the rest are separate
            // parameters, with no handling of a trailing colon parameter. "MODE #c +o bob" gives
            // MODE with ["#c", "+o", "bob"]; empty input throws InvalidIRCCommand.
            String [] parts =
                cmd.Split (new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
                throw new InvalidIRCCommand ();

            IRCCommand command = new IRCCommand (parts [0]);
            command.parameters = new String [parts.Length - 1];

            for (int ix = 0; ix < command.parameters.Length; ix++)
                command.parameters [ix] = parts [ix + 1];

            return command;
        }

        /// <summary>
        /// Passes the nick and user@host to every window, channels and queries alike.
        /// </summary>
        void userHostHintDispatch (String nick, String userHost)
        {
            // NOTE: not threadsafe but unimportant
            foreach (IMessageWindow context in IRCWindows.Values)
                context.UserHostHint (nick, userHost);
        }

        void userStringHint (String userString)
        {
            // looking for a hostname here
            // quality might not be the best thing - but could be better than nothing ..
            // Most server software don't allow unknown hostnames in USER strings..
            // We'll sanity check it like a good boy :-)
            if (userString.IndexOf ('!') >= 0 && userString.IndexOf ('@') >= 0)
                userHostHintDispatch (Nicks.Extract (userString),
                    Nicks.ExtractUserHost (userString));
        }

        /// <summary>
        /// Picks the window for a notice. Server notices, with an empty source nick, go to the
        /// server window. Notices to us go to the sender's window. Notices from our own nick are
        /// shown as "&gt;target&lt; text" in the target's window, and other notices go to the
        /// target with channel activity recorded. If the chosen window is not open, the line goes
        /// to the server window.
        /// </summary>
        void handleEventNotice (String source, String target, String content)
        {
            String sourceNick = Nicks.Extract (source);
            String targetNick = target;

            // Target context string (#channel/nick)
            String context;

            bool own = false;

            // Server notices
            if (sourceNick == "")
            {
                // An empty context never matches a window, so it becomes null below and the line
                // lands in the server window.
                context = "";
            }
            // - Detect message we sent to ourself
            // -> We sent a message to nick "abc", and "abc" is on another device:
            // "<source> Notice <src> :>abc< content" is sent to our device with src = abc
            // -> We sent a message to the channel #abc, and a nick "abc" is also present:
            // "<source> Notice <src> :>#abc< content" is sent to our device

            else if (Nicks.Equals (targetNick, ownNick))
            {
                context = sourceNick;
            }
            // - Detect notice that we sent to somebody but un-echoed by the server
            // -> We sent a message to nick "abc", and server doesn't relay it back to our device
            // This anomaly wouldn't be exhibited if we had "selfbounce" turned on
            // "<source> Notice <src> :>abc< content" is sent to all clients but our device
            // with target = Nick we sent notice to (sourceNick = own nick)
            //
            // -> We sent a message to the channel #abc, and server doesn't relay it back
            // "<source> Notice <src> :>#abc< content" is sent to all clients but our device
            // with target = channel we sent notice to (sourceNick = own nick)
            //
            // Note: We won't attempt to clip ">#channel< " in the message, because
            // we are unaware of the original message (we aren't guaranteed to belong
            // to the channel referenced)

            else if (Nicks.Equals (sourceNick, ownNick))
            {
                // Marking it as own selects the ">target<" display form below.
                context = targetNick;
                own = true;
            }
            // - Detect actual messages sent to channels
            // -> A nick "abc" sent a notice to the channel #abc
            // "<source> Notice #abc :content" is sent to all our devices
            // with targetNick = channel (sourceNick = someone else)

            else
            {
                context = targetNick;
                // Does nothing when the target has no channel record, for example a notice
                // addressed to some other nick.
                onChannelActivity (context, sourceNick);
            }

            // Default timestamp simply stamps the time the message arrived into the log

            // Output:
            // own: >target< content
            // target = sourceNick: -sourceNick- content
            // target = channel: -sourceNick- content

            TextLine result;

            if (own == true)
            {
                // Simple output (> on left, < on right to match the input >TARGET< orientation)
                result = ">" + TextLine.UserName (targetNick, false) + "< " + TextLine.FromIRC (content);
            }
            else
            {
                // Decorated output
                result = TextLine.FromIRC (content);
                // Server notices have no source nick and are printed without the "-nick-"
                // decoration.
                if (sourceNick.Length > 0)
                    result = "-" + TextLine.UserName (sourceNick, false) + "- " + result;
            }

            // clear context window if unknown
            if (!contextWindowPresent (context))
                context = null;

            // Level 1 marks notices as ordinary activity that never highlights.
            printContextOutput (context, result, 1);
        }

        static bool shouldProcessBouncedCTCP (String what)
        {
            // Only ACTION is processed from our own echoed commands, so /ME shows locally while
            // echoed PING, VERSION or DCC requests never trigger replies to ourselves.
            return what == "ACTION";
        }

        bool testDCCAAChan (String mask, String nick)
        {
            // channel@hostname mask matching
            String chanMask = null;
            String hostMask = null;

            String [] tokens = mask.Split (new Char [] { '@' });

            switch (tokens.Length)
            {
                default:
                    break;
                case 1:
                    chanMask = tokens [0];
                    break;
                case 2:
                    chanMask = tokens [0];
                    hostMask = tokens [1];
                    break;
            }

            if (chanMask == null)
                return false;

            if (hostMask != null)
            {
                if (!Misc.WildCardTest (hostMask, m_netName))
                 	return false;
            }

            // Search channels of which nick is a member:
            foreach (ChannelStatus status in m_channelStatus.Values)
            {
                if (Misc.WildCardTest (chanMask, status.ChannelName))
                {
                    // Channel name matched - search nicks
                    if (status.HaveNick (nick))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// User masks are tested against the full "nick!user@host" source first; channel entries
        /// then use only the nick, through testDCCAAChan.
        /// </summary>
        bool testDCCAA (String source)
        {
            // Test auto accept - patterns against "source" - "nick!user@host"
            PreferencesData p = Prefs;
            
            String [] userList = p.getXferAAUsers ();
            
            foreach (String user in userList)
            {
                if (Nicks.MaskTest (user, source))
                {
                    return true;
                }
            }

            // Nick only
            String nick = Nicks.Extract (source);

            String [] channels = p.getXferAAChannels ();
            foreach (String chan in channels)
            {
                if (testDCCAAChan (chan, nick))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Replaces each character from Path.GetInvalidFileNameChars with '_', so an offered name
        /// such as "a/b.txt" becomes "a_b.txt" and carries no directory separator.
        /// </summary>
        static String preprocessIncomingDCCName (string name)
        {
            char [] forbidden = Path.GetInvalidFileNameChars ();
            
            String outname = "";
            foreach (char c in name)
            {
                bool found = false;
                foreach (char g in forbidden)
                    if (g == c)
                    {
                        found = true;
                        break;
                    }

                outname += (found ? '_' : c);
            }
            
            return outname;
        }

        /// <summary>
        /// Offers the incoming description to each matching active receive; the first one that
        /// accepts it continues that transfer instead of a new one starting.
        /// </summary>
        bool DCCTryInitiateResume (DCCDescription desc)
        {
            foreach (DCCReceive receive in m_activeDCCReceives)
            {
                if (DCCDescription.Match (desc, receive.Description))
                {
                    if (receive.TryInitiateResume (desc))
                        return true;
                }
            }

            return false;
        }

        private void handleDCC (String source, String command)
        {
            // Quoted words stay together, so a file name with spaces survives as one token.
            String[] tokens = Misc.SplitWordWithQuotes (command);

            if (tokens.Length < 1)
            {
                throw new InvalidIRCEvent ();
            }

            String action = tokens [0];
            String sourceNick = Nicks.Extract (source);

            // SEND and TSEND need a name, host and port; a missing size passes ulong.MaxValue to
            // the delegate.
            if (action == "SEND" || action == "TSEND")
            {
                if (tokens.Length < 4)
                {
                    throw new InvalidIRCEvent ();
                }

                string inFileName = preprocessIncomingDCCName (tokens [1]);
                string remoteHostName = CTCP.ParseDCCHost (tokens [2]);
                // Convert.ToUInt16 throws for a non-numeric or out-of-range port;
                // handleEventMessageEx catches and prints it.
                ushort remotePort = Convert.ToUInt16 (tokens [3]);

                ulong fileLength =
                    ((tokens.Length >= 5 ? Convert.ToUInt64 (tokens [4]) : ulong.MaxValue));

                DCCMode mode =
                    ((action == "TSEND") ? DCCMode.TSend : DCCMode.Send);

                DCCDescription desc = new DCCDescription (sourceNick,
                    inFileName, remotePort, mode, remoteHostName);

                // Try to initiate on an existing request
                if (DCCTryInitiateResume (desc))
                    return;

                // Whether to auto-accept is decided here from the preferences masks and passed
                // with the current preferences to the delegate.
                m_delegate.BeginDCCReceive (desc, fileLength, Prefs, testDCCAA(source));
            }
            else if (action == "RESUME")
            {
                string inFileName = tokens [1];
                ushort remotePort = Convert.ToUInt16 (tokens [2]);
                ulong resumeOffset = Convert.ToUInt64 (tokens [3]);

                // A RESUME asks to continue one of our sends; DCCResumeRequested replies with
                // ACCEPT when a matching send agrees.
                DCCResumeRequested (sourceNick, inFileName, remotePort, resumeOffset);
            }
            else if (action == "ACCEPT")
            {
                string inFileName = tokens [1];
                ushort remotePort = Convert.ToUInt16 (tokens [2]);
                ulong resumeOffset = Convert.ToUInt64 (tokens [3]);

                // An ACCEPT answers a resume we asked for; the matching receive continues from the
                // offset.
                DCCResumeAccepted (sourceNick, inFileName, remotePort, resumeOffset);
            }
        }

        void handleDCCReply (String source, String command)
        {
            // not recognized :)
        }

        /// <summary>
        /// Handles one CTCP segment; isReply is true when it came inside a NOTICE. PING, VERSION
        /// and TIME requests are answered, and VERSION and TIME are also printed since their
        /// handlers leave doDefault set. ACTION goes to handleAction and DCC to handleDCC; other
        /// requests and replies are printed as notices.
        /// </summary>
        void handleEventCTCP (bool isReply, String source, String target, String content)
        {
            String sourceNick = Nicks.Extract (source);

            // get first token
            int ix = 0;
            ix += Misc.ScanWord (content, ix);
            String cmd = content.Substring (0, ix).ToUpperInvariant ();    

            // Echoes of our own commands are dropped here except for ACTION.
            if (CurEvent.Bounced && !shouldProcessBouncedCTCP (cmd))
                return;

            ix += Misc.ScanSpace (content, ix);

            String param = content.Substring (ix);

            String targetNick = Nicks.Extract (target);

            // A CTCP addressed to us is shown in the sender's window; one addressed to a channel
            // keeps the channel as target.
            if (Nicks.Equals (target, ownNick))
                targetNick = Nicks.Extract (source);

            if (isReply)
            {
                // CTCP Reply
                bool defDelim = true;
                bool doDefault = true;

               
                if (cmd == "PING")
                {
                    try
                    {
                        // Our pings carry "O:ticks"; a reply without exactly one ':' throws and is
                        // reported below.
                        String [] tokens = param.Split (new Char[] {':'});

                        if (tokens.Length != 2)
                        {
                            throw new InvalidIRCEvent ("Invalid CTCP PING reply");
                        }

                        // The round trip is now minus the echoed ticks; for "O:1000" handled at
                        // tick 5000 the result is 4000 ticks.
                        TimeSpan diff = TimeSpan.FromTicks (
                              DateTime.UtcNow.Ticks - Convert.ToInt64 (tokens [1]));
                        
                        // Only replies to pings this client started, marked "O", are printed;
                        // others are parsed but not shown.
                        if (tokens [0] == "O")
                        {
                            String message = "PING Reply from " + sourceNick + ": " +
                                diff.ToString ();

                            printContextOutput (sourceNick, message);
                        }
                    }
                    catch (Exception excp)
                    {
                        PrintServerOutput ("Could not process PING reply: " + excp.Message);
                    }

                    // PING replies never reach the generic printer, even when parsing failed.
                    doDefault = false;
                }
                else if (cmd == "DCC")
                {
                    handleDCCReply (source, param);
                    doDefault = false;
                }

                // Standard "print" handler
                if (doDefault)
                {
                    // nick + CTCP Command + Reply: params
                    String message = "CTCP " + cmd + " Reply";
                    
                    if (defDelim && param != "")
                        message += ": " + param;
                    
                    // Printed through the notice handler, so the reply lands in the sender's
                    // window as "-nick- CTCP X Reply: params".
                    handleEventNotice (source, target, message);
                }
            }
            else
            {
                // CTCP Request
                bool doDefault = true;
                bool defDelim = true;
   
                if (cmd == "PING")
                {
                    doDefault = false;
                    // Sends the parameter back unchanged, so the requester can compute its own
                    // round trip from its timestamp.
                    addCommand (Commands.CTCPReply (Nicks.Extract (source), "PING", param));
                }
                else if (cmd == "VERSION")
                {
                    addCommand (Commands.CTCPReply (Nicks.Extract (source),
                        "VERSION", "Monochrome " + Globals.VersionForCTCP));
                }
                else if (cmd == "ACTION")
                {
                    // ACTION is a request
                    doDefault = false;
                    handleAction (targetNick, source, param);
                }
                else if (cmd == "DCC")
                {
                    doDefault = false;
                    handleDCC (source, param);
                }
                else if (cmd == "TIME")
                {
                    // Replies with local time formatted as weekday, month name, day, 24-hour time
                    // and year.
                    addCommand (Commands.CTCPReply (
                        Nicks.Extract (source), "TIME", DateTime.Now.ToString ("ddd MMM d HH:mm:ss yyyy")));
                }

                // Standard "print" handler
                if (doDefault)
                {
                    String message = "CTCP " + cmd;

                    if (defDelim && param != "")
                        message += ": " + param;

                    handleEventNotice (source, target, message);
                }
            }
        }

        /// <summary>
        /// Splits a PRIVMSG or NOTICE body at \x01 markers: each delimited segment is a CTCP and
        /// the rest is plain text. For "hi \x01ACTION waves\x01 there", the CTCP "ACTION waves" is
        /// handled and "hi  there" remains. Text after an unmatched \x01 is dropped. A failing CTCP
        /// is printed without stopping the rest, while plain-text failures are printed and rethrown
        /// to the event dispatcher.
        /// </summary>
        void handleEventMessageEx (bool isNotice, String source, String target, String content)
        {
            // Handle embedded CTCP handler delimiters
            String plainText = "";

            int postDelim = 0;
            while (true)
            {
                int preDelim = content.IndexOf ('\x01', postDelim);
                if (preDelim < 0)
                {
                    // Add remainder, end of look
                    plainText += content.Substring (postDelim);
                    break;
                }

                // Add all text up to the first \x01
                plainText += content.Substring (postDelim, preDelim - postDelim);

                // postDelim now points just past the opening \x01.
                postDelim = preDelim + 1;

                // Find next delimiter
                int preDelim2 = content.IndexOf ('\x01', postDelim);
                // Without a closing \x01 the remainder is neither a CTCP nor kept as plain text.
                if (preDelim2 < 0)
                {
                    // CTCP wasn't delimited..  Stop parsing here
                    break;
                }

                // CTCP server request is between preDelim + 1 and preDelim2
                // postDelim is location of the first character after first sentinel
                try
                {
                    handleEventCTCP (isNotice, source, target, content.Substring (postDelim, preDelim2 - postDelim));
                    // Fine
                }
                catch (Exception excp)
                {
                    PrintServerOutput ((isNotice ? "CTCP reply" : "CTCP") + " handling failure: " + excp.Message);
                }

                // Continue after the closing \x01, so several CTCPs in one body are each handled.
                postDelim = preDelim2 + 1;
            }

            if (plainText.Length > 0)
            {
                // has the user away??
                setUserAwayDispatch (Nicks.Extract (source), false, null);

                if (isNotice)
                {
                    try
                    {
                        handleEventNotice (source, target, plainText);
                    }
                    catch (Exception excp)
                    {
                        PrintServerOutput ("Notice handling failure: " + excp.Message);
                        // Rethrown so the dispatcher's catch counts the failure through
                        // HandleEventError.
                        throw;
                    }
                }
                else
                {
                    try
                    {
                        handleEventMessage (source, target, plainText);
                    }
                    catch (Exception excp)
                    {
                        PrintServerOutput ("Message handling failure: " + excp.Message);
                        throw;
                    }
                }
            }
        }

        void handleAction (String context, String source, String action)
        {
            // Opens, without activating, a query for the context; for a channel whose window is
            // open, that window is reused.
            openQuery (context, false);

            // Halfignored sources never highlight, even when the text contains a trigger.
            bool isHighlight = IsTrigger (action) && !testHalfIgnore (context);
            printContextOutput (context,
                TextLine.Simple ("* ") + TextLine.UserName (Nicks.Extract (source), CurEvent.Bounced) +
                    TextLine.Simple (" ") + TextLine.FromIRC (action), isHighlight);
        }

        // Called from any thread
        public bool testHalfIgnore (string context)
        {
            // Test for halfignored context
            String testString = CurEventSource;

            // Outside event processing CurEvent is null and nothing counts as halfignored.
            if (testString == null)
                return false;   // can't evaluate

            bool contextIsChannel;

            String[] halfIgnore = Prefs.getHalfIgnoreList ();

            if (context == null)
                contextIsChannel = false;
            else
                contextIsChannel = InstanceData.IsChannelName (context);

            // Entries that start like channel names are channel masks, "#chan" or "#chan@network",
            // which apply only when the context is a channel; any other entry is a user mask
            // tested against the current event's source. For example, "#spam*@Net1" halfignores
            // everything in "#spammers" on network "Net1".
            foreach (String source in halfIgnore)
            {
                if (InstanceData.IsChannelName (source))
                {
                    if (!contextIsChannel)
                        continue;

                    // Split on '@': one part is a channel mask alone, two parts add the
                    // network-name mask; more parts never match.
                    String[] tokens = source.Split (new Char[] { '@' });
                    switch (tokens.Length)
                    {
                        default:
                            break;
                        case 1:
                            // channelname
                            if (!Misc.WildCardTest (tokens [0], context))
                                continue;
                            return true;

                        case 2:
                            // channelname@hostmask
                            if (!Misc.WildCardTest (tokens [0], context) ||
                                !Misc.WildCardTest (tokens [1], m_netName))
                                continue;
                            return true;
                    }

                    continue;
                }

                // source is an IRC mask
                if (Nicks.MaskTest (source, testString))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A null context means the server window and always succeeds; any other name succeeds only
        /// when a window is registered for it.
        /// </summary>
        bool printContextOutput_ResolveWindow (String context, out IMessageWindow window)
        {
            // context = null: server window
            if (context == null)
            {
                window = m_serverWindow;
                return true;
            }
            else
            {
                return IRCWindows.TryGetValue (context, out window);
            }
        }

        /// <summary>
        /// Logging passes back a target object, which is attached to the context's window when that
        /// window exists.
        /// </summary>
        void SetLogTarget (String context, Object target)
        {
            IMessageWindow window;
            if (printContextOutput_ResolveWindow (context, out window))
            {
                window.SetLogTarget (target);
            }
        }

        public void printContextOutput (string context, TextLine line)
        {
            // Level 1 is the plain activity level used for status and server output.
            printContextOutput (context, line, 1);
        }

        public void printContextOutput (string context, TextLine line, bool isHighlight)
        {
            // Messages use level 2, or 3 when they carry a highlight.
            printContextOutput (context, line, isHighlight ? 3 : 2);
        }

        /// <summary>
        /// Central output path. Lines rejected by BSFilter are dropped entirely; others are logged,
        /// reported to the delegate, and printed in the context window or, prefixed with the
        /// context name, in the server window. Halfignore lowers the level reported to the delegate
        /// and to Flash to 1, while the highlight styling follows the level the caller asked for.
        /// </summary>
        public void printContextOutput (string context, TextLine line, int highlightLevel)
        {
            // Log to file
            // Ideally this should be done on a worker thread.
            // Reasons it wasn't:
            // - Would need to check termination and marshall log output around
            // - Lifetime of overriden LogTarget needs to be taken into account

            if (!BSFilter.Test (new String [] { line.ToString () }))
			{
            	return;
			}

            try
            {
                // Logging failures are printed to the server window through PrintOutput, which
                // does not log, so a failing log cannot recurse.
                Logging.WriteLine (m_netName, context, line.ToString (),
                    x => SetLogTarget (context, x));
            }
            catch (Exception excp)
            {
                // Failures will be shown repeatedly
                PrintOutput ("Logging failure: " + excp.Message);
            }

            // Activity level: override highlight if halfignored
            int newHighlightLevel =
                 testHalfIgnore (context) ? 1 : highlightLevel;

            // Print
            m_delegate.LogActivity (context, line, newHighlightLevel);

            IMessageWindow window;
            if (printContextOutput_ResolveWindow (context, out window))
            {
                // Level 3 or higher draws the line as a highlight.
                printOutputHere (window, line, highlightLevel >= 3);
                window.Flash (newHighlightLevel);
            }
            else
            {
                // Prefix the context: don't want to print to non-open channels
                if (context.Length > 0)
                    line = TextLine.ContextPrefix (context) + line;

                printOutputHere (m_serverWindow, line, highlightLevel >= 3);
            }
        }

        /// <summary>
        /// Our own nick is tested first, then each trigger word, with the case sensitivity taken
        /// from preferences.
        /// </summary>
        bool IsTrigger (String content)
        {
            // Check for "highlights"
            bool caseSensitive = Prefs.triggerWordsCaseSensitive;

            // first check our own nick, if it happens to be a trigger ..
           if (Nicks.IsTrigger (ownNick, content, caseSensitive))
                return true;

            foreach (String trigger in Prefs.triggerWordList)
            {
                if (Nicks.IsTrigger (trigger, content, caseSensitive))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Same resolution as printContextOutput_ResolveWindow: null gives the server window,
        /// anything else needs a registered window.
        /// </summary>
        bool GetContextWindow (String context, out IMessageWindow wnd)
        {
            if (context == null)
            {
                wnd = m_serverWindow;
                return true;
            }

            return IRCWindows.TryGetValue (context, out wnd);
        }

        /// <summary>
        /// Returns the nick's channel prefix after SimplifyPrefix reduces it to the form used in
        /// the message line, or "" for query contexts and channels without a record.
        /// </summary>
        string contextUserPrefix (String context, String nick)
        {
            ChannelStatus status;
            if (m_channelStatus.TryGetValue (context, out status))
            {
                String prefix = status.PrefixOfNick (nick);

                prefix = InstanceData.ModeSpecs.Prefixes.SimplifyPrefix (prefix);

                return prefix;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Updates the nick's last-activity time, which drives the completion order in
        /// GetACStringsFor.
        /// </summary>
        void onChannelActivity (String channel, String nick)
        {
            ChannelStatus status;
            if (m_channelStatus.TryGetValue (channel, out status))
            {
                status.HandleActivity (nick);
            }
        }

        /// <summary>
        /// Shows a PRIVMSG. The context is the sender for messages addressed to us and the target
        /// otherwise. Channel messages record activity and may highlight unless echoed or
        /// halfignored; private messages are never highlighted here. The line reads "&lt;prefix
        /// nick&gt; text".
        /// </summary>
        void handleEventMessage (String source, String target, String content)
        {
            // Handle Normal priv-msgs

            String context;

            String sourceNick = Nicks.Extract (source);

            // Our nick as target marks a private message, so it is filed under the sender's nick.
            if (Nicks.Equals (target, ownNick))
            {
                context = sourceNick;
            }
            else
            {
                context = target;
            }

            // open a query for the user, but do not activate the window
            openQuery (context, false);

            bool isHighlight = false;
            if (InstanceData.IsChannelName (context))
            {
                // CHANNEL ACTIVITY DATA - track activity times by nick here
                onChannelActivity (context, sourceNick);
                // Echoes of our own lines never highlight, even when we typed a trigger word
                // ourselves.
                if (!CurEvent.Bounced)
                {
                    isHighlight = IsTrigger (content) && !testHalfIgnore (context);
                }
            }

            printContextOutput (context,
                TextLine.Simple ("<") + contextUserPrefix (context, sourceNick) + TextLine.UserName (sourceNick, CurEvent.Bounced) +
                TextLine.Simple ("> ") + TextLine.FromIRC (content), isHighlight);
        }

        /// <summary>
        /// Only the first host reported for this instance is used. Resolving the address for DCC
        /// awaits the network, and the caller does not await this task; a failure is printed to the
        /// server window.
        /// </summary>
        async Task SetOwnHostName (String hostName)
        {
            if (m_instanceData.OwnHostName == null)
            {
                m_instanceData.OwnHostName = hostName;

                try
                {
                    // gather own IP address
                    m_instanceData.OwnIPForDCC =
                        await NetStream.ResolveHostNameForDCC (hostName);
                }
                catch (Exception e)
                {
                    PrintServerOutput ("Could not resolve own host IP: " + e.Message);
                }
            }
        }

        // Returns true if a nick that is being whois'd is also away (current whois)
        bool isBeingWhoisd (string nick)
        {
            // No WHOIS reply is in progress, so nothing counts as being queried.
            if (m_instanceData.CurrentWhoisResponseNick == null)
                return false;

            return Nicks.Equals (nick, m_instanceData.CurrentWhoisResponseNick);
        }

        // Remember to have RAW IRC here, for the anti-spam (responses must never be filtered)
        void showAwaySpam (string nick, string reason)
        {
            // Use Whois info to determine unique nicks
            if (isBeingWhoisd (nick) || m_awayFilter.Filter (nick, reason))
                printContextOutput (nick, TextLine.Simple (nick + " is away: ") + TextLine.FromIRC (reason));
        }

        // Should probably restructure this code somewhat; removing one layer could speed
        // up processing of irc input (not that we would need more speed)
        void processReceivedEvent (IRCEvent eventData)
        {
            // Every event, whether received or simulated, enters here; the synced method saves and
            // restores CurEvent around it.
            __processReceiventEvent_synced (eventData);
        }

        /// <summary>
        /// Handles replies while a WHOIS or WHOWAS is answered. Data[1] is the queried nick; the
        /// current WHOIS nick stays set until the 318 or 369 end marker, and while it is set the
        /// dispatcher routes every numeric here. Lines go to that nick's window, or the server
        /// window when none is open.
        /// </summary>
        void handleWhois (uint code, IRCEvent ev)
        {
            // RFC 1459 whois
            string nick = ev.Data [1];

            // Example: 311 for bob sets the current nick to bob; 318 for bob sets it back to null.
            m_instanceData.CurrentWhoisResponseNick =
                (code == 318 || code == 369) ? null : nick;

            switch (code)
            {
                case 314:   // Whowas Host
                    printContextOutput (nick, nick + " was " + ev.Data [2] + "@" + ev.Data [3] + 
                        " : " + ev.Data [5]);
                    break;

                case 311:   // Who User
                    printContextOutput (nick, nick + " is " + ev.Data [2] + "@" + ev.Data [3] + 
                        " : " + ev.Data [5]);
                    break;

                case 312:   // Who Server
                    printContextOutput (nick, nick + " uses " + ev.Data [2] + " : " + ev.Data [3]);
                    break;

                case 313:   // Who Oper
                    printContextOutput (nick, nick + " is an IRC operator");
                    break;

                case 317:   // Who Idle
                    // The idle count is in seconds, so "3725" prints as 01:02:05.
                    printContextOutput (nick, nick + " has been idle for " +
                        TimeSpan.FromSeconds (Convert.ToUInt32 (ev.Data [2])).ToString ());
                    break;

                case 319:   // Who Channels
                    printContextOutput (nick, nick + " is on : " + ev.Data [2]);
                    break;

                case 301:   // Who Away Message, overload for whowas
                    // Away replies that arrive inside a WHOIS update the nick's away state in
                    // every window; the reason is shown through the windows rather than by
                    // showAwaySpam.
                    setUserAwayDispatch (nick, true, ev.Data [2]);
                    break;
                
                case 318:
                case 369:
                    // End of WHOIS / WHOWAS - ignore these events completely
                    break;

                case 315:
                case 316:
                // Unknown codes print the nick followed by every field after it.
                default:
                    // Unrecognized - print raw event, form: command target-user rest of data
                    string output = nick;
                    for (int ix = 2; ix < ev.Data.Length; ix++)
                        output += " " + ev.Data [ix];

                    printContextOutput (nick, output);
                    break;
            }
        }

        /// <summary>
        /// Only these three commands, compared upper-case, are user-originated enough to be
        /// ignored.
        /// </summary>
        static bool EventIgnorable (IRCEvent ev)
        {
            String cmdUp = ev.What.ToUpperInvariant ();
            return
                cmdUp == "PRIVMSG" ||
                cmdUp == "NOTICE" ||
                cmdUp == "INVITE";
        }

        /// <summary>
        /// Tests every ignore mask against the event's full source; server numerics and channel
        /// commands are never ignored.
        /// </summary>
        bool IgnoreEvent (IRCEvent ev)
        {
            // try to only ignore irc events posted by users (the sources are users)
            // some of these (e.g. INVITE) may or may not contain a valid source to ignore
            if (EventIgnorable (ev))
            {
                // check to see if this command is ignored
                String[] ignoreList = Prefs.getIgnoreList();

                foreach (String ignore in ignoreList)
                {
                    if (Nicks.MaskTest (ignore, ev.Source))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Parameters without a value are accepted and have no effect.
        /// </summary>
        void setServerParam (String name)
        {
        }

        /// <summary>
        /// Stores known 005 parameters in the instance data. CHANMODES must have exactly four comma
        /// groups, MODES must be at least 1 and NICKLEN at least 6; a violation throws, which ends
        /// processing of the rest of that 005 line. For example, MODES=4 makes addModeCommands send
        /// batches of four.
        /// </summary>
        void setServerParam (String name, String value)
        {
            // CHANMODES support
            if (name == "CHANMODES")
            {
                String [] modeEntries = value.Split (new Char [] { ',' });

                if (modeEntries.Length != 4)
                {
                    throw new InvalidIRCEvent ("Invalid CHANMODES parameter");
                }

                m_instanceData.ModeSpecs.ChanModes = modeEntries;
            }

            if (name == "CHANTYPES")
            {
                // RFC 2811
                m_instanceData.ChanTypes = value;
            }

            // PREFIX support
            if (name == "PREFIX")
            {
                PrefixMap prefixMap;

                // An unparsable PREFIX keeps the previous prefix map and only prints a warning,
                // unlike the other parameters, which throw.
                if (PrefixMap.TryParse (value, out prefixMap))
                    m_instanceData.ModeSpecs.Prefixes = prefixMap;
                else
                    PrintServerOutput ("Invalid PREFIX parameter");
            }

            // MODES - how many mode changes can be issued in a single command
            if (name == "MODES")
            {
                // Convert.ToInt32 throws on a non-numeric value, which the event dispatcher
                // reports.
                int maxModesInCommand = Convert.ToInt32 (value);

                if (maxModesInCommand < 1)
                {
                    throw new InvalidIRCEvent ("Invalid MODES parameter");
                }

                InstanceData.Modes = maxModesInCommand;
            }

            // Nick Length: nicks are pretruncated to this length
            // In case a server chokes on too long nicks, a better solution than
            // this could be to "blacklist" a nick and issue NICK with a different
            // one server-side. (This however wouldn't "fix" erroneous logins)
            if (name == "NICKLEN")
            {
                // Convert.ToInt32 throws on a non-numeric value; a value below 6 is rejected
                // explicitly.
                int maxNickLength = Convert.ToInt32 (value);

                if (maxNickLength < 6)
                {
                    throw new InvalidIRCEvent ("Invalid NICKLEN parameter");
                }

                InstanceData.NickLen = maxNickLength;
            }
        }

        /// <summary>
        /// Cuts a nick to the server's NICKLEN, measured in the server's text encoding, when a
        /// limit is known. A truncation point of zero throws instead of producing an empty nick.
        /// </summary>
        public string PretruncateNick (string nick)
        {
            int nickLen = InstanceData.NickLen;
            int trunc;

            if (nickLen > 0 && TextUtils.FindTruncationPoint (serverParams.textEncoding, nick, nickLen, out trunc))
            {
                if (trunc == 0)
                    throw new Exception ("Invalid nick");

                nick = nick.Substring (0, trunc);
            }

            return nick;
        }

        public String PreprocessNick (String nick)
        {
            // Nick preprocessing consists only of truncation.
            return PretruncateNick (nick);
        }

        public String ChanTypes
        {
            get
            {
                // Comes from the server's CHANTYPES parameter in the instance data, so a
                // disconnect resets it with the rest of the instance.
                return m_instanceData.ChanTypes;
            }
        }

        bool IsKnownChanType (Char c)
        {
            // Used to decide whether a command's first parameter already names a channel.
            return m_instanceData.ChanTypes.IndexOf (c) >= 0;
        }

        // state: true->away, false->back
        public void setUserNotAwayDispatch (string nick)
        {
            // Marks the nick as back in every window.
            setUserAwayDispatch (nick, false, null);
        }

        /// <summary>
        /// Forwards to every window; each window decides whether the nick concerns it.
        /// </summary>
        public void setUserAwayDispatch (string nick, bool isAway, string reasonOptional)
        {
            // Call SetAway on all windows that contain this nick
            foreach (IMessageWindow context in IRCWindows.Values)
            {
                context.SetUserAway (nick, isAway, reasonOptional);
            }
        }

        /// <summary>
        /// True only while the 352 lines for this very target are being printed.
        /// </summary>
        bool isCurrentWhoOutput (string request)
        {
            return m_instanceData.CurrentWhoReplyOutput != null && // something is being output
                Nicks.Equals (request, m_instanceData.CurrentWhoReplyOutput); // and it's this request
        }

        /// <summary>
        /// Saves and restores CurEvent around processing. A handler may queue a command whose echo
        /// is processed through here before the outer event finishes; restoring afterwards keeps
        /// CurEvent pointing at the outer event.
        /// </summary>
        void __processReceiventEvent_synced (IRCEvent eventData)
        {
            IRCEvent	oldEvent = CurEvent;

            try
            {
                CurEvent = eventData;

                __processReceiventEvent_synced_ex ();
            }
            finally
            {
                CurEvent = oldEvent;
            }
        }

        /// <summary>
        /// Main event dispatcher. Ignored events are dropped before anything else; otherwise the
        /// source provides user and host hints, every event stream gets the event, and then
        /// numerics and named commands are handled. Any exception is counted by HandleEventError
        /// and printed with the event's details.
        /// </summary>
        void __processReceiventEvent_synced_ex ()
        {
            IRCEvent eventData = CurEvent;

            // Ignore first: if we skip on ignored events nothing will be affected
            if (IgnoreEvent (eventData))
                return;

            // Get some hints from bounced messages (not specific to the avatar - its useful for everyone)
            if (!eventData.Bounced)
                userStringHint (eventData.Source);

            // Streams see the event before the handlers run, so scripts get it even when a handler
            // then throws.
            foreach (EventStream stream in eventStreams)
            {
                // Add event into stream if filter passes
                stream.Add (eventData);
            }

            try
            {
                if (eventData.IsThreeDigitCode)
                {
                    // Generic output unless handled below
                    bool allowOutput = true;
                    // Numerics are parsed from the command text.
                    uint code = Convert.ToUInt32 (eventData.What);

                    // Just keep track of presence here - no noticable harm would be caused
                    String reportedNick = eventData.Data [0];
                    // Data[0] of a numeric is our nick as the server knows it; a different valid
                    // nick renames us locally.
                    if (Nicks.IsValid (reportedNick) && !Nicks.Equals (ownNick, reportedNick))
                    {
                        PrintServerOutput ("WARNING: own nick changed silently.");
                        onNickChange (ownNick, reportedNick);
                    }

                    // While a WHOIS is answered, every numeric, not only 311 and 314, is routed to
                    // handleWhois and kept out of the generic output.
                    if (code == 311 || code == 314 || InstanceData.CurrentWhoisResponseNick != null)
                    {
                        // Whois replies, and anything arriving while a whois is answered
                        handleWhois (code, eventData);
                        allowOutput = false;
                    }

                    // The first numeric after a run of 005 lines marks the login;
                    // ReceivingNetworkSpecs is cleared so this triggers only once.
                    if (m_instanceData.ReceivingNetworkSpecs && code != 005)
                    {
                        // This state shouldn't be carried through to connection
                        m_instanceData.ReceivingNetworkSpecs = false;

                        // Server really doesn't support this command, so some info:
                        // we are assuming we are logged in at this point (do we have a better source?)
                        OnLoggedInCheck ();
                    }

                    String workWindow = null;

                    // list of output by RFC 1459 type
                    switch (code)
                    {
                        case 401:
                            // No such Nick/Channel
                            workWindow = eventData.Data [1];
                            break;

                        case 372:
                            // MOTD
                            // Some servers won't send us a PING reply
                            OnLoggedInCheck ();
                            break;

                        case 437:
                            // Nick temp. unavailable
                            // If we are registering, try our next Nick
                            if (eventData.IsNickTemporarilyUnavailable () && !InstanceData.LoggedIn)
                            {
                                // print trailing data anyway
                                allowOutput = false;
                                // TryNextNick may return the nick we already hold, and this loop
                                // skips it so a different nick is sent.
                                String newOwnNick;
                                do
                                {
                                    newOwnNick = TryNextNick ();
                                }
                                while (newOwnNick == ownNick);

                                PrintServerOutput (
                                    eventData.StatusMessageAvailable ?
                                        eventData.StatusMessage :
                                        "Nick temporarily unavailable.");
                                // The local nick changes right away so later numerics and the next
                                // retry compare against the nick just requested.
                                onNickChange (ownNick, newOwnNick);
                                addCommand (new IRCCommand ("NICK", newOwnNick));
                            }
                            break;

                        // Only during registration; after login a taken nick is just reported by
                        // the generic output.
                        case 433:
                            // Nickname is already in use
                            // If we are connecting to the server, try our next Nick
                            if (!InstanceData.LoggedIn)
                            {
                                // print trailing data anyway
                                allowOutput = false;
                                String newOwnNick;
                                do
                                {
                                    newOwnNick = TryNextNick ();
                                }
                                while (newOwnNick == ownNick);

                                PrintServerOutput (eventData.StatusMessageAvailable ? eventData.StatusMessage : "Nick already in use.");
                                onNickChange (ownNick, newOwnNick);
                                addCommand (new IRCCommand ("NICK", newOwnNick));
                            }
                            break;

                        case 305:
                            // UnAway - show globally (a bit dirty hack -
                            // ignoring how m_delegate.OnManualAway works)
                            setUserAwayDispatch (ownNick, false, null);
                            break;

                        case 306:
                            // Away - show globally
                            setUserAwayDispatch (ownNick, true, null);
                            break;

                        case 005:   // network specifications
                            // A 005 after login throws, and the dispatcher reports it as an event
                            // error.
                            if (InstanceData.LoggedIn)
                                throw new InvalidIRCEvent ("Network Specifications not expected at this point");

                            InstanceData.ReceivingNetworkSpecs = true;
                            
                            // Skips Data[0] (our nick) and the last field (the trailing text),
                            // parsing each token between them as NAME or NAME=VALUE. "NICKLEN=30"
                            // calls setServerParam("NICKLEN", "30"); tokens with more than one '='
                            // are skipped.
                            for (int ix = 1; ix + 1 < eventData.Data.Length; ix++)
                            {
                                String [] map = eventData.Data [ix].Split (new Char [] { '=' });

                                switch (map.Length)
                                {
                                    case 1:
                                        setServerParam (map [0]);
                                        break;
                                    case 2:
                                        setServerParam (map [0], map [1]);
                                        break;
                                }
                            }
                            break;

                        case 352:   // WHO
                            allowOutput = false;

                            // Fields are channel, user, host, server, nick, flags and "hopcount
                            // fullname".
                            String channel = eventData.Data [1];
                            String user = eventData.Data [2];
                            String host = eventData.Data [3];
                            String nick = eventData.Data [5];
                            String flags = eventData.Data [6];
                            // hopcount!fullname, where hopcount is (at least in UnrealIRC)
                            // irrelevant information
                            String[] splat = eventData.Data [7].Split (new Char [] { ' ' }, 2,
                                StringSplitOptions.RemoveEmptyEntries);

                            String fullNameOrEmpty;
                            
                            if (splat.Length == 2)
                                fullNameOrEmpty = splat [1];
                            else
                                fullNameOrEmpty = "";

                            userHostHintDispatch (nick, user + "@" + host);
                            bool away;

                            // The first flag character H means here and G means gone (away); any
                            // other throws.
                            if (flags[0] == 'G')
                                away = true;
                            else if (flags[0] == 'H')
                                away = false;
                            else
                                throw new InvalidIRCEvent ();

                            // Every WHO reply updates away state in all windows, whether or not it
                            // is printed.
                            setUserAwayDispatch (nick, away, null);

                            // Only targets requested with /WHO are printed; automatic WHOs stay
                            // silent.
                            if (m_instanceData.ExpectedWhoResponses.Contains (channel))
                            {
                                // The header is printed once per run of replies for the same
                                // target.
                                if (!isCurrentWhoOutput (channel))
                                {
                                    // New name list
                                    m_instanceData.CurrentWhoReplyOutput = channel;
                                    PrintServerOutput ("Users on " + channel + ":");
                                }

                                // Actual output
                                PrintServerOutput (nick.PadRight (10) + " : " + user + "@" + host + " : " + fullNameOrEmpty);
                            }
                            break;

                        case 315:   // End of WHO
                            allowOutput = false;
                        
                            // channel reuses the variable declared in the 352 case, since all
                            // cases share one switch scope.
                            channel = eventData.Data [1];
                            if (isCurrentWhoOutput (channel))
                                PrintServerOutput ("End of user list.");

                            // Clears the current run and the pending request, so a later automatic
                            // WHO for the same channel stays silent.
                            m_instanceData.CurrentWhoReplyOutput = null;
                            m_instanceData.ExpectedWhoResponses.Remove (channel);
                            break;

                        case 302:   // USERHOST
                            allowOutput = false;

                            // Likely has us in the hostmask (only response to USERHOST)
                            // Handle this response exclusively
                            // Only one of these replies are expected
                            if (eventData.Data.Length == 2)
                            {
                                String [] useinfo = eventData.Data [1].Split (
                                        new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                                // useinfo [i]: nick*?=+host@address
                                foreach (String entry in useinfo)
                                {
                                    // Entries look like "nick=+user@host" or "nick*=-user@host";
                                    // the split is at the first '=' and at '@'.
                                    String [] tokens = entry.Split (
                                        new Char [] { '=' }, 2);

                                    if (tokens.Length == 2)
                                    {
                                        String [] hostTokens = tokens [1].Split (new Char [] { '@' });

                                        if (hostTokens.Length == 2)
                                        {
                                            String nickReply = tokens [0];
                                            String hostReply = hostTokens [1];

                                            // A reply for our own nick supplies the host that
                                            // SetOwnHostName resolves into the DCC address; the
                                            // task is not awaited.
                                            if (Nicks.Equals (m_ownNick, nickReply))
                                            {
                                                PrintServerOutput ("Own host: " + hostReply);
                                                SetOwnHostName (hostReply);
                                            }
                                            else
                                            {
                                                PrintServerOutput (nickReply + "'s host: " + hostReply);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case 329:
                            // Channel was created at X
                            // We are unaware of how this could help us
                            allowOutput = false;
                            break;

                        case 324:
                            // MODE
                            channel = eventData.Data [1];
                            String mode = eventData.Data [2];

                            // Joins the mode string and its arguments, so "+kl key 10" is stored
                            // whole in the channel record.
                            for (int ix = 3; ix < eventData.Data.Length; ix++)
                                mode += " " + eventData.Data [ix];

                            this.ChannelStatus (channel).ChannelMode = mode;
                            allowOutput = false;
                            break;

                        case 341:
                            // INVITE reply
                            printContextOutput (
                                eventData.Data [2], "Inviting " + eventData.Data [1]);
                            allowOutput = false;
                            break;

                        case 353:
                            // NAMES
                            {
                                // Ignore error cases

                                channel = eventData.Data [2];
                                // NAMES replies may span several lines; a new channel name starts
                                // a new list, while further lines for the same channel append to
                                // it.
                                if (channel != InstanceData.NameListChannel)
                                {
                                    // Create new name list
                                    nameList = new List <string> ();
                                    InstanceData.NameListChannel = channel;
                                }

                                nameList.AddRange (eventData.Data [3].Split (
                                    new Char [] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

                                allowOutput = false;
                            }
                            break;

                        case 366:
                            // End of NAMES list
                            if (nameList == null || InstanceData.NameListChannel == null)
                            {
                                // already lost current state - protocol fault
                                nameList = null;
                                // Inconsistent state is cleared before throwing so the next NAMES
                                // run starts fresh.
                                InstanceData.NameListChannel = null;
                                throw new InvalidIRCEvent ("Unexpected Name List event");
                            }

                            // The accumulated names go into the channel record and trigger "is
                            // online" notes for open query windows.
                            SetChannelNameList (InstanceData.NameListChannel, nameList);

                            InstanceData.NameListChannel = null;
                            nameList = null;
                            allowOutput = false;
                            break;

                        case 332:
                            channel = eventData.Data [1];
                            String topic = eventData.Data [2];
                            this.ChannelStatus (channel).Topic = topic;
                            // Stores the topic in the channel record and prints it in the
                            // channel's window, or in the server window with a prefix when none is
                            // open.
                            printContextOutput (channel, TextLine.FromIRC ("Topic is: " + topic, TextStyle.Gray));
                            allowOutput = false;
                            break;

                        case 333:
                            if (ShowStatusMessages ("TOPIC"))
                            {
                                channel = eventData.Data [1];
                                String setby = eventData.Data [2];
                                String ts = eventData.Data [3];

                                TextStyle timestampTextStyle = TextStyle.Gray;
                                printContextOutput (channel,
                                    TextLine.Simple ("Topic set by ", timestampTextStyle) + TextLine.Simple (setby, TextStyle.NickEx (timestampTextStyle)) +
                                    TextLine.Simple (" on " + IRCUtils.Time.IRCtoUTC (ts).ToLocalTime ().ToString (), timestampTextStyle));
                            }
                            allowOutput = false;
                            break;

                        case 482:
                            // Not Channel Operator
                            IChannelWindow channelWnd;
                            // Shown in the channel window when one is open; otherwise allowOutput
                            // stays true and the generic output prints it.
                            if (FindChannel (eventData.Data [1], out channelWnd))
                            {
                                printOutputHere (channelWnd, eventData.Data [2]);
                                allowOutput = false;
                            }
                            break;

                        case 301:
                            // 301 [other target] :[Message]
                            if (!Nicks.Equals (ownNick, eventData.Data [1]))
                            {
                                setUserAwayDispatch (eventData.Data [1], true, eventData.Data [2]);
                                showAwaySpam (eventData.Data [1], eventData.Data [2]);
                            }

                            allowOutput = false;
                            break;

                        case 346:   // Invite exception list
                        case 348:   // Ban exception list
                        case 367:   // Banlist
                        // The numeric picks the list: 346 maps to 'I', 348 to 'e', 367 to 'b' and
                        // 728 to 'q'.
                        case 728:   // Quietlist
                            {
                                char modeChar = 'b';
                                switch (code)
                                {
                                    case 348:
                                        modeChar = 'e';
                                        break;
                                    case 367:
                                        modeChar = 'b';
                                        break;
                                    case 728:
                                        modeChar = 'q';
                                        break;
                                    case 346:
                                        modeChar = 'I';
                                        break;
                                }

                                String channelName = eventData.Data [1];
                                BanDescription banDesc =
                                    new BanDescription ();

                                banDesc.Mask = eventData.Data [2];

                                // The setter and time fields are optional; without them the entry
                                // shows "Unknown" and DateTime.MinValue.
                                if (eventData.Data.Length > 3)
                                    banDesc.ByWhom = eventData.Data [3];
                                else
                                    banDesc.ByWhom = "Unknown";

                                if (eventData.Data.Length > 4)
                                    banDesc.Date = Time.IRCtoUTC (eventData.Data [4]);
                                else
                                    banDesc.Date = DateTime.MinValue;

                                // Selecting the list for each entry lets SetCurrentBanListChannel
                                // handle a change of channel or list type.
                                InstanceData.SetCurrentBanListChannel (modeChar, channelName);
                                InstanceData.CurrentBanList.AddLast (banDesc);
                                allowOutput = false;
                            }
                            break;

                        case 347:   // End of Invite exception list
                        case 349:   // End of Ban exception list
                        case 368:   // End of banlist
                        case 729:   // End of quietlist
                            {
                                char modeChar = 'b';
                                switch (code)
                                {
                                    case 349:
                                        modeChar = 'e';
                                        break;
                                    case 368:
                                        modeChar = 'b';
                                        break;
                                    case 729:
                                        modeChar = 'q';
                                        break;
                                    case 347:
                                        modeChar = 'I';
                                        break;
                                }

                                String channelName = eventData.Data [1];
                                InstanceData.SetCurrentBanListChannel (modeChar, channelName);

                                // Show banlist in window
                                IChannelWindow banListTarget;

                                // The collected list is shown only when we are on the channel and
                                // its window is open; it is reset either way.
                                if (this.ChannelStatus (channelName).IsOn &&
                                    FindChannel (channelName, out banListTarget))
                                {
                                    banListTarget.OnBanList (modeChar, InstanceData.CurrentBanList);
                                }

                                InstanceData.ResetBanList ();
                                allowOutput = false;
                            }
                            break;

                        default:
                            // Unknown numerics still reach the generic output below, since
                            // allowOutput stays true.
                            Debug.WriteLine ("Unknown event: " + eventData.What);
                            break;
                    }

                    // This is where we display generic output, event specific output should use allowOutput = false
                    // Most of the numerical codes return > USER <Stuff>
                    if (allowOutput)
                    {
                        // Data[0] (our nick) is skipped; the remaining fields are joined with
                        // spaces and printed in workWindow, which is null, meaning the server
                        // window, except for 401.
                        if (eventData.Data.Length >= 2)
                        {
                            TextLine line = TextLine.FromIRC (eventData.Data [1]);
                            for (int ix = 2; ix < eventData.Data.Length; ix++)
                                line += " " + TextLine.FromIRC (eventData.Data [ix]);

                            // Print the output ..
                            printContextOutput (workWindow, line);
                        }
                    }
                }
                else if (eventData.What == "NOTICE")
                {
                    // Data[0] is the target and Data[1] the text.
                    handleEventMessageEx (true, eventData.Source, eventData.Data [0], eventData.Data [1]);
                }
                else if (eventData.What == "PRIVMSG")
                {
                    handleEventMessageEx (false, eventData.Source, eventData.Data [0], eventData.Data [1]);
                }
                else if (eventData.What == "JOIN")
                {
                    UserJoined (eventData.Data [0], eventData.Source);
                }
                else if (eventData.What == "PART")
                {
                    // The part reason is optional and may be null.
                    UserParted (eventData.Data [0], eventData.Source, eventData.OptionalParam (1));
                }
                else if (eventData.What == "QUIT")
                {
                    // No target channel: remove nick from all lists
                    String user = Nicks.Extract (eventData.Source);

                    // uses + or - user string matching
                    if (ShowStatusMessages ("QUIT"))
                    {
                        // Printed before the nick is removed from the channel records, because
                        // printUserActivity picks channels by whether they still list the nick.
                        printUserActivity (user, Formatting.formatMiscAction (
                                eventData.Source, "has quit", eventData.OptionalParam (0), TextStyle.UserPart));
                    }

                    // Removes the nick from every channel record, since QUIT names no channel.
                    foreach (ChannelStatus status in m_channelStatus.Values)
                    {
                        status.RemoveNick (user);
                    }

                    foreach (IMessageWindow context in IRCWindows.Values)
                        if (context is IChannelWindow)
                            ((IChannelWindow)context).UserQuit (eventData.Source);
                }
                else if (eventData.What == "NICK")
                {
                    String newNick = eventData.Data [0];
                    String oldNick = Nicks.Extract (eventData.Source);

                    // Covers our own nick changes too; onNickChange updates m_ownNick when the old
                    // nick is ours.
                    onNickChange (oldNick, newNick);
                }
                else if (eventData.What == "KICK")
                {
                    String channel = eventData.Data [0];
                    String user = eventData.Data [1];
                    String reason = eventData.OptionalParam (2);

                    UserKicked (channel, eventData.Source, user, reason);
                }
                else if (eventData.What == "TOPIC")
                {
                    String context = eventData.Data [0];
                    String topic = eventData.Data [1];

                    if (ShowStatusMessages ("TOPIC"))
                    {
                        // The change is printed only when TOPIC messages are not hidden; the
                        // record is updated either way.
                        printContextOutput (context, Formatting.formatMiscAction (
                            eventData.Source, "changes topic to: " + topic));
                    }

                    this.ChannelStatus (context).Topic = topic;
                }
                else if (eventData.What == "MODE")
                {
                    // Nick mode changed on a channel
                    // Server mode change on target = destination
                    // User Mode change - can be disabled

                    String destination = eventData.Data [0];
                    if (ShowStatusMessages ("MODE"))
                    {
                        // Mode changes on our own nick go to the server window; channel modes go
                        // to the channel.
                        printContextOutput (Nicks.Equals (ownNick, destination) ? null : destination,
                            Formatting.formatPrintMode (eventData, this));
                    }

                    // Handle mode change
                    this.ChannelStatus (destination).HandleMode (eventData,
                        m_instanceData.ModeSpecs);

                    IChannelWindow window;
                    if (FindChannel (destination, out window))
                    {
                        window.HandleMode (eventData, m_instanceData.ModeSpecs);
                    }
                }
                else if (eventData.What == "INVITE")
                {
                    if(Nicks.Equals(eventData.Data[0], ownNick))
                        printOutput_threadSafe (Nicks.Extract(eventData.Source)+" invites you to "+eventData.Data[1]);
                }
                else if (eventData.What == "KILL")
                {
                    // You were killed from server: auto-reconnect after a long time
                    // to give network blocks time to expire (e.g. KLine)
                    addReconnectRequest (ReconnectRequest.ErrorDelay);
                }
                else if (eventData.What == "PONG")
                {
                    String message = "PONG from " + eventData.Source + " :";

                    // All PONG fields are printed after the source.
                    foreach (String token in eventData.Data)
                        message += " " + token;

                    PrintServerOutput (message);
                }
                else if (eventData.What == "ERROR")
                {
                    // Server error (spammed on nick stealing)
                    PrintServerOutput ("Error: " + eventData.Data [0]);
                }
                else if (eventData.What == "CAP")
                {
                    if (eventData.Data.Length == 3)
                    {
                        // Only a three-field CAP reply is handled. An ACK for sasl starts
                        // authentication through the handleSASL task, which is not awaited, and a
                        // NAK ends capability negotiation.
                        if (eventData.Data[1] == "ACK")
                        {
                            if (eventData.Data[2] == "sasl")
                            {
                                handleSASL();
                            }
                        }
                        else if (eventData.Data[1] == "NAK")
                        {
                            // Ending negotiation lets the server continue registration without
                            // SASL.
                            addCommand (new IRCCommand ("CAP END"));
                        }
                    }
                }
                else if (eventData.What == "AUTHENTICATE")
                {
                }
                else
                {
                    throw new Exception ("Unknown Event");
                }
            }
            catch (Exception excp)
            {
                // Basically too many errors will disconnect the server
                HandleEventError ();

                PrintServerOutput (
                    "Could not process \"" +
                    eventData.What + "\" event: " + excp.Message);

                if (eventData.Bounced)
                    PrintServerOutput ("Event was bounced");

                if (eventData.Raw != null)
                    PrintServerOutput ("Event content: " + eventData.Raw);
            }
        }

        /// <summary>
        /// Runs the SASL exchange with the configured account and password. SASLSuccessful is set
        /// only when it completes, and OnLoggedIn passes its inverse to the startup script as
        /// ShouldAuthorize. On failure CAP END is queued so registration still completes.
        /// </summary>
        async Task handleSASL()
        {
            try
            {
                InstanceData.SASLSuccessful = false;
                await monochrome.IRCScripts.Auth.SASL.Run(new ScriptContextImpl(this, null),
                    serverParams.nickAccount,
                    serverParams.nickPassword);
                InstanceData.SASLSuccessful = true;
            }
            catch
            {
                // SASL failed, let fallback mechanisms
                // take effect in ::Run
                addCommand (new IRCCommand ("CAP END"));
            }
        }

        /// <summary>
        /// Prints the line in the nick's query window and in every open channel window whose record
        /// lists the nick. Callers must run it before removing or renaming the nick in the records.
        /// </summary>
        void printUserActivity (string userString, TextLine activity)
        {
            // uses + or - user string matching

            String user = Nicks.Extract (userString);

            // Keys use Nicks.Comparer, so the query window is found regardless of nick case.
            if (IRCWindows.ContainsKey (user))
                printContextOutput (user, activity);

            foreach (String context in IRCWindows.Keys)
            {
                if (IRCWindows[context] is IChannelWindow)
                {
                    String channel = context;
                    // Only channels whose record still lists the nick receive the line.
                    if (this.ChannelStatus (channel).HaveNick (user))
                        printContextOutput (channel, activity);
                }
            }
        }

        /// <summary>
        /// Order matters. The change is printed while channel records still list the old nick, the
        /// records are renamed, and the query window is moved to the new key unless a window for
        /// the new nick already exists. Windows are then told, and m_ownNick changes last so the
        /// comparison with the old nick still works. For example, bob becoming robert with only a
        /// "bob" query open moves that window to "robert".
        /// </summary>
        void onNickChange (String oldNick, String newNick)
        {
            // Update nick in channel window list
            if (ShowStatusMessages ("NICK"))
            {
                printUserActivity (oldNick, Formatting.formatNickChange (oldNick, newNick));
            }

            // Update indexes
            foreach (ChannelStatus status in m_channelStatus.Values)
            {
                status.NickChanged (oldNick, newNick);
            }

            // When the new nick already has a window, the old one keeps its key and the windows
            // are told through haveNewNick.
            bool haveNewNick = IRCWindows.ContainsKey (newNick);

            IMessageWindow ircWindow;
            if (!haveNewNick && IRCWindows.TryGetValue (oldNick, out ircWindow))
            {
                IRCWindows.Remove (oldNick);
                IRCWindows.Add (newNick, ircWindow);
            }

            foreach (IMessageWindow context in IRCWindows.Values)
            {
                context.HandleNickChange (oldNick, newNick, haveNewNick);
            }

            // Own nick changes update m_ownNick, which later events and outgoing commands use.
            if (Nicks.Equals (oldNick, ownNick))
            {
                m_ownNick = newNick;
                PrintServerOutput ("Nick changed to " + newNick);
            }
        }

        /// <summary>
        /// Removes the nick from the channel record and tells the window. If it was us, the record
        /// is unsubscribed and every open query whose nick is no longer visible anywhere gets an
        /// offline note; otherwise only the leaving nick gets one.
        /// </summary>
        void UserPartedCommon (String channel, String nick)
        {
            ChannelStatus status = this.ChannelStatus (channel);
            status.RemoveNick (nick);

            IChannelWindow window;
            // Checked against the current nick before any change, to tell our own part from
            // others'.
            bool isMe = Nicks.Equals (nick, ownNick);
            if (FindChannel (channel, out window))
            {
                window.UserParted (nick, isMe);
            }

            if (isMe)
            {
                // Update offline status
                IEnumerable <String> nickList = status.UserNicks;
                status.Unsubscribe ();
                foreach (string listNick in nickList)
                {
                    if (IRCWindows.ContainsKey (listNick) && !isUserVisible (listNick))
                        printContextOutput (listNick,
                            Formatting.formatMiscAction (listNick, "is offline: last seen on " + channel, null, TextStyle.UserPart));
                }
            }
            else if (IRCWindows.ContainsKey (nick) && !isUserVisible (nick))
            {
                // Someone else left
                printContextOutput (nick, Formatting.formatMiscAction (nick, "is offline: left " + channel, null, TextStyle.UserPart));
            }
        }

        bool ShowStatusMessages (string type)
        {
            // Types are compared upper-case, so "quit" and "QUIT" hide the same messages.
            return !m_hideMessages.Contains (type.ToUpper ());
        }

        void UserKicked (String channel, String source, String nick, String reason)
        {
            TextStyle textStyleUserActivity = TextStyle.UserPart;

            if (ShowStatusMessages ("KICK"))
            {
                printContextOutput (channel, Formatting.formatMiscAction (
                    nick, TextLine.Simple ("was kicked by ", textStyleUserActivity) + TextLine.UserNameEx (Nicks.Extract (source), textStyleUserActivity), reason, TextStyle.UserPart));
            }

            // A kick is processed like a part after the kick line is printed.
            UserPartedCommon (channel, nick);
        }

        void UserParted (String channel, String user, String reason)
        {
            // Reason is optional: #channel nick@host :Reason
            String sourceNick = Nicks.Extract (user);

            // uses + or - user string matching
            if (ShowStatusMessages ("PART"))
            {
                printContextOutput (channel, Formatting.formatMiscAction (user, "has left", reason, TextStyle.UserPart));
            }

            // The record is updated with the bare nick, while the printed line shows the full
            // source.
            UserPartedCommon (channel, sourceNick);
        }

        /// <summary>
        /// Adds the nick to the channel record and ensures a channel window exists, creating one if
        /// needed. On our own join it queues MODE and WHO for the channel. Open query windows get
        /// an "is online" note when the nick was not visible in any channel before this join.
        /// </summary>
        void UserJoined (String channel, String user)
        {
            String nick = Nicks.Extract (user);
            // Measured before AddNick below, so it reports whether the nick was visible anywhere
            // before this join.
            bool isWindowOpen = isUserVisible (nick);

            // Add name to ChannelStatus
            this.ChannelStatus (channel).AddNick (nick, "");

            // check if join was for own user
            bool isMe = Nicks.Equals (nick, ownNick);

            if (!IsClosing)
            {
                IChannelWindow window;
                if (!FindChannel (channel, out window))
                {
                    // The channel window may not exist yet (e.g. when joined through a bouncer)
                    window = OpenChannel (channel);
                }

                // Notify new window created
                window.UserJoined (user, isMe);
            }

            // Our own join fetches the channel modes and WHO data; the WHO is not recorded as
            // requested, so its replies only update away flags.
            if (isMe && !IsClosing)
            {
                // Request channel information
                addCommand (new IRCCommand ("MODE", channel));
                addCommand (new IRCCommand ("WHO", channel));
                // NAMES is sent as of RFC 1459
            }

            if (IRCWindows.ContainsKey (nick) && !isWindowOpen)
            {
                printContextOutput (nick, Formatting.formatMiscAction (user, "is online: joined " + channel, null, TextStyle.UserJoin));
            }

            if (ShowStatusMessages ("JOIN"))
            {
                printContextOutput (channel, Formatting.formatMiscAction (user, "has joined", null, TextStyle.UserJoin));
            }
        }

        /// <summary>
        /// For each name, prefixes are stripped with the current prefix list, and an open query
        /// whose nick is not yet visible gets an "is online" note. Visibility is checked before
        /// SetNameList adds the names; the channel comes from NameListChannel, which the caller
        /// passes as the argument too.
        /// </summary>
        void SetChannelNameList (String channel, IEnumerable <String> userSpecList)
        {
            foreach (string user in userSpecList)
            {
                String nick = Nicks.Undecorate (user, InstanceData.ModeSpecs.Prefixes.PrefixList);

                if (IRCWindows.ContainsKey (nick) && !isUserVisible (nick))
                {
                    printContextOutput (nick,
                        Formatting.formatMiscAction (nick, "is online: seen on " + InstanceData.NameListChannel, null, TextStyle.UserJoin));
                }
            }

            this.ChannelStatus (InstanceData.NameListChannel).SetNameList (userSpecList);
        }

        static string reconnectMessage (TimeSpan delay)
        {
            // Delays up to 5 seconds print a short message; longer ones show the delay and how to
            // reconnect immediately.
            if (delay <= TimeSpan.FromSeconds (5))
            {
                return "Reconnecting ...";
            }
            else
            {
                return "Reconnecting in " + delay.ToString () + "; type \"/reconnect\" to reconnect immediately.";
            }
        }

        /// <summary>
        /// Resets everything tied to the lost connection, in order. Connected state is cleared,
        /// ending AwayCheckLoop. Joined channels are saved for the startup script to rejoin, and
        /// the nick falls back to the first configured one. Then the instance data is replaced,
        /// which stops floodTimerLoop and logInTimerProc, scripts and streams are aborted, and the
        /// queue is emptied. Finally the reason is printed and every window is told.
        /// </summary>
        void onDisconnected (Exception e)
        {
            ClearConnectedState ();

            // Save channels where we had joined
            foreach (ChannelStatus status in SubscribedChannels)
            {
                // Channels where our nick was listed go into m_droppedChannels, which the next
                // startup script rejoins.
                m_droppedChannels.Add (status.ChannelName);
                status.Unsubscribe ();
            }

            // Set offline
            bool wasLoggedIn = InstanceData.LoggedIn;

            if (!Nicks.Equals (ownNick, serverParams.nickList [0]))
            {
                // Fall back to user-configured nick
                onNickChange (ownNick, serverParams.nickList [0]);
            }

            // Go offline
            m_instanceData = new ServerConnectionInstanceData ();

            foreach (ScriptContextImpl script in scriptsRunning)
                script.OnAborted ();    // will not generate more queue messages

            scriptsRunning.Clear ();

            foreach (EventStream stream in eventStreams)
                stream.Cancel ();

            eventStreams.Clear ();
            
            commandQueue.Clear ();
            // A fresh semaphore matches the emptied queue, whose old release count no longer
            // corresponds to any item.
            commandQueueReady = new SemaphoreSlim (0);

            // Log disconnect message
            e = walkNetException (e);

            String message;
            if (e is SocketException)
                message = "Disconnected: " + e.Message;
            else if (e is ReconnectException)
                message = reconnectMessage (((ReconnectException)e).RequestedDelay);
            else
                message = "Unexpected Protocol Error: " + e.Message;

            // After a login the message goes to every window; before login it goes only to the
            // server window.
            if (wasLoggedIn)
                PrintOutput_Dispatch (message);
            else
                PrintServerOutput (message);

            m_serverWindow.HandleDisconnection ();

            foreach (IMessageWindow context in IRCWindows.Values)
                context.HandleDisconnection ();
        }

        void PrintOutput_Dispatch (String msg)
        {
            // Show all of this on all windows
            PrintServerOutput (msg);

            // Each window gets the message through printContextOutput, so it is logged per window
            // as well.
            foreach (String target in IRCWindows.Keys)
                printContextOutput (target, msg);
        }

        /// <summary>
        /// Returns configured nicks in order, advancing Connect_OwnNickProgress. Once the list is
        /// exhausted it returns Nicks.RandomDerive variants of the first nick, or fully random
        /// nicks when the list is empty.
        /// </summary>
        string _TryNextNick ()
        {
            String [] nickList = serverParams.nickList;
            
            // Initial attempt: simply try all nicks
            if (InstanceData.Connect_OwnNickProgress < nickList.Length)
            {
                return nickList [InstanceData.Connect_OwnNickProgress++];
            }

            // Secondary attempt: try to fabricate a 5 letter pronounceable nick; if that doesn't work
            // keep randomizing
            if (nickList.Length == 0)
            {
                return Nicks.RandomEx ();
            }
            else
            {
                // The progress counter is passed by reference so each call yields the next
                // variant.
                return Nicks.RandomDerive (nickList [0], ref InstanceData.Connect_RandomNickProgress);
            }
        }

        string TryNextNick ()
        {
            // Every candidate is truncated to the server's NICKLEN before use.
            return PreprocessNick (_TryNextNick ());
        }

        /// <summary>
        /// Entry point for each received line. PING is answered with PONG directly and bypasses the
        /// dispatcher; all other events go to processReceivedEvent. Parse failures are counted and
        /// printed along with the raw line, and any failure while reporting is swallowed.
        /// </summary>
        void processReceivedEvent_inThread (String eventString)
        {
            Debug.WriteLine (" > " + eventString);
            try
            {
                IRCEvent eventData = IRCEvent.FromInput (eventString);

                // PING is always handled here
                if (eventData.What == "PING")
                {
                    // The PONG echoes the server's first PING parameter.
                    addCommand (new IRCCommand ("PONG", eventData.Data [0]));
                }
                else
                {
                    processReceivedEvent (eventData);
                }
            }
            catch (Exception e)
            {
                try
                {
                    HandleEventError ();
                    printOutput_threadSafe ("Low-level event processing failure: " + e.Message);
                    printOutput_threadSafe (eventString);
                }
                catch
                {
                    // Silently fail on exceptions
                }
            }
        }

        /// <summary>
        /// Counts the error under the lock on ServerErrorHelper and, once the helper says to abort,
        /// queues a reconnect with the one-hour error delay.
        /// </summary>
        void HandleEventError ()
        {
            bool	shouldAbort = false;

            lock (InstanceData.ServerErrorHelper)
            {
                InstanceData.ServerErrorHelper.OnError ();

                shouldAbort = InstanceData.ServerErrorHelper.ShouldAbort;
            }

            if (shouldAbort)
            {
                // Too many errors
                printOutput_threadSafe ("Too many errors - disconnecting from server");
                addReconnectRequest (ReconnectRequest.ErrorDelay);
            }
        }

        /// <summary>
        /// Walks the InnerException chain and returns the first SocketException; otherwise returns
        /// the original exception, not the innermost one. For example, an IOException wrapping a
        /// SocketException gives the SocketException.
        /// </summary>
        static Exception walkNetException (Exception e)
        {
            Exception current = e;  // probably enough

            while (true)
            {
                if (current is SocketException)
                    return current;

                if (current.InnerException == null)
                    return e;

                current = current.InnerException;
            }
        }

        void OnConnecting ()
        {
            // The login timer task is started and not awaited.
            logInTimerProc ();
        }

        /// <summary>
        /// Waits 180 seconds, then queues a reconnect in two minutes if this same instance has
        /// still not logged in. A disconnect in the meantime replaces m_instanceData, so an old
        /// timer returns silently.
        /// </summary>
        async Task logInTimerProc ()
        {
            var instanceData = m_instanceData;

            await Task.Delay (180 * 1000);

            if (IsClosing || instanceData != m_instanceData)
                return;

            if (!instanceData.LoggedIn)
            {
                PrintOutput ("Log in failure: timeout");
                addCommand (new ReconnectRequest (TimeSpan.FromMinutes (2)));
            }
        }

        /// <summary>
        /// Produces a line of ten random nicks separated by spaces.
        /// </summary>
        static String debugRandomStr ()
        {
            // 10 nicks
            return (Nicks.RandomEx () + " "
                + Nicks.RandomEx () + " "
                + Nicks.RandomEx () + " "
                + Nicks.RandomEx () + " "
                + Nicks.RandomEx () + " "
                + Nicks.RandomEx () + " "
                + Nicks.RandomEx () + " "
                + Nicks.RandomEx () + " "
                + Nicks.RandomEx () + " "
                + Nicks.RandomEx ()
                );
        }

        /// <summary>
        /// Our nick with a fixed user and host, used as the source of simulated JOIN events.
        /// </summary>
        private string DebugUserString
        {
            get
            {
                return ownNick + "!bugger@debug";
            }
        }

        /// <summary>
        /// Stands in for the server in debug mode by consuming the command queue. A JOIN with one
        /// parameter yields a JOIN event, 100 NAMES lines with random nicks and the end-of-NAMES
        /// line; a one-parameter MODE yields a 324 with "+". Any exception ends the loop silently.
        /// </summary>
        async void DebugInputParser ()
        {
            // Simulates server responses for testing
            try
            {
                while (!IsClosing)
                {
                    // Non-IRCCommand items such as raw strings come back as null from the cast and
                    // are skipped.
                    IRCCommand command =
                        await pollCommand (TimeSpan.FromSeconds (10)) as IRCCommand;

                    if (command != null)
                    {
                        Debug.WriteLine (command.MakeString ());

                        if (command.command == "JOIN" && command.parameters.Length == 1)
                        {
                            String channel = command.parameters [0];

                            // Simulate JOIN
                            IRCEvent simJoin = new IRCEvent (
                                DebugUserString, "JOIN", new String [] { channel });

                            processReceivedEvent (simJoin);

                            // Simulate 100 NAMES entries

                            for (int ix = 0; ix < 100; ix ++)
                            {
                                IRCEvent simNames = new IRCEvent (
                                    serverParams.hostName, "353", new String [] {
                                        ownNick, "=", channel, Nicks.Random ()});

                                processReceivedEvent (simNames);
                            }

                            IRCEvent simEnd = new IRCEvent (
                                serverParams.hostName, "366",
                                new String [] { ownNick, channel, "End of /NAMES list" });
                            
                            processReceivedEvent (simEnd);
                        }
                        else if (command.command == "WHO")
                        {
                            // Can't simulate the 352 -> messes up UI
                        }
                        else if (command.command == "MODE" && command.parameters.Length == 1)
                        {
                            // "MODE #Debug" -> Simulate that at least
                            String channel = command.parameters [0];

                            IRCEvent simMode = new IRCEvent (
                                serverParams.hostName, "324",
                                new String [] { ownNick, channel, "+" });
                            
                            processReceivedEvent (simMode);
                        }
                    }
                }
            }
            catch {
                // Sorry, doesn't matter
            }
        }

        /// <summary>
        /// Marks the startup script as finished so TestStartupInterrupt allows commands, starts the
        /// simulated server, and queues JOINs for the auto-join channels. The "infinite-text" task
        /// prints random lines every 500 ms until cancelled; "100-lines" prints 100 numbered lines
        /// once per window.
        /// </summary>
        async void DebugProc (String task)
        {
            m_instanceData.StartupScriptFinished = true;

            DebugInputParser ();

            try
            {
                // Join the auto-join channels
                foreach (ChannelJoinEntry chan in serverParams.autoJoinChannelsList)
                    addCommand (new IRCCommand ("JOIN", chan.Name));

                if (task == "infinite-text.debug")
                {
                    while (true)
                    {
                        // Cancellation of the abort token throws out of the delay, and the empty
                        // catch ends the task.
                        await Task.Delay (500, AbortToken);

                        foreach (IMessageWindow context in IRCWindows.Values)
                        {
                            printOutputHere (context, debugRandomStr ());
                        }
                    }
                }
                else if (task == "100-lines.debug")
                {
                    await Task.Delay (500, AbortToken);

                    foreach (IMessageWindow context in IRCWindows.Values)
                        for (int ix = 0; ix < 100; ix ++)
                        {
                            printOutputHere (context, "Line " + (ix + 1));
                        }
                }
            }
            catch
            {
            }
        }

        CancellationToken AbortToken
        {
            get
            {
                // Cancelled by RequestClose and Dispose; everything waiting on this token stops
                // when the connection closes.
                return m_abortHandler.Token;
            }
        }

        /// <summary>
        /// Runs connection attempts until closing. Each attempt opens the stream, starts the read
        /// loop, registers with CAP, USER, PASS and NICK, then polls the command queue once per
        /// second and sends each item. Any exception leads to onDisconnected and a wait of 5
        /// seconds or the requested delay before the next attempt.
        /// </summary>
        async Task WorkerProc ()
        {
            // SASL is used only when enabled and both the account and the password are non-empty.
            bool useSASL = serverParams.useSASL &&
                serverParams.nickPassword.Length > 0 &&
                serverParams.nickAccount.Length > 0;

            while (!IsClosing)
            {
                try
                {
                    printOutput_threadSafe ("Connecting...");
                    // The login timer starts for this attempt's instance data.
                    InMainThread (() => OnConnecting ());

                    String identName = InstanceData.IdentName;
                    if (identName != null)
                    {
                        IdentManager.Bump (identName);
                    }

                    // Cleared before each attempt so Connected is false until the registration
                    // lines are sent.
                    ClearConnectedState ();

                    using (NetStreamText stream = new NetStreamText (serverParams.textEncoding, null))
                    {
                        using (CancellationTokenSource readLinesCancel = new CancellationTokenSource ())
                        {
                            // Reply timeout state shared with the read callback: timeOutValid is
                            // set when a command expecting a reply is sent and cleared by any
                            // received line.
                            DateTime timeOutBase = DateTime.UtcNow;
                            bool timeOutValid = false;

                            await stream.Open (new NetStreamArg
                            {
                                remoteHost = serverParams.hostName.Trim (),
                                remotePort = serverParams.hostPort,
                                useSSL = serverParams.useSSL,
                                verifySSL = serverParams.verifySSL
                            }, AbortToken);

                            // Each received line is dispatched on the read loop's callback; the
                            // loop stops when readLinesCancel is cancelled.
                            Task readLinesTask =
                                stream.ReadLinesLoop (line =>
                                {
                                    // Correct behavior is not to mark socket as alive
                                    // when Socket.BeginRead reads input, rather when
                                    // we receive an IRC event
                                    timeOutValid = false;
                                    processReceivedEvent_inThread (line);
                                },
                                readLinesCancel.Token, -1);

                            // Request SASL access, hold off the
                            // reply until we're ready (via isHandshakeOver)
                            // flag
                            if (useSASL)
                            {
                                // Requested before USER and NICK, so the server holds registration
                                // until the CAP exchange ends with CAP END.
                                await stream.SendLine("CAP REQ :sasl");
                            }

                            // Logging in on the IRC network.
                            string serverUser = serverParams.serverUser;
                            // The user name falls back from the configured value to the ident name
                            // and finally to a random nick.
                            if (serverUser == null)
                                serverUser = "";

                            if (serverUser == "" && identName != null)
                                serverUser = identName;
                            if (serverUser == "")
                                serverUser = Nicks.RandomEx ();

                            // USER carries fixed filler words for its middle fields and the full
                            // name as the trailing parameter.
                            await stream.SendLine ("USER " + serverUser + " asdf asdf :" + m_fullName, AbortToken);
                            if (serverParams.serverPassword.Length > 0)
                            {
                                await stream.SendLine ("PASS " + serverParams.serverPassword, AbortToken);
                            }

                            // Begin with our first nick entry.
                            await stream.SendLine ("NICK " + ownNick, AbortToken);

                            // Creates the connection cancellation source that AwayCheckLoop uses
                            // after login.
                            Connected = true;

                            for (;;)
                            {
                                // Check for user abort
                                if (IsClosing)
                                {
                                    // On close, QUIT is sent with the requested message, the read
                                    // loop is cancelled and awaited, and the stream is closed;
                                    // failures at each step are ignored.
                                    Debug.WriteLine ("Quitting: " + m_requestedQuitMessage);
                                    try
                                    {
                                        await stream.SendLine (
                                            Commands.Quit (m_requestedQuitMessage).MakeString ());
                                    }
                                    catch
                                    {
                                        // Fails on already aborted streams
                                    }

                                    readLinesCancel.Cancel ();

                                    try
                                    {
                                        await readLinesTask;
                                    }
                                    catch
                                    {
                                        // Output is ignored
                                    }

                                    try
                                    {
                                        await stream.CloseGracefully ();
                                    }
                                    catch
                                    {
                                    }

                                    return;
                                }

                                // Polling once per second lets the loop notice IsClosing and check
                                // the reply timeout even when no commands arrive.
                                object o = await pollCommand (TimeSpan.FromSeconds (1));

                                if (o != null)
                                {
                                    try
                                    {
                                        // The timer starts only when it is not already running, so
                                        // the deadline counts from the first command still waiting
                                        // for input.
                                        if (o is IRCCommand && !timeOutValid &&
                                            ((IRCCommand)o).ExpectsServerReply)
                                        {
                                            timeOutBase = DateTime.UtcNow;
                                            timeOutValid = true;
                                        }

                                        // Raw strings are sent verbatim; IRCCommands are formatted
                                        // by MakeString.
                                        if (o is string || o is IRCCommand)
                                        {
                                            String what;
                                            if (o is string)
                                                what = (String)o;
                                            else
                                                what = ((IRCCommand)o).MakeString ();
                                            
                                            Debug.WriteLine ("> " + what);
                                            await stream.SendLine (what, AbortToken);
                                        }
                                        else if (o is ReconnectRequest)
                                        {
                                            // restart
                                            throw new ReconnectException (((ReconnectRequest)o).Delay);
                                        }
                                        else
                                        {
                                            Debug.WriteLine ("Unknown Command");
                                        }
                                    }
                                    catch (Exception excp)
                                    {
                                        // Socket errors and reconnect requests leave the session
                                        // through the outer catch; other errors are printed and
                                        // the loop goes on.
                                        if (walkNetException (excp) is SocketException ||
                                            excp is ReconnectException)
                                        {
                                            // Passthrough
                                            throw;
                                        }

                                        printOutput_threadSafe ("Error while executing command: " + excp.Message);
                                    }
                                }

                                // Example: a command that expects a reply is sent at t = 0 and no
                                // line arrives; at t = 181 s the timeout exception forces a
                                // reconnect.
                                if (!timeOutValid ||
                                    DateTime.UtcNow <= timeOutBase + TimeSpan.FromSeconds (180))
                                    continue;

                                // Push it to the common exception handler.
                                throw new TimeoutException();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        // A close during the session leaves the worker loop instead of
                        // reconnecting.
                        if (IsClosing)
                            break;

                        // Resets per-connection state before waiting, so new commands during the
                        // wait land in the fresh queue.
                        onDisconnected (e);

                        // Default delay unless the exception carries a requested one.
                        TimeSpan delay = TimeSpan.FromSeconds (5);
                        if (e is ReconnectException)
                        {
                            delay = ((ReconnectException)e).RequestedDelay;
                        }

                        DateTime timeOutBase = DateTime.UtcNow;

                        // Loop, wait out delay
                        do
                        {
                            // Check for user abort
                            if (IsClosing)
                                return;

                            object o = await pollCommand (TimeSpan.FromSeconds (1));

                            // During the wait only reconnect requests matter: each restarts the
                            // countdown with its own delay. Other queued commands are taken and
                            // discarded.
                            if (o != null && o is ReconnectRequest)
                            {
                                delay = ((ReconnectRequest)o).Delay; timeOutBase = DateTime.UtcNow;
                                printOutput_threadSafe (reconnectMessage (delay));
                            }
                        }
                        while (DateTime.UtcNow - timeOutBase < delay);
                    }
                    catch
                    { 
                        // A failure while disconnecting or waiting ends the worker instead of
                        // retrying.
                        break;
                    }
                }
            }
        }

        private bool Connected
        {
            get
            {
                // Connected means the connection cancellation source exists.
                return m_connectionAbortHandler != null;
            }
            set
            {
                if (!value)
                    ClearConnectedState ();
                else
                    SetConnectedState ();
            }
        }

        private CancellationToken ConnectionAbortToken
        {
            get
            {
                // Throws when not connected; OnLoggedIn runs only after WorkerProc has set
                // Connected, so AwayCheckLoop gets a valid token.
                if (!Connected)
                    throw new InvalidOperationException ();

                return m_connectionAbortHandler.Token;
            }
        }

        private void SetConnectedState ()
        {
            // Idempotent: an existing source is kept.
            if (m_connectionAbortHandler != null)
                return;

            m_connectionAbortHandler = new CancellationTokenSource ();
        }

        private void ClearConnectedState ()
        {
            if (m_connectionAbortHandler != null)
            {
                // Cancelled before disposal so loops waiting on the token end instead of waiting
                // forever.
                m_connectionAbortHandler.Cancel ();
                m_connectionAbortHandler.Dispose ();
                m_connectionAbortHandler = null;
            }
        }

        private LinkedList <ChannelStatus> SubscribedChannels
        {
            get
            {
                // Built anew on each call from the records that list our own nick.
                LinkedList <ChannelStatus> outList =
                    new LinkedList <ChannelStatus> ();

                foreach (ChannelStatus status in m_channelStatus.Values)
                {
                    if (status.HaveNick (ownNick))
                        outList.AddLast (status);
                }

                return outList;
            }
        }

        /// <summary>
        /// Starts shutdown once; later calls return. An empty message is replaced by the
        /// preferences default. Cancelling the abort token stops the worker loop, which then sends
        /// QUIT, and makes InMainThread drop further work. The shutdown message is printed to
        /// joined channels and the server window, then all windows are closed.
        /// </summary>
        public void RequestClose (String quitMessage)
        {
            Debug.WriteLine ("Request close on: " + NetName + " reason: " + quitMessage);
            if (IsClosing)
                return;

            if (quitMessage == null || quitMessage == "")
                quitMessage = Prefs.defaultQuitMessage();

            m_requestedQuitMessage = quitMessage;

            // Cancelled before the windows close so handlers triggered by the closes see IsClosing
            // and skip work such as opening new queries.
            m_abortHandler.Cancel ();

            // Display a message about it
            String message =
                (quitMessage != null && quitMessage != "") ?
                    "Shutting down: " + quitMessage :
                    "Shutting down.";

            foreach (ChannelStatus status in SubscribedChannels)
                printContextOutput (status.ChannelName, message);

            printContextOutput (null, message);
            // End windows
            try
            {
                m_serverWindow.Close ();
            }
            catch (Exception excp)
            {
                Debug.WriteLine ("ServerWindow.Close() failure: " + excp.Message);
            }

            // Iterates a copy because closing a window can call WindowClosed, which removes its
            // entry from IRCWindows.
            foreach (IMessageWindow window in new List <IMessageWindow> (IRCWindows.Values).ToArray ())
            {
                try
                {
                    window.Close ();
                } catch (Exception excp)
                {
                    Debug.WriteLine ("IMessageWindow.Close() failiure: " + excp.Message);
                }
            }
        }

        // Called from the GUI thread
        public void WindowClosed ()
        {
            // connected status changes from here (...)
            RequestClose (null);
        }

        public bool IsClosing
        {
            get
            {
                // True after Dispose has cleared the handler, as well as once cancellation was
                // requested.
                return m_abortHandler == null || m_abortHandler.IsCancellationRequested;
            }
        }

        bool FindChannel (String name, out IChannelWindow window)
        {
            IMessageWindow rawWindow;

            if (!IRCWindows.TryGetValue (name, out rawWindow))
            {
                window = null;
                return false;
            }

            // A query window under the same name does not count as a channel window.
            if (!(rawWindow is IChannelWindow))
            {
                window = null;
                return false;
            }

            window = (IChannelWindow)rawWindow;
            return true;
        }

        void OnLoggedInCheck ()
        {
            // Runs OnLoggedIn once per instance data; the MOTD, the end of 005 replies or other
            // signals may all call this.
            if (!InstanceData.LoggedIn)
            {
                InstanceData.LoggedIn = true;
                OnLoggedIn ();
            }
        }

        public bool IsLoggedIn
        {
            get
            {
                // Reports whether the startup script has finished, which happens after the server
                // login itself.
                return InstanceData.StartupScriptFinished;
            }
        }

        /// <summary>
        /// Runs once per connection after login: sends the away state, starts the startup script
        /// with the configured nicks truncated to NICKLEN, the channels to join and the
        /// authentication settings, and starts the periodic away check.
        /// </summary>
        void OnLoggedIn ()
        {
            applyAwayEx(true);
            ServerStartupScript.Param startupParams = new ServerStartupScript.Param ();

            // Start startup script
            startupParams.NickList =
                (String [])serverParams.nickList.Clone ();

            for (int ix = 0; ix < startupParams.NickList.Length; ix ++)
            {
                startupParams.NickList [ix] =
                    PreprocessNick (startupParams.NickList [ix]);
            }

            startupParams.ChanList = ArrayHelper.Arrayify (serverParams.autoJoinChannelsList);
            startupParams.NickPassword = serverParams.nickPassword;
            startupParams.NickAccount = serverParams.nickAccount;
            startupParams.UserModes = serverParams.userModes;
            startupParams.AllowRandomNick = serverParams.allowRandomNick;
            startupParams.InviteHandlers = serverParams.GetInviteHandlers ();
            startupParams.ExtraStartupCommands = serverParams.GetExtraStartupCommands ();
            // NickServ authorization by the script is requested only when SASL did not succeed.
            startupParams.ShouldAuthorize = !InstanceData.SASLSuccessful;

            // The dropped channels from the last disconnect are rejoined by the script;
            // StartupScriptDone then clears the list.
            new ServerStartupScript (
                new ScriptContextImpl (this, new StartupScriptTag ()),
                startupParams,
                m_droppedChannels);

            AwayCheckLoop ();
        }

        /// <summary>
        /// Marks the startup script's context; ScriptDone and ScriptFailure check for this type,
        /// and ToString supplies the name used in their messages.
        /// </summary>
        class StartupScriptTag
        {
            public override string ToString ()
            {
                return "Startup Script";
            }
        }

        /// <summary>
        /// Once a minute, picks a random joined channel and sends WHO for it, refreshing away flags
        /// through the 352 handler without printing. It stops when the connection token is
        /// cancelled on disconnect.
        /// </summary>
        async Task AwayCheckLoop ()
        {
            CancellationToken cancel = ConnectionAbortToken;
            Random r = new Random ();

            try
            {
                for (;;)
                {
                    await Task.Delay (TimeSpan.FromMinutes (1), cancel);

                    LinkedList <ChannelStatus> subList = SubscribedChannels;
                    if (subList.Count > 0)
                    {
                        // Pick channel at random
                        int x = r.Next () % subList.Count;
                        ChannelStatus chosenStatus = null;
                        foreach (ChannelStatus status in subList)
                        {
                            // Walks to the randomly chosen index: with three channels and index 2,
                            // the third channel is picked.
                            if (x == 0)
                            {
                                chosenStatus = status;
                                break;
                            }
                            x--;
                        }

                        if (chosenStatus != null)
                        {
                            // Issue a /WHO on it
                            addCommand (new IRCCommand ("WHO", chosenStatus.ChannelName));
                        }
                    }
                }
            }
            catch
            {
                // Whatever
            }
        }

        void StartupScriptDone ()
        {
            // Allows the commands that TestStartupInterrupt blocked and forgets the channels to
            // rejoin.
            m_instanceData.StartupScriptFinished = true;
            m_droppedChannels.Clear ();
        }

        void ScriptNew (ScriptContextImpl script)
        {
            // Every new ScriptContextImpl ends up here from its constructor, so onDisconnected can
            // abort every running script.
            scriptsRunning.AddLast (script);
        }

        void ScriptDone (ScriptContextImpl script, bool quiet)
        {
            // Quiet completion and untagged scripts print nothing; the startup script's completion
            // also unblocks user commands.
            scriptsRunning.Remove (script);
            // Print message unless quiet
            if (script.Tag != null && !quiet)
                printOutput_threadSafe (script.Tag.ToString () + " finished OK");

            if (script.Tag is StartupScriptTag)
            {
                StartupScriptDone ();
            }
        }

        void InMainThread (Action a)
        {
            // Runs the action synchronously on the calling thread; the only effect is to skip it
            // once closing has begun.
            if (IsClosing)
                return;

            a ();
        }

        void ScriptFailure (ScriptContextImpl script, Exception e)
        {
            // Removes the script from the running list under a lock on that list.
            lock (scriptsRunning)
            {
                // Can never ensure 100% we don't have a race here, but this if/fail situation
                // is unlikely
                scriptsRunning.Remove (script);
            }

            if (script.Tag != null)
            {
                printOutput_threadSafe (script.Tag.ToString () + " failed: " + e.Message);

                // A failed startup script, other than an abort from disconnecting, schedules a
                // reconnect in five minutes.
                if (script.Tag is StartupScriptTag && !(e is ScriptAborted))
                    // Wait a bit, then try to reconnect
                    addReconnectRequest (TimeSpan.FromMinutes (5));
            }
        }

        /// <summary>
        /// The script side's view of the connection. Constructing one registers it in
        /// scriptsRunning, and it leaves the list through Done, DoneQuiet or Failure. After
        /// OnAborted, set during a disconnect, commands from the script are silently dropped.
        /// </summary>
        class ScriptContextImpl: IScriptContext
        {
            object tag;
            /// <summary>
            /// Volatile because OnAborted may run on a different thread from the script's command
            /// calls.
            /// </summary>
            volatile bool aborting;
            ServerConnection owner;

            public ScriptContextImpl (ServerConnection _owner, object _tag)
            {
                tag = _tag;
                owner = _owner;
                owner.ScriptNew (this);
            }

            public CancellationToken GetAborter ()
            {
                // The connection-wide abort token, cancelled when the connection closes.
                return owner.AbortToken;
            }

            public void Command (IRCUtils.IRCCommand cmd)
            {
                if (aborting)
                    return;

                // Script commands from this method skip flood control.
                owner.addCommandImmediate (cmd);
            }

            public void CommandFloodable (IRCUtils.IRCCommand cmd)
            {
                if (aborting)
                    return;

                // Floodable script commands share the flood queue with user input.
                owner.addCommand (cmd);
            }

            public EventStream MakeEventStream ()
            {
                // The stream registers itself in the owner's eventStreams and receives every
                // processed event.
                return new EventStreamImpl (owner);
            }

            public void Done ()
            {
                owner.ScriptDone (this, false);
            }

            public void DoneQuiet ()
            {
                owner.ScriptDone (this, true);
            }

            public void Failure (Exception e)
            {
                owner.ScriptFailure (this, e);
            }

            public String GetOwnNick ()
            {
                return owner.ownNick;
            }

            public void OnAborted ()
            {
                aborting = true;
            }

            public object Tag
            {
                get
                {
                    return tag;
                }
            }

            public void PrintOutput (String message)
            {
                // Untagged scripts print nothing.
                if (tag != null)
                {
                    owner.printOutput_threadSafe (tag.ToString () + ": " + message);
                }
            }

            public String ServerHostName ()
            {
                return owner.ServerHostName;
            }
        }

        public String ownNick
        {
            get
            {
                // Changes only through onNickChange, driven by server events or registration
                // retries.
                return m_ownNick;
            }
        }

        static PreferencesData Prefs
        {
            get
            {
                // Called multiple times on refresh
                return PreferencesManager.Current;
            }
        }

        void PrintServerOutput (TextLine message)
        {
            // Server output goes through the full path, so it is logged and reported like other
            // lines.
            printContextOutput (null, message);
        }

        void PrintServerOutput (String message)
        {
            printContextOutput (null, message);
        }

        public String NetName
        {
            get
            {
                return m_netName;
            }
        }

        public ServerConnectionInstanceData InstanceData
        {
            get
            {
                // Replaced on every disconnect; code holding an older reference compares it with
                // this to detect that.
                return m_instanceData;
            }
        }

        public void DCCSendRemove (DCCSend send)
        {
            // Removes the send from the list searched for resume requests.
            m_activeDCCSends.Remove (send);
        }

        public void DCCSendAdd (DCCSend send)
        {
            // Registers the send so DCCResumeRequested can find it.
            m_activeDCCSends.AddLast (send);
        }

        public void DCCReceiveRemove (DCCReceive recv)
        {
            // Removes the receive from the list searched for offers and accepts.
            m_activeDCCReceives.Remove (recv);
        }

        public void DCCReceiveAdd (DCCReceive recv)
        {
            // Registers the receive so incoming offers and ACCEPT replies can reach it.
            m_activeDCCReceives.AddLast (recv);
        }

        static bool DCCMatch (DCCDescription desc, string nick, string fileName, ushort port)
        {
            // Nick comparison follows Nicks.Equals, while the file name must match exactly and the
            // port must be equal.
            return Nicks.Equals (desc.Nick, nick) &&
                    desc.FileName == fileName &&
                    desc.Port == port;
        }

        private bool DCCResumeAccepted (string nick, string fileName, ushort port, ulong resumeOffset)
        {
            // Search for matching active receiver
            foreach (DCCReceive recv in m_activeDCCReceives)
            {
                // The first matching receive that accepts the offset wins.
                if (DCCMatch (recv.Description, nick, fileName, port) &&
                    recv.ResumeAccepted (resumeOffset))
                    return true;
            }

            return false;
        }

        private bool DCCResumeRequested (string nick, string fileName, ushort port, ulong resumeOffset)
        {
            // Search for matching DCCSend
            foreach (DCCSend send in m_activeDCCSends)
            {
                // A matching send that agrees to resume is answered with "DCC ACCEPT name port
                // offset", mirroring the request: RESUME "file.txt" 5000 1024 gives ACCEPT
                // "file.txt" 5000 1024.
                if (DCCMatch (send.Description, nick, fileName, port) &&
                    send.TryResume (resumeOffset))
                {
                    // actually perform the resume
                    addCommand (Commands.CTCP (nick, "DCC",
                        "ACCEPT " + Commands.EncloseFilename (fileName) + " " +
                            port.ToString () + " " + resumeOffset.ToString ()));
                    return true;
                }
            }

            return false;
        }

        // This is called whenever the user of the GUI tries a command for the first time,
        // if the context window is active
        // Returns true if the user can execute the command
        bool TestStartupInterrupt (IMessageWindow context)
        {
            // Prints the refusal in the window where the command was typed.
            if (!InstanceData.StartupScriptFinished)
            {
                printOutputHere (context, "Command ignored - Startup Script still active, please wait.");
                return false;
            }

            return true;
        }

        public string ServerHostName
        {
            get
            {
                // The configured host name, not the server's self-reported name.
                return serverParams.hostName;
            }
        }

        public bool CurrentEventBounced
        {
            get
            {
                // False outside event processing, when CurEvent is null.
                IRCEvent	evt = CurEvent;

                if (evt == null)
                    return false;

                return evt.Bounced;
            }
        }

        String CurEventSource
        {
            get
            {
                // Null outside event processing, which testHalfIgnore treats as "cannot evaluate".
                if (CurEvent == null)
                    return null;

                return CurEvent.Source;
            }
        }

        /// <summary>
        /// Closes the connection, clears connected state, disposes the command semaphore, leaves
        /// g_connections and disposes the abort source. A pending pollCommand may throw once the
        /// semaphore is disposed, and its filter returns null because IsClosing is already true.
        /// </summary>
        public void Dispose ()
        {
            // Disconnect, if connected
            RequestClose (null);

            ClearConnectedState ();
            commandQueueReady.Dispose ();

            g_connections.Remove (this);

            if (m_abortHandler != null)
            {
                m_abortHandler.Cancel ();
                m_abortHandler.Dispose ();
                // Setting the handler to null keeps IsClosing true after disposal.
                m_abortHandler = null;
            }
        }

        /// <summary>
        /// An event stream tied to this connection: it is added to eventStreams on construction,
        /// removed in Disposing and cancelled by onDisconnected.
        /// </summary>
        class EventStreamImpl: EventStream
        {
            private ServerConnection m_owner;

            public EventStreamImpl (ServerConnection _owner)
                : base (_owner.AbortToken)
            {
                m_owner = _owner;

                // From here on the stream receives every non-ignored event in the dispatcher.
                m_owner.eventStreams.AddLast (this);
            }

            protected override void Disposing ()
            {
                // Removed before the base disposal runs, so the dispatcher no longer adds events
                // to it.
                m_owner.eventStreams.Remove (this);

                base.Disposing ();
            }
        }

        class UnknownWINCommand : IRCUtils.InvalidIRCCommand
        {
            /// <summary>
            /// Derives from InvalidIRCCommand, and runCommand's catch prints its fixed message.
            /// </summary>
            public UnknownWINCommand ()
                : base ("Unknown /WIN command")
            {
            }
        }

        /// <summary>
        /// Holds a window and a host name together.
        /// </summary>
        class DNSResolveState
        {
            public IMessageWindow Context;
            public String Host;

            public DNSResolveState (IMessageWindow context, String host)
            {
                Context = context;
                Host = host;
            }
        }

        // Signal to terminate the read/write loop and retry
        class ReconnectException : Exception
        {
            /// <summary>
            /// The delay WorkerProc waits before the next connection attempt.
            /// </summary>
            private TimeSpan m_requestedDelay;

            /// <summary>
            /// Thrown by WorkerProc on a queued ReconnectRequest and caught by its outer handler,
            /// which takes the delay from it.
            /// </summary>
            public ReconnectException (TimeSpan requestedDelay)
                : base ("Reconnect Request")
            {
                m_requestedDelay = requestedDelay; 
            }

            public TimeSpan RequestedDelay
            {
                get
                {
                    return m_requestedDelay;
                }
            }
        }

        /// <summary>
        /// A queued object asking WorkerProc to drop the connection and reconnect after a delay; it
        /// shares the command queue with IRC commands so it acts in order.
        /// </summary>
        class ReconnectRequest
        {
            private TimeSpan m_delay;

            public ReconnectRequest (TimeSpan delay)
            {
                m_delay = delay;
            }

            /// <summary>
            /// The default 5-second delay is short enough that reconnectMessage prints just
            /// "Reconnecting ...".
            /// </summary>
            public ReconnectRequest ()
                : this (TimeSpan.FromSeconds (5))
            {
            }

            public TimeSpan Delay
            {
                get
                {
                    return m_delay;
                }
            }

            public static TimeSpan ErrorDelay
            {
                get
                {
                    // One hour, used after a KILL and after too many event errors.
                    return TimeSpan.FromHours (1);
                }
            }
        }
    }
}
