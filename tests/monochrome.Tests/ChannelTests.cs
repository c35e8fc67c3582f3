/*
 * Drives channel windows through the App helpers on the UI thread, while RawClient connections to
 * the same server act as the other channel members. Every test uses fresh channel and nick names
 * from App.Nick, so tests do not see each other's state. WithProgram logs the program in and
 * always closes its server window afterwards. Private controls such as nameList and topicBox are
 * read by reflection through F. Server events arrive asynchronously, so checks poll with
 * App.WaitUntil or WaitForLine instead of asserting at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace monochrome.Tests
{
	// Channels: the program's connection in its channel windows, RawClients as the other members.
	public class ChannelTests
	{
		/// <summary>
		/// These flags reach both private and public instance fields, so designer fields are found
		/// too.
		/// </summary>
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

		/// <summary>
		/// The field is looked up on the runtime type. A wrong name makes GetField return null, and
		/// the call then throws NullReferenceException; a field of another type fails the cast.
		/// </summary>
		static T F<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }

		/// <summary>
		/// For example, the third call with random part 512 gives "#c3512".
		/// </summary>
		static string Chan() { return "#" + App.Nick("c"); }

		// a plain client on the channel; the first one on a new channel is its operator
		static RawClient Member(string chan)
		{
			var c = new RawClient(App.Nick("m"));
			c.Send("JOIN " + chan);
			// 366 ends the NAMES reply, so the client is fully in the channel before it is
			// returned.
			c.Expect(" 366 ");
			return c;
		}

		// the program logged in as a new nick; its server window is closed afterwards, also on failure
		static void WithProgram(Action<ServerWindow, string> body)
		{
			string me = App.Nick("ch");
			// Passing false skips the wait inside Connect, so the login wait happens inside the
			// try and a failed login still closes the window.
			ServerWindow s = App.Connect(App.Params(me), false);
			try
			{
				App.WaitUntil(() => s.Connection.IsLoggedIn, me + " logged in", 20000);
				body(s, me);
			}
			finally
			{
				App.Disconnect(s);
			}
		}

		// the name list as the window shows it: status prefix and nick
		static string[] Names(ChannelWindow w)
		{
			// The item text holds the nick and subitem 1 the prefix. They are joined prefix first,
			// so "@" and "bob" give "@bob".
			return App.Ui(() => F<ListView>(w, "nameList").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + i.Text).ToArray());
		}

		static void WaitNames(ChannelWindow w, Func<string[], bool> ok, string what)
		{
			// The list as it was at the timeout is added to the message.
			try { App.WaitUntil(() => ok(Names(w)), "name list: " + what); }
			catch (TimeoutException e) { throw new TimeoutException(e.Message + "; shows: " + string.Join(" ", Names(w))); }
		}

		static void WaitHas(ChannelWindow w, string entry) { WaitNames(w, n => n.Contains(entry), "has " + entry); }

		/// <summary>
		/// @ and + are trimmed so a nick counts as present at any status.
		/// </summary>
		static void WaitLacks(ChannelWindow w, string nick) { WaitNames(w, n => !n.Any(e => e.TrimStart('@', '+') == nick), "lacks " + nick); }

		static ChannelWindow Join(ServerWindow s, string chan, string meWithPrefix)
		{
			// The caller gives the own row with its expected prefix, because the program only gets
			// "@" when it creates the channel.
			App.Type(s, "/join " + chan);
			ChannelWindow w = App.Window<ChannelWindow>(s, chan);
			WaitHas(w, meWithPrefix);
			return w;
		}

		static void Select(ListView list, params string[] texts)
		{
			// Every item is set, so any earlier selection is cleared.
			App.Ui(() => { foreach (ListViewItem i in list.Items) i.Selected = texts.Contains(i.Text); });
		}

		/// <summary>
		/// PerformClick runs the item's Click handlers without opening the menu.
		/// </summary>
		static void Click(Control w, string menuItem) { App.Ui(() => F<ToolStripMenuItem>(w, menuItem).PerformClick()); }

		static void Press(Control box, char c)
		{
			// Calls the protected OnKeyPress, in the same way App.Key calls OnKeyDown.
			App.Ui(() => typeof(Control).GetMethod("OnKeyPress", Any).Invoke(box, new object[] { new KeyPressEventArgs(c) }));
		}

		static string TopicBox(ChannelWindow w) { return App.Ui(() => F<TextBox>(w, "topicBox").Text); }

		// /JOIN opens the channel window with the topic, the members with their prefixes and the modes
		[Fact]
		public void Join_ShowsWindowNamesModesAndTopic()
		{
			string chan = Chan();
			using (RawClient op = Member(chan))
			{
				// The topic is set before the program joins, so it reaches the program in the join
				// replies.
				op.Send("TOPIC " + chan + " :the old topic");
				op.Expect("TOPIC " + chan);
				WithProgram((s, me) =>
				{
					App.Type(s, "/join " + chan);
					ChannelWindow w = App.Window<ChannelWindow>(s, chan);
					op.Expect(me, "JOIN", chan);
					App.WaitForLine(w, me, "has joined");
					App.WaitForLine(w, "Topic is: the old topic");
					App.WaitForLine(w, "Topic set by " + op.Nick);
					WaitNames(w, n => n.Length == 2 && n.Contains("@" + op.Nick) && n.Contains(me), "the operator and me");
					// The title is the channel followed by its modes; a new channel here shows
					// +nt.
					App.WaitUntil(() => w.Text == chan + " (+nt)", "the modes in the title");
					Assert.Equal("the old topic", TopicBox(w));
				});
			}
		}

		// /PART sends the reason; the window stays, emptied; closing a joined window parts with the default message
		[Fact]
		public void Part_SendsReasonAndEmptiesWindow()
		{
			string chan = Chan(), chan2 = Chan();
			using (RawClient op = Member(chan))
			{
				// op also joins chan2 so that it receives the program's PART for that channel.
				op.Send("JOIN " + chan2);
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, me);
					App.Type(w, "/part see you later");
					op.Expect(me, "PART " + chan, "see you later");
					App.WaitForLine(w, me, "has left (see you later)");
					WaitNames(w, n => n.Length == 0, "empty");
					Assert.Equal("", TopicBox(w));
					Assert.False(App.Ui(() => w.IsDisposed));

					ChannelWindow w2 = Join(s, chan2, me);
					// Closing the window, with no /part, is what sends the PART.
					App.Ui(() => w2.Close());
					op.Expect(me, "PART", chan2);
				});
			}
		}

		// others' joins, mode changes, nick changes, kicks, parts and quits are shown and the name list follows
		[Fact]
		public void OthersActivity_ShownAndNameListFollows()
		{
			string chan = Chan();
			using (RawClient op = Member(chan))
			using (var b = new RawClient(App.Nick("b")))
			using (var c = new RawClient(App.Nick("q")))
			{
				// b and c are connected but not yet in the channel, so their joins happen while
				// the window is open.
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, me);
					b.Send("JOIN " + chan);
					App.WaitForLine(w, b.Nick, "has joined");
					WaitHas(w, b.Nick);
					// a JOIN for a nick already listed (as the server's line reaches the connection) keeps one row
					s.Connection.GetType().GetMethod("processReceivedEvent_inThread", Any).Invoke(s.Connection, new object[] { ":" + b.Nick + "!u@h JOIN " + chan });
					// Two "has joined" lines show the duplicate JOIN was processed before the row
					// count is checked.
					App.WaitUntil(() => App.Lines(w).Count(l => l.Contains(b.Nick) && l.Contains("has joined")) == 2, "the second join");
					Assert.Single(Names(w), n => n == b.Nick);

					op.Send("MODE " + chan + " +v " + b.Nick);
					App.WaitForLine(w, op.Nick + " sets mode: +v " + b.Nick);
					WaitHas(w, "+" + b.Nick);
					op.Send("MODE " + chan + " +o " + b.Nick);
					// Op on top of voice shows both prefixes, as "@+".
					WaitHas(w, "@+" + b.Nick);

					string nb = App.Nick("nb");
					b.Send("NICK " + nb);
					App.WaitForLine(w, b.Nick + " is now known as " + nb);
					// The row keeps both statuses under the new nick, and the old nick's row is
					// gone.
					WaitNames(w, n => n.Contains("@+" + nb) && !n.Contains("@+" + b.Nick), "renamed " + nb);

					op.Send("KICK " + chan + " " + nb + " :behave");
					App.WaitForLine(w, nb + " was kicked by " + op.Nick + " (behave)");
					WaitLacks(w, nb);

					c.Send("JOIN " + chan);
					WaitHas(w, c.Nick);
					c.Send("PART " + chan + " :gone home");
					App.WaitForLine(w, c.Nick, "has left (gone home)");
					WaitLacks(w, c.Nick);

					op.Send("QUIT :good night");
					App.WaitForLine(w, op.Nick, "has quit", "good night");
					// The program joined op's channel and never got op, so its row has no prefix.
					WaitNames(w, n => n.Length == 1 && n[0] == me, "only me");
				});
			}
		}

		// the server refuses a second topic change within a second (437): try again
		static void SetTopic(RawClient c, string chan, string topic)
		{
			c.Send("TOPIC " + chan + " :" + topic);
			// ExpectWhere returns the first line that matches; a 437 makes the loop wait and send
			// again, and the echoed TOPIC ends the loop.
			while (c.ExpectWhere(l => l.Contains(" 437 ") || l.Contains(" TOPIC " + chan), "the topic set").Contains(" 437 "))
			{
				System.Threading.Thread.Sleep(300);
				c.Send("TOPIC " + chan + " :" + topic);
			}
		}

		// /TOPIC sets the topic; someone else's change and a /TOPIC query are shown; the topic box follows
		[Fact]
		public void Topic_SetAndShown()
		{
			string chan = Chan();
			using (RawClient op = Member(chan))
			{
				// -t lets the program, which is not an operator, change the topic.
				op.Send("MODE " + chan + " -t");
				op.Expect("MODE " + chan, "-t");
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, me);
					App.Type(w, "/topic fresh topic here");
					op.Expect(me, "TOPIC " + chan, "fresh topic here");
					App.WaitForLine(w, me, "changes topic to: fresh topic here");
					App.WaitUntil(() => TopicBox(w) == "fresh topic here", "the topic box");

					SetTopic(op, chan, "changed by op");
					App.WaitForLine(w, op.Nick, "changes topic to: changed by op");
					App.WaitUntil(() => TopicBox(w) == "changed by op", "the topic box");

					// /topic with no text asks the server for the current topic.
					App.Type(w, "/topic");
					App.WaitForLine(w, "Topic is: changed by op");
				});
			}
		}

		// /MODE in a channel, with a named channel from the server window, /^MODE and /UMODE
		[Fact]
		public void Mode_ChannelAndUserModes()
		{
			string chan = Chan();
			WithProgram((s, me) =>
			{
				// The program creates this channel, so it is its operator.
				ChannelWindow w = Join(s, chan, "@" + me);
				using (RawClient other = Member(chan))
				{
					App.Type(w, "/mode +m");
					other.Expect(me, "MODE " + chan, "+m");
					App.WaitForLine(w, me + " sets mode: +m");
					App.WaitUntil(() => w.Text == chan + " (+ntm)", "+m in the title");

					// Typed in the server window, /mode names its channel; +l shows in the title
					// with its limit.
					App.Type(s, "/mode " + chan + " +l 5");
					other.Expect("MODE " + chan, "+l", "5");
					App.WaitUntil(() => w.Text == chan + " (+ntml 5)", "+l 5 in the title");

					App.Type(w, "/^mode " + chan + " -m");
					other.Expect("MODE " + chan, "-m");
					App.WaitUntil(() => w.Text == chan + " (+ntl 5)", "-m in the title");

					// The user mode reply is shown in the server window.
					App.Type(w, "/umode +i");
					App.WaitForLine(s, me + " sets mode on " + me + ": +i");
				}
			});
		}

		// /OP (merged into one MODE), /KICK, /BAN, /KICKBAN and /RKICK
		[Fact]
		public void OpKickBan_BySlashCommands()
		{
			string chan = Chan();
			WithProgram((s, me) =>
			{
				ChannelWindow w = Join(s, chan, "@" + me);
				using (RawClient a = Member(chan))
				using (RawClient b = Member(chan))
				using (RawClient c = Member(chan))
				{
					App.Type(w, "/op " + a.Nick + " " + b.Nick);
					// Both nicks are in one MODE +oo line, checked on a's connection.
					a.Expect(me, "MODE " + chan + " +oo", a.Nick, b.Nick);
					WaitNames(w, n => n.Contains("@" + a.Nick) && n.Contains("@" + b.Nick), "two ops");

					App.Type(w, "/kick " + b.Nick + " be nice");
					b.Expect(me, "KICK " + chan + " " + b.Nick, "be nice");
					WaitLacks(w, b.Nick);

					App.Type(w, "/ban *!*@banned.example");
					// a is in the channel, so it sees the ban.
					a.Expect(me, "MODE " + chan + " +b", "*!*@banned.example");

					App.Type(w, "/kickban " + c.Nick + " bye now");
					c.Expect(me, "KICK " + chan + " " + c.Nick, "bye now");
					// /kickban builds the mask nick!*@* from the kicked nick.
					a.Expect(me, "MODE " + chan + " +b", c.Nick + "!*@*");

					App.Type(w, "/rkick " + a.Nick);
					a.Expect(me, "KICK " + chan + " " + a.Nick, "ROUNDHOUSE KICK");
					// b and c were kicked earlier, so after a only the program remains.
					WaitNames(w, n => n.Length == 1, "only me");
				}
			});
		}

		// the name list's Op Commands act on the selected nicks
		[Fact]
		public void OpKickBan_FromNameListMenu()
		{
			string chan = Chan();
			WithProgram((s, me) =>
			{
				ChannelWindow w = Join(s, chan, "@" + me);
				using (RawClient a = Member(chan))
				using (RawClient b = Member(chan))
				{
					WaitHas(w, b.Nick);
					// The channel window is made the active child before its menu items are
					// clicked.
					App.Ui(() => w.SwitchTo());
					ListView list = App.Ui(() => F<ListView>(w, "nameList"));
					Select(list, a.Nick, b.Nick);
					Click(w, "voiceToolStripMenuItem");
					// Two selected nicks become a single MODE +vv.
					a.Expect(me, "MODE " + chan + " +vv");
					WaitNames(w, n => n.Contains("+" + a.Nick) && n.Contains("+" + b.Nick), "two voiced");

					Select(list, a.Nick);
					Click(w, "opToolStripMenuItem");
					WaitHas(w, "@+" + a.Nick);
					// deVoice removes only the +, which leaves @.
					Click(w, "deVoiceToolStripMenuItem");
					WaitHas(w, "@" + a.Nick);

					Select(list, b.Nick);
					Click(w, "kickToolStripMenuItem");
					b.Expect(me, "KICK " + chan + " " + b.Nick);
					WaitLacks(w, b.Nick);

					Select(list, a.Nick);
					Click(w, "kickBanToolStripMenuItem");
					a.Expect(me, "KICK " + chan + " " + a.Nick);
					App.WaitForLine(w, me + " sets mode: +b " + a.Nick + "!*@*");
				}
			});
		}

		static BanListWindow ListWindow(string chan, char type)
		{
			BanListWindow found = null;
			// The window is matched by list letter and by the ": chan" title ending, so another
			// channel's list is not picked.
			App.WaitUntil(() => (found = App.Children.OfType<BanListWindow>().FirstOrDefault(l => l.ListType == type && l.Text.EndsWith(": " + chan))) != null, "the +" + type + " list window");
			return found;
		}

		static string[] Masks(BanListWindow l)
		{
			// The masks are sorted so the comparison does not depend on list order.
			return App.Ui(() => F<ListView>(l, "listView").Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t).ToArray());
		}

		// /BANLIST and the channel menu open the ban, exemption and invite lists; Remove sends MODE -b; parting closes them
		[Fact]
		public void BanLists_ShownAndEdited()
		{
			string chan = Chan();
			WithProgram((s, me) =>
			{
				ChannelWindow w = Join(s, chan, "@" + me);
				using (RawClient other = Member(chan))
				{
					// Each letter takes the next parameter in order: two bans, one exemption and
					// one invite exception.
					App.Type(w, "/mode +bbeI *!*@one.example *!*@two.example *!*@ex.example *!*@inv.example");
					App.WaitForLine(w, me + " sets mode: +bbeI");
					App.Type(w, "/banlist");
					BanListWindow bans = ListWindow(chan, 'b');
					Assert.Equal("Ban List: " + chan, App.Ui(() => bans.Text));
					App.WaitUntil(() => Masks(bans).SequenceEqual(new[] { "*!*@one.example", "*!*@two.example" }), "two bans");

					Select(App.Ui(() => F<ListView>(bans, "listView")), "*!*@one.example");
					App.Ui(() => F<Button>(bans, "removeButton").PerformClick());
					other.Expect(me, "MODE " + chan + " -b", "*!*@one.example");
					App.WaitUntil(() => Masks(bans).SequenceEqual(new[] { "*!*@two.example" }), "the removed ban gone");
					App.Type(w, "/ban *!*@three.example");
					// The open list window picks up the mode changes as they happen.
					App.WaitUntil(() => Masks(bans).SequenceEqual(new[] { "*!*@three.example", "*!*@two.example" }), "the added ban shown");

					Assert.False(App.Ui(() => F<ToolStripMenuItem>(w, "showQuietList").Enabled));
					Click(w, "showBanExemptionList");
					BanListWindow ex = ListWindow(chan, 'e');
					App.WaitUntil(() => Masks(ex).SequenceEqual(new[] { "*!*@ex.example" }), "the exemption");
					Click(w, "showInviteList");
					BanListWindow inv = ListWindow(chan, 'I');
					App.WaitUntil(() => Masks(inv).SequenceEqual(new[] { "*!*@inv.example" }), "the invite exception");

					App.Type(w, "/part");
					// Parting closes all three list windows of the channel.
					App.WaitUntil(() => bans.IsDisposed && ex.IsDisposed && inv.IsDisposed, "the list windows closed");
				}
			});
		}

		// /INVITE is sent and confirmed; an incoming invitation is shown and lets the program into a +i channel
		[Fact]
		public void Invite_SentAndReceived()
		{
			string chan = Chan(), closed = Chan();
			using (var guest = new RawClient(App.Nick("g")))
			using (RawClient op = Member(closed))
			{
				op.Send("MODE " + closed + " +i");
				op.Expect("MODE " + closed, "+i");
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, "@" + me);
					App.Type(w, "/invite " + guest.Nick + " " + chan);
					guest.Expect(me, "INVITE " + guest.Nick, chan);
					App.WaitForLine(w, "Inviting " + guest.Nick);

					op.Send("INVITE " + me + " " + closed);
					// The invitation shows in the server window, and the Join that follows
					// succeeds despite +i.
					App.WaitForLine(s, op.Nick + " invites you to " + closed);
					Join(s, closed, me);
				});
			}
		}

		// Rule (ChannelStatus.HaveOp / CanSetTopic): on a +t channel the op commands and the topic box wait for our +o;
		// Enter in the topic box sends TOPIC, Esc reverts it
		[Fact]
		public void OwnOp_EnablesOpCommandsAndTopicBox()
		{
			string chan = Chan();
			using (RawClient op = Member(chan))
			{
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, me);
					App.WaitUntil(() => w.Text == chan + " (+nt)", "the modes");
					TextBox box = App.Ui(() => F<TextBox>(w, "topicBox"));
					ToolStripMenuItem voice = App.Ui(() => F<ToolStripMenuItem>(w, "voiceToolStripMenuItem"));
					// Before the program has +o on a +t channel, the topic box is read-only and
					// voice is disabled.
					Assert.True(App.Ui(() => box.ReadOnly && !voice.Enabled));

					op.Send("MODE " + chan + " +o " + me);
					App.WaitUntil(() => !box.ReadOnly && voice.Enabled, "op commands and an editable topic box");
					App.Ui(() => box.Text = "typed topic");
					// '\r' is Enter, which sends the box's text as TOPIC.
					Press(box, '\r');
					op.Expect(me, "TOPIC " + chan, "typed topic");
					App.WaitForLine(w, me, "changes topic to: typed topic");
					App.Ui(() => box.Text = "half typed");
					// '\x1b' is Esc, which brings back the last topic.
					Press(box, '\x1b');
					Assert.Equal("typed topic", TopicBox(w));

					op.Send("MODE " + chan + " -o " + me);
					App.WaitUntil(() => box.ReadOnly && !voice.Enabled, "op commands and topic box disabled");
				});
			}
		}

		// Rule (Modes.Parse): in one mode string each letter takes its own parameter, +l only when set
		[Fact]
		public void ModeString_SeveralParamsUpdateSeveralMembers()
		{
			string chan = Chan();
			using (RawClient op = Member(chan))
			using (RawClient b = Member(chan))
			using (RawClient c = Member(chan))
			{
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, me);
					App.WaitUntil(() => w.Text == chan + " (+nt)", "the modes");
					// o takes b, l takes 25, v takes c and k takes sesame, giving @b, +c and the
					// title "+ntlk 25 sesame".
					op.Send("MODE " + chan + " +olvk " + b.Nick + " 25 " + c.Nick + " sesame");
					WaitNames(w, n => n.Contains("@" + b.Nick) && n.Contains("+" + c.Nick), "@b +c");
					App.WaitUntil(() => w.Text == chan + " (+ntlk 25 sesame)", "+lk in the title");

					// -o takes b, +v takes b and -l takes nothing, so b ends with "+" and l leaves
					// the title.
					op.Send("MODE " + chan + " -o+v-l " + b.Nick + " " + b.Nick);
					WaitNames(w, n => n.Contains("+" + b.Nick) && n.Contains("+" + c.Nick), "+b +c");
					App.WaitUntil(() => w.Text == chan + " (+ntk sesame)", "-l in the title");
				});
			}
		}

		// Mistakes and refusals: /KICK or /OP without a nick; /KICK without being an operator shows the server's 482
		[Fact]
		public void OpCommands_MistakesAndRefusals()
		{
			string chan = Chan();
			using (RawClient op = Member(chan))
			{
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, me);
					// /kick with no nick is refused by the program before anything is sent.
					App.Type(w, "/kick");
					App.WaitForLine(w, "Invalid command");
					App.Type(w, "/op");
					App.WaitForLine(w, "Usage: /OP [#channel] user [user ..]");
					App.Type(w, "/kick " + op.Nick + " out");
					// The server's 482 text contains "channel op", and op stays listed.
					App.WaitForLine(w, "channel op");
					WaitHas(w, "@" + op.Nick);
				});
			}
		}

		// several channels with keys in one /JOIN; a missing key or invitation shows the server's refusal
		[Fact]
		public void Join_KeysSeveralChannelsAndFailures()
		{
			string keyed = Chan(), open = Chan(), closed = Chan();
			using (RawClient op = Member(keyed))
			{
				op.Send("MODE " + keyed + " +k sesame");
				op.Expect("MODE " + keyed, "+k");
				op.Send("JOIN " + closed);
				op.Send("MODE " + closed + " +i");
				op.Expect("MODE " + closed, "+i");
				WithProgram((s, me) =>
				{
					App.Type(s, "/join " + keyed);
					// With no channel window yet, the refusals show in the server window.
					App.WaitForLine(s, keyed + " Cannot join channel", "key");
					App.Type(s, "/join " + closed);
					App.WaitForLine(s, closed + " Cannot join channel", "invite");

					// The key goes with the first channel; open is new, so the program gets "@"
					// there.
					App.Type(s, "/join " + keyed + "," + open + " sesame");
					WaitHas(App.Window<ChannelWindow>(s, keyed), me);
					WaitHas(App.Window<ChannelWindow>(s, open), "@" + me);
				});
			}
		}

		// Rule: the query window of a member learns when they join or leave, and when we leave the channel
		[Fact]
		public void QueryWindow_FollowsChannelPresence()
		{
			string chan = Chan();
			using (var b = new RawClient(App.Nick("b")))
			{
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, "@" + me);
					App.Type(s, "/query " + b.Nick);
					UserWindow q = App.Window<UserWindow>(s, b.Nick);
					b.Send("JOIN " + chan);
					App.WaitForLine(q, b.Nick, "is online: joined " + chan);
					b.Send("PART " + chan);
					App.WaitForLine(q, b.Nick, "is offline: left " + chan);
					b.Send("JOIN " + chan);
					WaitHas(w, b.Nick);
					App.Type(w, "/part");
					// Leaving the channel while b is still in it marks b as last seen there.
					App.WaitForLine(q, b.Nick, "is offline: last seen on " + chan);
				});
			}
		}

		// Own KICK empties the window as a PART does; a new /JOIN fills the same window again
		[Fact]
		public void KickedSelf_EmptiesWindowAndRejoinReusesIt()
		{
			string chan = Chan();
			using (RawClient op = Member(chan))
			{
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, me);
					op.Send("KICK " + chan + " " + me + " :out");
					App.WaitForLine(w, me + " was kicked by " + op.Nick + " (out)");
					WaitNames(w, n => n.Length == 0, "empty");
					// The rejoin fills the same window instance.
					Assert.Same(w, Join(s, chan, me));
					// The Join helper only waits for the program's own row, so op's return is
					// waited for here.
					WaitHas(w, "@" + op.Nick);
				});
			}
		}

		// Rule: the name list sorts by status, then name; a click on the Name column sorts by name, a second click reverses it
		[Fact]
		public void NameList_SortsByStatusThenName()
		{
			string chan = Chan();
			using (var z = new RawClient(App.Nick("zo")))
			using (var v = new RawClient(App.Nick("av")))
			using (var b = new RawClient(App.Nick("bb")))
			{
				z.Send("JOIN " + chan);
				z.Expect(" 366 ");
				v.Send("JOIN " + chan);
				b.Send("JOIN " + chan);
				z.Send("MODE " + chan + " +v " + v.Nick);
				z.Expect("MODE " + chan, "+v");
				WithProgram((s, me) =>
				{
					ChannelWindow w = Join(s, chan, me);
					App.Ui(() => w.SwitchTo());
					// Status comes first (op, voice, none), then name: "bb…" sorts before "ch…".
					WaitNames(w, n => n.SequenceEqual(new[] { "@" + z.Nick, "+" + v.Nick, b.Nick, me }), "status order");
					ListView list = App.Ui(() => F<ListView>(w, "nameList"));
					MethodInfo click = typeof(ListView).GetMethod("OnColumnClick", Any);
					var byName = new[] { "+" + v.Nick, b.Nick, me, "@" + z.Nick };
					App.Ui(() => click.Invoke(list, new object[] { new ColumnClickEventArgs(0) }));
					string[] first = Names(w);
					// The first click may sort either way up, so both orders are accepted.
					Assert.True(first.SequenceEqual(byName) || first.SequenceEqual(byName.Reverse()), string.Join(" ", first));
					App.Ui(() => click.Invoke(list, new object[] { new ColumnClickEventArgs(0) }));
					Assert.Equal(first.Reverse(), Names(w));
				});
			}
		}
	}
}
