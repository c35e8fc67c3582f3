using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace monochrome.Tests
{
	// Client-side features: flood control, highlights, Tab completion, aliases, log files, /WIN, IRC formatting.
	public class ClientFeatureTests
	{
		// the program in a fresh channel with a raw client of the test in it
		sealed class Session : IDisposable
		{
			/// <summary>
			/// Field initializers give every session its own nick and channel.
			/// </summary>
			public string Nick = App.Nick("me"), Ch = "#" + App.Nick("cf");
			public ServerWindow Server;
			public ChannelWindow Chan;
			public RawClient Raw;

			public Session(string rawPrefix = "raw")
			{
				Server = App.Connect(Nick);
				try
				{
					App.Type(Server, "/join " + Ch);
					Chan = App.Window<ChannelWindow>(Server, Ch);
					Raw = Join(rawPrefix);
				}
				catch { Dispose(); throw; }
			}

			public RawClient Join(string prefix)
			{
				var raw = new RawClient(App.Nick(prefix));
				raw.Send("JOIN " + Ch);
				// The raw client is known to be in the channel before anything is said there.
				App.WaitForLine(Chan, raw.Nick, "has joined");
				return raw;
			}

			public void Say(RawClient raw, string text)
			{
				raw.Send("PRIVMSG " + Ch + " :" + text);
			}

			public void Dispose()
			{
				// Raw stays null when the constructor failed before Join.
				if (Raw != null) Raw.Dispose();
				App.Disconnect(Server);
			}
		}

		/// <summary>
		/// Preferences are replaced on the UI thread, where the program reads them.
		/// </summary>
		static void SetPrefs(PreferencesData p) { App.Ui(() => { PreferencesManager.Current = p; }); }

		static PreferencesData Prefs { get { return App.Ui(() => PreferencesManager.Current); } }

		// the styled parts of the newest line of the window that contains the text
		static TextLineElem[] Elems(Control w, string part)
		{
			return App.Ui(() =>
			{
				ChannelView view = App.AllControls(w).OfType<ChannelView>().First();
				var lines = (IList)typeof(ChannelView).GetField("m_lines", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(view);
				// The newest line wins when several contain the text.
				TextLine line = lines.Cast<object>().Select(e => (TextLine)e.GetType().GetField("Line").GetValue(e)).Last(l => l.ToString().Contains(part));
				return line.Elements.ToArray();
			});
		}

		static bool Highlighted(Control w, string part) { return Elems(w, part).Any(e => e.Text.Contains(part) && e.Style.Highlight); }

		static TriggerLog TriggerLogWindow()
		{
			App.WaitUntil(() => App.Children.OfType<TriggerLog>().Any(), "the trigger log");
			return App.Children.OfType<TriggerLog>().First();
		}

		// lines typed at once go out a few at first, then paced by FloodControl
		[Fact]
		public void FloodControlPacesTypedLines()
		{
			using (var s = new Session())
			{
				// Type returns once the box is cleared, not once the line is sent, so all six can
				// sit queued.
				for (int i = 1; i <= 6; ++i)
					App.Type(s.Chan, "flood" + i);
				s.Raw.Expect("PRIVMSG " + s.Ch + " :flood1");
				// Timing starts at the first line, so only the paced lines are measured: five
				// lines over more than 2.5 s, about 0.5 s each.
				var watch = Stopwatch.StartNew();
				for (int i = 2; i <= 6; ++i)
					s.Raw.Expect("PRIVMSG " + s.Ch + " :flood" + i);
				Assert.True(watch.ElapsedMilliseconds > 2500, "all lines came within " + watch.ElapsedMilliseconds + " ms");
				App.WaitForLine(s.Chan, "> flood6");
			}
		}

		// /STOP drops the queued lines (never sent nor echoed); with nothing queued it says so
		[Fact]
		public void StopDropsQueuedLines()
		{
			using (var s = new Session())
			{
				// Both "/STOP" and "/stop" are used, so the command is matched regardless of case.
				App.Type(s.Chan, "/STOP");
				App.WaitForLine(s.Chan, "Flood control: no queued messages.");
				for (int i = 1; i <= 6; ++i)
					App.Type(s.Chan, "queued" + i);
				App.Type(s.Chan, "/stop");
				App.WaitForLine(s.Chan, "Flood control: queue purged.");
				App.Type(s.Chan, "after stop");
				// queued1 has already gone out before the purge.
				s.Raw.Expect(":queued1");
				bool dropped = true;
				// Every line up to "after stop" is scanned, and a purged line seen on the way
				// fails the test.
				s.Raw.ExpectWhere(l => { if (l.Contains(":queued5") || l.Contains(":queued6")) dropped = false; return l.Contains(":after stop"); }, "after stop");
				Assert.True(dropped, "purged lines were sent");
				App.WaitForLine(s.Chan, "> after stop");
				// A purged line is never echoed in the window either.
				Assert.DoesNotContain(App.Lines(s.Chan), l => l.EndsWith("queued6"));
			}
		}

		// a message with the program's nick or a trigger word is highlighted and copied to the trigger log
		[Fact]
		public void HighlightsReachTriggerLog()
		{
			PreferencesData saved = Prefs, p = saved;
			// Trigger words are separated by newlines; "MANGO" matching "mango" shows the match
			// ignores case by default.
			p.triggerWords = "pineapple\nmango";
			try
			{
				SetPrefs(p);
				using (var s = new Session())
				{
					s.Say(s.Raw, "hey " + s.Nick + ", look");
					s.Say(s.Raw, "who has MANGO?");
					App.WaitForLine(s.Chan, "who has MANGO?");
					Assert.True(Highlighted(s.Chan, "hey " + s.Nick));
					Assert.True(Highlighted(s.Chan, "who has MANGO?"));
					TriggerLog log = TriggerLogWindow();
					App.WaitForLine(log, s.Ch, "<" + s.Raw.Nick + "> hey " + s.Nick + ", look");
					App.WaitForLine(log, s.Ch, "who has MANGO?");
				}
			}
			finally { SetPrefs(saved); }
		}

		// Trigger word rules: a trigger inside another word, a case-sensitive miss and our own line are not highlights
		[Fact]
		public void TriggerWordRules()
		{
			PreferencesData saved = Prefs, p = saved;
			p.triggerWords = "Kiwi";
			p.triggerWordsCaseSensitive = true;
			try
			{
				SetPrefs(p);
				using (var s = new Session())
				{
					// "kiwifruit" holds the trigger inside a word; "Kiwis" and lower-case "kiwi"
					// miss it under case-sensitive matching.
					s.Say(s.Raw, "kiwifruit Kiwis");
					s.Say(s.Raw, "a kiwi here");
					App.Type(s.Chan, "my Kiwi");
					App.WaitForLine(s.Chan, "> my Kiwi");
					// Parentheses count as word boundaries, so "(Kiwi)" is a hit.
					s.Say(s.Raw, "(Kiwi) now");
					App.WaitForLine(TriggerLogWindow(), s.Ch, "(Kiwi) now");
					Assert.True(Highlighted(s.Chan, "(Kiwi) now"));
					foreach (string text in new[] { "kiwifruit Kiwis", "a kiwi here", "my Kiwi" })
					{
						Assert.False(Highlighted(s.Chan, text), text);
						Assert.DoesNotContain(App.Lines(TriggerLogWindow()), l => l.Contains(s.Ch) && l.EndsWith(text));
					}
					// nor is a trigger in a channel of the halfIgnore list
					p.halfIgnore = s.Ch;
					SetPrefs(p);
					s.Say(s.Raw, "Kiwi half-ignored");
					// The line is waited for, so the highlight check reads the message that was
					// just said.
					App.WaitForLine(s.Chan, "> Kiwi half-ignored");
					Assert.False(Highlighted(s.Chan, "Kiwi half-ignored"));
				}
			}
			finally { SetPrefs(saved); }
		}

		static string Tab(InputBox box, bool shift = false)
		{
			// Shift+Tab is sent as Tab combined with the Shift flag.
			App.Key(box, shift ? Keys.Tab | Keys.Shift : Keys.Tab);
			return App.Ui(() => box.Text);
		}

		static void SetText(InputBox box, string text, int caret)
		{
			App.Ui(() => { box.Text = text; box.SelectionStart = caret; });
		}

		// Tab completes a channel member's nick (most recent speaker first), repeated Tab cycles, Shift+Tab goes back
		[Fact]
		public void TabCompletesNicks()
		{
			using (var s = new Session("tq"))
			using (RawClient other = s.Join("tq"))
			{
				s.Say(s.Raw, "first");
				App.WaitForLine(s.Chan, "> first");
				s.Say(other, "second");
				App.WaitForLine(s.Chan, "> second");
				InputBox box = App.Input(s.Chan);
				// The caret sits after "tq", the prefix to complete.
				SetText(box, "tq", 2);
				// other spoke last, so it is offered first.
				Assert.Equal(other.Nick + ": ", Tab(box));
				Assert.Equal(s.Raw.Nick + ": ", Tab(box));
				Assert.Equal(other.Nick + ": ", Tab(box));
				Assert.Equal(s.Raw.Nick + ": ", Tab(box, true));
			}
		}

		// Tab completion rules: channel names complete without ": ", mid-line nicks get no suffix, no match leaves the text
		[Fact]
		public void TabCompletionRules()
		{
			using (var s = new Session("tq"))
			{
				InputBox box = App.Input(s.Chan);
				SetText(box, s.Ch.Substring(0, 4), 4);
				Assert.Equal(s.Ch, Tab(box));
				// "TQ" completes the lower-case nick, and mid-line completion adds no ": ".
				SetText(box, "hello TQ", 8);
				Assert.Equal("hello " + s.Raw.Nick, Tab(box));
				SetText(box, "zzzq", 4);
				Assert.Equal("zzzq", Tab(box));
				// The program's own nick is completed too.
				SetText(box, "me", 2);
				Assert.Equal(s.Nick + ": ", Tab(box));
			}
		}

		// a user alias "name=command" runs its command with the typed parameters appended
		[Fact]
		public void AliasRunsCommand()
		{
			PreferencesData saved = Prefs, p = saved;
			using (var raw = new RawClient(App.Nick("al")))
			{
				// The part before '=' is the alias name and the rest is the command; typed
				// parameters are appended to it.
				p.aliases = "tell=/MSG " + raw.Nick;
				ServerWindow server = null;
				try
				{
					SetPrefs(p);
					server = App.Connect(App.Nick("me"));
					App.Type(server, "/tell hello there");
					raw.Expect("PRIVMSG " + raw.Nick + " :hello there");
				}
				finally { SetPrefs(saved); if (server != null) App.Disconnect(server); }
			}
		}

		// Alias rules: names are case-insensitive and may carry '/', an alias beats a built-in, a removed alias is unknown
		[Fact]
		public void AliasRules()
		{
			PreferencesData saved = Prefs, p = saved;
			try
			{
				using (var s = new Session())
				{
					// Aliases are separated by CRLF; "broken" has no '=', and the other aliases
					// must still work.
					p.aliases = "/Shout=/msg " + s.Ch + " LOUD\r\necho=/msg " + s.Ch + " echoed\r\nbroken";
					SetPrefs(p);
					App.Type(s.Chan, "/SHOUT");
					s.Raw.Expect("PRIVMSG " + s.Ch + " :LOUD");
					App.Type(s.Chan, "/echo this");
					s.Raw.Expect("PRIVMSG " + s.Ch + " :echoed this");
					// Restoring the saved preferences removes the aliases, so "/shout" is unknown
					// again.
					SetPrefs(saved);
					App.Type(s.Chan, "/shout now");
					App.WaitForLine(s.Chan, "Unknown Command: /shout now");
				}
			}
			finally { SetPrefs(saved); }
		}

		static string WaitForFile(string path, string text)
		{
			string content = "";
			// The file can exist before the line is written, so its content is read again on every
			// poll.
			App.WaitUntil(() => File.Exists(path) && (content = File.ReadAllText(path)).Contains(text), text + " in " + path);
			return content;
		}

		// channel lines are appended to <loggingPath>/<net>/<channel>.txt with the logging timestamp
		[Fact]
		public void ChannelLinesAreLogged()
		{
			string dir = Path.Combine(Path.GetTempPath(), App.Nick("logs"));
			PreferencesData saved = Prefs, p = saved;
			p.useLogging = true;
			p.loggingPath = dir;
			p.splitLogsByDays = false;
			p.loggingTimestampFormat = "[yyyy-MM-dd HH:mm:ss]";
			try
			{
				SetPrefs(p);
				using (var s = new Session())
				{
					s.Say(s.Raw, "worth logging");
					// The network folder is "net-" plus the nick, because App.Connect names the
					// network that way.
					string log = WaitForFile(Path.Combine(dir, "net-" + s.Nick, s.Ch + ".txt"), "worth logging");
					// Lines end in CRLF, and (?m)$ matches before '\n', so the '\r' is matched
					// explicitly.
					Assert.Matches(@"(?m)^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] <" + s.Raw.Nick + "> worth logging\r$", log);
				}
			}
			finally
			{
				SetPrefs(saved);
				// the closing session's lines are still being written in the background: remove the folder once they are
				App.WaitUntil(() => { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); return true; } catch (IOException) { return false; } }, "log folder removed");
			}
		}

		// Logging rules: a ".\" path is under the preferences folder, split logs carry the date, no logging writes nothing
		[Fact]
		public void LoggingRules()
		{
			PreferencesData saved = Prefs, p = saved;
			p.useLogging = true;
			p.loggingPath = ".\\Logs";
			p.splitLogsByDays = false;
			try
			{
				SetPrefs(p);
				using (var s = new Session())
				{
					string folder = Path.Combine(PreferencesManager.AppPath, "Logs", "net-" + s.Nick);
					string split = Path.Combine(folder, s.Ch + ", " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
					s.Say(s.Raw, "plain file");
					// With splitting off, the file is "<channel>.txt"; with splitting on, ", " and
					// the date are added to the name.
					WaitForFile(Path.Combine(folder, s.Ch + ".txt"), "plain file");
					p.splitLogsByDays = true;
					p.useLogging = false;
					SetPrefs(p);
					s.Say(s.Raw, "not logged");
					App.WaitForLine(s.Chan, "not logged");
					p.useLogging = true;
					SetPrefs(p);
					s.Say(s.Raw, "daily file");
					// A line said while logging was off must reach neither file.
					Assert.DoesNotContain("not logged", WaitForFile(split, "daily file"));
					Assert.DoesNotContain("not logged", File.ReadAllText(Path.Combine(folder, s.Ch + ".txt")));
				}
			}
			finally { SetPrefs(saved); }
		}

		// /WIN n, NEXT, PREV switch the shown window, /WIN MOVE reorders, /CLEAR empties the view
		[Fact]
		public void WinSwitchesMovesAndClears()
		{
			using (var s = new Session())
			{
				string ch2 = s.Ch + "b";
				App.Type(s.Server, "/join " + ch2);
				ChannelWindow second = App.Window<ChannelWindow>(s.Server, ch2);
				// /WIN takes a 1-based position in the child list, hence IndexOf + 1.
				App.Type(second, "/WIN " + (App.Children.IndexOf(s.Server) + 1));
				App.WaitUntil(() => App.Active == s.Server, "the server window shown");
				App.Type(s.Server, "/win next");
				App.WaitUntil(() => App.Active == s.Chan, "the first channel shown");
				App.Type(s.Chan, "/WIN PREV");
				App.WaitUntil(() => App.Active == s.Server, "the server window shown again");
				App.Type(s.Chan, "/WIN MOVE DOWN");
				// MOVE DOWN puts the channel right after the second channel.
				App.WaitUntil(() => App.Children.IndexOf(s.Chan) == App.Children.IndexOf(second) + 1, "the channel moved down");
				App.Type(s.Chan, "/WIN MOVE LEFT");
				App.WaitUntil(() => App.Children.IndexOf(s.Chan) + 1 == App.Children.IndexOf(second), "the channel moved back");
				Assert.NotEmpty(App.Lines(s.Chan));
				App.Type(s.Chan, "/CLEAR");
				App.WaitUntil(() => App.Lines(s.Chan).Length == 0, "an empty view");
				// /CLEAR empties only the window it was typed in.
				Assert.NotEmpty(App.Lines(second));
			}
		}

		// /WIN rules: bad indices and words are reported, /WIN CLOSE closes the window
		[Fact]
		public void WinErrors()
		{
			using (var s = new Session())
			{
				App.Type(s.Chan, "/WIN 99");
				App.WaitForLine(s.Chan, "No such window.");
				App.Type(s.Chan, "/WIN 0");
				// The first error is still shown, so the count must reach two.
				App.WaitUntil(() => App.Lines(s.Chan).Count(l => l.EndsWith("No such window.")) == 2, "a second error");
				App.Type(s.Chan, "/WIN MOVE 99");
				App.WaitForLine(s.Chan, "Specified index out of range.");
				App.Type(s.Chan, "/WIN SIDEWAYS");
				App.WaitForLine(s.Chan, "Unknown /WIN command");
				App.Type(s.Chan, "/WIN CLOSE");
				App.WaitUntil(() => !App.Children.Contains(s.Chan), "the channel window closed");
				// Closing a joined channel with /WIN CLOSE sends PART.
				s.Raw.Expect("PART", s.Ch);
			}
		}

		// bold and mIRC colours are shown as styles of the plain text and drawn in colour
		[Fact]
		public void IrcFormattingIsDrawn()
		{
			using (var s = new Session())
			{
				s.Say(s.Raw, "\u0002bold\u0002 and \u000304red\u0003 text");
				App.WaitForLine(s.Chan, "> bold and red text");
				TextLineElem[] elems = Elems(s.Chan, "bold and red");
				Assert.True(elems.Single(e => e.Text == "bold").Style.Bold);
				TextLineElem red = elems.Single(e => e.Text == "red");
				Assert.Equal(TextStyleType.CustomColor, red.Style.Type);
				// Colour 04 is expected as pure red, 255,0,0.
				Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), red.Style.CustomColor.PlatformColor.ToArgb());
				Assert.False(elems.Single(e => e.Text == " text").Style.Type == TextStyleType.CustomColor);
				// The window must be the one shown, because RedPixelShown captures the screen.
				App.Ui(() => App.Main.SwitchToChild(s.Chan));
				Assert.True(RedPixelShown(s.Chan), "no red pixel drawn");
				// a malformed RGB colour is shown as text; /LGBT colours keep a digit of the text
				s.Say(s.Raw, "\u0004-10000 after minus");
				App.WaitForLine(s.Chan, "> -10000 after minus");
				App.Type(s.Chan, "/LGBT a1");
				// Two-digit colour codes keep the "1" as text and not part of the colour number.
				s.Raw.Expect("PRIVMSG " + s.Ch + " :\u000302a\u000303" + "1");
			}
		}

		static bool RedPixelShown(ChannelWindow w)
		{
			return App.Ui(() =>
			{
				ChannelView view = App.AllControls(w).OfType<ChannelView>().First();
				// Refresh paints at once, so the screen holds the current text before it is
				// copied.
				view.Refresh();
				Rectangle r = view.RectangleToScreen(view.ClientRectangle);
				using (var bmp = new Bitmap(r.Width, r.Height))
				{
					using (Graphics g = Graphics.FromImage(bmp))
						g.CopyFromScreen(r.Location, Point.Empty, r.Size);
					for (int x = 0; x < bmp.Width; ++x)
						for (int y = 0; y < bmp.Height; ++y)
						{
							Color c = bmp.GetPixel(x, y);
							// The loose bounds still accept red pixels blended by anti-aliasing.
							if (c.R > 180 && c.G < 80 && c.B < 80)
								return true;
						}
					return false;
				}
			});
		}

		// Formatting rules: displayColors off strips the colour, displayFormatting off strips bold; \x0f ends both
		[Fact]
		public void DisplayPreferencesStripStyles()
		{
			PreferencesData saved = Prefs, p = saved;
			try
			{
				using (var s = new Session())
				{
					s.Say(s.Raw, "\u0002\u000304both\u000f after");
					App.WaitForLine(s.Chan, "> both after");
					TextLineElem[] elems = Elems(s.Chan, "both after");
					Assert.True(elems.Single(e => e.Text == "both").Style.Bold);
					TextLineElem after = elems.Single(e => e.Text == " after");
					Assert.False(after.Style.Type == TextStyleType.CustomColor);
					p.displayColors = false;
					p.displayFormatting = false;
					SetPrefs(p);
					s.Say(s.Raw, "\u0002\u000304plain\u0003 now");
					App.WaitForLine(s.Chan, "> plain now");
					// With both options off, the whole line may be a single element, hence
					// Contains rather than equality.
					TextLineElem plain = Elems(s.Chan, "plain now").Single(e => e.Text.Contains("plain"));
					Assert.False(plain.Style.Bold);
					Assert.NotEqual(TextStyleType.CustomColor, plain.Style.Type);
				}
			}
			finally { SetPrefs(saved); }
		}
	}
}
