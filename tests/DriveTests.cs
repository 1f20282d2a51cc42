using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quicker.Tests
{
	// Drives as Google Drive for desktop and OneDrive leave them: registry values, and `G:\` in the working folder.
	public sealed class DriveTests : IDisposable
	{
		const string profileId = "p1";
		readonly string gdrive = Path.GetFullPath("G:\\");
		readonly string onedrive = Path.GetFullPath("OneDrive");

		public DriveTests()
		{
			Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Google\DriveFS").SetValue("PerAccountPreferences",
				"{\"per_account_preferences\":[{\"key\":\"" + profileId + "\",\"value\":{\"mount_point_path\":\"G:\\\\\"}}]}");
			Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\OneDrive\Accounts\Personal").SetValue("UserFolder", onedrive);
			Directory.CreateDirectory(Path.Combine(gdrive, ".shortcut-targets-by-id"));
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Google", false);
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\OneDrive", false);
			foreach (var folder in new[] { gdrive, onedrive })
			{
				if (Directory.Exists(folder)) Directory.Delete(folder, true);
			}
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
	}
}
