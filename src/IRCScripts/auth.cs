using System;
using IRCUtils;
using IRCScripts;

// auth.cs - Utilities for becoming authenticated with NickServ and similar (it makes everything confusing,
//  I know, but just deal with it ok? DEAL WITH IT. Anyway, when saying 'auth' I am including similar)

namespace IRCScripts
{
	internal class Auth
	{
		// Somewhat abstract base class that handles all those similar auth-ish protocols for you (if they are in
		//  fact compatible enough, which they could be since they usually compatible to either as of desired
		//  protocol).
		// Includes NickServ and QuakeNet's Q.
		public abstract class Handler
		{
			/// <summary>
			/// Every command and wait goes through this context, so the handler never talks to the
			/// connection itself.
			/// </summary>
			protected IScriptContext m_ctx;

			public Handler(IScriptContext ctx)
			{
				m_ctx = ctx;
			}

			// why did it have to be so?! Sure, auth stuff is usually undefined and we need to handle lots of cases but
			//  I still hate it
			public abstract bool KillGhost(string nick, string password);
			
			// Fun fact: RELEASE and GHOST are more or less the same NickServ command... isn't IRC wonderful :)
			public abstract bool ReleaseNick(string nick, string password);

			public abstract void Identify(string password);

			public abstract bool InviteSelf(string channel);
		}

		static bool MatchNetworkName(string host, string suffix)
		{
			// Case-insensitive suffix match, so "irc.QuakeNet.org" matches. The leading dot in the
			// suffix keeps a host like "xquakenet.org" out.
			return host.EndsWith(suffix, System.StringComparison.InvariantCultureIgnoreCase);
		}

		// create one of the implementations of Auth.Handler below
		public static Handler CreateHandler(IScriptContext ctx)
		{
			// QuakeNet, har har har
			if (MatchNetworkName(ctx.ServerHostName (), ".quakenet.org"))
				return new HandlerQuakeNet(ctx);
			else
				return new HandlerNickServ(ctx);
		}

		class HandlerNickServ : Handler
		{
			public HandlerNickServ(IScriptContext ctx) : base(ctx)
			{
			}

			// Kill the other user and take their nickname, providing 'password' is their valid password.
			//   (preconditions: nicks must be owned by different users)
			// password - *Plaintext* password, or login name depending on network/server.
			// - Return true on success, throws on failure
			public override bool KillGhost(string nick, string password)
			{
				m_ctx.Command (new IRCCommand ("NICKSERV", "GHOST", nick, password));
				// The filter throws on a wrong password or an unregistered nick. Any other
				// NickServ reply counts as success, so true doesn't prove the ghost is gone.
				m_ctx.WaitFor (new EventFilter(new ServicesCommands.NickservReplies().EventFilter_GhostResponse));
				return true;
			}
			
			// Release our nick, due to holding. Takes 30 seconds on some networks.
			public override bool ReleaseNick(string nick, string password)
			{
				m_ctx.Command (new IRCCommand ("NICKSERV", "RELEASE", nick, password));
				// RELEASE replies have the same shape as GHOST replies, so the same filter is
				// used.
				m_ctx.WaitFor (new EventFilter(new ServicesCommands.NickservReplies().EventFilter_GhostResponse));
				return true;
			}

			// Simply authenticate with services, as the bot's own user.
			// Throws on errors.
			public override void Identify(string password)
			{
				m_ctx.Command(new IRCCommand("NICKSERV", "IDENTIFY", password));
				// Errors surface as exceptions thrown by the filter, which is why there is no
				// return value.
				m_ctx.WaitFor (new EventFilter(new ServicesCommands.NickservReplies().EventFilter_IdentifyResponse));
			}

			public override bool InviteSelf(string channel)
			{
				// these network's own type of auth doesn't do what we need to do
		
				m_ctx.Command(new IRCCommand("CHANSERV", "INVITE", channel));
				// The outcome comes from ChanServ's reply, not NickServ's.
				return ChannelJoinCommands.WaitForInviteReply(m_ctx, channel, "ChanServ");
			}
		}

		class HandlerQuakeNet : Handler
		{
			public HandlerQuakeNet(IScriptContext ctx) : base(ctx)
			{
			}

			public override void Identify(string password)
			{
				// The bot's current nick is sent as the account name.
				QCmd("AUTH " + m_ctx.GetOwnNick () + " " + password);
				m_ctx.WaitFor (new EventFilter(new ServicesCommands.QReplies().EventFilter_IdentifyResponse));
			}

			/// <summary>
			/// false means the operation isn't supported here. Nothing is sent.
			/// </summary>
			public override bool KillGhost(string nick, string password)
			{
				// eh, I seem to not know QuakeNet for some strange reason??
				return false;
			}
		
			public override bool ReleaseNick(string nick, string password)
			{
				// eh, I seem to not know QuakeNet for some strange reason??
				return false;
			}

			public override bool InviteSelf(string channel)
			{
				QCmd("INVITE " + channel);
				// The INVITE goes out, but no reply is awaited, so this always returns false.
				return false;
			}

			// send a message to CServe with the given parameter(s)
			void QCmd(string param)
			{
				IRCCommand c = Commands.Message ("Q@CServe.quakenet.org", param);
				c.quiet = true;
				// Sent through the floodable path rather than Command, unlike the NickServ
				// handler.
				m_ctx.CommandFloodable (c);
			}
		}
	}
}
