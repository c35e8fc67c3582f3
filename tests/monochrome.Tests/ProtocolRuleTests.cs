/*
 * Checks the IRC layer's parsing and formatting helpers directly: splitting a line into source,
 * command and parameters, building commands, local echo, CTCP framing and DCC host encoding,
 * prefix and channel-mode parsing, RFC 1459 nick rules, wildcard matching, stream line reading,
 * time conversion, transfer progress, error bursts, channel status tracking, and server preset
 * storage. Most tests are plain calls. The mode and ChannelStatus tests connect to the shared
 * server to use the mode specs it announced at login. The preset test writes preferences.xml and
 * reads it back as a fresh start would. Internal types are reached by reflection on the program
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using IRCUtils;
using Xunit;

namespace monochrome.Tests
{
	// The protocol rules the program rests on, called directly as ServerConnection calls them.
	public class ProtocolRuleTests
	{
		/// <summary>
		/// Writes a ModeChange as sign, letter and optional parameter, for example "+l 10" or "-l",
		/// so parsed lists can be compared as strings.
		/// </summary>
		static string Mode(ModeChange m) { return (m.sign ? "+" : "-") + m.action + (m.param != null ? " " + m.param : ""); }

		[Fact]
		public void FromInput_SplitsPrefixCommandAndParameters()
		{
			IRCEvent ev = IRCEvent.FromInput("PING :irc.local");
			// With no prefix, Source is empty, and the colon that starts the trailing parameter is
			// dropped.
			Assert.Equal("", ev.Source);
			Assert.Equal("PING", ev.What);
			Assert.Equal(new[] { "irc.local" }, ev.Data);

			// The command is upper-cased and the double spaces inside the trailing parameter are
			// kept, while the double space before it only separates parameters.
			ev = IRCEvent.FromInput(":al!a@h.example privmsg #c  :\x01" + "ACTION waves  hi\x01");
			Assert.Equal("al!a@h.example", ev.Source);
			Assert.Equal("PRIVMSG", ev.What);
			Assert.Equal(new[] { "#c", "\x01" + "ACTION waves  hi\x01" }, ev.Data);
			Assert.False(ev.IsThreeDigitCode);

			// An empty trailing parameter is kept as an empty string instead of being dropped.
			ev = IRCEvent.FromInput(":op!o@h TOPIC #c :");
			Assert.Equal(new[] { "#c", "" }, ev.Data);

			ev = IRCEvent.FromInput(":irc.local 005 me CHANTYPES=# PREFIX=(ov)@+ :are supported by this server");
			Assert.Equal("005", ev.What);
			Assert.True(ev.IsThreeDigitCode);
			Assert.Equal(new[] { "me", "CHANTYPES=#", "PREFIX=(ov)@+", "are supported by this server" }, ev.Data);
			// StatusMessage is the last parameter of a numeric reply.
			Assert.Equal("are supported by this server", ev.StatusMessage);

			// A prefix with no command is rejected, and so is an empty line.
			Assert.Throws<InvalidIRCEvent>(() => IRCEvent.FromInput(":irc.local"));
			Assert.Throws<InvalidIRCEvent>(() => IRCEvent.FromInput(""));
		}

		[Fact]
		public void IRCCommand_MakeStringAndAuthCommand()
		{
			// The last parameter gets a colon when it contains a space, is empty or starts with a
			// colon; "bob" has none of these and goes out bare.
			Assert.Equal("PRIVMSG #c :hello there", new IRCCommand("PRIVMSG", "#c", "hello there").MakeString());
			Assert.Equal("TOPIC #c :", new IRCCommand("TOPIC", "#c", "").MakeString());
			Assert.Equal("PRIVMSG #c ::-)", new IRCCommand("PRIVMSG", "#c", ":-)").MakeString());
			Assert.Equal("WHOIS bob bob", new IRCCommand("WHOIS", "bob", "bob").MakeString());
			Assert.Equal("CAP END", new IRCCommand("CAP END").MakeString());
			Assert.Equal("AUTHENTICATE PLAIN", new IRCCommand(new[] { "AUTHENTICATE", "PLAIN" }).MakeString());

			// A /msg or /notice line is parsed into a quiet command; MsgTargetNick is the target
			// cut before any '@', so "Q@..." gives "Q".
			IRCCommand cmd = IRCCommand.MakeAuthCommand("/msg NickServ IDENTIFY acc secret pw");
			Assert.Equal("PRIVMSG NickServ :IDENTIFY acc secret pw", cmd.MakeString());
			Assert.Equal("NickServ", cmd.MsgTargetNick);
			Assert.True(cmd.quiet);
			cmd = IRCCommand.MakeAuthCommand("/NOTICE Q@CServe.quakenet.org AUTH acc pw");
			Assert.Equal("NOTICE Q@CServe.quakenet.org :AUTH acc pw", cmd.MakeString());
			Assert.Equal("Q", cmd.MsgTargetNick);

			// the invite handler / startup script catches exactly ArgumentException
			Assert.Throws<ArgumentException>(() => IRCCommand.MakeAuthCommand("/MSG NickServ"));
			Assert.Throws<ArgumentException>(() => IRCCommand.MakeAuthCommand(""));
		}

		[Fact]
		public void BounceCommand_EchoesOnlyOwnMessages()
		{
			// The local echo is marked Bounced and carries the given nick as its source.
			IRCEvent ev = IRCEvent.BounceCommand("me", new IRCCommand("PRIVMSG", "#c", "hi all"));
			Assert.True(ev.Bounced);
			Assert.Equal("me", Nicks.Extract(ev.Source));
			Assert.Equal("PRIVMSG", ev.What);
			Assert.Equal(new[] { "#c", "hi all" }, ev.Data);
			Assert.Equal("NOTICE", IRCEvent.BounceCommand("me", new IRCCommand("notice", "bob", "x")).What);

			// the server confirms these itself: a local echo would be a false success
			Assert.Null(IRCEvent.BounceCommand("me", new IRCCommand("JOIN", "#c")));
			Assert.Null(IRCEvent.BounceCommand("me", new IRCCommand("NICK", "me2")));
			Assert.Null(IRCEvent.BounceCommand("me", new IRCCommand("NOTICE", "bob")));
			// The auth command is quiet, so it is not echoed even though it is a PRIVMSG.
			Assert.Null(IRCEvent.BounceCommand("me", IRCCommand.MakeAuthCommand("/MSG Q AUTH acc pw")));
		}

		[Fact]
		public void Ctcp_FramingAndDccHost()
		{
			Assert.Equal("PRIVMSG bob :\x01PING 123\x01", Commands.CTCP("bob", "PING", "123").MakeString());
			// With empty arguments no trailing space is added inside the \x01 framing.
			Assert.Equal(new[] { "bob", "\x01VERSION\x01" }, Commands.CTCP("bob", "VERSION", "").parameters);
			Assert.Equal("NOTICE bob :\x01VERSION mono 1\x01", Commands.CTCPReply("bob", "VERSION mono 1").MakeString());
			Assert.Equal("\x01" + "ACTION waves\x01", CTCP.Enclose("ACTION waves"));

			// our own DCC host goes out as Formatting.formatDCCIP gives it and is read back by ParseDCCHost
			Assert.Equal("3232235778", IRCUtils.Formatting.formatDCCIP("192.168.1.2"));
			Assert.Equal("192.168.1.2", CTCP.ParseDCCHost("3232235778"));
			Assert.Equal("127.0.0.1", CTCP.ParseDCCHost("2130706433"));
			// 4294967296 does not fit in 32 bits and is returned unchanged, as are IPv6 and dotted
			// forms.
			Assert.Equal("4294967296", CTCP.ParseDCCHost("4294967296"));
			Assert.Equal("::1", CTCP.ParseDCCHost("::1"));
			Assert.Equal("10.0.0.1", CTCP.ParseDCCHost("10.0.0.1"));
		}

		[Fact]
		public void Isupport_PrefixAndChanModesOfTheLiveServer()
		{
			PrefixMap map;
			// The modes in parentheses pair one-to-one with the prefix characters, in rank order.
			Assert.True(PrefixMap.TryParse("(qaohv)~&@%+", out map));
			Assert.Equal("~&@%+", map.PrefixList);
			// SimplifyPrefix keeps only the highest-ranked prefix: '@' precedes '+' in the list,
			// so "+@" becomes "@".
			Assert.Equal("@", map.SimplifyPrefix("+@"));
			Assert.Equal("", map.SimplifyPrefix(""));
			// Unequal counts ("ov" against "@") and a missing parenthesis both fail.
			Assert.False(PrefixMap.TryParse("(ov)@", out map));
			Assert.False(PrefixMap.TryParse("ov@+", out map));

			// the shared server's 005: PREFIX=(ov)@+ CHANMODES=Ibe,k,l,MRimnprst, taken in as ServerConnection does at login
			ServerWindow server = App.Connect(App.Nick("isp"));
			try
			{
				ServerModeSpecs specs = App.Ui(() => server.Connection.InstanceData.ModeSpecs);
				// I is a list mode only after CHANMODES: it takes its mask; l (type C) only on '+'; k (type B) both ways
				var parsed = Modes.Parse(IRCEvent.FromInput(":op!o@h MODE #c +Imlk-l+o-k *!*@inv 10 key1 bob key1"), specs);
				// Parameters are taken left to right only by modes that need one in that
				// direction, so -l takes none and -k takes the last "key1".
				Assert.Equal(new[] { "+I *!*@inv", "+m", "+l 10", "+k key1", "-l", "+o bob", "-k key1" }, parsed.Select(Mode));
				Assert.Equal(new[] { "-b *!*@x", "+n" }, Modes.Parse(IRCEvent.FromInput(":o MODE #c -b+n *!*@x"), specs).Select(Mode));
				// A MODE with no mode string yields no changes.
				Assert.Empty(Modes.Parse(IRCEvent.FromInput(":o MODE #c"), specs));
			}
			finally
			{
				App.Disconnect(server);
			}
		}

		[Fact]
		public void Nicks_Rfc1459CaseExtractValidAndMasks()
		{
			// RFC 1459 case rules treat [ ] \ ^ as the lower-case forms of { } | ~, on top of
			// ASCII letters.
			Assert.True(Nicks.Equals("[a]", "{A}"));
			Assert.True(Nicks.Equals("Bob\\^", "bOB|~"));
			Assert.False(Nicks.Equals("bob", "bob_"));
			Assert.False(Nicks.Equals("bob", null));
			Assert.True(Nicks.Equals(null, null));
			// Nicks.Comparer gives hash sets the same case rules.
			var seen = new HashSet<string>(Nicks.Comparer) { "[Bob]" };
			Assert.Contains("{bOB}", seen);

			// Extract returns the part before '!', and strings without one unchanged;
			// ExtractUserHost is empty when there is no '!'.
			Assert.Equal("nick", Nicks.Extract("nick!u@h.example"));
			Assert.Equal("#chan", Nicks.Extract("#chan"));
			Assert.Equal("irc.local", Nicks.Extract("irc.local"));
			Assert.Equal("", Nicks.Extract(""));
			Assert.Equal("u@h.example", Nicks.ExtractUserHost("nick!u@h.example"));
			Assert.Equal("", Nicks.ExtractUserHost("nick"));

			// A leading digit, a '.', a '#' or a '*' each make a nick invalid.
			Assert.True(Nicks.IsValid("a[b]-1`"));
			Assert.False(Nicks.IsValid("*"));
			Assert.False(Nicks.IsValid("1abc"));
			Assert.False(Nicks.IsValid("irc.local"));
			Assert.False(Nicks.IsValid("#chan"));

			// Masks are matched case-insensitively under the same rules; a mask without '!' is
			// compared against the nick alone and must match all of it, so "bob" does not match
			// "bobby". An empty mask matches nothing.
			Assert.True(Nicks.MaskTest("*!*@*.Example.COM", "nick!u@host.example.com"));
			Assert.True(Nicks.MaskTest("[bob]", "{BOB}!x@y"));
			Assert.True(Nicks.MaskTest("u?@h", "n!u1@h"));
			Assert.False(Nicks.MaskTest("bob", "bobby!x@y"));
			Assert.False(Nicks.MaskTest("", "n!u@h"));
		}

		[Fact]
		public void Misc_ScanSplitAndWildcards()
		{
			// The scan functions return the length of the run that starts at the index: "SEND"
			// gives 4, the three spaces give 3, and at the end of the string the result is 0.
			Assert.Equal(4, Misc.ScanWord("DCC SEND x", 4));
			Assert.Equal(3, Misc.ScanSpace("a   b", 1));
			Assert.Equal(0, Misc.ScanWord("abc", 3));
			// The quoted filename stays one word, and the double space before the address is
			// treated as one separator.
			Assert.Equal(new[] { "DCC", "SEND", "my file.txt", "3232235778", "5000", "12345" },
				Misc.SplitWordWithQuotes("DCC SEND " + Commands.EncloseFilename("my file.txt") + "  3232235778 5000 12345"));
			// An unclosed quote runs to the end of the line.
			Assert.Equal(new[] { "RESUME", "a b" }, Misc.SplitWordWithQuotes("RESUME \"a b"));

			// Matching ignores case; '*' may match nothing, while '?' needs exactly one character.
			Assert.True(Misc.WildCardTest("*.TXT", "notes.txt"));
			Assert.True(Misc.WildCardTest("a?c*", "abc"));
			Assert.True(Misc.WildCardTest("*a*b", "xaab"));
			Assert.False(Misc.WildCardTest("a*c", "abd"));
			Assert.False(Misc.WildCardTest("?", ""));
		}

		[Fact]
		public void TextUtils_ReverseTurnsBracketsKeepsPairs()
		{
			// Reversal keeps the surrogate pair and the \r\n together and turns brackets around:
			// "(a😀\r\nb)" reversed is ")b\r\n😀a(", which becomes "(b\r\n😀a)".
			Assert.Equal("(b\r\n\U0001F600a)", TextUtils.Reverse("(a\U0001F600\r\nb)"));
		}

		// NetStreamText (internal): lines that came in one read are returned one a call, with no more data
		[Fact]
		public void NetStreamText_ReadLineReturnsBufferedLines()
		{
			Type streamType = typeof(ServerParams).Assembly.GetType("monochrome.NetStreamText"), argType = typeof(ServerParams).Assembly.GetType("monochrome.NetStreamArg");
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				object arg = Activator.CreateInstance(argType);
				argType.GetField("remoteHost").SetValue(arg, "127.0.0.1");
				argType.GetField("remotePort").SetValue(arg, ((IPEndPoint)listener.LocalEndpoint).Port);
				// NetStreamText is built with UTF-8 and a null second argument, then opened on the
				// loopback listener.
				object stream = Activator.CreateInstance(streamType, Encoding.UTF8, null);
				((Task)streamType.GetMethod("Open").Invoke(stream, new[] { arg, CancellationToken.None })).Wait();
				using (TcpClient peer = listener.AcceptTcpClient())
				{
					// All three lines are written in one call; each ReadLine must return the next
					// line from its buffer within 5 seconds, without any more data arriving.
					byte[] lines = Encoding.UTF8.GetBytes("one\r\ntwo\r\nthree\r\n");
					peer.GetStream().Write(lines, 0, lines.Length);
					foreach (string expected in new[] { "one", "two", "three" })
					{
						var read = (Task<string>)streamType.GetMethod("ReadLine").Invoke(stream, new object[] { CancellationToken.None });
						Assert.True(read.Wait(5000), "no line " + expected);
						Assert.Equal(expected, read.Result);
					}
				}
			}
			finally { listener.Stop(); }
		}

		[Fact]
		public void Time_IRCtoUTC()
		{
			// The argument is Unix seconds, converted to a DateTime of kind Utc.
			DateTime t = Time.IRCtoUTC("1700000000");
			Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), t);
			Assert.Equal(DateTimeKind.Utc, t.Kind);
			// Text that is not a number, and negative values, throw FormatException.
			Assert.Throws<FormatException>(() => Time.IRCtoUTC("yesterday"));
			Assert.Throws<FormatException>(() => Time.IRCtoUTC("-5"));
		}

		[Fact]
		public void TransferSpeedEstimator_EmptyFile()
		{
			var est = new TransferSpeedEstimator();
			// A zero second argument yields uint.MaxValue, whatever the first.
			Assert.Equal(uint.MaxValue, est.PercentDone(0, 0));
			Assert.Equal(uint.MaxValue, est.PercentDone(ulong.MaxValue, 0));
			est.OnProgress(50);
			Assert.Equal(50u, est.PercentDone(200, 50));
			Assert.Equal(100u, est.PercentDone(10, 50));
			Assert.StartsWith("Transfer complete: 0 B in 0:00", TransferSpeedEstimator.FormatFinishedMessage(0, TimeSpan.Zero));
		}

		[Fact]
		public void ServerErrorHelper_AbortsAfterABurst()
		{
			var helper = new ServerErrorHelper();
			// Nine errors do not trigger an abort; the tenth does.
			for (int i = 0; i < 9; i++)
				helper.OnError();
			Assert.False(helper.ShouldAbort);
			helper.OnError();
			Assert.True(helper.ShouldAbort);
		}

		[Fact]
		public void ChannelStatus_FollowsNamesModesAndNicks()
		{
			ServerWindow server = App.Connect(App.Nick("cst"));
			try
			{
				string[] steps = App.Ui(() =>
				{
					ServerConnection conn = server.Connection;
					// The own nick comes from the live connection, because ChannelStatus uses it
					// to work out HaveOp and CanSetTopic.
					string me = conn.ownNick;
					var st = new ChannelStatus(conn, "#c");
					var events = new List<string>();
					st.PropertyChanged += (s, e) => events.Add(e.PropertyName);
					st.UserPrefixChanged += (n, p) => events.Add((n == me ? "me" : n) + "=" + p);
					var log = new List<string>();
					Action<string> step = what =>
					{
						// Each step logs the prefixes of five nicks, the op, topic and mode state,
						// and the events raised since the previous step, then clears those events.
						log.Add(what + ": " + string.Join(",", new[] { me, "bob", "CAROL", "dave", "dave{1}" }.Select(st.PrefixOfNick))
							+ " op=" + st.HaveOp + " topic=" + st.CanSetTopic + " mode=" + st.ChannelMode + " [" + string.Join(",", events) + "]");
						events.Clear();
					};
					Action<string> mode = m => st.HandleMode(IRCEvent.FromInput(":op!o@h MODE #c " + m.Replace("ME", me)), conn.InstanceData.ModeSpecs);

					// "@+carol" is later looked up as "CAROL", which works through
					// case-insensitive nick matching.
					st.SetNameList(new[] { "@" + me, "+bob", "@+carol", "dave" });
					step("names");
					// Sets the mode string as a 324 reply would.
					st.ChannelMode = "+nlk 5 old";
					step("324");
					// +k replaces the old key, -l removes the limit of 5, and -o on the own nick
					// turns off HaveOp and, with +t now set, CanSetTopic, giving +ntk key.
					mode("+tIk-o-l *!*@x key ME");
					step("deop");
					mode("+o-v+v dave bob carol");
					step("voice");
					// The renamed nick "Dave[1]" is found under "dave{1}" by RFC 1459 case rules,
					// while "dave" no longer has a prefix.
					st.NickChanged("dave", "Dave[1]");
					step("nick");
					// -t lets non-operators set the topic again, and +l 5 is appended to the mode
					// as "+nkl key 5".
					mode("-t+l 5");
					step("untopic");
					// Once the own nick is removed, CanSetTopic turns off even without +t.
					st.RemoveNick(me);
					step("part");
					return log.ToArray();
				});
				Assert.Equal(new[] {
					"names: @,+,@+,, op=True topic=True mode= [UserNicks,HaveOp,CanSetTopic]",
					"324: @,+,@+,, op=True topic=True mode=+nlk 5 old [ChannelMode]",
					"deop: ,+,@+,, op=False topic=False mode=+ntk key [me=,ChannelMode,HaveOp,CanSetTopic]",
					"voice: ,,@+,@, op=False topic=False mode=+ntk key [dave=@,bob=]",
					"nick: ,,@+,,@ op=False topic=False mode=+ntk key []",
					"untopic: ,,@+,,@ op=False topic=True mode=+nkl key 5 [ChannelMode,CanSetTopic]",
					"part: ,,@+,,@ op=False topic=False mode=+nkl key 5 [CanSetTopic]",
				}, steps);
			}
			finally
			{
				App.Disconnect(server);
			}
		}

		static string Describe(ServerParams p)
		{
			// Joins every stored field of a preset into one string, so a round trip is checked
			// with a single comparison.
			return string.Join("|", p.hostName, p.hostPort, p.useSSL, p.verifySSL, p.useSASL, p.serverUser, p.serverPassword,
				string.Join(",", p.nickList), p.nickPassword, p.nickAccount, p.userModes, p.allowRandomNick, p.autoConnect,
				string.Join(",", p.autoJoinChannelsList.Select(c => c.Name + "=" + c.Key)), p.textEncoding.WebName,
				p.inviteHandlers, p.extraStartupCommands);
		}

		[Fact]
		public void ServerPreset_XmlRoundTripThroughTheFile()
		{
			// ServerConfigManager is internal: the program reaches it from Program.Main (AutoConnectSorted)
			Type mgr = typeof(ServerParams).Assembly.GetType("monochrome.ServerConfigManager");
			string name = "Rules Net " + App.Nick("x");
			ServerParams p = App.Params("nick1");
			p.hostName = "irc.example.net";
			p.hostPort = 6697;
			p.useSSL = p.verifySSL = p.useSASL = p.allowRandomNick = p.autoConnect = true;
			p.serverUser = "ident";
			p.nickList = new[] { "nick1", "nick_2", "[nick3]" };
			p.nickAccount = "acc";
			// The password holds XML special characters, so the file must escape them and read
			// them back intact.
			p.nickPassword = "p w<&\">";
			p.userModes = "+iw";
			p.textEncoding = System.Text.Encoding.GetEncoding("iso-8859-1");
			p.autoJoinChannelsList = new List<ChannelJoinEntry> { new ChannelJoinEntry { Name = "#a", Key = "k1" }, new ChannelJoinEntry { Name = "#b" } };
			p.inviteHandlers = "#a /MSG ChanServ INVITE #a\r\n#b /NOTICE bot let me in";
			p.extraStartupCommands = "/MSG NickServ IDENTIFY pw\r\nwait 500";
			try
			{
				// stored twice, as when a preset is edited: the second store replaces the first
				ServerParams first = App.Params("old");
				first.autoConnect = true;
				// The second store under the same name replaces the first.
				App.Ui(() => mgr.GetMethod("StoreServerParamsByName").Invoke(null, new object[] { name, first }));
				App.Ui(() => mgr.GetMethod("StoreServerParamsByName").Invoke(null, new object[] { name, p }));
				// as the next start reads it: the saved file, then the autoconnect list of Program.Main
				var back = App.Ui(() =>
				{
					var doc = new XmlDocument();
					// Reads the file from disk, not the in-memory preferences, the way the next
					// start would.
					doc.Load(Path.Combine(PreferencesManager.AppPath, "preferences.xml"));
					PreferencesManager.SetPreferencesXML(doc);
					return (List<KeyValuePair<string, ServerParams>>)mgr.GetProperty("AutoConnectSorted").GetValue(null);
				});
				// The autoconnect list holds only this preset, and only once.
				Assert.Equal(new[] { name }, back.Select(e => e.Key));
				Assert.Equal(Describe(p), Describe(back[0].Value));
			}
			finally
			{
				// Removes the preset even if an assertion failed, so it does not autoconnect in
				// later runs.
				App.Ui(() => mgr.GetMethod("RemovePresets").Invoke(null, new object[] { new LinkedList<string>(new[] { name }) }));
			}
		}
	}
}
