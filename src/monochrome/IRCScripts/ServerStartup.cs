/*
 * Brings a new IRC connection into its configured state. The constructor starts Worker, which runs
 * in a fixed order: wait for the USERHOST reply, get a nick from the list (ghosting or releasing
 * the first one when a password is set) and identify, set user modes, run the extra startup
 * commands, then join dropped and configured channels. Any exception ends the script through
 * Failure; otherwise Done is called.
 */
using System;
using System.Threading.Tasks;
using IRCUtils;

namespace monochrome.IRCScripts
{
	class ScriptAborted : Exception
	{
		public ScriptAborted() : base("Script Aborted") {}
		public ScriptAborted(string msg) : base(msg) {}
	}
	
	class CantAcquireNick : Exception
	{
		public CantAcquireNick() : base("Can't Acquire Nick") {}
		public CantAcquireNick(string msg) : base(msg) {}
	}
	
	class PasswordIncorrect : Exception
	{
		public PasswordIncorrect() : base("Password Incorrect") {}
		public PasswordIncorrect(string msg) : base(msg) {}
	}
	
	class NickNotRegistered : Exception
	{
		public NickNotRegistered() : base("Nick Not Registered") {}
		public NickNotRegistered(string msg) : base(msg) {}
	}
	
	class ServerStartupScript
	{
		public struct Param
		{
			/// <summary>
			/// NickList is in order of preference, and an empty NickPassword means no services
			/// password.
			/// </summary>
			public string[] NickList;
			public ChannelJoinEntry[] ChanList;
			public string NickPassword;
			public string NickAccount;
			public string UserModes;
			public bool AllowRandomNick;
			public System.Collections.Generic.Dictionary<string, string> InviteHandlers;
			public string[] ExtraStartupCommands;
			public bool ShouldAuthorize;
		}
		
		IScriptContext context;
		Param m_param;
		IRCObjectList droppedChannels;
		
		Auth.Handler m_authHandler;
		
		public ServerStartupScript(IScriptContext _context, Param param, IRCObjectList _droppedChannels)
		{
			// The dropped channels are copied into a new list, and HandleAutojoin joins them
			// before the configured ones.
			droppedChannels = new IRCObjectList(_droppedChannels);
			
			context = _context;
			m_param = param;
			
			m_authHandler = Auth.CreateHandler(context);
			
			var dummy = Worker();
		}
		
		private class NickAcquired {}
		private class NickInUse {}
		private class Host_Successful {}
		
		/// <summary>
		/// Subclasses NickInUse, so HandleNick must test for it before it tests for NickInUse.
		/// </summary>
		private class NickTemporarilyUnavailable : NickInUse {}
		
		private object EventFilter_NickChangeResponse(IRCEvent ev)
		{
			if (ev.What == "NICK")
			{
				// A NICK event whose new nick is not in NickList aborts the wait with
				// InvalidIRCEvent.
				if (!acceptableNick(ev.Data[0]))
					throw new InvalidIRCEvent("Error acquiring nickname");

				return new NickAcquired();
			}
			else if (ev.What == "433")
			{
				return new NickInUse();
			}
			else if (Events.IsNickTemporarilyUnavailable(ev))
			{
				return new NickTemporarilyUnavailable();
			}

			return null;
		}

		private bool acceptableNick(string nick)
		{
			foreach (var n in m_param.NickList)
			{
				if (Nicks.Equals(n, nick))
					return true;
			}
			return false;
		}
		
		async Task<object> AcquireNick()
		{
			// If the current nick is already in the list, nothing is sent.
			if (acceptableNick(context.GetOwnNick()))
				return new NickAcquired();
			
			using (var events = context.MakeEventStream())
			{
				object firstResponse = null;
				bool firstNick = true;
				foreach (var nick in m_param.NickList)
				{
					context.Command(new IRCCommand("NICK", nick));
					var result = await events.WaitFor(EventFilter_NickChangeResponse);
					if (result is NickAcquired)
						return result;
					
					// When no nick is won, the response to the first, preferred nick is returned,
					// matching the parameterless ghost and release calls, which act on
					// NickList[0]. An empty list returns null.
					if (firstNick)
					{
						firstResponse = result;
						firstNick = false;
					}
				}
				
				return firstResponse;
			}
		}

		async Task<bool> KillGhost(string nick)
		{
			return await m_authHandler.KillGhost(nick, m_param.NickPassword);
		}
		
		async Task<bool> KillGhost()
		{
			return await KillGhost(m_param.NickList[0]);
		}
		
		async Task<bool> ReleaseNick(string nick)
		{
			return await m_authHandler.ReleaseNick(nick, m_param.NickPassword);
		}
		
		async Task<bool> ReleaseNick()
		{
			return await ReleaseNick(m_param.NickList[0]);
		}
		
		async Task Identify()
		{
			await m_authHandler.Identify(m_param.NickAccount, m_param.NickPassword);
		}
		
		bool havePassword
		{
			get { return m_param.NickPassword != ""; }
		}
		
		async Task JoinChannel(string chan, string key)
		{
			string inviteOverride;
			m_param.InviteHandlers.TryGetValue(chan, out inviteOverride);
			// The auth handler is offered for self-invites only when a password is set; a channel
			// with no invite-handler entry gets a null inviteOverride.
			var result = await ChannelJoinCommands.TryJoinEx(context, chan, key, havePassword ? m_authHandler : null, inviteOverride);
			
			if (result is ChannelJoinCommands.JoinFailure)
				context.PrintOutput("Could not autojoin channel: " + chan + ", reason: " + result.ToString());
		}
		
