using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace monochrome
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			// loads the preferences file
			PreferencesData prefs = PreferencesManager.Current;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			MainWindow mainWindow = new MainWindow();
			// the connections' async code resumes on the GUI thread; Mono does not install this context before Application.Run
			if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
			{
				SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			}
			foreach (KeyValuePair<string, ServerParams> entry in ServerConfigManager.AutoConnectSorted)
			{
				new ServerWindow(mainWindow, entry.Value, entry.Key);
			}
			Application.Run(mainWindow);

			IdentManager.Shutdown();
		}
	}
}
