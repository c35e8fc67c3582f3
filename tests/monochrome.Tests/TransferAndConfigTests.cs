using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace monochrome.Tests
{
	public class TransferAndConfigTests
	{
		static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), App.Nick("xfer"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// Types "/SENDFILE nick" into the window and picks the file in the program's file dialog
		static void SendFile(ServerWindow w, string nick, string path)
		{
			App.WaitUntil(() => w.Connection.DCCIPString != null, "own IP for DCC");
			Task typing = Task.Run(() => App.Type(w, "/SENDFILE " + nick));
			Form dlg = null;
			App.WaitUntil(() => (dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is SwitchableChildWindow) && !(f is MainWindow))) != null, "the file dialog");
			App.Ui(() =>
			{
				ComboBox name = App.AllControls(dlg).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
				name.Text = path;
				App.AllControls(dlg).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
			});
			Assert.True(typing.Wait(15000), "the typed line returns after the dialog");
		}

		static T DccWindow<T>(string text) where T : SwitchableChildWindow
		{
			T found = null;
			App.WaitUntil(() => (found = App.Children.OfType<T>().FirstOrDefault(w => w.Text.Contains(text))) != null, typeof(T).Name + " " + text);
			return found;
		}

		// shows the DCC window (as its button on the window bar does) and presses its button
		static void Press(SwitchableChildWindow w, string text)
		{
			App.Ui(() => { w.SwitchTo(); App.AllControls(w).OfType<Button>().First(b => b.Text == text).PerformClick(); });
		}

		static void WaitForLabel(Control w, string text)
		{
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

		// J30 + J31: one connection offers a file with /SENDFILE, the other accepts it with the Accept button
		[Fact]
		public void SendFileToOtherConnection()
		{
			PreferencesData saved = App.Ui(() => PreferencesManager.Current);
			string dir = TempDir();
			ServerWindow a = null, b = null;
			try
			{
				App.Ui(() => { PreferencesData p = saved; p.xferDefaultDirectory = dir; p.xferAAUsers = ""; PreferencesManager.Current = p; });
				string na = App.Nick("snd"), nb = App.Nick("rcv");
				a = App.Connect(na);
				b = App.Connect(nb);
				byte[] data = new byte[300000];
				new Random().NextBytes(data);
				string src = Path.Combine(dir, "src"), name = "data" + nb + ".bin";
				Directory.CreateDirectory(src);
				File.WriteAllBytes(Path.Combine(src, name), data);

				SendFile(a, nb, Path.Combine(src, name));
				DCCSendWindow sw = DccWindow<DCCSendWindow>("DCC Send: " + name + " to " + nb);
				DCCReceiveWindow rw = DccWindow<DCCReceiveWindow>("DCC Receive: " + name + " from " + na);
				WaitForLabel(rw, "Save to: " + Path.Combine(dir, name));
				Press(rw, "Accept");
				WaitForLabel(rw, "Transfer complete");
				WaitForLabel(sw, "Transfer complete");
				Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, name)));
			}
			finally
			{
				CloseDccWindows();
				if (a != null) App.Disconnect(a);
				if (b != null) App.Disconnect(b);
				App.Ui(() => { PreferencesManager.Current = saved; });
				Directory.Delete(dir, true);
			}
		}
	}
}
