/*
 * Drives the running program's windows from xUnit tests to check DCC file transfers, server
 * presets and preferences. Dcc wraps each transfer test: it points the preferences at a new temp
 * folder, gives the body a connect function that records the server windows it opens, and
 * afterwards closes the DCC windows, disconnects, restores the preferences and deletes the folder.
 * SendFile types /SENDFILE on a worker task while the UI thread fills in the program's file
 * dialog. RawClient connections and local TcpListeners play the other peer, sending CTCP DCC SEND,
 * RESUME and ACCEPT and writing or reading the 4-byte acknowledgements. The preset and preference
 * tests reach ServerConfigManager and PreferencesManager's stored document by reflection, and
 * restore what they change in finally blocks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using IRCUtils;
using Xunit;

namespace monochrome.Tests
{
	public class TransferAndConfigTests
	{
		/// <summary>
		/// Each call makes a folder under the system temp path, named by App.Nick so that tests do
		/// not share it.
		/// </summary>
		static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), App.Nick("xfer"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// Types "/SENDFILE nick" into the window and picks the file in the program's file dialog
		static void SendFile(ServerWindow w, string nick, string path)
		{
			// The DCC offer carries the connection's own address, so nothing is typed until that
			// address is known.
			App.WaitUntil(() => w.Connection.DCCIPString != null, "own IP for DCC");
			// Typing runs on a worker task because the typed command opens a modal file dialog and
			// does not return until the dialog is closed.
			Task typing = Task.Run(() => App.Type(w, "/SENDFILE " + nick));
			Form dlg = null;
			// The dialog is recognised only as an open form that is neither a child window nor the
			// main window.
			App.WaitUntil(() => (dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is SwitchableChildWindow) && !(f is MainWindow))) != null, "the file dialog");
			App.Ui(() =>
			{
				// The exact-type check skips ComboBox subclasses, and the DropDown style picks the
				// editable box that takes the file name.
				ComboBox name = App.AllControls(dlg).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
				name.Text = path;
				// Replace drops the mnemonic ampersand, so "&Open" also matches.
				App.AllControls(dlg).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
			});
			Assert.True(typing.Wait(15000), "the typed line returns after the dialog");
		}

		static T DccWindow<T>(string text) where T : SwitchableChildWindow
		{
			T found = null;
			// Polls the child windows until one of type T has a title containing text, then
			// returns it.
			App.WaitUntil(() => (found = App.Children.OfType<T>().FirstOrDefault(w => w.Text.Contains(text))) != null, typeof(T).Name + " " + text);
			return found;
		}

		// shows the DCC window (as its button on the window bar does) and presses its button
		static void Press(SwitchableChildWindow w, string text)
		{
			// SwitchTo comes first so the window is shown before its button is clicked.
			App.Ui(() => { w.SwitchTo(); App.AllControls(w).OfType<Button>().First(b => b.Text == text).PerformClick(); });
		}

		static void WaitForLabel(Control w, string text)
		{
			// A 30-second wait covers a whole transfer. On timeout, the exception is rethrown with
			// every label's text, so the failure shows the state the window reached.
			try { App.WaitUntil(() => App.AllControls(w).OfType<Label>().Any(l => l.Text.Contains(text)), "a label " + text, 30000); }
			catch (TimeoutException e) { throw new TimeoutException(e.Message + "; shows: " + string.Join(" | ", App.Ui(() => App.AllControls(w).OfType<Label>().Select(l => l.Text).ToArray()))); }
		}

		static void CloseDccWindows()
		{
			App.Ui(() =>
			{
				foreach (var w in App.Children.Where(c => c is DCCSendWindow || c is DCCReceiveWindow))
					w.Close();
			});
		}

		// Runs body with the DCC preferences pointed at a fresh temp folder (changed by change), then
		// closes the DCC windows and server windows it opened and puts the preferences back.
		static void Dcc(Func<PreferencesData, string, PreferencesData> change, Action<string, Func<string, ServerWindow>> body)
		{
			// The current preferences are kept so the finally block can put them back.
			PreferencesData saved = App.Ui(() => PreferencesManager.Current);
			string dir = TempDir();
			var opened = new System.Collections.Generic.List<ServerWindow>();
			try
			{
				// The auto-accept users are cleared so only what change adds can make an offer
				// start without Accept.
				App.Ui(() => { PreferencesData p = saved; p.xferDefaultDirectory = dir; p.xferAAUsers = ""; PreferencesManager.Current = change(p, dir); });
				// Every window opened through the callback is recorded so that the finally block
				// disconnects it.
				body(dir, nick => { ServerWindow w = App.Connect(nick); opened.Add(w); return w; });
			}
			finally
			{
				// DCC windows close before their connections drop, and the folder is deleted last,
				// after the transfers have ended.
				CloseDccWindows();
				opened.ForEach(App.Disconnect);
				App.Ui(() => { PreferencesManager.Current = saved; });
				Directory.Delete(dir, true);
			}
		}

		static string Source(string dir, string name, byte[] data)
		{
			// The source goes into a "src" subfolder, so a receiver saving the same name into dir
			// writes a different file.
			string path = Path.Combine(dir, "src", name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, data);
			return path;
		}

		static byte[] Data(int size)
		{
			// Random bytes make any misplaced or repeated chunk show up in the byte comparison.
			byte[] data = new byte[size];
			new Random().NextBytes(data);
			return data;
		}

		// one connection offers a file with /SENDFILE, the other accepts it with the Accept button
		[Fact]
		public void SendFileToOtherConnection()
		{
			Dcc((p, dir) => p, (dir, connect) =>
			{
				// The receiver's nick is part of the file name, so each run uses its own file.
				string na = App.Nick("snd"), nb = App.Nick("rcv"), name = "data" + nb + ".bin";
				ServerWindow a = connect(na);
				connect(nb);
				byte[] data = Data(300000);
				SendFile(a, nb, Source(dir, name, data));
				DCCSendWindow sw = DccWindow<DCCSendWindow>("DCC Send: " + name + " to " + nb);
				DCCReceiveWindow rw = DccWindow<DCCReceiveWindow>("DCC Receive: " + name + " from " + na);
				// With no other folder chosen, the offer is saved into xferDefaultDirectory, the
				// temp folder.
				WaitForLabel(rw, "Save to: " + Path.Combine(dir, name));
				Press(rw, "Accept");
				WaitForLabel(rw, "Transfer complete");
				WaitForLabel(sw, "Transfer complete");
				Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, name)));
			});
		}

		// Resume: a partial file at the target; Resume -> DCC RESUME -> DCC ACCEPT -> only the rest is sent
		[Fact]
		public void ResumePartialFile()
		{
			Dcc((p, dir) => p, (dir, connect) =>
			{
				string na = App.Nick("snd"), nb = App.Nick("rcv"), name = "part" + nb + ".bin";
				ServerWindow a = connect(na);
				connect(nb);
				// The partial file is 100000 bytes of 0xEE, which differ from the random data. A
				// resumed file therefore keeps 0xEE in its first 100000 bytes and holds
				// data[100000..] after them.
				byte[] data = Data(300000), partial = Enumerable.Repeat((byte)0xEE, 100000).ToArray();
				// The partial copy is placed at the receive path before the offer, so the receive
				// window offers Resume.
				File.WriteAllBytes(Path.Combine(dir, name), partial);
				SendFile(a, nb, Source(dir, name, data));
				DCCSendWindow sw = DccWindow<DCCSendWindow>("DCC Send: " + name);
				DCCReceiveWindow rw = DccWindow<DCCReceiveWindow>("DCC Receive: " + name);
				Press(rw, "Resume");
				WaitForLabel(rw, "Transfer complete");
				WaitForLabel(sw, "Transfer complete");
				// the kept part is not sent again
				Assert.Equal(partial.Concat(data.Skip(partial.Length)).ToArray(), File.ReadAllBytes(Path.Combine(dir, name)));
			});
		}

		// the raw sender's side of a DCC transfer: accepts the receiver, sends the bytes, waits for its ack, closes
		static void Serve(TcpListener listener, byte[] bytes)
		{
			// Waits up to 15 seconds for the program to connect. The loop then reads until 4
			// bytes, the receiver's acknowledgement, have arrived, and only then closes.
			Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
			Assert.True(accepted.Wait(15000), "the receiver connects");
			using (TcpClient c = accepted.Result)
			{
				c.GetStream().Write(bytes, 0, bytes.Length);
				for (int n = 0; n < 4;)
					n += c.GetStream().Read(new byte[4], 0, 4 - n);
			}
		}

		static TcpListener Listen(out int port)
		{
			// Port 0 lets the system pick a free port, which is handed back through port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			return listener;
		}

		// Receive rules: offers from an auto-accept user mask or from someone on an auto-accept channel start at
		// once; a short transfer is reported and a new offer of the file resumes it (RESUME/ACCEPT on the new
		// port); anyone else's offer waits for Accept, Cancel leaves no file; a path in the name stays in the folder
		[Fact]
		public void ReceiveAutoAcceptResumeAndCancel()
		{
			// raw matches an auto-accept user mask, mate will share an auto-accept channel with
			// the receiver, and other matches neither.
			using (var raw = new RawClient(App.Nick("aa")))
			using (var mate = new RawClient(App.Nick("cm")))
			using (var other = new RawClient(App.Nick("xx")))
			{
				string nb = App.Nick("rcv"), chan = "#" + App.Nick("c");
				// Mask and channel entries are separated by CRLF. Each list also holds an entry
				// that matches nobody, so the test checks that the list is searched past its first
				// line.
				Dcc((p, dir) => { p.xferAAUsers = "nobody!*@*\r\n" + raw.Nick + "!*@*"; p.xferAAChannels = "#nothing\r\n" + chan + "@net-" + nb; return p; }, (dir, connect) =>
				{
					ServerWindow b = connect(nb);
					int port, port2, port3;
					TcpListener l1 = Listen(out port), l2 = Listen(out port2), l3 = Listen(out port3);
					try
					{
						raw.Send("PRIVMSG " + nb + " :\u0001DCC SEND auto.bin 2130706433 " + port + " 10\u0001");
						Serve(l1, new byte[] { 1, 2, 3, 4 });
						WaitForLabel(DccWindow<DCCReceiveWindow>("auto.bin from " + raw.Nick), "Failure: Transfer aborted on remote side");
						raw.Send("PRIVMSG " + nb + " :\u0001DCC SEND auto.bin 2130706433 " + port2 + " 10\u0001");
						// Repeating the offer makes the receiver ask to resume at 4, the bytes it
						// already saved, on the new port.
						raw.Expect("PRIVMSG " + raw.Nick, "DCC RESUME auto.bin " + port2 + " 4\u0001");
						raw.Send("PRIVMSG " + nb + " :\u0001DCC ACCEPT auto.bin " + port2 + " 4\u0001");
						// After ACCEPT, only the 6 missing bytes are sent. Together with the first
						// 4 they form the full 10-byte file.
						Serve(l2, new byte[] { 5, 6, 7, 8, 9, 10 });
						WaitForLabel(DccWindow<DCCReceiveWindow>("auto.bin from " + raw.Nick), "Transfer complete");
						Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, File.ReadAllBytes(Path.Combine(dir, "auto.bin")));

						// The receiver joins the channel named in xferAAChannels, so mate's offer
						// is auto-accepted because they share it.
						App.Type(b, "/join " + chan);
						ChannelWindow cw = App.Window<ChannelWindow>(b, chan);
						mate.Send("JOIN " + chan);
						App.WaitForLine(cw, mate.Nick, "has joined");
						mate.Send("PRIVMSG " + nb + " :\u0001DCC SEND mate.bin 2130706433 " + port3 + " 2\u0001");
						Serve(l3, new byte[] { 7, 7 });
						WaitForLabel(DccWindow<DCCReceiveWindow>("mate.bin from " + mate.Nick), "Transfer complete");

						// the sender stalls after two bytes: Cancel closes the connection
						raw.Send("PRIVMSG " + nb + " :\u0001DCC SEND stall.bin 2130706433 " + port2 + " 10\u0001");
						// l2 is reused for a third offer after its earlier transfer has finished.
						Task<TcpClient> accepted = l2.AcceptTcpClientAsync();
						Assert.True(accepted.Wait(15000), "the receiver connects");
						using (TcpClient c = accepted.Result)
						{
							// The loop stops after a 4-byte acknowledgement or when a read returns
							// 0. The 5-second timeout limits how long it waits.
							c.ReceiveTimeout = 5000;
							c.GetStream().Write(new byte[] { 1, 2 }, 0, 2);
							for (int n = 0, r = 1; n < 4 && r > 0; n += r)
								r = c.GetStream().Read(new byte[4], 0, 4 - n);
							Press(DccWindow<DCCReceiveWindow>("stall.bin from " + raw.Nick), "Cancel");
							// A read returning 0 shows that Cancel closed the receiver's end of
							// the connection.
							Assert.Equal(0, c.GetStream().Read(new byte[4], 0, 4));
						}

						// The quoted name holds a space and a "../" path. The window title and
						// save path show the slash turned into "_", inside the temp folder.
						other.Send("PRIVMSG " + nb + " :\u0001DCC SEND \"../ask me.bin\" 2130706433 " + port + " 10\u0001");
						DCCReceiveWindow rw = DccWindow<DCCReceiveWindow>(".._ask me.bin from " + other.Nick);
						WaitForLabel(rw, "Save to: " + Path.Combine(dir, ".._ask me.bin"));
						WaitForLabel(rw, "Pending");
						// An offer that is not auto-accepted stays pending with Accept enabled.
						Assert.True(App.Ui(() => App.AllControls(rw).OfType<Button>().First(x => x.Text == "Accept").Enabled));
						Press(rw, "Cancel");
						App.WaitUntil(() => !App.Children.Contains(rw), "the window to close");
						// No waiting connection on l1 shows that the cancelled offer was never
						// connected to.
						Assert.False(l1.Pending());
						Assert.False(File.Exists(Path.Combine(dir, ".._ask me.bin")));
					}
					finally { l1.Stop(); l2.Stop(); l3.Stop(); }
				});
			}
		}

		// Send rules: the offer names our DCC address and a port of xferPortRange; a RESUME past the end is
		// refused, a valid one is accepted and the port serves the rest of the file; an invalid range is reported
		[Fact]
		public void SendPortRangeAndResumeRequests()
		{
			// A random 21-port range keeps repeated runs from meeting ports still in use.
			int from = new Random().Next(42000, 60000);
			using (var raw = new RawClient(App.Nick("get")))
			{
				Dcc((p, dir) => { p.xferPortRange = from + "-" + (from + 20); return p; }, (dir, connect) =>
				{
					string nick = App.Nick("snd");
					ServerWindow a = connect(nick);
					byte[] data = Data(70000);
					string src = Source(dir, "r.bin", data);
					SendFile(a, raw.Nick, src);
					// The offer's last three fields are the address, the port and the size. r.bin
					// has no spaces, so a plain split finds them.
					string[] offer = raw.Expect("PRIVMSG " + raw.Nick, "\u0001DCC SEND r.bin ").TrimEnd('\u0001').Split(' ');
					int port = int.Parse(offer[offer.Length - 2]);
					Assert.Equal("2130706433", offer[offer.Length - 3]);
					Assert.InRange(port, from, from + 20);
					Assert.Equal("70000", offer[offer.Length - 1]);
					// 70001 is past the 70000-byte file and must get no ACCEPT. Because the next
					// ACCEPT seen has to be the one for 30000, an ACCEPT for the bad request would
					// fail the check.
					raw.Send("PRIVMSG " + nick + " :\u0001DCC RESUME r.bin " + port + " 70001\u0001");
					raw.Send("PRIVMSG " + nick + " :\u0001DCC RESUME r.bin " + port + " 30000\u0001");
					Assert.EndsWith("DCC ACCEPT r.bin " + port + " 30000\u0001", raw.Expect("DCC ACCEPT"));
					using (var c = new TcpClient("127.0.0.1", port))
					{
						// After resuming at 30000, 70000 − 30000 = 40000 bytes remain.
						byte[] got = new byte[40000];
						for (int n = 0; n < got.Length;)
							n += c.GetStream().Read(got, n, got.Length - n);
						// The acknowledgement is a big-endian 32-bit count: 0x00011170 = 70000,
						// the whole file (30000 kept plus 40000 received).
						c.GetStream().Write(new byte[] { 0, 1, 0x11, 0x70 }, 0, 4);
						Assert.Equal(data.Skip(30000), got);
					}
					WaitForLabel(DccWindow<DCCSendWindow>("r.bin to " + raw.Nick), "Transfer complete");

					// the receiver takes the file but sends no acknowledgement: Cancel closes the connection
					CloseDccWindows();
					SendFile(a, raw.Nick, src);
					offer = raw.Expect("PRIVMSG " + raw.Nick, "\u0001DCC SEND r.bin ").TrimEnd('\u0001').Split(' ');
					using (var c = new TcpClient("127.0.0.1", int.Parse(offer[offer.Length - 2])))
					{
						c.ReceiveTimeout = 5000;
						// The whole file is read without sending any acknowledgement. Each read
						// takes a new buffer, because only the count matters.
						for (int n = 0, r = 1; n < data.Length && r > 0; n += r)
							r = c.GetStream().Read(new byte[data.Length], 0, data.Length - n);
						Press(DccWindow<DCCSendWindow>("r.bin to " + raw.Nick), "Cancel");
						// A read returning 0 shows that Cancel closed the sender's socket.
						Assert.Equal(0, c.GetStream().Read(new byte[1], 0, 1));
					}

					// A range whose start is above its end makes the next SENDFILE fail with a
					// message in the server window.
					App.Ui(() => { PreferencesData p = PreferencesManager.Current; p.xferPortRange = "5000-4000"; PreferencesManager.Current = p; });
					SendFile(a, raw.Nick, src);
					App.WaitForLine(a, "Could not initiate DCC SEND: Invalid port range: 5000-4000");
				});
			}
		}

		/// <summary>
		/// ServerConfigManager is found by name in the program's assembly, and all its methods are
		/// called through reflection.
		/// </summary>
		static readonly Type s_scm = typeof(ServerWindow).Assembly.GetType("monochrome.ServerConfigManager");

		// a ServerConfigManager call on the UI thread, as the program's preset code makes it
		static object Scm(string method, params object[] args)
		{
			object ret = App.Ui(() =>
			{
				// Static methods only: the null target would not work for an instance method.
				try { return s_scm.GetMethod(method).Invoke(null, args); }
				catch (TargetInvocationException e) { return e.InnerException; }
			});
			// The inner exception is rethrown on the test thread, so Assert.Throws sees its real
			// type and message.
			if (ret is Exception)
				throw (Exception)ret;
			return ret;
		}

		static string[] Mine(object list, params string[] names)
		{
			// List items are either names or key/value pairs with a Key property. Only the given
			// names are kept, in list order, so presets already in the user's file are ignored.
			return ((System.Collections.IEnumerable)list).Cast<object>().Select(o => o is string ? (string)o : (string)o.GetType().GetProperty("Key").GetValue(o)).Where(names.Contains).ToArray();
		}

		// presets stored in the preferences file, read back, default server, auto-connect at start-up, removed
		[Fact]
		public void ServerPresets()
		{
			// The "zz " and "aa " prefixes fix the sort order, so n2 comes before n1. The space
			// also has to be encoded in the XML.
			string n1 = "zz " + App.Nick("net"), n2 = "aa " + App.Nick("net"), bad = App.Nick("bad"), chan = "#" + App.Nick("c");
			string nick1 = App.Nick("pre"), nick2 = App.Nick("pre");
			string oldDefault = (string)Scm("DefaultServer");
			var opened = new System.Collections.Generic.List<ServerWindow>();
			using (var raw = new RawClient(App.Nick("obs")))
			{
				try
				{
					raw.Send("JOIN " + chan);
					raw.Expect("JOIN", chan);
					foreach (var n in new[] { new { name = n1, nick = nick1 }, new { name = n2, nick = nick2 } })
					{
						ServerParams p = App.Params(n.nick);
						p.autoConnect = true;
						p.autoJoinChannelsList = new[] { new ChannelJoinEntry { Name = chan } };
						Scm("StoreServerParamsByName", n.name, p);
					}
					ServerParams invalid = App.Params(bad);
					// An empty host name makes this preset invalid, so reading it throws and it is
					// left out of the auto-connect list.
					invalid.hostName = "";
					invalid.autoConnect = true;
					Scm("StoreServerParamsByName", bad, invalid);
					Scm("SetDefaultServer", n1);

					string file = File.ReadAllText(Path.Combine(PreferencesManager.AppPath, "preferences.xml"));
					// The name contains a space, so it is looked for in its XmlConvert.EncodeName
					// form.
					Assert.Contains(System.Xml.XmlConvert.EncodeName(n1), file);
					Assert.Equal(new[] { n1, n2, bad }, Mine(Scm("ServerNames"), n1, n2, bad));
					Assert.Equal(n1, Scm("DefaultServer"));
					ServerParams back = (ServerParams)Scm("GrabServerParamsByName", n1);
					Assert.Equal(new[] { "127.0.0.1", "6667", nick1, chan }, new[] { back.hostName, back.hostPort.ToString(), string.Join(" ", back.nickList), back.autoJoinChannelsList.Single().Name });
					Assert.Throws<ArgumentException>(() => Scm("GrabServerParamsByName", bad));

					// Program.Main: a server window for each auto-connect preset, sorted by name; the invalid one is left out
					var auto = ((System.Collections.IEnumerable)Scm("get_AutoConnectSorted")).Cast<object>().ToList();
					Assert.Equal(new[] { n2, n1 }, Mine(auto, n1, n2, bad));
					// Only this test's presets get a window. Each window is built as Program.Main
					// builds it, from the pair's Value and Key.
					foreach (object e in auto.Where(e => Mine(new[] { e }, n1, n2).Any()))
						opened.Add(App.Ui(() => new ServerWindow(App.Main, (ServerParams)e.GetType().GetProperty("Value").GetValue(e), (string)e.GetType().GetProperty("Key").GetValue(e))));
					// Two JOIN lines are taken from the observer's view of the channel. The nick
					// is cut from the ":nick!user@host" prefix.
					string[] joined = new[] { 1, 2 }.Select(i => raw.ExpectWhere(l => l.Contains(" JOIN ") && (l.StartsWith(":" + nick1) || l.StartsWith(":" + nick2)), "the presets' JOIN").Split('!')[0].Substring(1)).ToArray();
					// Both compared lists are sorted because the two connections join in no fixed
					// order.
					Assert.Equal(new[] { nick1, nick2 }.OrderBy(n => n), joined.OrderBy(n => n));

					Scm("RemovePresets", new System.Collections.Generic.LinkedList<string>(new[] { n1, n2, bad }));
					Assert.Empty(Mine(Scm("ServerNames"), n1, n2, bad));
					Assert.Equal("Configuration Entry Not Found", Assert.ThrowsAny<Exception>(() => Scm("GrabServerParamsByName", n1)).Message);
					Assert.DoesNotContain(System.Xml.XmlConvert.EncodeName(n1), File.ReadAllText(Path.Combine(PreferencesManager.AppPath, "preferences.xml")));
				}
				finally
				{
					opened.ForEach(App.Disconnect);
					// Removing again in finally clears the presets if an assertion stopped the
					// test early, and the saved default server is put back.
					Scm("RemovePresets", new System.Collections.Generic.LinkedList<string>(new[] { n1, n2, bad }));
					Scm("SetDefaultServer", oldDefault);
				}
			}
		}

		/// <summary>
		/// m_document is PreferencesManager's private static loaded document. Setting it to null
		/// makes the next access read the file again, as at start-up.
		/// </summary>
		static readonly FieldInfo s_document = typeof(PreferencesManager).GetField("m_document", BindingFlags.Static | BindingFlags.NonPublic);

		// a preferences file is read at start (the program's real name), /IGNORE writes the file back
		// and it reads back; a colour change reaches the open windows at once
		[Fact]
		public void PreferencesLoadSaveAndLiveApply()
		{
			string path = Path.Combine(PreferencesManager.AppPath, "preferences.xml");
			PreferencesData saved = App.Ui(() => PreferencesManager.Current);
			// The loaded document is kept and restored through SetPreferencesXML, so the test's
			// file contents do not outlive it.
			object savedDoc = App.Ui(() => s_document.GetValue(null));
			string nick = App.Nick("prf");
			ServerWindow a = null;
			using (var raw = new RawClient(App.Nick("who")))
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					// The file starts with just a full name and one ignore mask, so both can be
					// traced after loading and after saving.
					File.WriteAllText(path, "<monochrome><Preferences><entry name=\"fullName\" value=\"Real Name " + nick + "\" />" +
						"<entry name=\"ignore\" value=\"old!*@*\" /></Preferences></monochrome>");
					App.Ui(() => s_document.SetValue(null, null)); // as at start: the file not read yet
					a = App.Connect(nick);
					raw.Send("WHOIS " + nick);
					// Numeric 311 is the WHOIS user reply. Its trailing text is the real name, so
					// this shows fullName came from the file.
					raw.Expect(" 311 ", nick, ":Real Name " + nick);

					App.Type(a, "/IGNORE spam!*@*");
					App.WaitForLine(a, "spam!*@* ignored.");
					string file = File.ReadAllText(path);
					Assert.Contains("spam!*@*", file);
					Assert.Contains("Real Name " + nick, file);
					App.Ui(() => s_document.SetValue(null, null));
					// After the document is dropped and read again, the list holds the mask from
					// the file followed by the one added by /IGNORE.
					Assert.Equal(new[] { "old!*@*", "spam!*@*" }, App.Ui(() => PreferencesManager.Current.getIgnoreList()));

					System.Drawing.Color color = System.Drawing.Color.FromArgb(255, 10, 20, 30);
					App.Ui(() => { PreferencesData p = PreferencesManager.Current; p.colorBackground = ColorDesc.FromPlatformColor(color); PreferencesManager.Current = p; });
					// The new background must already be on the ChannelView of an open server
					// window, without reconnecting.
					Assert.Equal(color.ToArgb(), App.Ui(() => App.AllControls(a).OfType<ChannelView>().First().BackColor.ToArgb()));
					// a text preference set to null, twice: the old and new values still compare
					App.Ui(() => { PreferencesData p = PreferencesManager.Current; p.partMessage = null; PreferencesManager.Current = p; PreferencesManager.Current = p; });
				}
				finally
				{
					if (a != null) App.Disconnect(a);
					App.Ui(() =>
					{
						PreferencesManager.Current = saved;
						PreferencesManager.SetPreferencesXML((System.Xml.XmlDocument)savedDoc);
					});
				}
			}
		}
	}
}
