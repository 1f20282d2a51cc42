using System;

namespace Quicker
{
	internal static class Log
	{
		// Standard error, so that standard output holds a command's result alone.
		public static void Info(string message)
		{
			Console.Error.WriteLine(message);
		}
	}
}
