/*
 * Runs one command from the command line. The first argument picks a HttpClientAction call,
 * guarded by its argument count, and a Print overload chosen by the result's type writes the
 * result to standard output. Usage text and exception messages go to standard error. The exit code
 * is 0 on success, 1 on a false result or an exception, and 2 on an unknown command or a wrong
 * count.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Quicker
{
	internal static class App
	{
		/// <summary>
		/// CreateDirectory makes the folder the first time the class is used and returns the folder
		/// as it is if it already exists.
		/// </summary>
		static readonly string folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quicker")).FullName;
		internal static readonly string filePathCk = Path.Combine(folder, "cookies.json");
		internal static readonly string filePathUserP = Path.Combine(folder, "credentials.json");

		const string usage = @"usage: Quicker.exe <command>
  login <email> <password>
  status
  download <url>
  upload <url> <file>
  gdrive [profileId]
  onedrive
  open-gdrive <folderId> [fileName] [profileId]
  open-onedrive <folderPath> [fileName]
  start-gdrive";

		static async Task<int> Main(string[] args)
		{
			try
			{
				// No arguments give an empty command, which matches no case and ends in the usage
				// text.
				switch (args.Length > 0 ? args[0] : "")
				{
					case "login" when args.Length == 3:
						return Print(await HttpClientAction.checkCredentials(args[1], args[2], true));
					case "status" when args.Length == 1:
						return Print(await HttpClientAction.testAuthAsync());
					case "download" when args.Length == 2:
						return Print(await HttpClientAction.downloadWrapper(args[1]));
					case "upload" when args.Length == 3:
						return Print(await HttpClientAction.uploadWrapper(args[1], args[2]));
					case "gdrive" when args.Length <= 2:
						return Print(HttpClientAction.getGdriveDrive(Arg(args, 1)));
					case "onedrive" when args.Length == 1:
						return Print(HttpClientAction.getOnedriveDrive(null));
					case "open-gdrive" when args.Length >= 2 && args.Length <= 4:
						// A missing file name becomes empty, which opens the folder itself rather
						// than a file in it.
						HttpClientAction.openFolderGdrive(args[1], Arg(args, 2) ?? "", Arg(args, 3));
						return 0;
					case "open-onedrive" when args.Length == 2 || args.Length == 3:
						HttpClientAction.openFolderOneDrive(args[1], Arg(args, 2) ?? "", null);
						return 0;
					case "start-gdrive" when args.Length == 1:
						HttpClientAction.ExecuteGoogleDriveFS();
						return 0;
				}
				Console.Error.WriteLine(usage);
				return 2;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}

		static string Arg(string[] args, int index) => index < args.Length ? args[index] : null;

		static int Print(bool result)
		{
			Console.WriteLine(result);
			return result ? 0 : 1;
		}

		static int Print((bool, string) result)
		{
			Console.WriteLine(result.Item2);
			return result.Item1 ? 0 : 1;
		}

		static int Print(object drive)
		{
			// Enums are written by name, so a confidence reads "match" rather than 1.
			Console.WriteLine(JsonConvert.SerializeObject(drive, new StringEnumConverter()));
			return 0;
		}
	}
}
