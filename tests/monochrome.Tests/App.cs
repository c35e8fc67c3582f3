using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace monochrome.Tests
{
	// Runs the program's MainWindow on one UI thread for all tests, as Program.Main joins it, and lets a
	// test act on the windows there: type a line into a window's input box, read what a window shows.
	public static class App
	{
		/// <summary>
		/// Created once on the first use of Main and then shared by every test in the run.
		/// </summary>
		static MainWindow s_main;
		static int s_counter;
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

		public static MainWindow Main
		{
			get
			{
				// The lock makes sure only one UI thread and one MainWindow are ever created, even
				// when several threads read Main at once.
				lock (typeof(App))
				{
					if (s_main == null)
					{
						var ready = new ManualResetEventSlim();
						var ui = new Thread(() =>
						{
							s_main = new MainWindow();
							s_main.Show();
							ready.Set();
							Application.Run();
						});
						// WinForms controls need a single-threaded apartment.
						ui.SetApartmentState(ApartmentState.STA);
						// A background thread does not keep the test process alive after the tests
						// end.
						ui.IsBackground = true;
						ui.Start();
						// Main must not return until the UI thread has assigned s_main.
						ready.Wait();
					}
					return s_main;
				}
			}
		}

		/// <summary>
		/// Invoke runs the delegate on the UI thread and blocks until it returns, so all control
		/// access here goes through Ui.
		/// </summary>
		public static T Ui<T>(Func<T> f) { return (T)Main.Invoke(f); }
		public static void Ui(Action a) { Main.Invoke(a); }

		// a nick no other test uses
		public static string Nick(string prefix)
		{
			// The counter keeps nicks unique within a run, and the random 100..998 suffix keeps
			// them apart across runs: Nick("c") with counter 3 and draw 512 gives "c3512".
			return prefix + (Interlocked.Increment(ref s_counter)) + new Random().Next(100, 999);
		}

		public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 15000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			// The condition is evaluated on the UI thread and polled every 50 ms until the
			// deadline.
			while (!Ui(condition))
			{
				if (DateTime.Now > end)
					throw new TimeoutException("timed out waiting for " + what);
				Thread.Sleep(50);
			}
		}

		public static ServerParams Params(string nick)
		{
			ServerParams p = default(ServerParams);
			p.hostName = "127.0.0.1";
			p.hostPort = 6667;
			p.nickList = new string[] { nick };
			p.serverUser = "";
			p.serverPassword = "";
			p.nickPassword = "";
			p.nickAccount = "";
			p.userModes = "";
			p.textEncoding = System.Text.Encoding.UTF8;
			p.autoJoinChannelsList = new List<IRCUtils.ChannelJoinEntry>();
			p.inviteHandlers = "";
			p.extraStartupCommands = "";
			return p;
		}

		// Opens a server window as Program.Main does and waits until the startup script has finished.
		public static ServerWindow Connect(ServerParams p, bool wait = true)
		{
			ServerWindow w = Ui(() => new ServerWindow(Main, p, "net-" + p.nickList[0]));
			if (wait)
				WaitUntil(() => w.Connection.IsLoggedIn, p.nickList[0] + " logged in", 20000);
			return w;
		}

		public static ServerWindow Connect(string nick) { return Connect(Params(nick)); }

		public static void Disconnect(ServerWindow w)
		{
			Ui(() => { if (!w.IsDisposed) w.Close(); });
		}

		public static List<SwitchableChildWindow> Children
		{
			// A copy is taken on the UI thread so callers can enumerate it while the program adds
			// or removes windows.
			get { return Ui(() => new List<SwitchableChildWindow>((List<SwitchableChildWindow>)typeof(MainWindow).GetField("m_children", Any).GetValue(Main))); }
		}

		public static SwitchableChildWindow Active
		{
			get { return Ui(() => Children.FirstOrDefault(c => Main.IsActiveChild(c))); }
		}

		// the child window of that server whose title is text (a channel or a query), once it exists
		public static T Window<T>(ServerWindow server, string text) where T : IRCWindow
		{
			T found = null;
			try
			{
				// Channel names and nicks are compared ignoring case.
				WaitUntil(() => (found = Children.OfType<T>().FirstOrDefault(w => w.OwningServer == server && string.Equals(w.Context, text, StringComparison.OrdinalIgnoreCase))) != null, "window " + text);
			}
			catch (TimeoutException e)
			{
				// The timeout message lists every window and the last 10 server lines, to show why
				// the window never appeared.
				throw new TimeoutException(e.Message + "; windows: " + string.Join(", ", Children.Select(c => c.GetType().Name + " " + Ui(() => c.Text))) + "; server window shows:\n" + string.Join("\n", Lines(server).Reverse().Take(10).Reverse()));
			}
			return found;
		}

		/// <summary>
		/// Yields depth first, each control before its own children.
		/// </summary>
		public static IEnumerable<Control> AllControls(Control root)
		{
			foreach (Control c in root.Controls)
			{
				yield return c;
				foreach (Control d in AllControls(c))
					yield return d;
			}
		}

		public static InputBox Input(Control w) { return Ui(() => AllControls(w).OfType<InputBox>().First()); }

		// what the window's text view shows, one string a line
		public static string[] Lines(Control w)
		{
			return Ui(() =>
			{
				ChannelView view = AllControls(w).OfType<ChannelView>().First();
				// m_lines is a private field read by reflection, so renaming it in ChannelView
				// breaks every test that reads lines.
				var lines = (System.Collections.IList)typeof(ChannelView).GetField("m_lines", Any).GetValue(view);
				return lines.Cast<object>().Select(e => e.GetType().GetField("Line").GetValue(e).ToString()).ToArray();
			});
		}

		public static string WaitForLine(Control w, params string[] parts)
		{
			string found = null;
			try
			{
				WaitUntil(() => (found = Lines(w).FirstOrDefault(l => parts.All(p => l.Contains(p)))) != null, "a line with " + string.Join(" ", parts));
			}
			catch (TimeoutException e)
			{
				throw new TimeoutException(e.Message + "; window shows:\n" + string.Join("\n", Lines(w).Reverse().Take(15).Reverse()));
			}
			return found;
		}

		static readonly MethodInfo s_onKeyDown = typeof(Control).GetMethod("OnKeyDown", Any);

		public static void Key(Control box, Keys key)
		{
			// OnKeyDown is called directly, so the box needs no focus.
			Ui(() => s_onKeyDown.Invoke(box, new object[] { new KeyEventArgs(key) }));
		}

		// types the text into the window's input box and presses Enter, as a user does
		public static void Type(Control w, string text)
		{
			InputBox box = Input(w);
			// The caret goes to the end, as if the user had typed the text.
			Ui(() => { box.Text = text; box.SelectionStart = text.Length; });
			Key(box, Keys.Enter);
			// The box is cleared only once the program has taken the line, so this keeps the typed
			// lines in order.
			WaitUntil(() => box.Text == "", "the input box to take \"" + text + "\"");
		}
	}
}
