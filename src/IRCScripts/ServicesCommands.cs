using System;
using IRCUtils;

// ServicesCommands.cs (former 'services.cs') - Utilities for using IRC services, such as NickServ.

namespace IRCScripts
{
	internal class ServicesCommands
	{
		// dummy classes that act as return values from umm meh whatever, "EventFilter_*" below
		public class ServicesCommandOK {}
		/// <summary>
		/// These carry no data; callers tell the outcome apart by the type of the returned object.
		/// </summary>
		public class ServicesCommandFailure {}

		public class EventFilter_BotInvite
		{
			string chan;
			string inviter;
			
			public EventFilter_BotInvite(string _chan, string _inviter)
			{
				chan = _chan;
				inviter = _inviter;
			}
			public object Proc(IRCEvent ev)
			{
				return BotInviteFilter(chan, ev, inviter);
			}
		}
		
		// common support for all those event filter methods below
		static bool IsServiceMsg(IRCEvent ev, string service)
		{
			// Only PRIVMSG or NOTICE sent by the named service count, so channel traffic and other
			// senders are ignored.
			return (ev.What == "PRIVMSG" || ev.What == "NOTICE") &&
				Nicks.Equals(Nicks.Extract(ev.Source), service);
		}
		
		// Filter events related to sending an INVITE command to a server and receiving a response (the service
		//  might join our channel, or the service might decline to join our channel with its user, and send one
		//  of many possible error codes)
		// - Returns ServicesCommandOK for an obvious success, ServicesCommandFailure for an obvious failure,
		//    null otherwise.
		public static object BotInviteFilter(string chan, IRCEvent ev, string inviter)
		{
			// Failure:  :port80b.se.quakenet.org 401 Monochrome3887 #chat :No such nick/channel
			if (ev.What == "401")
			{
				// The length check guards Data[1]. A 401 about some other nick is ignored, so an
				// unrelated error doesn't end the invite.
				if (ev.Data.Length >= 2)
				{
					if(Nicks.Equals(ev.Data[1], inviter))
					{
						return new ServicesCommandFailure();
					}
				}
			}
			
			// Success:  :port80b.se.quakenet.org INVITE Monochrome3887 :#chat
			if (ev.What == "INVITE")
			{
				// Data[1] holds the invited channel, as in the example above.
				if (Nicks.Equals (ev.Data[1], chan))
				{
					return new ServicesCommandOK();
				}
			}
			
			// ChanServ adds +r on our nick, which kind of tells us something, except the way it tells us is ever
			//  so confusing
			if (IsServiceMsg(ev, inviter))
			{
				string[] words = Lingustics.StringToWords (ev.Data[1]);
				// Only failures are recognised from the service's text. Anything else it says
				// falls through to null.
				if (Lingustics.WordsPresentAny (words, new string[]{"identify", "insufficient", "register"}) ||
				    Lingustics.WordsPresent (words, new string[]{"access", "level", "required"}))
				{
					return new ServicesCommandFailure ();
				}
			}
			
			// null means this event settles nothing either way.
			return null;
		}
	
		public class Replies
		{
			// generic methods for most nickserv-like things
			// NickServ, in particular - note that NickServ is frequently used for non-auth stuff, although it has
			//  its roots as nick authentication (and most commands are still auth related), still other nick stuff
			//  is handled there as well.
			private string m_source;
	
			public Replies(string source)
			{
				m_source = source;
			}
	
			// returns ServicesCommandOK on OK.
			// returns ServicesCommandFailure on failure... wait... just throws things, relax friends.
			public object EventFilter_IdentifyResponse(IRCEvent ev)
			{
				// Events from other sources return before Data[1] is read.
				if (!IsServiceMsg (ev, m_source))
					return null;
				string msg = ev.Data[1];
				if (Lingustics.IsMsgPasswordIncorrect (msg))
					throw new PasswordIncorrect ();
				else if (Lingustics.IsMsgNickNotRegistered (msg))
					throw new NickNotRegistered ();
				else if (Lingustics.IsMsgSuccessfullyIdentified (msg))
					return new ServicesCommandOK ();
				// A message from the service that matches none of the three tests is neither
				// success nor failure.
				return null;
			}
			
			// this works for both GHOST and RELEASE
			public object EventFilter_GhostResponse(IRCEvent ev)
			{
				if (!IsServiceMsg (ev, m_source))
					return null;
				// Unlike identify, any reply from the service that isn't one of the two errors is
				// taken as success.
				string msg = ev.Data[1];
				if (Lingustics.IsMsgPasswordIncorrect (msg))
					throw new PasswordIncorrect ();
				else if (Lingustics.IsMsgNickNotRegistered (msg))
					throw new NickNotRegistered ();
				// wait, how do we know if ghost succeeded then?
				// eh, the nick is no longer in use, maybe, so whatever, good enough
				return new ServicesCommandOK ();
			}
		}
	
		public class NickservReplies : Replies
		{
			public NickservReplies() : base("NICKSERV")
			{
			}
		}
	
		public class QReplies : Replies
		{
			public QReplies() : base("Q")
			{
			}
		}
	}
}
