/*
 * Chooses and runs services authentication for an IRC connection. CreateHandler picks, by server
 * host name, either a NickServ/ChanServ handler or one that messages QuakeNet's Q. Both sit behind
 * the abstract Handler, so scripts can ghost, release, identify and self-invite without knowing
 * the network. SASL.Run separately performs the PLAIN exchange and then ends capability
 * negotiation.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using IRCUtils;

namespace monochrome.IRCScripts
{
	class Auth
	{
		/// <summary>
		/// Case-insensitive suffix test. The suffix carries its leading dot, so "irc.QuakeNet.org"
		/// matches ".quakenet.org" but a bare "quakenet.org" does not.
		/// </summary>
		static bool MatchNetworkName(string host, string suffix)
		{
			// note: mixed case in networkName is normal
			return host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
		}
		
		public static Handler CreateHandler(IScriptContext ctx)
		{
			var host = ctx.ServerHostName();
			
			if (MatchNetworkName(host, ".quakenet.org"))
				return new HandlerQuakeNet(ctx);
			
			return new HandlerNickServ(ctx);
		}
		
		/// <summary>
		/// False from KillGhost or ReleaseNick means the network lacks that command, and InviteSelf
		/// returns true only on a confirmed invite. Callers use false to stop retrying or
		/// rejoining.
		/// </summary>
		public abstract class Handler
		{
			protected IScriptContext m_ctx;
			
			public Handler(IScriptContext ctx)
			{
				m_ctx = ctx;
			}
			
			public abstract Task<bool> KillGhost(string nick, string password);
			
			public abstract Task<bool> ReleaseNick(string nick, string password);
			
			public abstract Task Identify(string account, string password);
			
			public abstract Task<bool> InviteSelf(string channel);
		}
		
		class HandlerNickServ : Handler
		{
			public HandlerNickServ(IScriptContext ctx) : base(ctx) {}
			
			public override async Task<bool> KillGhost(string nick, string password)
			{
				using (var events = m_ctx.MakeEventStream())
				{
					// True is returned once any ghost response arrives, whatever that response
					// reports.
					m_ctx.Command(new IRCCommand("NICKSERV", new string[]{"GHOST", nick, password}));
					await events.WaitFor((new ServicesCommands.NickservReplies()).EventFilter_GhostResponse);
					return true;
				}
			}
			
			public override async Task<bool> ReleaseNick(string nick, string password)
			{
				using (var events = m_ctx.MakeEventStream())
				{
					m_ctx.Command(new IRCCommand("NICKSERV", new string[]{"RELEASE", nick, password}));
					
					// the RELEASE command has similiar responses as to GHOST, use that filter
					await events.WaitFor((new ServicesCommands.NickservReplies()).EventFilter_GhostResponse);
					return true;
				}
			}
			
			public override async Task Identify(string account, string password)
			{
				using (var events = m_ctx.MakeEventStream())
				{
					string[] data;
					// An empty account selects the two-parameter form "IDENTIFY password";
					// otherwise "IDENTIFY account password" is sent.
					if (account != "")
						data = new string[] { "IDENTIFY", account, password };
					else
						data = new string[] { "IDENTIFY", password };
					m_ctx.Command(new IRCCommand("NICKSERV", data));
					await events.WaitFor(new ServicesCommands.NickservReplies().EventFilter_IdentifyResponse);
				}
			}
			
			public override async Task<bool> InviteSelf(string channel)
			{
				using (var events = m_ctx.MakeEventStream())
				{
					m_ctx.Command(new IRCCommand("CHANSERV", new string[]{"INVITE", channel}));
					return await ChannelJoinCommands.WaitForInviteReply(events, channel, "ChanServ");
				}
			}
		}

		class HandlerQuakeNet : Handler
		{
			public HandlerQuakeNet(IScriptContext ctx) : base(ctx) {}
			
			public override async Task Identify(string account, string password)
			{
				// QuakeNet's Q accepts nick change before auth (although
				// the nick is not "effective" immediately) => allow that
				// (often used in login scripts)
				if (account == "")
					account = m_ctx.GetOwnNick();
				
				using (var events = m_ctx.MakeEventStream())
				{
					// With an empty account the current nick is used, so Q receives "AUTH <nick>
					// <password>".
					QCmd("AUTH " + account + " " + password);
					await events.WaitFor(new ServicesCommands.QReplies().EventFilter_IdentifyResponse);
				}
			}
			
			public override Task<bool> KillGhost(string nick, string password)
			{
				// not supported on this network
				return Task.FromResult(false);
			}
			
			public override Task<bool> ReleaseNick(string nick, string password)
			{
				// not supported on this network
				return Task.FromResult(false);
			}
			
			public override Task<bool> InviteSelf(string channel)
			{
				// The INVITE is sent without waiting for any reply and false is returned, so
				// TryJoinEx will not retry the join after it.
				QCmd("INVITE " + channel);
				// we can't see the result
				return Task.FromResult(false);
			}
			
			private void QCmd(string param)
			{
				var cmd = Commands.Message("Q@CServe.quakenet.org", param);
				cmd.quiet = true;
				m_ctx.CommandFloodable(cmd);
			}
		}
		
		public class SASL
		{
			/// <summary>
			/// The steps must run in order: request PLAIN, expect a lone "+" continuation, send the
			/// credentials, wait for 900 (failing on 904), then wait for 903 before CAP END. Each
			/// wait uses EventStream.ReplyTimeOut, and a null reply is raised as an Exception.
			/// </summary>
			public static async Task Run(IScriptContext ctx, string nick, string password)
			{
				using (var events = ctx.MakeEventStream())
				{
					TimeSpan timeout = EventStream.ReplyTimeOut;
					
					ctx.Command(new IRCCommand(new string[]{"AUTHENTICATE", "PLAIN"}));
					
					var reply = await events.WaitForReply("AUTHENTICATE", timeout);
					if (reply == null)
						throw new Exception("No AUTHENTICATE response");
					
					if (reply.Data.Length != 1 || reply.Data[0] != "+")
						throw new Exception("Unexpected AUTHENTICATE response");
					
					
					// The PLAIN payload is nick NUL nick NUL password in UTF-8, then base64. For
					// example, nick "bob" and password "pw" give the 10 bytes "bob\0bob\0pw" and
					// the string "Ym9iAGJvYgBwdw==".
					var blob = new List<byte>();
					blob.AddRange(Encoding.UTF8.GetBytes(nick));
					blob.Add(0);
					blob.AddRange(Encoding.UTF8.GetBytes(nick));
					blob.Add(0);
					blob.AddRange(Encoding.UTF8.GetBytes(password));
					var data = Convert.ToBase64String(blob.ToArray());
					
					ctx.Command(new IRCCommand("AUTHENTICATE", data));
					
					reply = await events.WaitFor((Func<IRCEvent, object>)(e => (e.What == "900" || e.What == "904") ? e : null), timeout) as IRCEvent; // sasl success, or 904: failure
					if (reply == null || reply.What == "904")
						throw new Exception("SASL authentication failure");
					
					reply = await events.WaitForReply("903", timeout); // sasl success
					if (reply == null)
						throw new Exception("SASL authentication failure");
					
					ctx.Command(new IRCCommand("CAP END"));
				}
			}
		}
	}
}
