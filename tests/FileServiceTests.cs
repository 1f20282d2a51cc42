/*
 * Runs HttpClientAction's login, status, upload and download against the FileDesk stub server.
 * FileDesk starts the server once for the test class, with one account and an empty temporary
 * files folder. It waits until the port accepts connections, and on disposal it kills the server
 * and deletes the folder. The tests share that server and the cookie and credentials files at
 * App's paths, so a test that needs a saved session or login first creates it.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Quicker.Tests
{
	// stubs/FileDesk, built by the README's test command, on the address in app.config.
	public sealed class FileDesk : IDisposable
	{
		/// <summary>
		/// Resolved four folders up from the test output folder, so it depends on where the build
		/// puts the test binaries.
		/// </summary>
		public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
		public readonly Uri Uri = new Uri(ConfigurationManager.AppSettings["serviceUri"]);
		public readonly string Files = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		readonly Process server;

		public FileDesk()
		{
			var dll = Path.Combine(Stubs, "FileDesk/bin/Debug/net10.0/FileDesk.dll");
			// Passes the service address, one account and the files folder as configuration;
			// UseShellExecute false runs dotnet directly.
			server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Uri.GetLeftPart(UriPartial.Authority)} --accounts ann@example.com:secret --files \"{Files}\" --Logging:LogLevel:Default Warning") { UseShellExecute = false });
			// Retries the connection 100 ms apart; after 200 failed retries, about 20 seconds, the
			// filter lets the next SocketException through and the fixture fails.
			for (var tries = 0; ; tries++)
			{
				try
				{
					new TcpClient(Uri.Host, Uri.Port).Dispose();
					return;
				}
				catch (SocketException) when (tries < 200)
				{
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{
			server.Kill();
			Directory.Delete(Files, true);
		}
	}

	public sealed class FileServiceTests : IClassFixture<FileDesk>
	{
		readonly FileDesk service;

		public FileServiceTests(FileDesk service)
		{
			this.service = service;
		}

		// the program's start-up step: the session cookies read back from the saved file
		static void LoadSavedCookies() => typeof(HttpClientAction).GetMethod("tryLoadCookies", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

		void LoadStaleSession()
		{
			// A session id the stub never issued, so requests carrying it are not signed in until
			// the program signs in again.
			File.WriteAllText(App.filePathCk, "[{\"Name\":\"session\",\"Value\":\"stale\",\"Path\":\"/\",\"Domain\":\"" + service.Uri.Host + "\"}]");
			LoadSavedCookies();
		}

		string Url(string name) => new Uri(service.Uri, "files/" + name).ToString();

		[Fact]
		public async Task LoginSavesTheSessionAndCredentialsOnlyWithTheRightPassword()
		{
			// Both files are removed first so the checks below see only what this test wrote.
			File.Delete(App.filePathCk);
			File.Delete(App.filePathUserP);
			Assert.False(await HttpClientAction.checkCredentials("ann@example.com", "wrong", true));
			Assert.False(File.Exists(App.filePathUserP));
			Assert.True(await HttpClientAction.checkCredentials("ann@example.com", "secret", true));
			Assert.True(File.Exists(App.filePathCk) && File.Exists(App.filePathUserP));
		}

		[Fact]
		public async Task SavedSessionIsSignedIn()
		{
			Assert.True(await HttpClientAction.checkCredentials("ann@example.com", "secret", true));
			LoadSavedCookies();
			Assert.True(await HttpClientAction.testAuthAsync());
		}

		[Fact]
		public async Task UploadedFileDownloadsWithTheSameBytesUnderANewNameEachTime()
		{
			Assert.True(await HttpClientAction.checkCredentials("ann@example.com", "secret"));
			// A fresh name keeps the server file and the downloaded copies apart from earlier
			// runs.
			var name = Guid.NewGuid().ToString("N");
			var source = Path.Combine(service.Files, "source.bin");
			File.WriteAllBytes(source, new byte[] { 0, 1, 2, 255 });
			Assert.True((await HttpClientAction.uploadWrapper(Url(name + ".bin"), source)).Item1);
			var first = await HttpClientAction.downloadWrapper(Url(name + ".bin"));
			var second = await HttpClientAction.downloadWrapper(Url(name + ".bin"));
			Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(first.Item2));
			// Downloads land in the temporary folder, and a name already taken there gets " (2)"
			// before its extension.
			Assert.Equal(Path.Combine(Path.GetTempPath(), name + " (2).bin"), second.Item2);
			File.Delete(first.Item2);
			File.Delete(second.Item2);
		}

		[Fact]
		public async Task WithoutASessionTheSavedLoginIsReplayed()
		{
			Assert.True(await HttpClientAction.checkCredentials("ann@example.com", "secret", true));
			// The saved session is replaced by a stale one before each call, so success shows the
			// saved login being replayed.
			LoadStaleSession();
			var source = Path.Combine(service.Files, "source.txt");
			File.WriteAllText(source, "replayed");
			Assert.True((await HttpClientAction.uploadWrapper(Url("replayed.txt"), source)).Item1);
			LoadStaleSession();
			var download = await HttpClientAction.downloadWrapper(Url("replayed.txt"));
			Assert.Equal("replayed", File.ReadAllText(download.Item2));
			File.Delete(download.Item2);
		}

		[Fact]
		public async Task MissingFileFails()
		{
			Assert.True(await HttpClientAction.checkCredentials("ann@example.com", "secret"));
			Assert.False((await HttpClientAction.downloadWrapper(Url("missing.txt"))).Item1);
		}
	}
}
