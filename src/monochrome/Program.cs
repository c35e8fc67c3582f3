using System;
using System.Collections.Generic;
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
			foreach (KeyValuePair<string, ServerParams> entry in ServerConfigManager.AutoConnectSorted)
			{
				new ServerWindow(mainWindow, entry.Value, entry.Key);
			}
			Application.Run(mainWindow);

			IdentManager.Shutdown();
		}
	}
}
