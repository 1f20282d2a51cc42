using Microsoft.VisualBasic;
using System;
using System.Diagnostics;
using System.Linq;

namespace Quicker
{
	internal static class WindowHelper
	{
		public static void StartProcessAndFocus(Process process)
		{
			// null when the shell handed the document to a program already running
			if (process == null)
			{
				return;
			}
			try
			{
				Interaction.AppActivate(process.Id);
			}
			catch (ArgumentException)
			{
				// the process has exited or has no window: nothing to focus
			}
		}

		public static void FocusMostRecentExplorerWindow()
		{
			StartProcessAndFocus(Process.GetProcessesByName("explorer").OrderByDescending(p => p.StartTime).FirstOrDefault());
		}
	}
}
