using System;

using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using System.Windows.Forms;

namespace monochrome {
/// <summary>
/// Shares one resume offset between the UI thread and transfer threads; once a transfer thread has
/// read it, the offset is frozen until Reset.
/// </summary>
internal class ResumeStatus
{
	private bool m_alreadyRunning;
	private ulong m_resumeOffset;

	public ResumeStatus()
	{
		m_alreadyRunning = false;
		m_resumeOffset = 0;
	}

	public void Reset()
	{
		lock(this)
		{
			m_alreadyRunning = false;
			m_resumeOffset = 0;
		}
	}

	// Called by the first new thread which runs after the resume.
	public System.UInt64 GetTransferOffset()
	{
		lock(this)
		{
			// Marks the offset as consumed, so later SetTransferOffset calls are refused.
			m_alreadyRunning = true;
			return m_resumeOffset;
		}
	}

	// Called by the UI thread to see where a file transfer would start, if it were started.
	public System.UInt64 PeekTransferOffset()
	{
		lock(this)
		{
			return m_resumeOffset;
		}
	}

	// Called by the UI thread to change where a file transfer would start, if it were started.
	public bool SetTransferOffset(System.UInt64 offset)
	{
		lock(this)
		{
			if(m_alreadyRunning) { return false; }	// Too late, there's already been one thread running, which we must be resuming.
			m_resumeOffset = offset;
			return true;
		}
	}
}
} // namespace monochrome

namespace monochrome {

class BufferUtils
{
	/// <summary>
	/// Copies the first min(old, new) bytes: shrinking 8 to 5 truncates, and growing 4 to 6 leaves
	/// the last 2 bytes zero.
	/// </summary>
	public static byte[] resizeBuffer(byte[] buffer, int newsize)
	{
		int copySize = Math.Min(buffer.Length, newsize);
		byte[] resized = new byte[newsize];
		for(int i = 0; i < copySize; ++i) { resized[i] = buffer[i]; }
		return resized;
	}
}
} // namespace monochrome

namespace monochrome {

public class AbortHandler
{
	/// <summary>
	/// volatile so that an Abort on one thread is seen by another thread polling Aborting.
	/// </summary>
	private volatile bool m_state = false;
	public void Abort() { m_state = true; }
	public bool Aborting { get { return m_state; } }
	public void UnAbort() { m_state = false; }
}
} // namespace monochrome

namespace monochrome {
public class LockableContainer<T> {
	public T Content;
}
} // namespace monochrome


namespace IRCScripts {

public delegate object EventFilter(IRCUtils.IRCEvent e);

interface IScriptContext {

	void Command(IRCUtils.IRCCommand cmd);	// Send a command to the server.
	void CommandFloodable(IRCUtils.IRCCommand cmd);		// Send the command to the server but enqueue it if necessary to avoid flooding.

	object WaitFor(EventFilter ev, TimeSpan timeout);	// Wait for an event. Can return null.
	object WaitFor(EventFilter ev);	// Wait for an event. Never returs null.

	void Done();				// Finish execution - script is being abandoned as though it ended cleanly.
	void Failure(Exception e);	// Report an exception - script is being abandoned, irregularly.

	string GetOwnNick();
	void FlushEvents();
	void PrintOutput(string message);
	string ServerHostName();
}
} // namespace IRCScripts


namespace monochrome {

public class SubscribedChannel {
	public IRCUtils.IRCObjectList Users;
	public SubscribedChannel() {
		Users = new IRCUtils.IRCObjectList();
	}
}
} // namespace monochrome

namespace monochrome {

public class ServerInstanceData {
	public IRCUtils.IRCObjectList ExpectedWhoResponses;
	public Dictionary<string, SubscribedChannel> SubscribedChannels;
	public string CurrentWhoReplyOutput;
	public string OwnHostName;
	public System.Net.IPHostEntry OwnIP;
	public string CurrentWhoisResponseNick;
	public bool StartupScriptFinished;	// Do we need to run the startup script - sometimes we want to expire it (after a drop).
	public string ChanTypes;
	public IRCUtils.ServerModeSpecs ModeSpecs;
	public LinkedList<IRCUtils.IRCCommand> FloodQueue;
	public FloodControl FloodControl;

	public string IdentName;
	public IRCUtils.ServerErrorHelper ServerErrorHelper;
	public string NameListChannel;		// for NAMES and friends.
	public int Modes;	// Defaults to 3.
	public string CurrentBanListChannel = null;
	public LinkedList<IRCUtils.BanDescription> CurrentBanList = null;
	public char CurrentBanListType = char.MinValue;

	public int Connect_RandomNickProgress;	// No. of digits.
	public int Connect_OwnNickProgress;		// No. of chars.
	public int NickLen;
	public bool LoggedIn = false;	// Have we yet seen RPL_WELCOME?
	public bool ReceivingNetworkSpecs;

	public ServerInstanceData()
	{
		PreferencesData prefs = PreferencesManager.Current;
		// Channel keys compare through Nicks.Comparer, not plain string equality.
		SubscribedChannels = new Dictionary<string, SubscribedChannel>(IRCUtils.Nicks.Comparer);
		ExpectedWhoResponses = new IRCUtils.IRCObjectList();
		ChanTypes = "#";
		ModeSpecs.Prefixes = IRCUtils.PrefixMap.Default;
		FloodControl = new FloodControl();
		FloodQueue = new LinkedList<IRCUtils.IRCCommand>();

		// IdentName stays null when ident is off.
		if(prefs.useIdent) { IdentName = prefs.identName; }
		ServerErrorHelper = new IRCUtils.ServerErrorHelper();
		Modes = 3;
		ModeSpecs = IRCUtils.ServerModeSpecs.Defaults;
		NickLen = 10;	// Good default (all servers support at least this).
	}

	public void SetCurrentBanListChannel(char type, string channel)
	{
		// A new list starts only when the type or channel changes, or after a reset; the same
		// channel and type keep appending to the existing list.
		if(CurrentBanListType != type || CurrentBanList == null || CurrentBanListChannel == null || !IRCUtils.Nicks.Equals(channel, CurrentBanListChannel)) {
			CurrentBanList = new LinkedList<IRCUtils.BanDescription>();
			CurrentBanListChannel = channel;
			CurrentBanListType = type;
		}
	}

	public void ResetBanList()
	{
		// Clearing all three forces the next SetCurrentBanListChannel call to start a fresh list.
		CurrentBanListChannel = null;
		CurrentBanList = null;
		CurrentBanListType = char.MinValue;
	}

	public bool IsChannelName(string name)
	{
		// Depends on ChanTypes, which is "#" until changed.
		return IRCUtils.Nicks.IsChannel(name, ChanTypes);
	}
}
} // namespace monochrome