		async Task HandleNick()
		{
			bool acquired = false;
			// Repeats AcquireNick after each successful release or ghost. For example, with list
			// [a, b] and both nicks in use, KillGhost on a returning true starts another round.
			// The loop stops without a password, on an unknown response, or when release or ghost
			// returns false.
			while (true)
			{
				var r = await AcquireNick();
				
				if (r is NickAcquired)
				{
					acquired = true;
					break; // success
				}
				
				if (!havePassword)
					break; // can't do anything about it
				
				if (r is NickTemporarilyUnavailable)
				{
					if (!await ReleaseNick())
						break;
				}
				else if (r is NickInUse)
				{
					if (!await KillGhost())
						break;
				}
				else
					break;
			}
				
			// Missing a listed nick is fatal unless AllowRandomNick is set. Identify runs with a
			// password and ShouldAuthorize even if no listed nick was won.
			if (!acquired && !m_param.AllowRandomNick)
				throw new CantAcquireNick();

			if (havePassword && m_param.ShouldAuthorize)
				await Identify();
		}
		
		async Task HandleAutojoin()
		{
			IRCObjectList allChanNames = new IRCObjectList();
			allChanNames.Add(droppedChannels);

			// Keys are matched with Nicks.Comparer, and the first key given for a channel wins.
			System.Collections.Generic.Dictionary<string, string> channelKeys = new System.Collections.Generic.Dictionary<string, string>(Nicks.Comparer);
			foreach (var j in m_param.ChanList)
			{
				allChanNames.Add(j.Name);
				if (j.Key != null && !channelKeys.ContainsKey(j.Name))
					channelKeys.Add(j.Name, j.Key);
			}
			
			// Channels are joined one after another, each with its key or null.
			foreach (string i in allChanNames)
			{
				string key;
				if (!channelKeys.TryGetValue(i, out key))
					key = null;

				await JoinChannel(i, key);
			}
		}

		/// <summary>
		/// Tracks a set of channels until StatusHelper has resolved each one. Invite-only channels
		/// are added to toInvite when that list is given, and JoinSuccess is returned once none
		/// remain.
		/// </summary>
		class EventFilter_MultiJoin
		{
			IRCObjectList m_remaining;
			IRCObjectList m_toInvite;

			public EventFilter_MultiJoin(IRCObjectList toJoin, IRCObjectList toInvite)
			{
				m_remaining = new IRCObjectList();
				foreach (var i in toJoin)
					m_remaining.Add(i);
				m_toInvite = toInvite;
			}

			public object Proc(IRCEvent ev)
			{
				var resolved = new System.Collections.Generic.LinkedList<string>();
				foreach (var i in m_remaining)
				{
					var message = ChannelJoinCommands.StatusHelper(i, ev);
					if (message != null)
					{
						resolved.AddLast(i);
						if (m_toInvite != null && message is ChannelJoinCommands.JoinFailure_InviteOnly)
							m_toInvite.Add(i); // user needs to be /invited manually
					}
				}

				// Removal happens after the scan, so the list being enumerated is not changed
				// inside the loop.
				foreach (var i in resolved)
					m_remaining.Remove(i);
				
				if (m_remaining.Count == 0)
					return new ChannelJoinCommands.JoinSuccess();

				return null;
			}
		}
		
		async Task HandleHost()
		{
			using (var events = context.MakeEventStream())
			{
				context.Command(new IRCCommand("USERHOST", context.GetOwnNick()));
				
				// Only a 302 reply ends the wait, and its content is not checked.
				await events.WaitFor(ev =>
					ev.What == "302" ? new Host_Successful() : null);
			}
		}
		
		void HandleModes()
		{
			// An empty UserModes sends nothing; otherwise, for example, "ix" becomes "MODE <nick>
			// +ix".
			if (m_param.UserModes != "")
				context.Command(new IRCCommand("MODE", new string[]{context.GetOwnNick(), "+" + m_param.UserModes}));
		}
		
		async Task Worker()
		{
			try
			{
				await HandleHost();
				
				await HandleNick();
				
				HandleModes();
				
				await HandleExtras();
				
				await HandleAutojoin();
				
				context.Done();
			}
			catch (Exception e)
			{
				context.Failure(e);
			}
		}

		async Task HandleExtras()
		{
			// A line "wait N" pauses N milliseconds, for example "wait 2000"; an unparsable or
			// non-positive N gives no pause. Other lines go through MakeAuthCommand, with 500 ms
			// between consecutive commands and after the last one, and a wait line resets that
			// spacing.
			var waitPrefix = "wait ";
			var sentCommand = false;
			foreach (var line in m_param.ExtraStartupCommands)
			{
				if (line.StartsWith(waitPrefix))
				{
					int waitMs = 0;
					try
					{
						waitMs = Convert.ToInt32(line.Substring(waitPrefix.Length));
					}
					catch {}

					// Delays use the script's aborter token, so aborting the script cancels them.
					if (waitMs > 0)
						await Task.Delay(waitMs, context.GetAborter());
					
					sentCommand = false;
				}
				else
				{
					if (sentCommand)
						await Task.Delay(500, context.GetAborter());
					
					using (var stream = context.MakeEventStream())
					{
						var cmd = IRCCommand.MakeAuthCommand(line);
						context.CommandFloodable(cmd);
						// When the line messages a nick, the loop waits until that nick sends a
						// message back.
						if (cmd.MsgTargetNick != null)
						{
							string bot = cmd.MsgTargetNick;
							await stream.WaitFor(ev => ev.IsMsgFrom(bot) ? "ok" : null);
						}
					}
					
					sentCommand = true;
				}
			}
			
			if (sentCommand)
				await Task.Delay(500, context.GetAborter());
		}
	}
}
