/*
 * Joins IRC channels and classifies the outcome. TryJoin sends JOIN and waits until StatusHelper
 * maps a server event for that channel to a JoinSuccess or JoinFailure object. TryJoinEx adds one
 * invite-and-retry round for invite-only channels, using a configured invite handler or the
 * services handler. ChannelJoinScript runs TryJoinEx in the background for a single channel and
 * reports through the script context.
 */
using System;
using System.Threading.Tasks;
using IRCUtils;

namespace monochrome.IRCScripts
{
	class ChannelJoinScript
	{
		IScriptContext context;
		string channel, key, inviteOverride;
		Auth.Handler m_auth;
		
		public ChannelJoinScript(IScriptContext _context, string _channel, string _key, string _inviteOverride)
		{
			context = _context;
			channel = _channel;
			inviteOverride = _inviteOverride;
			key = _key;
			
			m_auth = Auth.CreateHandler(context);
			
			// Worker is started without being awaited; it reports the outcome itself through Done
			// or Failure.
			var dummy = Worker();
		}
		
		async Task Worker()
		{
			try
			{
				var result = await ChannelJoinCommands.TryJoinEx(context, channel, key, m_auth, inviteOverride);
				if (result is ChannelJoinCommands.JoinFailure)
				{
					context.PrintOutput("Could not join channel: " + channel + ", reason: " + result.ToString());
				}
				
				// Done is also reached after a join failure, which is only printed.
				context.Done();
			}
			catch (Exception e)
			{
				context.Failure(e);
			}
		}
	}
	
	class ChannelJoinCommands
	{
		public class JoinFailure
		{
			public override string ToString() { return "Generic Error"; }
		}
		public class JoinFailure_UnexpectedError : JoinFailure
		{
			string m_reason;

			public JoinFailure_UnexpectedError(string reason)
			{
				m_reason = reason;
			}

			public override string ToString()
			{
				return m_reason;
			}
		}
		
		public class JoinFailure_InviteOnly : JoinFailure
		{
			public override string ToString() { return "Channel is Invite-Only"; }
		}

		public class JoinFailure_Banned : JoinFailure
		{
			public override string ToString() { return "You are Banned"; }
		}
		
		public class JoinFailure_NeedKey : JoinFailure
		{
			public override string ToString() { return "Channel Requires a Key"; }
		}

		public class JoinFailure_ChannelFull : JoinFailure
		{
			public override string ToString() { return "Channel is Full"; }
		}
		
		public class JoinSuccess
		{
			public override string ToString() { return "Success"; }
		}
		
		public class JoinSuccess_Forwarded : JoinSuccess
		{
			string ForwardedTo;
			
			public JoinSuccess_Forwarded(string target)
			{
				ForwardedTo = target;
			}
			
			public override string ToString() { return "Forwarded to Another Channel: " + ForwardedTo; }
		}

		/// <summary>
		/// Returns null for events that say nothing about this channel, which keeps WaitFor
		/// waiting. A numeric counts only when its second parameter names the channel; for example,
		/// "473 me #chan" gives JoinFailure_InviteOnly. 470 reports a forward to the channel named
		/// in the third parameter, and unlisted numerics give null.
		/// </summary>
		public static object StatusHelper(string chan, IRCEvent ev)
		{
			if (ev.IsThreeDigitCode)
			{
				if (ev.Data.Length >= 2 && Nicks.Equals(ev.Data[1], chan))
				{
					switch (Convert.ToInt32(ev.What))
					{
						case 470:
							return new JoinSuccess_Forwarded(ev.Data[2]);
						case 471:
							return new JoinFailure_ChannelFull();
						case 473:
							return new JoinFailure_InviteOnly();
						case 474:
							return new JoinFailure_Banned();
						case 475:
							return new JoinFailure_NeedKey();
						default:
							break;
					}
				}
			}
			else if (ev.What == "JOIN")
			{
				// A JOIN counts as success when its first parameter is the channel, compared with
				// Nicks.Equals.
				if (Nicks.Equals(ev.Data[0], chan))
				{
					return new JoinSuccess();
				}
			}
			return null;
		}

		public class EventFilter_Join
		{
			string chan;
			
			public EventFilter_Join(string _chan)
			{
				chan = _chan;
			}
			
			public object Proc(IRCEvent ev)
			{
				return StatusHelper(chan, ev);
			}
		}
		
		public static async Task<object> TryJoin(IScriptContext context, string chan, string key)
		{
			using (var events = context.MakeEventStream())
			{
				IRCCommand cmd;
				// A null key sends a one-parameter JOIN.
				if (key != null)
					cmd = new IRCCommand("JOIN", new string[]{chan, key});
				else
					cmd = new IRCCommand("JOIN", chan);
				
				context.Command(cmd);
				
				var filter = new EventFilter_Join(chan);
				return await events.WaitFor(filter.Proc);
			}
		}
		
		public static async Task<bool> WaitForInviteReply(EventStream stream, string channel, string inviter)
		{
			var reply = await stream.WaitFor(new ServicesCommands.EventFilter_BotInvite(channel, inviter).Proc);
			// True only when the invite filter yields ServicesCommandOK.
			return reply is ServicesCommands.ServicesCommandOK;
		}
		
		public static async Task<bool> TryInviteHandler(IScriptContext context, string channel, string inviteHandler)
		{
			try
			{
				using (var events = context.MakeEventStream())
				{
					// MakeAuthCommand parses the handler line, and the inviter waited for is the
					// nick that line messages. A malformed line surfaces as ArgumentException,
					// which the catch below turns into a usage hint and false.
					var cmd = IRCCommand.MakeAuthCommand(inviteHandler);
					context.CommandFloodable(cmd);
					return await WaitForInviteReply(events, channel, cmd.MsgTargetNick);
				}
			}
			catch (ArgumentException)
			{
				context.PrintOutput("Invite handlers must be \"/MSG <nick> <message>\" or \"/NOTICE <nick> <message>\".");
				return false;
			}
		}

		public static async Task<object> TryJoinEx(IScriptContext context, string channel, string key, Auth.Handler auth, string inviteHandler)
		{
			try
			{
				var status = await TryJoin(context, channel, key);
				
				// Only invite-only failures get a second try. A configured invite handler takes
				// precedence over the auth handler, and the join is repeated only when an invite
				// is confirmed. On QuakeNet, for example, InviteSelf returns false, so the first
				// InviteOnly result is returned.
				if (status is JoinFailure_InviteOnly)
				{
					bool invited = false;
					
					if (inviteHandler != null)
						invited = await TryInviteHandler(context, channel, inviteHandler);
					
					else if (auth != null)
						invited = await auth.InviteSelf(channel);
					
					if (invited)
					{
						status = await TryJoin(context, channel, key);
					}
				}
				
				return status;
			}
			catch (Exception e)
			{
				// Any exception becomes JoinFailure_UnexpectedError carrying its message, so
				// callers get a result object instead of an exception.
				return new JoinFailure_UnexpectedError(e.Message);
			}
		}
	}
}
