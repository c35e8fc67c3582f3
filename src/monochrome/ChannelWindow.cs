/*
 * Drives one channel's window. It listens to a ChannelStatus for changes to topic, mode, op state
 * and member nicks, and mirrors them into the topic box, title, op menu and user list. It also
 * receives per-user events from callers: joins, parts, quits, nick changes, away state and host
 * hints. Each user row is a ListViewItem whose Tag holds ChannelUserData, and m_nickMap indexes
 * those rows by nick, so the two must change together. Menu actions turn the selected nicks into
 * slash commands, batched mode changes or CTCP requests on the ServerConnection. List-mode windows
 * are kept one per mode letter and are fed by OnBanList and HandleMode.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Collections;
using IRCUtils;

namespace monochrome
{
    public partial class ChannelWindow : IRCWindow, IChannelWindow, IMessageWindow
    {
        /// <summary>
        /// Orders rows by the status column; direction 1 sorts ascending and -1 descending.
        /// </summary>
        private class SortByStatus : IComparer
        {
            private int direction;
            private string svPrefixes;

            public SortByStatus(int _direction, string _svPrefixes)
            {
                direction   = _direction;
                svPrefixes  = _svPrefixes;
            }
            /// <summary>
            /// A row's rank is the index in svPrefixes of the first prefix character found in its
            /// status text, and rows with none rank last. With a prefix list "@+", "@" ranks 0, "+"
            /// ranks 1 and "" ranks 2.
            /// </summary>
            private int rate(object item)
            {
                var txt = ((ListViewItem)item).SubItems[1].Text;
                // Prefixes are tried in list order, so with the list "@+" a status holding "@+"
                // ranks 0.
                for (int i = 0; i < svPrefixes.Length; i++)
                {
                    if (txt.IndexOf(svPrefixes[i]) >= 0)
                        return i;
                }
                return svPrefixes.Length;
            }
            public int Compare(object v1, object v2)
            {
                return direction * Comparer<int>.Default.Compare(rate(v1), rate(v2));
            }
        }

        /// <summary>
        /// Orders rows by the hostmask derived from the UserHost stored in the row's Tag, not by
        /// the displayed text.
        /// </summary>
        private class SortByHost : IComparer
        {
            private int direction;
            public SortByHost(int _direction)
            {
                direction = _direction;
            }
            private static string extractHost(object item)
            {
                // Every row built by addNick carries ChannelUserData in its Tag.
                var data = ((ListViewItem)item).Tag as ChannelUserData;
                return Nicks.ExtractHostmask(data.UserHost);
            }
            public int Compare(object v1, object v2)
            {
                return direction * string.Compare(extractHost(v1), extractHost(v2));
            }
        }

        /// <summary>
        /// Plain text comparison of one sub-item column; the parameterless form sorts column 0
        /// ascending.
        /// </summary>
        private class UserListSorter : IComparer
        {
            int column;
            int direction;

            public UserListSorter(int _column, int _direction)
            {
                column      = _column;
                direction   = _direction;
            }

            public UserListSorter()
                : this(0, 1)
            {}

            public int Compare(object v1, object v2)
            {
                return direction * string.Compare(((ListViewItem)v1).SubItems[column].Text, ((ListViewItem)v2).SubItems[column].Text);
            }
        }

        /// <summary>
        /// Name comparer on column 0, used as entry 0 of applySort's comparer array.
        /// </summary>
        private class SortByName : UserListSorter
        {
            public SortByName(int _direction)
                : base(0, _direction)
            {}
        }

        /// <summary>
        /// Combines comparers in the order they were added: the first one that finds a difference
        /// decides, and later ones only break ties. When none decides, the rows compare equal.
        /// </summary>
        private class SortChain : IComparer
        {
            LinkedList<IComparer> m_chain;

            public SortChain()
            {
                m_chain = new LinkedList<IComparer>();
            }

            public void AddChain(IComparer comparer)
            {
                m_chain.AddLast(comparer);
            }

            public int Compare(object v1, object v2)
            {
                foreach (var comparer in m_chain)
                {
                    int c = comparer.Compare(v1, v2);
                    if (c != 0)
                        return c;
                }
                return 0;
            }
        }

        /// <summary>
        /// Source of topic, mode, op state and member nicks; subscribed in the constructor and
        /// unsubscribed in OnDispose.
        /// </summary>
        private ChannelStatus m_status;

        /// <summary>
        /// Index of the last header clicked; together with lastSortDirection it decides whether the
        /// next click on the same header flips the order.
        /// </summary>
        int lastSortColumn;
        /// <summary>
        /// Per-column direction, 1 or -1, indexed 0 name, 1 status and 2 host to match the comparer
        /// array in applySort.
        /// </summary>
        int[] lastSortDirection;
        /// <summary>
        /// Maps each nick to its row. addNick, removeNick and HandleNickChange keep it matching
        /// nameList.Items, and Nicks.Comparer decides which nicks count as the same.
        /// </summary>
        Dictionary<string, ListViewItem> m_nickMap;
        /// <summary>
        /// Open list windows keyed by mode letter, such as 'b' or 'I'; there is at most one per
        /// letter.
        /// </summary>
        Dictionary<char, BanListWindow> m_listWindows;

        /// <summary>
        /// Column indices in order of sort precedence, most recently clicked first; holds 0, 1 and
        /// 2 once each.
        /// </summary>
        LinkedList<int> sortHistory;

        string m_logTarget;

        /// <summary>
        /// Yields the Nick from each selected row's Tag, reading the ListView's selected items as
        /// it walks them.
        /// </summary>
        private class SelectedNickEnumerator : IEnumerator<string>
        {
            IEnumerator enumerator;

            public SelectedNickEnumerator(ListView nameList)
            {
                enumerator = nameList.SelectedItems.GetEnumerator();
            }

            string IEnumerator<string>.Current
            {
                get { return _Current; }
            }

            object IEnumerator.Current
            {
                get { return _Current; }
            }

            private string _Current
            {
                get
                {
                    var item = (ListViewItem)enumerator.Current;
                    var data = (ChannelUserData)item.Tag;
                    return data.Nick;
                }
            }

            public bool MoveNext()
            {
                return enumerator.MoveNext();
            }

            public void Reset()
            {
                enumerator.Reset();
            }

            public void Dispose()
            {}
        }

        /// <summary>
        /// Enumerable view of the selected nicks. Each GetEnumerator call starts a fresh walk, and
        /// Count reads the current selection size.
        /// </summary>
        private class SelectedNickCollection : IEnumerable<string>
        {
            ListView nameList;

            public SelectedNickCollection(ListView _nameList)
            {
                nameList = _nameList;
            }
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                return new SelectedNickEnumerator(nameList);
            }
            IEnumerator IEnumerable.GetEnumerator()
            {
                return new SelectedNickEnumerator(nameList);
            }

            public int Count
            {
                get { return nameList.SelectedItems.Count; }
            }
        }

        /// <summary>
        /// Looked up through the owning server on each use.
        /// </summary>
        private ServerConnection Connection
        {
            get { return OwningServer.Connection; }
        }

        /// <summary>
        /// Order matters here. The maps exist before InitializeComponent, and the controls exist
        /// before applySort and the preference colors touch them. StatusPropertyChangedEx(null)
        /// runs last so the topic, title, op menu and user list are filled from the current status.
        /// applySort reads the server's prefix list, so the connection must already be reachable.
        /// </summary>
        public ChannelWindow(ServerWindow _owner, string _channel, ChannelStatus status)
            : base(_owner)
        {
            m_status = status;
            {
                m_status.PropertyChanged        += StatusPropertyChanged;
                m_status.UserPrefixChanged      += StatusUserPrefixChanged;
            }

            // All three columns start ascending; status takes precedence, then name, then host.
            lastSortDirection   = new int[] {1, 1, 1};
            sortHistory         = new LinkedList<int>(new[]{1, 0, 2});
            m_listWindows       = new Dictionary<char, BanListWindow>();
            m_nickMap           = new Dictionary<string, ListViewItem>(Nicks.Comparer);
            {
                ChannelName     = _channel;
            }

            InitializeComponent();
            {
                editBox.ACSource        = ACSource;
                Win32Utils.Forms.SetExplorerTheme(nameList);

                Text                    = ChannelName;
                Font                    = PreferencesManager.Current.Font;
                applySort();
            }

            OnPreferencesChanged(PreferencesManager.Current);
            channelToolStripMenuItem.Text = "Channel: " + ChannelName;

            // The context menu starts disabled, and the selection handler runs once to set the
            // "<no selection>" label.
            toggleNameListSelectionAvailable(false);
            nameList_ItemSelectionChanged();

            StatusPropertyChangedEx(null);
        }

        /// <summary>
        /// Updates one row's status text and re-sorts, because the new prefix can move the row;
        /// unknown nicks are ignored.
        /// </summary>
        private void StatusUserPrefixChanged(string nick, string newPrefix)
        {
            ListViewItem item;
            if (findUser(nick, out item))
            {
                item.SubItems[1].Text = newPrefix;
                nameList.Sort();
            }
        }
        /// <summary>
        /// A null name refreshes every part, which the constructor relies on; otherwise only the
        /// part named by the changed property is updated.
        /// </summary>
        private void StatusPropertyChangedEx(string name)
        {
            bool dirtyTopic = false;
            if (name == null || name == "Topic")
            {
                topicBox.Text = m_status.Topic;
                dirtyTopic = true;
            }

            if (name == null || name == "CanSetTopic")
            {
                var roTopic = !m_status.CanSetTopic;
                topicBox.ReadOnly = roTopic;
                // When the topic turns read-only, any unsent edit in the box is replaced by the
                // current topic, unless the Topic branch above has just done so.
                if (roTopic && !dirtyTopic)
                {
                    topicBox.Text = m_status.Topic;
                }
            }

            if (name == null || name == "ChannelMode")
            {
                Text = ChannelName + " (" + m_status.ChannelMode + ")";
            }

            // Enables the op submenu and each of its entries together from HaveOp.
            if (name == null || name == "HaveOp")
            {
                bool haveOp = m_status.HaveOp;
                opCommandsToolStripMenuItem.Enabled = haveOp;
                foreach (ToolStripItem item in opCommandsToolStripMenuItem.DropDownItems)
                {
                    item.Enabled = haveOp;
                }
            }
            
            if (name == null || name == "UserNicks")
            {
                NameListChanged();
            }
        }
        private void StatusPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            StatusPropertyChangedEx(e.PropertyName);
        }

        /// <summary>
        /// Applies the list font and colors to the four content controls; the constructor also
        /// calls it so the first look matches the current preferences.
        /// </summary>
        void OnPreferencesChanged(PreferencesData newData)
        {
            Font nameListFont = newData.ListFont; // kept alive: Mono's ListView reads it later
            {
                nameList.Font = nameListFont;
            }
            newData.ApplyColors(contentBox);
            newData.ApplyColors(editBox);
            newData.ApplyColors(nameList);
            newData.ApplyColors(topicBox);
        }
        /// <summary>
        /// Drops the user list and closes list windows the same way as leaving the channel.
        /// </summary>
        public void HandleDisconnection()
        {
            OnUnsubscribe();
        }

        private void clearNameList()
        {
            nameList.Items.Clear();
            m_nickMap.Clear();
        }

        /// <summary>
        /// Only the name and host columns are fitted to their content; status keeps its fixed
        /// width.
        /// </summary>
        private void fixColumnSizes()
        {
            columnName.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
            columnUserHost.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
        }

        /// <summary>
        /// Rebuilds all rows from m_status.UserNicks and their prefixes. Hosts are not part of that
        /// data, so hosts learned from joins or host hints are saved by nick first and reattached.
        /// A nick never seen before gets an empty host. addNick keeps one row per nick, so
        /// hostMap.Add meets no duplicates.
        /// </summary>
        private void NameListChanged()
        {
            var hostMap = new Dictionary<string, string>(Nicks.Comparer);
            foreach (ListViewItem item in nameList.Items)
            {
                var data = (ChannelUserData)item.Tag;
                hostMap.Add(data.Nick, data.UserHost);
            }

            clearNameList();
            foreach (string nick in m_status.UserNicks)
            {
                var prefix = m_status.PrefixOfNick(nick);
                string host;
                if (!hostMap.TryGetValue(nick, out host))
                {
                    host = "";
                }
                addNick(nick, prefix, host);
            }

            fixColumnSizes();
            applySort();
        }

        /// <summary>
        /// Live key view of m_nickMap, so it changes as users join, leave or rename.
        /// </summary>
        public ICollection<string> NameList
        {
            get { return m_nickMap.Keys; }
        }

        /// <summary>
        /// Another user's join adds a row with no prefix, taking the nick and user@host from the
        /// full source string. Our own join instead enables the list menu items.
        /// </summary>
        public void UserJoined(string userString, bool isSelf)
        {
            if (!isSelf)
            {
                string user = Nicks.Extract(userString);
                addNick(user, "", Nicks.ExtractUserHost(userString));
                fixColumnSizes();
            }
            if (isSelf)
            {
                OnSubscribe();
            }
        }

        /// <summary>
        /// Enables each list item only when the server declares the matching mode letter.
        /// </summary>
        void OnSubscribe()
        {
            showBanList.Enabled = listAvailable('b');
            showBanExemptionList.Enabled = listAvailable('e');
            showQuietList.Enabled = listAvailable('q');
            showInviteList.Enabled = listAvailable('I');
        }

        /// <summary>
        /// Looks for the letter in the first entry of the server's ChanModes; returns false when
        /// ChanModes is null.
        /// </summary>
        private bool listAvailable(char type)
        {
            var chanModes = Connection.InstanceData.ModeSpecs.ChanModes;
            if (chanModes == null)
                return false;
            return chanModes[0].IndexOf(type) >= 0;
        }

        /// <summary>
        /// The source is a full user string; only its nick part is used to find the row.
        /// </summary>
        public void UserQuit(string source)
        {
            string user = Nicks.Extract(source);
            removeNick(user);
        }
        /// <summary>
        /// Row columns are nick, status, and the hostmask derived from userHost; the full userHost
        /// stays in the Tag. The new row is added first and any earlier row for the same nick is
        /// removed afterwards. removeNick finds that old row because the map still points to it,
        /// and clearing the key lets m_nickMap.Add succeed without a duplicate-key exception.
        /// </summary>
        private void addNick(string name, string status, string userHost)
        {
            ListViewItem item = new ListViewItem(new string[] { name, status, Nicks.ExtractHostmask(userHost) });

            ChannelUserData data = new ChannelUserData();
            data.UserHost = userHost;
            data.Nick = name;
            item.Tag = data;

            nameList.Items.Add(item);
            removeNick(name);
            m_nickMap.Add(name, item);
        }

        /// <summary>
        /// Returns false for an unknown nick and changes nothing.
        /// </summary>
        private bool removeNick(string nick)
        {
            var item = resolveNick(nick);
            if (item != null)
            {
                {
                    m_nickMap.Remove(nick);
                    nameList.Items.Remove(item);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts a full user string and resolves it by its nick part.
        /// </summary>
        private ListViewItem resolveNickEx(string who)
        {
            return resolveNick(Nicks.Extract(who));
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown nick.
        /// </summary>
        private ListViewItem resolveNick(string nick)
        {
            ListViewItem item;
            if (!m_nickMap.TryGetValue(nick, out item))
            {
                item = null;
            }
            return item;
        }

        /// <summary>
        /// Away users are grayed out, and Color.Empty returns a row to the list's default color.
        /// Unknown nicks are ignored, and the color is written only when it changes.
        /// </summary>
        public void SetUserAway(string nick, bool isAway, string reasonOptional)
        {
            var item = resolveNick(nick);
            if (item == null)
                return;

            Color foreColor = isAway ? SystemColors.GrayText : Color.Empty;
            if (item.ForeColor != foreColor)
            {
                item.ForeColor = foreColor;
            }
        }
        /// <summary>
        /// Any activity from a source marks that nick as no longer away.
        /// </summary>
        private void onUserActive(string source)
        {
            string user = Nicks.Extract(source);

            SetUserAway(user, false, null);
        }

        public bool HasNick(string nick)
        {
            return resolveNick(nick) != null;
        }

        /// <summary>
        /// The windows are copied to a separate list before closing. Closing one can lead to
        /// ListWindowClosed removing it from m_listWindows, and changing a dictionary while it is
        /// being enumerated throws.
        /// </summary>
        private void OnUnsubscribe()
        {
            clearNameList();

            var wndlist = new LinkedList<SwitchableChildWindow>();
            foreach (var wnd in m_listWindows.Values)
                wndlist.AddLast(wnd);
            foreach (var wnd in wndlist)
                wnd.Close();

            showBanList.Enabled = false;
            showBanExemptionList.Enabled = false;
            showQuietList.Enabled = false;
            showInviteList.Enabled = false;
        }

        /// <summary>
        /// Same lookup as HasNick.
        /// </summary>
        public bool isUserPresent(string nick)
        {
            return resolveNick(nick) != null;
        }

        /// <summary>
        /// Removes the nick's row. When we are the one leaving, it also clears the list and closes
        /// the list windows.
        /// </summary>
        public void UserParted(string nick, bool isSelf)
        {
            removeNick(nick);
            if (isSelf)
            {
                OnUnsubscribe();
            }
        }

        /// <summary>
        /// oldNick may be a full user string, because findUser extracts the nick. The row's Tag and
        /// text are renamed, and the row is then re-keyed. Any entry under newNick is removed first
        /// so Add cannot throw on a duplicate key. The list is then re-sorted and resized for the
        /// new name.
        /// </summary>
        public void HandleNickChange(string oldNick, string newNick, bool queryClash)
        {
            ListViewItem item;
            if (findUser(oldNick, out item))
            {
                {
                    ((ChannelUserData)item.Tag).Nick = newNick;
                    item.Text = newNick;
                }
                {
                    m_nickMap.Remove(oldNick);
                    m_nickMap.Remove(newNick);
                    m_nickMap.Add(newNick, item);
                }
                {
                    nameList.Sort();
                    fixColumnSizes();
                }
            }
        }

        /// <summary>
        /// Resolves through resolveNickEx, so user may be a bare nick or a full user string.
        /// </summary>
        private bool findUser(string user, out ListViewItem result)
        {
            result = resolveNickEx(user);
            return result != null;
        }

        /// <summary>
        /// Applies a mode to a list window only when it carries a parameter and a window for its
        /// letter is open. A set mode adds an entry with the mask, the event source and the current
        /// UTC time; an unset mode removes the entry by mask. For example, "+b m" with a 'b' window
        /// open adds m, and with no 'b' window the mode is skipped.
        /// </summary>
        public void HandleMode(IRCEvent ev, ServerModeSpecs modeSpecs)
        {
            var modes = Modes.Parse(ev, modeSpecs);

            foreach (var mode in modes)
            {
                if (mode.param == null)
                    continue;

                BanListWindow listWnd;
                if (!m_listWindows.TryGetValue(mode.action, out listWnd))
                    continue;

                if (mode.sign)
                {
                    BanDescription item;
                    {
                        item            = new BanDescription();
                        item.Mask       = mode.param;
                        item.ByWhom     = ev.Source;
                        item.Date       = DateTime.UtcNow;
                    }

                    listWnd.OnEntryAdded(item);
                }
                else
                {
                    listWnd.OnEntryRemoved(mode.param);
                }
            }
        }

        /// <summary>
        /// Runs the command through the connection with this channel's name and this window.
        /// </summary>
        public void runCommand(string command)
        {
            Connection.runChannelCommand(command, ChannelName, this);
        }

        #region Child stuff

        protected override ChannelView GetContentBox()
        {
            return contentBox;
        }

        /// <summary>
        /// Runs from Dispose when disposing. It tells the connection the window is gone and
        /// detaches the status handlers, so later status events no longer reach this window's
        /// controls.
        /// </summary>
        private void OnDispose()
        {
            if (Connection != null)
            {
                Connection.WindowClosed(ChannelName, this);
            }
            m_status.PropertyChanged -= StatusPropertyChanged;
            m_status.UserPrefixChanged -= StatusUserPrefixChanged;
        }

        /// <summary>
        /// Enter sends a TOPIC command only when the user may set the topic and the text differs
        /// from the current topic. Escape discards the edit, restores the topic and moves focus to
        /// the input box. Marking the key handled stops the TextBox from processing it further.
        /// </summary>
        private void topicBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r' && m_status.CanSetTopic)
            {
                string newText = topicBox.Text;
                if (newText != m_status.Topic)
                {
                    Connection.addCommand(new IRCCommand("TOPIC", new[] { ChannelName, newText }));
                }
                e.Handled = true;
            }
            else if (e.KeyChar == '\x1b')
            {
                topicBox.Text = m_status.Topic;
                editBox.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the clicked column to the front of sortHistory so it becomes the primary key. For
        /// example, clicking host (2) turns {1, 0, 2} into {2, 1, 0}.
        /// </summary>
        private void applySort(int column)
        {
            sortHistory.Remove(column);
            sortHistory.AddFirst(column);
            applySort();
        }

        /// <summary>
        /// Builds a new chain from sortHistory and the current directions on every call, and
        /// assigning it to ListViewItemSorter makes the ListView re-sort. The status comparer keeps
        /// the prefix list read at this moment.
        /// </summary>
        private void applySort()
        {
            var chain = new SortChain();
            {
                var comparers = new IComparer[] {
                    new SortByName(lastSortDirection[0]),
                    new SortByStatus(lastSortDirection[1], PrefixList),
                    new SortByHost(lastSortDirection[2])
                    };

                foreach (var col in sortHistory)
                {
                    chain.AddChain(comparers[col]);
                }
            }

            nameList.ListViewItemSorter = chain;
        }

        /// <summary>
        /// e.Column is the column's index in Columns, not its display position, so Status is 1 even
        /// though it is shown first. A click on the same column while it is ascending switches it
        /// to descending, and any other click sets ascending. lastSortColumn starts at 0, so a
        /// first click on Name gives -1.
        /// </summary>
        private void nameList_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            var col = e.Column;
            if (col < 0 || col >= lastSortDirection.Length)
                return;

            int dir = 1;
            if (lastSortColumn == col && lastSortDirection[col] > 0)
            {
                dir = -1;
            }
            lastSortColumn = col;
            lastSortDirection[col] = dir;

            applySort(col);
        }

        private void openQueryWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            nameList_openQuery();
        }

        private void nameList_DoubleClick(object sender, EventArgs e)
        {
            nameList_openQuery();
        }

        private void sendFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            nameList_command("/SENDFILE");
        }

        private void voiceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            nameList_mode("+v");
        }

        private void deVoiceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            nameList_mode("-v");
        }

        private void opToolStripMenuItem_Click(object sender, EventArgs e)
        {
            nameList_mode("+o");
        }

        private void deOpToolStripMenuItem_Click(object sender, EventArgs e)
        {
            nameList_mode("-o");
        }

        /// <summary>
        /// Runs one slash command per selected row, for example "/KICK nick".
        /// </summary>
        private void nameList_command(string command)
        {
            foreach (ListViewItem item in nameList.SelectedItems)
            {
                var data = (ChannelUserData)item.Tag;
                runCommand(command + " " + data.Nick);
            }
        }

        private void kickToolStripMenuItem_Click(object sender, EventArgs e)
        {
            nameList_command("/KICK");
        }

        private void kickBanToolStripMenuItem_Click(object sender, EventArgs e)
        {
            nameList_command("/KICKBAN");
        }

        /// <summary>
        /// Builds entries such as "+o nick" for all selected rows and passes them to the connection
        /// as one batch.
        /// </summary>
        private void nameList_mode(string mode)
        {
            LinkedList<string> commands = new LinkedList<string>();
            foreach (ListViewItem item in nameList.SelectedItems)
            {
                var data = (ChannelUserData)item.Tag;
                commands.AddLast(mode + " " + data.Nick);
            }
            Connection.addModeCommands(ChannelName, commands, this);
        }

        private void nameList_openQuery()
        {
            nameList_command("/QUERY");
        }

        /// <summary>
        /// Read from the server's mode specs on each use.
        /// </summary>
        private PrefixMap Prefixes
        {
            get { return Connection.InstanceData.ModeSpecs.Prefixes; }
        }

        private string PrefixList
        {
            get { return Prefixes.PrefixList; }
        }

        #endregion

        public override void SetDefaultFocus()
        {
            editBox.Focus();
        }

        /// <summary>
        /// Stored in the base window's Context.
        /// </summary>
        public string ChannelName
        {
            get { return Context; }
            set { Context = value; }
        }

        /// <summary>
        /// Updates a row's stored user@host and its displayed hostmask only when the value changed,
        /// then refits the host column.
        /// </summary>
        public void UserHostHint(string nick, string userHost)
        {
            ListViewItem item;
            if (findUser(nick, out item))
            {
                var data = (ChannelUserData)item.Tag;
                if (userHost != data.UserHost)
                {
                    data.UserHost = userHost;
                    item.SubItems[2].Text = Nicks.ExtractHostmask(userHost);
                    columnUserHost.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                }
            }
        }

        /// <summary>
        /// Reuses the window for this mode letter, or creates and registers one, then replaces its
        /// contents and brings it forward.
        /// </summary>
        public void OnBanList(char type, IEnumerable<BanDescription> items)
        {
            BanListWindow listWnd = null;
            if (!m_listWindows.TryGetValue(type, out listWnd))
            {
                listWnd = new BanListWindow(this, type);
                m_listWindows.Add(type, listWnd);
            }
            listWnd.SetData(items);
            listWnd.Show();
            listWnd.SwitchTo();
        }

        /// <summary>
        /// Forgets the window for its letter, so the next OnBanList call for that letter creates a
        /// new one.
        /// </summary>
        public void ListWindowClosed(BanListWindow wnd)
        {
            m_listWindows.Remove(wnd.ListType);
        }

        /// <summary>
        /// Turns each entry into an unset mode such as "-b mask" and sends them all as one batch.
        /// </summary>
        public void RemoveListEntries(char type, IEnumerable<string> items)
        {
            LinkedList<string> commands = new LinkedList<string>();
            foreach (string item in items)
            {
                commands.AddLast("-" + type + " " + item);
            }
            Connection.addModeCommands(ChannelName, commands, this);
        }

        private void whoisToolStripMenuItem_Click(object sender, EventArgs e)
        {
            nameList_command("/WHOIS");
        }

        private void toggleNameListSelectionAvailable(bool state)
        {
            nameListContextMenu.Enabled = state;
        }

        /// <summary>
        /// Header text for the context menu: "&lt;no selection&gt;", one nick with its user@host
        /// when known (for example "nick (user@host)"), or a count such as "3 Users".
        /// </summary>
        private string grabNameListMenuLabel()
        {
            if (nameList.SelectedItems.Count == 0)
            {
                return "<no selection>";
            }
            else if (nameList.SelectedItems.Count == 1)
            {
                var item = nameList.SelectedItems[0];
                var data = (ChannelUserData)item.Tag;
                if (data.UserHost != "")
                {
                    return data.Nick + " (" + data.UserHost + ")";
                }
                else
                {
                    return data.Nick;
                }
            }
            else
            {
                return nameList.SelectedItems.Count.ToString() + " Users";
            }
        }

        /// <summary>
        /// Keeps the context menu disabled while nothing is selected, and updates the header label
        /// and the query item's wording for the current selection.
        /// </summary>
        private void nameList_ItemSelectionChanged()
        {
            toggleNameListSelectionAvailable(nameList.SelectedItems.Count > 0);
            labelToolStripMenuItem.Text = grabNameListMenuLabel();
            openQueryWindowToolStripMenuItem.Text = nameList.SelectedItems.Count > 1 ? "Open Query Windows" : "Open Query Window";
        }

        private void nameList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            nameList_ItemSelectionChanged();
        }

        /// <summary>
        /// Passes keys not already handled to OnEditBoxKey and marks them handled when it returns
        /// true.
        /// </summary>
        private void editBox_OnEditBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (!e.Handled)
            {
                if (OnEditBoxKey(e.KeyCode))
                    e.Handled = true;
            }
        }
        /// <summary>
        /// Each submitted line is transformed by Misc.ProcessOutgoing and then run as a channel
        /// command.
        /// </summary>
        private bool editBox_OnInput(string[] content)
        {
            foreach (string text in content)
            {
                runCommand(Misc.ProcessOutgoing(text));
            }
            return true;
        }

        /// <summary>
        /// Sends one CTCP request of the given kind to each selected nick; PING passes the
        /// connection's ping parameter as its data.
        /// </summary>
        private void runSelectionCTCP(string what, string data)
        {
            foreach (string dest in SelectedNicks)
            {
                Connection.runCTCP(dest, what, data);
            }
        }

        private void timeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            runSelectionCTCP("TIME", "");
        }

        public IEnumerable<string> SelectedNicks
        {
            get { return new SelectedNickCollection(nameList); }
        }

        private void clientVersionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            runSelectionCTCP("VERSION", "");
        }

        private void pingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            runSelectionCTCP("PING", Connection.GetPingParam());
        }

        private void browseLogsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (m_logTarget != null)
            {
                Win32Utils.Shell.OpenContainingFolder(m_logTarget);
            }
        }

        /// <summary>
        /// Only a string target is kept, and Browse Logs does nothing while m_logTarget is null.
        /// The menu item's enabled state follows whether any target was given.
        /// </summary>
        public void SetLogTarget(object target)
        {
            m_logTarget = target as string;
            browseLogsToolStripMenuItem.Enabled = (target != null);
        }

        /// <summary>
        /// Whether input is accepted is decided by contentBox.EnsureBottomVisible.
        /// </summary>
        private bool editBox_IsInputAllowed()
        {
            return contentBox.EnsureBottomVisible();
        }

        /// <summary>
        /// Selects every row by its index.
        /// </summary>
        private void selectAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < nameList.Items.Count; i++)
            {
                nameList.SelectedIndices.Add(i);
            }
        }

        /// <summary>
        /// Asks for confirmation first; the window closes only on Yes.
        /// </summary>
        public override void CloseRequest()
        {
            if (MessageBox.Show(text: "Leave \"" + ChannelName + "\" ?", caption: "Close", buttons:MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Close();
            }
        }

        /// <summary>
        /// Requests the channel's 'e' list from the server; OnBanList displays such lists.
        /// </summary>
        private void showBanExemptionList_Click(object sender, EventArgs e)
        {
            Connection.beginShowList(ChannelName, 'e');
        }

        private void showQuietList_Click(object sender, EventArgs e)
        {
            Connection.beginShowList(ChannelName, 'q');
        }

        private void showInviteList_Click(object sender, EventArgs e)
        {
            Connection.beginShowList(ChannelName, 'I');
        }

        private void showBanList_Click(object sender, EventArgs e)
        {
            Connection.beginShowList(ChannelName, 'b');
        }
    }
}
