using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quicker.Tests
{
	// Drives as Google Drive for desktop and OneDrive leave them: registry values, and `G:\` in the working folder;
	// Explorer and Google Drive's program are the stand-ins in stubs/, which record their calls in stand-ins.log.
	public sealed class DriveTests : IDisposable
	{
		const string profileId = "p1";
		readonly string gdrive = Path.GetFullPath("G:\\");
		readonly string onedrive = Path.GetFullPath("OneDrive");
		readonly string shared = Path.Combine("G:\\", ".shortcut-targets-by-id", "f1", "Shared");
		readonly string log = Path.GetFullPath("stand-ins.log");
		readonly string path = Environment.GetEnvironmentVariable("PATH");
		readonly string programFiles = Environment.GetEnvironmentVariable("ProgramW6432");

		public DriveTests()
		{
			// Maps profile p1 to mount point G:\ in the JSON that getGdriveDrive reads; the
			// doubled escapes leave a single backslash in the JSON string.
			Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Google\DriveFS").SetValue("PerAccountPreferences",
				"{\"per_account_preferences\":[{\"key\":\"" + profileId + "\",\"value\":{\"mount_point_path\":\"G:\\\\\"}}]}");
			Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\OneDrive\Accounts\Personal").SetValue("UserFolder", onedrive);
			Directory.CreateDirectory(shared);
			File.WriteAllText(Path.Combine(shared, "notes"), "");
			Environment.SetEnvironmentVariable("PATH", FileDesk.Stubs + ":" + path);
			Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(FileDesk.Stubs, "Program Files"));
		}

		string Recorded()
		{
			for (var tries = 0; tries < 100 && !(File.Exists(log) && new FileInfo(log).Length > 0); tries++)
			{
				Thread.Sleep(100);
			}
			return File.ReadAllText(log).Trim();
		}

		public void Dispose()
		{
			// With false, a missing key is not an error, so cleanup works whatever the test left
			// behind.
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Google", false);
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\OneDrive", false);
			foreach (var folder in new[] { gdrive, onedrive })
			{
				if (Directory.Exists(folder)) Directory.Delete(folder, true);
			}
			File.Delete(log);
			Environment.SetEnvironmentVariable("PATH", path);
			Environment.SetEnvironmentVariable("ProgramW6432", programFiles);
		}

		[Fact]
		public void GdriveFoundThroughTheProfilesMountPoint()
		{
			var drive = HttpClientAction.getGdriveDrive(profileId);
			Assert.Equal(new[] { 'G' }, drive.driveLetters);
			Assert.Equal(GdriveDriveConfidence.match, drive.confidence);
		}

		[Fact]
		public void GdriveWithoutItsFolderIsABadMatch()
		{
			// With the mount folder gone, the registry entry alone gives no letters and a bad
			// match.
			Directory.Delete(gdrive, true);
			var drive = HttpClientAction.getGdriveDrive(profileId);
			Assert.Empty(drive.driveLetters);
			Assert.Equal(GdriveDriveConfidence.badMatch, drive.confidence);
		}

		[Fact]
		public void OnedriveIsTheAccountsUserFolder()
		{
			Assert.Equal(new[] { onedrive }, HttpClientAction.getOnedriveDrive(null).drivePaths);
		}

		[Fact]
		public void OpenGdriveFolderShowsItInExplorer()
		{
			HttpClientAction.openFolderGdrive("f1", "", profileId);
			Assert.Equal("explorer " + shared, Recorded());
		}

		[Fact]
		public void OpenGdriveFileWithoutExtensionSelectsItInExplorer()
		{
			HttpClientAction.openFolderGdrive("f1", "notes", profileId);
			Assert.Equal("explorer /select," + Path.Combine(shared, "notes"), Recorded());
		}

		[Fact]
		public void OpenGdriveUnknownFolderFails()
		{
			Assert.Equal("Folder not found", Assert.Throws<Exception>(() => HttpClientAction.openFolderGdrive("unknown", "", profileId)).Message);
		}

		[Fact]
		public void OpenOnedriveFileWithExtensionRunsItsProgram()
		{
			// A shell script stands for a document with an extension; it appends its own path to
			// the log, and chmod makes it runnable.
			var file = Path.Combine(Directory.CreateDirectory(Path.Combine(onedrive, "Docs")).FullName, "report.sh");
			File.WriteAllText(file, "#!/bin/sh\necho \"opened $0\" >> stand-ins.log\n");
			Process.Start("chmod", "+x " + file).WaitForExit();
			HttpClientAction.openFolderOneDrive("Docs", "report.sh", null);
			Assert.Equal("opened " + file, Recorded());
		}

		[Fact]
		public void StartGdriveRunsGoogleDriveFS()
		{
			Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Google\DriveFS\Share").SetValue("BasePath", gdrive);
			HttpClientAction.ExecuteGoogleDriveFS();
			Assert.Equal("GoogleDriveFS.exe started", Recorded());
		}
	}
}
