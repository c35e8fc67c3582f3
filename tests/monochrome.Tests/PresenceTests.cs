/*
 * Drives the nick, away, ignore and half-ignore commands and the information commands through the
 * running program against the shared server, with RawClient peers acting as other users. Each test
 * runs inside Session, which connects a fresh nick and disconnects it in a finally. Tests that
 * change ignore lists also wrap the session in WithPrefs, which puts the earlier preferences
 * object back afterwards. Join brings the program and any raw clients into one channel, waiting
 * until the window shows each join, so later messages cannot run ahead of membership. Count and
 * NickColor check what the windows display, not the connection's internal state.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace monochrome.Tests
{
	// Nick, away, ignore and the information commands
	public class PresenceTests
	{
		// connects a fresh nick, runs the body, and always closes the server window
		static void Session(string prefix, Action<ServerWindow, string> body)
		{
			string nick = App.Nick(prefix);
			// The connection is made outside the try, so if Connect throws there is no window for
			// the finally to disconnect.
			ServerWindow server = App.Connect(nick);
			try { body(server, nick); }
			finally { App.Disconnect(server); }
		}

		static int Count(Control w, params string[] parts)
		{
			// Counts displayed lines that contain every given part, in any order; with no parts
			// every line counts, because All over an empty array is true.
			return App.Lines(w).Count(l => parts.All(p => l.Contains(p)));
		}

		// a channel the program has joined, with the raw clients in it too
		static ChannelWindow Join(ServerWindow server, string chan, params RawClient[] others)
		{
			App.Type(server, "/join " + chan);
			ChannelWindow cw = App.Window<ChannelWindow>(server, chan);
			foreach (RawClient o in others)
			{
				o.Send("JOIN " + chan);
				// Waits for the end-of-names numeric sent to this raw client, so its own join has
				// completed on the server before the program's window is checked.
				o.Expect(" 366 ");
				// Then waits until the program has shown the join too, so callers can message the
				// channel and expect the program to treat the client as a member.
				App.WaitForLine(cw, o.Nick, "joined");
			}
			return cw;
		}

		// the colour of a nick in the channel window's name list
		static Color NickColor(ChannelWindow cw, string nick)
		{
			// Takes the first ListView in the window and the first item whose text equals the nick
			// exactly, on the UI thread; First throws if the nick is not listed yet, so callers
			// wait for it beforehand.
			return App.Ui(() => App.AllControls(cw).OfType<ListView>().First().Items.Cast<ListViewItem>().First(i => i.Text == nick).ForeColor);
		}

		// restores the preferences (ignore lists) a test changed
		static void WithPrefs(Action body)
		{
			// Keeps the object that was current before the body runs and sets it back in finally,
			// even when the body throws.
			PreferencesData saved = App.Ui(() => PreferencesManager.Current);
			try { body(); }
			finally { App.Ui(() => PreferencesManager.Current = saved); }
		}

		[Fact]
		public void NickChangeReachesServerAndWindowsFollow()
		{
			string newNick = App.Nick("nn"), renamed = App.Nick("nr"), chan = "#" + App.Nick("c");
			using (var other = new RawClient(App.Nick("no")))
				Session("nk", (server, nick) =>
				{
					ChannelWindow cw = Join(server, chan, other);
					App.Type(cw, "/nick " + newNick);
					// The raw client must see the server relay the NICK change, with the old nick
					// as source prefix and the new nick as target.
					other.Expect(":" + nick + "!", "NICK", newNick);
					App.WaitForLine(server, "Nick changed to " + newNick);
					App.WaitForLine(cw, nick + " is now known as " + newNick);

					// a query window follows its user's new nick
					App.Type(server, "/query " + other.Nick);
					UserWindow query = App.Window<UserWindow>(server, other.Nick);
					other.Send("NICK " + renamed);
					App.WaitForLine(cw, other.Nick + " is now known as " + renamed);
					// Looking up the new nick returns the same window object, so the query was
					// renamed rather than replaced by a fresh one.
					Assert.Same(query, App.Window<UserWindow>(server, renamed));
					App.Type(query, "still there?");
					other.Expect("PRIVMSG " + renamed + " :still there?");

					// a nick in use is reported and ours stays
					App.Type(server, "/nick " + renamed);
					// The nick is held by the other client, so the change fails; the next channel
					// message must still come from newNick.
					App.WaitForLine(server, renamed, "already in use");
					App.Type(cw, "after");
					other.Expect(":" + newNick + "!", "PRIVMSG " + chan + " :after");
				});
		}

		[Fact]
		public void NickChangeOntoOpenQueryKeepsBothWindows()
		{
			string chan = "#" + App.Nick("c"), taken = App.Nick("nt");
			using (var other = new RawClient(App.Nick("nc")))
				Session("nq", (server, nick) =>
				{
					ChannelWindow cw = Join(server, chan, other);
					App.Type(server, "/query " + other.Nick);
					UserWindow oldQuery = App.Window<UserWindow>(server, other.Nick);
					App.Type(server, "/query " + taken);
					UserWindow newQuery = App.Window<UserWindow>(server, taken);
					// A query for the target nick is already open when the user renames onto it;
					// the following message must go to that window, while the old query keeps its
					// old context and shows none of it.
					other.Send("NICK " + taken);
					other.Send("PRIVMSG " + nick + " :via new nick");
					App.WaitForLine(newQuery, "<" + taken + "> via new nick");
					Assert.Equal(other.Nick, App.Ui(() => oldQuery.Context));
					Assert.Equal(0, Count(oldQuery, "via new nick"));
				});
		}

		[Fact]
		public void NickWithoutNameIsRefusedAndKeepsOwnNick()
		{
			Session("nz", (server, nick) =>
			{
				// A bare /nick still reaches the server, which rejects it; the WHOIS round trip
				// then acts as a barrier, so any nick-change line would already be shown before
				// the count.
				App.Type(server, "/nick");
				App.WaitForLine(server, "Not enough parameters");
				App.Type(server, "/whois " + nick);
				App.WaitForLine(server, nick + " is ");
				Assert.Equal(0, Count(server, "Nick changed"));
			});
		}

		[Fact]
		public void AwayAndBackReachServer()
		{
			string chan = "#" + App.Nick("c");
			using (var other = new RawClient(App.Nick("ao")))
				Session("aw", (server, nick) =>
				{
					try
					{
						ChannelWindow cw = Join(server, chan);
						// Waits until the name list holds just the program's own nick, so
						// NickColor can find it.
						App.WaitUntil(() => App.AllControls(cw).OfType<ListView>().First().Items.Count == 1, "own nick listed");
						App.Type(server, "/away gone fishing");
						App.WaitForLine(server, "marked as being away");
						// While away, the own nick is drawn in gray text and the main window title
						// carries "[away]".
						Assert.Equal(SystemColors.GrayText, NickColor(cw, nick));
						Assert.Contains("[away]", App.Ui(() => App.Main.Text));
						other.Send("WHOIS " + nick);
						// 301 is the away reply within WHOIS; reading it from the raw client shows
						// the server itself stored the reason.
						other.Expect(" 301 ", nick, ":gone fishing");

						App.Type(server, "/away");
						App.WaitForLine(server, "no longer marked as being away");
						Assert.NotEqual(SystemColors.GrayText, NickColor(cw, nick));
						Assert.DoesNotContain("[away]", App.Ui(() => App.Main.Text));
						other.Send("WHOIS " + nick);
						// After /away with no reason, the first of 301 or 318 (end of WHOIS) to
						// arrive must be 318, so no away reply came before the end.
						Assert.Contains(" 318 ", other.ExpectWhere(l => l.Contains(" 301 ") || l.Contains(" 318 "), "301 or 318"));
					}
					finally { App.Type(server, "/away"); }
				});
		}

		[Fact]
		public void AwayWithNewReasonWhileAwayUpdatesServer()
		{
			using (var other = new RawClient(App.Nick("ar")))
				Session("ax", (server, nick) =>
				{
					try
					{
						App.Type(server, "/away first reason");
						App.WaitForLine(server, "marked as being away");
						App.Type(server, "/away second reason");
						// Each 306 reply shows one line, so a count of two shows the second /away
						// reached the server even though the program was already away.
						App.WaitUntil(() => Count(server, "marked as being away") == 2, "the second 306");
						other.Send("WHOIS " + nick);
						other.Expect(" 301 ", nick, ":second reason");
					}
					finally { App.Type(server, "/away"); }
				});
		}

		[Fact]
		public void OthersAwayReasonShownOncePerReason()
		{
			string chan = "#" + App.Nick("c");
			using (var other = new RawClient(App.Nick("ay")))
				Session("az", (server, nick) =>
				{
					Join(server, chan, other);
					other.Send("AWAY :out to lunch");
					// The 306 to the raw client confirms its away state is set before the program
					// messages it.
					other.Expect(" 306 ");
					App.Type(server, "/query " + other.Nick);
					UserWindow query = App.Window<UserWindow>(server, other.Nick);
					App.Type(query, "hi one");
					App.WaitForLine(query, other.Nick + " is away: out to lunch");
					App.Type(query, "hi two");
					other.Expect("hi two");
					other.Send("AWAY :back soon");
					other.Expect(" 306 ");
					App.Type(query, "hi three");
					App.WaitForLine(query, other.Nick + " is away: back soon");
					// A second message while the reason is unchanged adds no away line; a new
					// reason is shown again, so the first reason appears exactly once.
					Assert.Equal(1, Count(query, "is away: out to lunch"));
				});
		}

		[Fact]
		public void IgnoreHidesMessagesAndIsSavedUntilUnignored()
		{
			string chan = "#" + App.Nick("c");
			using (var other = new RawClient(App.Nick("io")))
				WithPrefs(() => Session("ig", (server, nick) =>
				{
					ChannelWindow cw = Join(server, chan, other);
					App.Type(cw, "/ignore " + other.Nick);
					App.WaitForLine(cw, other.Nick + " ignored.");
					Assert.Contains(other.Nick, App.Ui(() => PreferencesManager.Current.getIgnoreList()));

					other.Send("PRIVMSG " + chan + " :hidden words");
					other.Send("PRIVMSG " + nick + " :hidden query");
					// The PART serves as a barrier: once it shows, the earlier channel and private
					// messages have been handled, so their absence can be asserted.
					other.Send("PART " + chan);
					App.WaitForLine(cw, other.Nick, "left");
					Assert.Equal(0, Count(cw, "hidden words"));
					// No query window for this server means the ignored private message was
					// dropped instead of opening one.
					Assert.DoesNotContain(App.Children.OfType<UserWindow>(), w => w.OwningServer == server);

					App.Type(cw, "/unignore " + other.Nick);
					App.WaitForLine(cw, other.Nick + " unignored.");
					Assert.DoesNotContain(other.Nick, App.Ui(() => PreferencesManager.Current.getIgnoreList()));
					other.Send("JOIN " + chan);
					other.Send("PRIVMSG " + chan + " :shown words");
					App.WaitForLine(cw, "<" + other.Nick + "> shown words");
				}));
		}

		[Fact]
		public void IgnoreMaskFollowsIrcCaseRulesAndReportsRepeats()
		{
			string chan = "#" + App.Nick("c"), baseNick = App.Nick("im");
			using (var hit = new RawClient(baseNick + "{x}"))
			using (var miss = new RawClient(baseNick + "y"))
				WithPrefs(() => Session("ik", (server, nick) =>
				{
					ChannelWindow cw = Join(server, chan, hit, miss);
					// The mask is upper-cased and uses [X] where the nick has {x}; under RFC 1459
					// case rules these are the same letters, so it matches hit but not miss.
					string mask = baseNick.ToUpperInvariant() + "[X]!*@*";
					App.Type(cw, "/ignore " + mask);
					App.WaitForLine(cw, mask + " ignored.");
					App.Type(cw, "/ignore " + mask);
					App.WaitForLine(cw, mask + " already ignored!");
					// Adding the same mask again is reported and stored only once.
					Assert.Equal(1, App.Ui(() => PreferencesManager.Current.getIgnoreList()).Count(m => m == mask));

					hit.Send("PRIVMSG " + chan + " :from hit");
					hit.Send("PART " + chan);
					miss.Send("PRIVMSG " + chan + " :from miss");
					App.WaitForLine(cw, hit.Nick, "left");
					App.WaitForLine(cw, "from miss");
					Assert.Equal(0, Count(cw, "from hit"));
				}));
		}

		[Fact]
		public void HalfIgnoreKeepsMessageButDropsHighlight()
		{
			string chan = "#" + App.Nick("c");
			using (var other = new RawClient(App.Nick("ho")))
				WithPrefs(() => Session("hi", (server, nick) =>
				{
					ChannelWindow cw = Join(server, chan, other);
					other.Send("PRIVMSG " + chan + " :" + nick + ": first call");
					App.WaitForLine(cw, nick + ": first call");
					// Exactly one TriggerLog window exists; a message that mentions the own nick
					// is copied there as a highlight.
					TriggerLog log = App.Children.OfType<TriggerLog>().Single();
					App.WaitForLine(log, nick + ": first call");

					App.Type(cw, "/halfignore " + other.Nick);
					App.WaitForLine(cw, other.Nick + " halfignored.");
					Assert.Contains(other.Nick, App.Ui(() => PreferencesManager.Current.getHalfIgnoreList()));
					other.Send("PRIVMSG " + chan + " :" + nick + ": second call");
					App.WaitForLine(cw, nick + ": second call");

					App.Type(cw, "/unhalfignore " + other.Nick);
					App.WaitForLine(cw, other.Nick + " unhalfignored.");
					other.Send("PRIVMSG " + chan + " :" + nick + ": third call");
					App.WaitForLine(log, nick + ": third call");
					// The third call reaches the log after the second was sent, so by then the
					// second call's absence from the log is final: half-ignore kept it in the
					// channel but dropped the highlight.
					Assert.Equal(0, Count(log, "second call"));
				}));
		}

		[Fact]
		public void HalfIgnoredChannelMatchesOnlyItsNetwork()
		{
			string chan = "#" + App.Nick("c");
			using (var other = new RawClient(App.Nick("hc")))
				WithPrefs(() => Session("hn", (server, nick) =>
				{
					ChannelWindow cw = Join(server, chan, other);
					// A channel@network entry naming another network does not match here, so the
					// highlight is still logged.
					App.Type(cw, "/halfignore " + chan + "@elsewhere");
					App.WaitForLine(cw, chan + "@elsewhere halfignored.");
					other.Send("PRIVMSG " + chan + " :" + nick + ": other network");
					App.WaitForLine(cw, nick + ": other network");
					TriggerLog log = App.Children.OfType<TriggerLog>().Single();
					App.WaitForLine(log, nick + ": other network");

					// The upper-cased channel with a net-* network pattern must match this server,
					// so this message is shown but not logged.
					App.Type(cw, "/halfignore " + chan.ToUpperInvariant() + "@net-*");
					other.Send("PRIVMSG " + chan + " :" + nick + ": this network");
					App.WaitForLine(cw, nick + ": this network");
					App.Type(cw, "/unhalfignore " + chan.ToUpperInvariant() + "@net-*");
					other.Send("PRIVMSG " + chan + " :" + nick + ": after");
					App.WaitForLine(log, nick + ": after");
					Assert.Equal(0, Count(log, "this network"));
				}));
		}

		[Fact]
		public void WhoWhoisWhowasPrintReplies()
		{
			string chan = "#" + App.Nick("c");
			using (var other = new RawClient(App.Nick("wo")))
				Session("wh", (server, nick) =>
				{
					ChannelWindow cw = Join(server, chan, other);
					other.Send("AWAY :afk now");
					other.Expect(" 306 ");
					App.Type(server, "/who " + chan);
					App.WaitForLine(server, "Users on " + chan + ":");
					App.WaitForLine(server, other.Nick, " : ", " : raw test client");
					App.WaitForLine(server, "End of user list.");
					// Once the WHO list has ended, the name list draws the away user in gray.
					Assert.Equal(SystemColors.GrayText, NickColor(cw, other.Nick));

					App.Type(server, "/whois " + other.Nick);
					App.WaitForLine(server, other.Nick + " is ", "@", " : raw test client");
					App.WaitForLine(server, other.Nick + " is on : ", chan);
					App.WaitForLine(server, other.Nick + " uses ");
					App.WaitForLine(server, other.Nick + " is away: afk now");

					string gone = App.Nick("wg");
					using (var g = new RawClient(gone))
						Join(server, chan, g);
					App.WaitForLine(cw, gone, "has quit");
					App.Type(server, "/whowas " + gone);
					App.WaitForLine(server, gone + " was ", "@", " : raw test client");

					App.Type(server, "/whois " + gone);
					App.WaitForLine(server, gone, "No such nick");
					// Three arguments are more than WHOIS takes, so the usage line is shown
					// instead.
					App.Type(server, "/whois a b c");
					App.WaitForLine(server, "Usage: /WHOIS [server] nick");
				});
		}

		[Fact]
		public void ListShowsChannels()
		{
			string chan = "#" + App.Nick("c");
			Session("li", (server, nick) =>
			{
				Join(server, chan);
				App.Type(server, "/list");
				// The fresh channel is listed with one user, the program itself.
				App.WaitForLine(server, chan + " 1 ");
				App.WaitForLine(server, "End of channel list");
			});
		}

		[Fact]
		public void OperReachesServerAndBadPasswordIsReported()
		{
			Session("op", (server, nick) =>
			{
				App.Type(server, "/oper admin wrongpass");
				App.WaitForLine(server, "Invalid oper credentials");
				App.Type(server, "/oper admin adminpass");
				App.WaitForLine(server, "You are now a NetAdmin");
			});
		}

		[Fact]
		public void DnsResolvesAndReportsFailure()
		{
			Session("dn", (server, nick) =>
			{
				App.Type(server, "/dns localhost");
				App.WaitForLine(server, "Resolving: localhost");
				App.WaitForLine(server, "Resolved localhost to: ", "127.0.0.1");
				App.Type(server, "/dns nosuchhost.invalid");
				App.WaitForLine(server, "Could not resolve nosuchhost.invalid : ");
			});
		}
	}
}
