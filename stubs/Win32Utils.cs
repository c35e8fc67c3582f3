// Stand-in for the maker's Windows-only Win32Utils library: only the two calls monochrome makes, done with plain .NET.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Win32Utils
{
	public static class Forms
	{
		// On Windows this applied the Explorer visual style to the list view; nothing to do elsewhere.
		public static void SetExplorerTheme(Control control)
		{
		}
	}

	public static class Shell
	{
		// Opens the platform's file browser on the folder that holds the file.
		public static void OpenContainingFolder(string path)
		{
			string fullPath = Path.GetFullPath(path);
			ProcessStartInfo info;
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				info = new ProcessStartInfo("explorer.exe", "/select,\"" + fullPath + "\"");
			}
			else
			{
				info = new ProcessStartInfo("xdg-open", "\"" + Path.GetDirectoryName(fullPath) + "\"");
			}
			info.UseShellExecute = false;
			using (Process.Start(info))
			{
			}
		}
	}
}
