/*
 * Connection tests drive the program against the test IRC network: each one builds ServerParams,
 * connects a ServerWindow through App, and checks what happened either in the window's lines or
 * through RawClient peers that see what the server relays. Peers also hold nicks to force
 * conflicts, register NickServ accounts through Register, or ask WHOIS through Whois to read the
 * program's username, realname and account. Server windows are disconnected in finally blocks, and
 * preferences changed for a test are put back there. One test listens on a local socket itself to
 * check CAP negotiation line by line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using IRCUtils;
using Xunit;

namespace monochrome.Tests
{
	// Connection lifecycle: register, startup script, services auth, ident, reconnect, quit, the .debug simulator.
	public class ConnectionTests
	{
		/// <summary>
		/// The password Register gives NickServ; tests reuse it as nickPassword and as the GHOST
		/// password, so logins only succeed because both sides share this value.
		/// </summary>
		const string Pw = "sesame42pw";

		// registers the client's nick as a NickServ account (Atheme needs the user a moment after it connects)
		static void Register(RawClient r)
		{
			// Sends REGISTER up to six times (i runs 0 to 5) with a one-second pause after each
			// refusal; the sixth refusal throws with NickServ's reply.
			for (int i = 0; ; ++i)
			{
				r.Send("PRIVMSG NickServ :REGISTER " + Pw + " " + r.Nick + "@example.com");
				// Success and refusal both come back as a NickServ NOTICE, told apart only by the
				// word "registered".
				string reply = r.Expect(":NickServ!", "NOTICE");
				if (reply.Contains("registered"))
					return;
				if (i == 5)
					throw new Exception("NickServ refused: " + reply);
				Thread.Sleep(1000);
			}
		}

		// the WHOIS reply line with that numeric about nick, as another client sees it
		static string Whois(RawClient r, string nick, string numeric)
		{
			r.Send("WHOIS " + nick);
			// The pattern " numeric asker target " skips replies about other nicks and other
			// numerics; for example Whois(obs, nick, "311") returns the user line that carries the
			// username and realname.
			return r.Expect(" " + numeric + " " + r.Nick + " " + nick + " ");
		}

		/// <summary>
		/// Blocks until numeric 381 arrives, so the returned client has finished its OPER login.
		/// </summary>
		static RawClient Oper(string prefix)
		{
			var r = new RawClient(App.Nick(prefix));
			r.Send("OPER admin adminpass");
			r.Expect(" 381 ");
			return r;
		}

		static ServerWindow ConnectIn(string channel, RawClient watcher, string nick)
		{
			ServerWindow w = App.Connect(nick);
			App.Type(w, "/join " + channel);
			// The watcher must already be in the channel; waiting for the JOIN with the nick's
			// prefix means the join has reached the server before the window is returned.
			watcher.Expect(":" + nick + "!", "JOIN", channel);
			return w;
		}

		[Fact]
		public void ConnectTakesNextNickWhenFirstIsInUse()
		{
			string first = App.Nick("cn"), second = App.Nick("cn");
			// The holder owns the first nick, so the server reports it in use and the client must
			// fall back to the second entry of nickList.
			using (var holder = new RawClient(first))
			{
				ServerParams p = App.Params(first);
				p.nickList = new string[] { first, second };
				ServerWindow server = App.Connect(p);
				try
				{
					App.WaitForLine(server, "Client initialized.");
					App.WaitForLine(server, "Connecting...");
					App.WaitForLine(server, "already in use");
					App.WaitForLine(server, "Startup Script finished OK");
					// The realname at the end of the 311 line shows that the second nick belongs
					// to the program.
					Assert.Contains(":monochrome user", Whois(holder, second, "311"));
				}
				finally { App.Disconnect(server); }
			}
		}

		[Fact]
		public void NickListExhaustedUsesRandomNickOnlyWhenAllowed()
		{
			string nick = App.Nick("rn");
			using (var holder = new RawClient(nick))
			{
				ServerParams p = App.Params(nick);
				ServerWindow strict = App.Connect(p, false);
				// Both windows face the same held nick; only the one with allowRandomNick is
				// expected to finish its startup script.
				p.allowRandomNick = true;
				ServerWindow loose = App.Connect(p, false);
				try
				{
					App.WaitForLine(strict, "Startup Script failed: Can't Acquire Nick");
					App.WaitForLine(loose, "Startup Script finished OK");
					Assert.DoesNotContain(App.Lines(loose), l => l.Contains("Startup Script failed"));
				}
				finally { App.Disconnect(strict); App.Disconnect(loose); }
			}
		}

		[Fact]
		public void StartupScriptSetsModesRunsExtrasThenAutojoins()
		{
			string nick = App.Nick("ss"), chan = "#" + App.Nick("ssc"), keyed = "#" + App.Nick("ssk");
			using (var bot = new RawClient(App.Nick("bot")))
			{
				bot.Send("JOIN " + chan);
				bot.Send("JOIN " + keyed);
				// The autojoin entry below carries the same key, so the program only gets into
				// this channel if it sends the key; the Expect waits until the mode is in place
				// before connecting.
				bot.Send("MODE " + keyed + " +k door");
				bot.Expect("MODE " + keyed, "+k");
				ServerParams p = App.Params(nick);
				p.userModes = "i";
				// The test expects the startup script to hold back autojoin after these extra
				// commands until the bot answers with a NOTICE.
				p.extraStartupCommands = "wait 100\n/MSG " + bot.Nick + " hello bot";
				p.autoJoinChannelsList = new List<ChannelJoinEntry> {
					new ChannelJoinEntry { Name = chan }, new ChannelJoinEntry { Name = keyed, Key = "door" } };
				ServerWindow server = App.Connect(p, false);
				try
				{
					ChannelWindow window = App.Window<ChannelWindow>(server, chan); // pre-opened
					bot.Expect(":" + nick + "!", "PRIVMSG " + bot.Nick + " :hello bot");
					App.Type(server, "/join #" + nick);
					// While the startup script runs, typed commands are refused with this notice
					// rather than sent.
					App.WaitForLine(server, "Command ignored - Startup Script still active, please wait.");
					Assert.False(bot.Receives(1000, nick, "JOIN"), "autojoin waits for the bot's reply");
					bot.Send("NOTICE " + nick + " :hi");
					bot.Expect(":" + nick + "!", "JOIN", chan);
					bot.Expect(":" + nick + "!", "JOIN", keyed);
					App.WaitForLine(server, "Startup Script finished OK");
					// The user mode i from userModes shows up in the server window once
					// registration has run.
					App.WaitForLine(server, "+i");
					App.WaitForLine(window, nick);
				}
				finally { App.Disconnect(server); }
			}
		}

		[Fact]
		public void AutojoinFailureIsReportedAndScriptFinishes()
		{
			string nick = App.Nick("af"), chan = "#" + App.Nick("afc");
			using (var owner = new RawClient(App.Nick("own")))
			{
				owner.Send("JOIN " + chan);
				// Invite-only makes the program's autojoin fail, yet the script is still expected
				// to report success afterwards.
				owner.Send("MODE " + chan + " +i");
				owner.Expect("MODE " + chan, "+i");
				ServerParams p = App.Params(nick);
				p.autoJoinChannelsList = new List<ChannelJoinEntry> { new ChannelJoinEntry { Name = chan } };
				ServerWindow server = App.Connect(p);
				try
				{
					App.WaitForLine(server, "Startup Script: Could not autojoin channel: " + chan);
					App.WaitForLine(server, "Startup Script finished OK");
				}
				finally { App.Disconnect(server); }
			}
		}

		[Fact]
		public void SaslAndNickServIdentifyLogIn()
		{
			string acct = App.Nick("sa"), other = App.Nick("ni");
			using (var reg = new RawClient(acct))
				Register(reg);
			ServerParams p = App.Params(acct);
			p.useSASL = true;
			p.nickAccount = acct;
			p.nickPassword = Pw;
			// q keeps p's account and password but turns SASL off and uses another nick, so that
			// connection must log in through NickServ identify instead.
			ServerParams q = p;
			q.useSASL = false;
			q.nickList = new string[] { other };
			ServerWindow sasl = null, identify = null;
			try
			{
				sasl = App.Connect(p);
				App.WaitForLine(sasl, "You are now logged in as " + acct);
				identify = App.Connect(q);
				using (var obs = new RawClient(App.Nick("obs")))
				{
					// The 330 reply holds the nick followed by its account; both connections must
					// show the same account.
					Assert.Contains(" " + acct + " " + acct + " :", Whois(obs, acct, "330"));
					Assert.Contains(" " + other + " " + acct + " :", Whois(obs, other, "330"));
				}
			}
			finally { if (sasl != null) App.Disconnect(sasl); if (identify != null) App.Disconnect(identify); }
		}

		[Fact]
		public void SaslWithWrongPasswordStillRegisters()
		{
			string acct = App.Nick("sw");
			using (var reg = new RawClient(acct))
				Register(reg);
			ServerParams p = App.Params(acct);
			p.useSASL = true;
			p.nickAccount = acct;
			p.nickPassword = "wrong" + Pw;
			// With a wrong password SASL fails, but registration must still complete; the wait
			// below allows up to 40000 ms.
			ServerWindow server = App.Connect(p, false);
			try
			{
				App.WaitForLine(server, "SASL authentication failed");
				// the failed SASL (904) sends CAP END
				App.WaitUntil(() => App.Lines(server).Any(l => l.Contains("Welcome to the TestNet")), "registration", 40000);
				using (var obs = new RawClient(App.Nick("obs")))
					Whois(obs, acct, "311");
			}
			finally { App.Disconnect(server); }
		}

		// a server (here the test's) that refuses the sasl capability gets CAP END at once
		[Fact]
		public void SaslRefusedByTheServerEndsCapNegotiation()
		{
			// Port 0 lets the system pick a free port, which is read back into hostPort.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			ServerParams p = App.Params(App.Nick("nak"));
			p.hostPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			p.useSASL = true;
			p.nickAccount = "acc";
			p.nickPassword = Pw;
			ServerWindow server = App.Connect(p, false);
			try
			{
				using (TcpClient c = listener.AcceptTcpClient())
				{
					c.ReceiveTimeout = 10000;
					var reader = new StreamReader(c.GetStream());
					// The first line from the client must be the SASL capability request; the
					// reply refuses it.
					Assert.Equal("CAP REQ :sasl", reader.ReadLine());
					new StreamWriter(c.GetStream()) { AutoFlush = true }.Write(":fake.local CAP * NAK :sasl\r\n");
					string line;
					// Reads until CAP END arrives; a null line means the connection ended first
					// and fails the assertion, and ReceiveTimeout bounds each read to ten seconds.
					while ((line = reader.ReadLine()) != "CAP END")
						Assert.NotNull(line);
				}
			}
			finally { App.Disconnect(server); listener.Stop(); }
		}

		[Fact]
		public void GhostKillsTheHolderOfTheNick()
		{
			string victim = App.Nick("gv");
			using (var holder = new RawClient(victim))
			{
				Register(holder);
				ServerWindow server = App.Connect(App.Nick("gp"));
				try
				{
					App.Type(server, "/ghost");
					App.WaitForLine(server, "Usage: /GHOST <nick> [<password>]");
					App.Type(server, "/ghost " + victim);
					App.WaitForLine(server, "No password specified.");
					App.Type(server, "/identify");
					// With no password given and none in the params, both /ghost and /identify
					// print the same error, hence two lines.
					Assert.Equal(2, App.Lines(server).Count(l => l.Contains("No password specified.")));
					App.Type(server, "/ghost " + victim + " " + Pw);
					// Services disconnect the holder with an ERROR that mentions GHOST, proving
					// the correct password was sent.
					holder.Expect("ERROR", "GHOST");
					App.WaitForLine(server, "Ghost Script finished OK");
				}
				finally { App.Disconnect(server); }
			}
		}

		[Fact]
		public void StartupScriptGhostsAndIdentifiesForItsNick()
		{
			string nick = App.Nick("sg");
			using (var holder = new RawClient(nick))
			using (var obs = new RawClient(App.Nick("obs")))
			{
				Register(holder);
				ServerParams p = App.Params(nick);
				p.nickPassword = Pw;
				// With nickPassword set and the nick held, the startup script is expected to ghost
				// the holder and then identify, which the 330 reply confirms.
				ServerWindow server = App.Connect(p);
				try
				{
					holder.Expect("ERROR", "GHOST");
					Assert.Contains(" " + nick + " " + nick + " :", Whois(obs, nick, "330"));
				}
				finally { App.Disconnect(server); }
			}
		}

		[Fact]
		public void IdentServerAnswersTheServer()
		{
			string nick = App.Nick("id"), ident = "u" + App.Nick("");
			PreferencesData old = App.Ui(() => PreferencesManager.Current);
			ServerWindow first = null, server = null;
			try
			{
				// Preferences are a copy of old with ident on, applied on the UI thread; old is
				// restored in finally.
				App.Ui(() => { PreferencesData pr = old; pr.useIdent = true; pr.identName = ident; PreferencesManager.Current = pr; });
				// the first connect starts the ident server; the server may ask before it listens (reported race)
				first = App.Connect(App.Nick("id"));
				// By this second connect the ident server is already listening, so the 311 line
				// should carry the ident name as username.
				server = App.Connect(nick);
				using (var obs = new RawClient(App.Nick("obs")))
					Assert.Contains(" " + nick + " " + ident + " ", Whois(obs, nick, "311"));
			}
			finally
			{
				foreach (var w in new[] { first, server })
					if (w != null) App.Disconnect(w);
				App.Ui(() => { PreferencesManager.Current = old; });
				// free port 113 as Program.Main does on exit
				typeof(MainWindow).Assembly.GetType("monochrome.IdentManager").GetMethod("Shutdown").Invoke(null, null);
			}
		}

		[Fact]
		public void KillThenReconnectRejoinsChannels()
		{
			string nick = App.Nick("kr"), chan = "#" + App.Nick("krc");
			using (var peer = new RawClient(nick))
			{
				Register(peer);
				// The peer registers the account under the nick, then leaves that nick free for
				// the program while keeping the password usable for GHOST.
				peer.Send("NICK " + nick + "x");
				peer.Send("JOIN " + chan);
				peer.Expect("JOIN", chan);
				ServerWindow server = ConnectIn(chan, peer, nick);
				try
				{
					ChannelWindow window = App.Window<ChannelWindow>(server, chan);
					// the oper type of the test server may not KILL: services kill the nick instead
					peer.Send("PRIVMSG NickServ :GHOST " + nick + " " + Pw);
					peer.Expect(":" + nick + "!", "QUIT");
					// The reconnect is expected to be scheduled an hour out; /reconnect skips the
					// wait, and the peer then sees the rejoin.
					App.WaitForLine(window, "Reconnecting in 01:00:00");
					App.Type(window, "/reconnect");
					peer.Expect(":" + nick + "!", "JOIN", chan);
					App.WaitForLine(server, "Startup Script finished OK");
				}
				finally { App.Disconnect(server); }
			}
		}

		[Fact]
		public void QuitAndQuitAllSendQuitWithMessage()
		{
			string chan = "#" + App.Nick("qc"), a = App.Nick("qa"), b = App.Nick("qb"), c = App.Nick("qc");
			using (var watcher = new RawClient(App.Nick("qw")))
			{
				watcher.Send("JOIN " + chan);
				ServerWindow wa = null, wb = null, wc = null;
				try
				{
					wa = ConnectIn(chan, watcher, a);
					wb = ConnectIn(chan, watcher, b);
					wc = ConnectIn(chan, watcher, c);
					App.Type(wa, "/quit");
					// A bare /quit is expected to send the default Leaving message and close its
					// server window.
					watcher.Expect(":" + a + "!", "QUIT :Quit: Leaving");
					App.WaitUntil(() => wa.IsDisposed, "the server window to close");
					App.Type(App.Window<ChannelWindow>(wb, chan), "/quitall all done");
					var quits = new List<string>();
					for (int i = 0; i < 2; ++i)
						quits.Add(watcher.ExpectWhere(l => l.Contains("QUIT :Quit: all done"), "QUIT"));
					Assert.Contains(quits, l => l.StartsWith(":" + b + "!"));
					Assert.Contains(quits, l => l.StartsWith(":" + c + "!"));
					App.WaitUntil(() => wb.IsDisposed && wc.IsDisposed, "the server windows to close");
				}
				finally
				{
					foreach (var w in new[] { wa, wb, wc })
						if (w != null) App.Disconnect(w);
				}
			}
		}

		[Fact]
		public void DebugHostSimulatesAServer()
		{
			ServerParams p = App.Params(App.Nick("dbg"));
			// A host name ending in .debug runs the built-in simulator instead of a network
			// connection, so no "Connecting..." line appears and channels fill with simulated
			// lines and names.
			p.hostName = "100-lines.debug";
			p.autoJoinChannelsList = new List<ChannelJoinEntry> { new ChannelJoinEntry { Name = "#auto" } };
			ServerWindow server = App.Connect(p);
			try
			{
				ChannelWindow auto = App.Window<ChannelWindow>(server, "#auto");
				App.WaitForLine(auto, "Line 100");
				App.Type(server, "/join #typed");
				ChannelWindow typed = App.Window<ChannelWindow>(server, "#typed");
				App.WaitUntil(() => App.AllControls(typed).OfType<ListView>().First().Items.Count > 50, "the simulated name list");
				Assert.DoesNotContain(App.Lines(server), l => l.Contains("Connecting..."));
			}
			finally { App.Disconnect(server); }
		}
	}
}
