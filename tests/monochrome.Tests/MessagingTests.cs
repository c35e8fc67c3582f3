using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace monochrome.Tests
{
	// Messaging: talking, incoming messages and notices, /MSG, /NOTICE, queries,
	// /ME, CTCP, /RAW, /ECHO. The program and a RawClient talk through the shared server.
	public class MessagingTests
	{
		// the trailing text of a raw protocol line ("... :text")
		static string Trailing(string line)
		{
			// from the first " :"; ":a!b PRIVMSG #c :hi :x" gives "hi :x"; with no " :" IndexOf is
			// -1 and only the first character is dropped
			return line.Substring(line.IndexOf(" :", StringComparison.Ordinal) + 2);
		}

		// joins the program and the other client to a fresh channel; returns the channel window once the
		// program sees the other client in it
		static ChannelWindow SharedChannel(ServerWindow server, RawClient other)
		{
			string chan = "#" + App.Nick("msgc");
			App.Type(server, "/join " + chan);
			ChannelWindow w = App.Window<ChannelWindow>(server, chan);
			other.Send("JOIN " + chan);
			// waits until the program sees the other client, so sends to it are not refused as
			// offline
			App.WaitUntil(() => server.Connection.isUserVisible(other.Nick), other.Nick + " in " + chan);
			return w;
		}

		/// <summary>
		/// Context is read on the UI thread
		/// </summary>
		static string Name(IRCWindow w) { return App.Ui(() => w.Context); }

		/// <summary>
		/// the program connects as a fresh nick; its server window is closed even when the test
		/// throws, before the other client is disposed
		/// </summary>
		static void Run(Action<ServerWindow, string, RawClient> test)
		{
			string nick = App.Nick("msg");
			ServerWindow server = null;
			using (var other = new RawClient(App.Nick("oth")))
			{
				try
				{
					server = App.Connect(nick);
					test(server, nick, other);
				}
				finally
				{
					if (server != null)
						App.Disconnect(server);
				}
			}
		}

		[Fact]
		public void TalkInChannelSplitsLongLines()
		{
			Run((server, nick, other) =>
			{
				ChannelWindow chan = SharedChannel(server, other);
				App.Type(chan, "hello there");
				other.Expect("PRIVMSG " + Name(chan) + " :hello there");
				// the channel's creator is its operator, hence the "@"
				App.WaitForLine(chan, "<@" + nick + "> hello there");
				// a pasted block goes out a line at a time
				App.Type(chan, "line one\r\nline two");
				other.Expect("PRIVMSG " + Name(chan) + " :line one");
				other.Expect("PRIVMSG " + Name(chan) + " :line two");

				// a line longer than splitLines (400 bytes by default) goes out in pieces cut at word starts
				var words = new StringBuilder();
				// each "wördNNN " is 8 characters but 9 UTF-8 bytes; 110 of them trimmed give 879
				// characters, 989 bytes, more than twice the default 400
				for (int i = 0; i < 110; ++i)
					words.Append("wörd" + i.ToString("000") + " ");
				string text = words.ToString().TrimEnd();
				int limit = App.Ui(() => PreferencesManager.Current.splitLines);
				Assert.True(Encoding.UTF8.GetByteCount(text) > 2 * limit);
				App.Type(chan, text);
				var pieces = new List<string>();
				// reads pieces until they cover the text; the join must equal the text, so no
				// space is lost or added at a cut
				while (string.Concat(pieces).Length < text.Length)
					pieces.Add(Trailing(other.Expect("PRIVMSG " + Name(chan) + " :")));
				Assert.Equal(text, string.Concat(pieces));
				Assert.True(pieces.Count >= 3);
				Assert.All(pieces, p => Assert.True(Encoding.UTF8.GetByteCount(p) <= limit, p));
				// every cut falls just before a word, leaving the space at the end of the previous
				// piece
				Assert.All(pieces.Skip(1), p => Assert.StartsWith("wörd", p));
				App.WaitForLine(chan, "> wörd088", "wörd109");

				// "/ " sends the rest literally
				App.Type(chan, "/ /notacommand here");
				other.Expect("PRIVMSG " + Name(chan) + " :/notacommand here");
			});
		}

		[Fact]
		public void IncomingMessagesAndNoticesGoToTheRightWindow()
		{
			Run((server, nick, other) =>
			{
				ChannelWindow chan = SharedChannel(server, other);
				other.Send("PRIVMSG " + Name(chan) + " :hi channel");
				App.WaitForLine(chan, "<" + other.Nick + "> hi channel");
				other.Send("NOTICE " + Name(chan) + " :channel notice");
				App.WaitForLine(chan, "-" + other.Nick + "- channel notice");

				// a private notice while no query is open goes to the server window
				other.Send("NOTICE " + nick + " :private notice");
				App.WaitForLine(server, "-" + other.Nick + "- private notice");

				// a private message opens a query window, in the background
				other.Send("PRIVMSG " + nick + " :hi you");
				UserWindow query = App.Window<UserWindow>(server, other.Nick);
				App.WaitForLine(query, "<" + other.Nick + "> hi you");
				// the query opens without taking the focus
				Assert.NotSame(query, App.Active);
				other.Send("NOTICE " + nick + " :second notice");
				App.WaitForLine(query, "-" + other.Nick + "- second notice");

				// server notices (here the ident lookup at login) show in the server window
				App.WaitForLine(server, "*** Could not find your ident");
				// the private message and notice show only in the query, not also in the server
				// window
				Assert.DoesNotContain(App.Lines(server), l => l.Contains("hi you") || l.Contains("second notice"));
			});
		}

		[Fact]
		public void MsgAndNoticeToAnyTarget()
		{
			Run((server, nick, other) =>
			{
				App.Type(server, "/msg " + other.Nick + " private words");
				other.Expect("PRIVMSG " + other.Nick + " :private words");
				// the echo opens a background query for the target
				UserWindow query = App.Window<UserWindow>(server, other.Nick);
				App.WaitForLine(query, "<" + nick + "> private words");

				App.Type(server, "/notice " + other.Nick + " noticed words");
				other.Expect("NOTICE " + other.Nick + " :noticed words");
				// an outgoing notice is shown as ">target<"
				App.WaitForLine(query, ">" + other.Nick + "< noticed words");

				ChannelWindow chan = SharedChannel(server, other);
				// /msg to a channel works from any window and echoes in the channel
				App.Type(query, "/msg " + Name(chan) + " to the channel");
				other.Expect("PRIVMSG " + Name(chan) + " :to the channel");
				App.WaitForLine(chan, "<@" + nick + "> to the channel");
			});
		}

		[Fact]
		public void QueryWindowSendsToTheNick()
		{
			Run((server, nick, other) =>
			{
				SharedChannel(server, other);
				App.Type(server, "/query " + other.Nick);
				UserWindow query = App.Window<UserWindow>(server, other.Nick);
				App.WaitUntil(() => App.Active == query, "the query window to be active");
				App.Type(query, "in private");
				other.Expect("PRIVMSG " + other.Nick + " :in private");
				App.WaitForLine(query, "<" + nick + "> in private");

				// the window follows the nick; a message to an away user shows the away note there
				string renamed = App.Nick("ren");
				other.Send("NICK " + renamed);
				App.WaitUntil(() => query.Context == renamed && query.Text.StartsWith(renamed), "the query to follow the nick");
				other.Send("AWAY :gone fishing");
				// 306 confirms the away note is set before the program sends
				other.Expect(" 306 ");
				App.Type(query, "still there?");
				other.Expect("PRIVMSG " + renamed + " :still there?");
				App.WaitForLine(query, renamed + " is away: gone fishing");
			});
		}

		// outgoingMsgSecurity (on by default): text and /ME to a user seen in no channel are refused and
		// kept in the box; once the user shares a channel they go out; online/offline notes in the query
		[Fact]
		public void QueryToOfflineUserIsRefusedAndPresenceShown()
		{
			// this test relies on the default being on
			Assert.True(App.Ui(() => PreferencesManager.Current.outgoingMsgSecurity));
			Run((server, nick, other) =>
			{
				App.Type(server, "/query " + other.Nick);
				UserWindow query = App.Window<UserWindow>(server, other.Nick);
				InputBox box = App.Input(query);
				foreach (string refused in new[] { "secret words", "/me sneaks" })
				{
					// cleared so each round waits for its own offline notice
					App.Ui(() => query.Clear());
					// caret at the end, as after typing, before Enter
					App.Ui(() => { box.Text = refused; box.SelectionStart = refused.Length; });
					App.Key(box, Keys.Enter);
					App.WaitForLine(query, "User is currently offline!");
					// the refused text stays in the box
					Assert.Equal(refused, App.Ui(() => box.Text));
				}
				// other slash commands still work
				App.Type(query, "/echo local only");
				App.WaitForLine(query, "local only");

				string chan = Name(SharedChannel(server, other));
				App.WaitForLine(query, "is online: joined " + chan);
				App.Type(query, "now online");
				// the first private message must be this one: the refused lines never went out
				string first = other.ExpectWhere(l => l.Contains(" PRIVMSG " + other.Nick + " :"), "a private message");
				Assert.EndsWith(":now online", first);
				other.Send("PART " + chan);
				App.WaitForLine(query, "is offline: left " + chan);
			});
		}

		[Fact]
		public void MeSendsAndShowsActions()
		{
			Run((server, nick, other) =>
			{
				ChannelWindow chan = SharedChannel(server, other);
				App.Type(chan, "/me waves");
				other.Expect("PRIVMSG " + Name(chan) + " :\x01" + "ACTION waves\x01");
				App.WaitForLine(chan, "* " + nick + " waves");

				other.Send("PRIVMSG " + Name(chan) + " :\x01" + "ACTION dances\x01");
				App.WaitForLine(chan, "* " + other.Nick + " dances");

				// a private action opens the query
				other.Send("PRIVMSG " + nick + " :\x01" + "ACTION whispers\x01");
				App.WaitForLine(App.Window<UserWindow>(server, other.Nick), "* " + other.Nick + " whispers");
			});
		}

		[Fact]
		public void CtcpRequestsAndRepliesShown()
		{
			Run((server, nick, other) =>
			{
				App.Type(server, "/ctcp " + other.Nick + " version");
				other.Expect("PRIVMSG " + other.Nick + " :\x01" + "VERSION\x01");
				other.Send("NOTICE " + nick + " :\x01" + "VERSION rawclient 1.0\x01");
				App.WaitForLine(server, "-" + other.Nick + "- CTCP VERSION Reply: rawclient 1.0");

				App.Type(server, "/ctcp " + other.Nick + " time");
				other.Expect("PRIVMSG " + other.Nick + " :\x01" + "TIME\x01");

				App.Type(server, "/ping " + other.Nick);
				// the PING token begins with "O:"; sending its trailing text back, \x01s included,
				// makes a valid reply
				string ping = Trailing(other.Expect("PRIVMSG " + other.Nick + " :\x01" + "PING O:"));
				other.Send("NOTICE " + nick + " :" + ping);
				App.WaitForLine(server, "PING Reply from " + other.Nick + ": ");
			});
		}

		[Fact]
		public void CtcpRequestsAreAnswered()
		{
			Run((server, nick, other) =>
			{
				other.Send("PRIVMSG " + nick + " :\x01" + "VERSION\x01");
				other.Expect("NOTICE " + other.Nick + " :\x01" + "VERSION Monochrome");
				App.WaitForLine(server, "-" + other.Nick + "- CTCP VERSION");

				other.Send("PRIVMSG " + nick + " :\x01" + "PING 12345 abc\x01");
				// the PING arguments come back unchanged
				other.Expect("NOTICE " + other.Nick + " :\x01" + "PING 12345 abc\x01");

				other.Send("PRIVMSG " + nick + " :\x01" + "TIME\x01");
				string time = Trailing(other.Expect("NOTICE " + other.Nick + " :\x01" + "TIME "));
				DateTime parsed;
				// skips "TIME " and parses the rest in the current culture's names
				Assert.True(DateTime.TryParseExact(time.Trim('\x01').Substring(5), "ddd MMM d HH:mm:ss yyyy",
					System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out parsed), time);
			});
		}

		// an unknown request is shown but not answered; a malformed PING reply is reported; text around
		// an embedded CTCP still shows as a message
		[Fact]
		public void CtcpUnknownAndMalformed()
		{
			Run((server, nick, other) =>
			{
				other.Send("PRIVMSG " + nick + " :\x01" + "CLIENTINFO\x01");
				other.Send("PRIVMSG " + nick + " :\x01" + "VERSION\x01");
				string firstReply = other.ExpectWhere(l => l.Contains(" NOTICE " + other.Nick + " :\x01"), "a CTCP reply");
				// CLIENTINFO gets no answer, so the first reply is the one to VERSION
				Assert.Contains("VERSION Monochrome", firstReply);
				App.WaitForLine(server, "-" + other.Nick + "- CTCP CLIENTINFO");

				other.Send("NOTICE " + nick + " :\x01" + "PING garbage\x01");
				App.WaitForLine(server, "Could not process PING reply");

				other.Send("PRIVMSG " + nick + " :before \x01" + "ACTION jumps\x01 after");
				UserWindow query = App.Window<UserWindow>(server, other.Nick);
				App.WaitForLine(query, "* " + other.Nick + " jumps");
				// the CTCP part is cut out, leaving both spaces around it
				App.WaitForLine(query, "<" + other.Nick + "> before  after");
			});
		}

		[Fact]
		public void RawSendsTheLineAsWritten()
		{
			Run((server, nick, other) =>
			{
				App.Type(server, "/raw PRIVMSG " + other.Nick + " :raw  two  spaces");
				other.Expect("PRIVMSG " + other.Nick + " :raw  two  spaces");
				// no local echo: no query window is opened for it
				Assert.DoesNotContain(App.Children, c => c is UserWindow && App.Ui(() => ((UserWindow)c).OwningServer) == server);
			});
		}

		[Fact]
		public void EchoAndEchoAll()
		{
			ServerWindow second = null;
			Run((server, nick, other) =>
			{
				ChannelWindow chan = SharedChannel(server, other);
				App.Type(chan, "/echo just here");
				App.WaitForLine(chan, "just here");
				Assert.DoesNotContain(App.Lines(server), l => l.Contains("just here"));

				try
				{
					second = App.Connect(App.Nick("msg"));
					App.Type(chan, "/echoall to every server");
					App.WaitForLine(server, "to every server");
					App.WaitForLine(second, "to every server");
					// /echoall writes to server windows only, not to the window it was typed in
					Assert.DoesNotContain(App.Lines(chan), l => l.Contains("to every server"));
				}
				finally
				{
					if (second != null)
						App.Disconnect(second);
				}
			});
		}

		// harmless mistakes: missing message, missing CTCP command, text or /ME in the server window
		[Fact]
		public void UsageMistakes()
		{
			Run((server, nick, other) =>
			{
				App.Type(server, "/msg " + other.Nick);
				App.WaitForLine(server, "Usage: /MSG <nickname> <message>");
				App.Type(server, "/ctcp " + other.Nick);
				App.WaitForLine(server, "Usage: /CTCP nick command [parameters]");
				App.Type(server, "plain words");
				App.WaitForLine(server, "Unknown Command: plain words");
				App.Type(server, "/me waves");
				App.WaitForLine(server, "Unknown Command: /me waves");
				App.Type(server, "/msg " + other.Nick + " after mistakes");
				// the first outgoing message is this one: none of the mistakes sent anything
				string first = other.ExpectWhere(l => l.Contains(" PRIVMSG ") || l.Contains(" NOTICE "), "a message");
				Assert.EndsWith(" PRIVMSG " + other.Nick + " :after mistakes", first);
			});
		}
	}
}
