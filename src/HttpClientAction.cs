/*
 * Finds the local Google Drive and OneDrive folders and opens files in them, and uploads and
 * downloads files over HTTP using a login cookie. Google Drive is found through the registry and
 * by scanning fixed drives for a ".shortcut-targets-by-id" folder; OneDrive folders come from the
 * registry accounts. All HTTP calls share one static CookieContainer, which is loaded from disk
 * when the class is first used and saved after a login that is asked to persist. The upload and
 * download wrappers retry once after logging in again with saved credentials.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Forms;

namespace Quicker
{
	internal static class HttpClientAction
	{
		public static void ExecuteGoogleDriveFS()
		{
			Process.Start(Path.Combine(GetGoogleDriveFSPath() ?? "", "GoogleDriveFS.exe"));
		}

		/// <summary>
		/// Returns null when the Drive registry key has no BasePath or when neither Program Files
		/// folder holds "Google\Drive File Stream". Otherwise it returns the first subdirectory
		/// whose full path matches [\d.]+, since Regex.IsMatch tests the whole path and not just
		/// the folder name.
		/// </summary>
		public static string GetGoogleDriveFSPath()
		{
			var gdriveRoot = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Google\DriveFS\Share")?.GetValue("BasePath");
			if (gdriveRoot is null)
			{
				return null;
			}

			var programFilesx64 = Environment.ExpandEnvironmentVariables("%ProgramW6432%");
			var programFilesx86 = Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
			var gdriveBasePath = Path.Combine(programFilesx64, "Google", "Drive File Stream");
			if (!Directory.Exists(gdriveBasePath))
			{
				gdriveBasePath = Path.Combine(programFilesx86, "Google", "Drive File Stream");
			}

			if (!Directory.Exists(gdriveBasePath))
			{
				return null;
			}

			var versions = Directory.GetDirectories(gdriveBasePath);
			return versions.FirstOrDefault(d => Regex.IsMatch(d, @"[\d.]+"));
		}
		/// <summary>
		/// Confidence is match when the registry gives a letter and that drive has the shortcut
		/// folder. It is badMatch when the registry letter lacks that folder, or when there is no
		/// registry letter and no drive has it. It stays noMatch when only the drive scan finds the
		/// folder.
		/// </summary>
		public static GdriveDrive getGdriveDrive(string profileId)
		{
			var isRegistryMatch = false;
			// Does the {driveLetter}: path exist?
			var isDriveLetterMatch = false;
			//is there a drive*Drive mounted with the structure I found
			var isGdriveMatchBasedOnStructure = false;

			var regGdriveLetter = getGdriveLetterFromRegistry(profileId);

			if (isRegistryMatch = regGdriveLetter != null)
			{
				// initial estimate based on registry
				isDriveLetterMatch = Directory.Exists(Path.Combine($"{regGdriveLetter}:\\", ".shortcut-targets-by-id"));
			}

			// Only fixed drives that are ready are scanned, so a Drive mount that reports another
			// drive type is not found this way.
			var fixedDrives = DriveInfo.GetDrives()
				.Where(di => di.DriveType == DriveType.Fixed && di.IsReady);

			var drivesWithShortcutFolder = new List<DriveInfo>();
			foreach (var drive in fixedDrives)
			{
				if (Directory.Exists(Path.Combine(drive.RootDirectory.ToString(), ".shortcut-targets-by-id")))
				{
					drivesWithShortcutFolder.Add(drive);
				}
			}
			isGdriveMatchBasedOnStructure = drivesWithShortcutFolder.Count() >= 1;
			var confidence = GdriveDriveConfidence.noMatch;


			if (isRegistryMatch)
			{
				if (isDriveLetterMatch)
				{
					confidence = GdriveDriveConfidence.match; // success!
				}
				else
				{
					confidence = GdriveDriveConfidence.badMatch;
				}
			}
			else
			{
				if (!isGdriveMatchBasedOnStructure)
				{
					confidence = GdriveDriveConfidence.badMatch;
				}
			}
			// For example, registry letter 'G' with G:\.shortcut-targets-by-id present gives
			// ['G']. If that folder is missing on G, every scanned drive that has one is returned,
			// and the result may be empty.
			var drives = isRegistryMatch && isDriveLetterMatch
				? new char[] { (char)regGdriveLetter }
				: drivesWithShortcutFolder.Select(di => di.RootDirectory.ToString()[0]).ToArray();

			return new GdriveDrive { driveLetters = drives, confidence = confidence };
		}
		public static OnedriveDrive getOnedriveDrive(string profileId)
		{
			var folders = new List<string>();
			foreach (var accountName in Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\OneDrive\Accounts")?.GetSubKeyNames() ?? new string[] { })
			{
				var account = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\OneDrive\Accounts\" + accountName);
				if (account.GetValue("UserFolder") != null)
				{
					folders.Add(account.GetValue("UserFolder").ToString());
				}
			}
			var confidence = OnedriveConfidence.noMatch;
			return new OnedriveDrive { confidence = confidence, drivePaths = folders.ToArray() };
		}
		private static string getGoogleDriveShortcutFolder(char driveLetter)
		{
			return Path.Combine($"{driveLetter}:\\", ".shortcut-targets-by-id");
		}

		/// <summary>
		/// Returns null for a null profileId, a missing registry value (parsed as "{}"), or no
		/// preference entry whose key equals profileId. Otherwise it returns the first character of
		/// mount_point_path, such as 'G' from a path starting with "G:".
		/// </summary>
		private static char? getGdriveLetterFromRegistry(string profileId)
		{
			char? gdriveDriveLetter = null;
			if (profileId != null)
			{
				var jsonPerAccountPreferences = (string)(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Google\DriveFS")?.GetValue("PerAccountPreferences") ?? "{}");
				var gdrivePath = JObject.Parse(jsonPerAccountPreferences).SelectToken($"$.per_account_preferences[?(@.key == '{profileId}')]")?["value"]?["mount_point_path"].Value<string>();
				gdriveDriveLetter = gdrivePath?[0];
			}
			return gdriveDriveLetter;
		}

		/// <summary>
		/// Static field initializers run in textual order before the static constructor body, so
		/// serviceUri is set before tryLoadCookies uses its scheme. Relative paths such as
		/// "api/login" are resolved against it with the usual Uri rules.
		/// </summary>
		private static readonly Uri serviceUri = new Uri(ConfigurationManager.AppSettings["serviceUri"]);

		private static CookieContainer cookieContainer { get; set; } = new CookieContainer();

		static HttpClientAction()
		{
			tryLoadCookies();
		}

		/// <summary>
		/// On any read or parse failure the container is replaced with an empty one. The class
		/// never fails to initialise because of a damaged cookie file.
		/// </summary>
		static void tryLoadCookies()
		{
			try
			{
				if (File.Exists(App.filePathCk))
				{
					var cookies = JsonConvert.DeserializeObject<List<Cookie>>(File.ReadAllText(App.filePathCk, Encoding.UTF8));
					var loaded = new CookieContainer();
					foreach (var cookie in cookies ?? new List<Cookie>())
					{
						// added anew for the host that set it: read back, its Port is "" and it is never sent
						loaded.Add(new UriBuilder(serviceUri.Scheme, cookie.Domain).Uri, new Cookie(cookie.Name, cookie.Value, cookie.Path) { Expires = cookie.Expires });
					}
					cookieContainer = loaded;
				}
			}
			catch (Exception)
			{
				cookieContainer = new CookieContainer();
			}
		}

		/// <summary>
		/// Returns true only when the JSON "status" equals "success". HttpRequestException gives
		/// false, but other exceptions, such as unparsable JSON, propagate to the caller.
		/// </summary>
		internal static async Task<bool> testAuthAsync()
		{
			try
			{
				var handler = new HttpClientHandler { CookieContainer = cookieContainer };
				using (var hc = new HttpClient(handler))
				{
					Log.Info("check if have auth...");
					var json = await hc.GetStringAsync(new Uri(serviceUri, "api/is-authenticated"));

					dynamic result = JsonConvert.DeserializeObject(json);
					dynamic isAuthenticated = result.status == "success";
					Log.Info("auth result: " + isAuthenticated);
					return isAuthenticated;
				}
			}
			catch (HttpRequestException)
			{
				return false;
			}
		}

		/// <summary>
		/// Replays the credentials saved by checkCredentials with saving turned on. A successful
		/// login therefore rewrites both the credentials file and the cookie file.
		/// </summary>
		static async Task<bool> LoginSaved()
		{
			if (File.Exists(App.filePathUserP))
			{
				dynamic result = JsonConvert.DeserializeObject(File.ReadAllText(App.filePathUserP, Encoding.UTF8));
				var success = await HttpClientAction.checkCredentials(result, true);
				if (success)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A character class made of every invalid file-name character, escaped. GetNewFileName
		/// uses it to replace each such character with "_".
		/// </summary>
		static Regex InvalidFileNameChar = new Regex("[" + Regex.Escape(String.Concat(Path.GetInvalidFileNameChars())) + "]");

		/// <summary>
		/// Unlike GetNewFileName, this removes invalid characters instead of replacing them.
		/// </summary>
		static string GetFileName(string fileName)
		{
			var invalids = Path.GetInvalidFileNameChars();
			return new String(fileName.Where(n => !invalids.Contains(n)).ToArray());
		}

		/// <summary>
		/// Tries the upload once. If it fails and a saved login succeeds, it retries exactly once;
		/// otherwise it returns the first failure. Any exception becomes (false, exception text).
		/// </summary>
		public static async Task<(bool, string)> uploadWrapper(string url, string path)
		{
			try
			{
				var response = await HttpClientAction.fileUpload(url, path);

				if (response.Item1)
				{
					return response;
				}

				var loggedIn = await HttpClientAction.LoginSaved();

				if (loggedIn)
				{
					return await HttpClientAction.fileUpload(url, path);
				}

				return response;
			}
			catch (Exception e)
			{
				return (false, e.ToString());
			}
		}

		/// <summary>
		/// Takes the first drive letter that has .shortcut-targets-by-id\{folderId}. Inside it, the
		/// first subdirectory is used, or the id folder itself if it has none.
		/// </summary>
		internal static void openFolderGdrive(string folderId, string fileName, string profileId)
		{
			var drive = getGdriveDrive(profileId);
			if (drive.driveLetters.Length == 0) { throw new Exception("Drive not found"); }
			string folderPath = null;
			foreach (var driveLetter in drive.driveLetters)
			{

				// \.shortcut-targets-by-id\{folderId}\{folderName}
				var folderParentPath = Path.Combine(getGoogleDriveShortcutFolder(driveLetter), folderId);
				if (Directory.Exists(folderParentPath))
				{
					folderPath = Directory.GetDirectories(folderParentPath).FirstOrDefault() ?? folderParentPath;
					break;
				}

			}
			if(folderPath == null) { throw new Exception("Folder not found"); }
			var file = Path.Combine(folderPath, fileName);
			// A file that exists and has an extension is opened with its default app. One that
			// exists without an extension is selected in Explorer. An empty or missing name opens
			// just the folder.
			if (fileName.Length > 0 && File.Exists(file) && Path.HasExtension(fileName))
			{
				OpenFileWithDefaultApp(file);
				return;
			}
			else if (fileName.Length > 0 && File.Exists(file))
			{
				ShowFileInExplorer(folderPath, fileName);
				return;
			}
			else
			{
				ShowFileInExplorer(folderPath, "");
				return;
			}
		}

		internal static void openFolderOneDrive(string folderPath, string fileName, string profileId)
		{
			var drive = getOnedriveDrive(profileId);
			if (drive.drivePaths.Length == 0) { throw new Exception("Drive not found"); }
			string rootFolder = null;
			foreach (var drivePath in drive.drivePaths)
			{

				// Path.Combine returns folderPath unchanged when it is rooted, so an absolute path
				// is tested as-is for each account.
				var candidate = Path.Combine(drivePath, folderPath);
				if (Directory.Exists(candidate))
				{
					rootFolder = candidate;
					break;
				}

			}
			if (rootFolder == null) { throw new Exception("Folder not found"); }
			var file = Path.Combine(rootFolder, fileName);
			if (fileName.Length > 0 && File.Exists(file) && Path.HasExtension(fileName))
			{
				OpenFileWithDefaultApp(file);
				return;
			}
			else if (fileName.Length > 0 && File.Exists(file))
			{
				ShowFileInExplorer(rootFolder, fileName);
				return;
			}
			else
			{
				ShowFileInExplorer(rootFolder, "");
				return;
			}
		}

		public static async Task<(bool, string)> downloadWrapper(string url)
		{
			try
			{
				var response = await HttpClientAction.fileDownload(url);

				if (response.Item1)
				{
					return response;
				}

				var loggedIn = await HttpClientAction.LoginSaved();

				if (loggedIn)
				{
					return await HttpClientAction.fileDownload(url);
				}

				return response;
			}
			catch (Exception e)
			{
				return (false, e.ToString());
			}
		}

		/// <summary>
		/// Wraps the credentials in an anonymous object so they serialize as
		/// {"email":...,"password":...}.
		/// </summary>
		public static async Task<bool> checkCredentials(string email, string password, bool saveInSuccess = false)
		{
			return await checkCredentials(new { email, password }, saveInSuccess);
		}

		/// <summary>
		/// The HTTP status of the login response is not checked. The body is parsed and success
		/// means status == "success". On success with saveInSuccess, the credentials and the
		/// cookies the container returns for serviceUri are written for tryLoadCookies and
		/// LoginSaved.
		/// </summary>
		public static async Task<bool> checkCredentials(dynamic cred, bool saveInSuccess = false)
		{
			var json = JsonConvert.SerializeObject(cred);

			var handler = new HttpClientHandler { CookieContainer = cookieContainer };
			using (var hc = new HttpClient(handler))
			{
				var content = new StringContent(json, Encoding.UTF8, "application/json");
				var result = await hc.PostAsync(new Uri(serviceUri, "api/login"), content);
				var resultJson = await result.Content.ReadAsStringAsync();
				dynamic resultJsonObject = JsonConvert.DeserializeObject(resultJson);
				dynamic response = resultJsonObject.status == "success";

				if (response && saveInSuccess)
				{
					File.WriteAllText(App.filePathUserP, JsonConvert.SerializeObject(cred), Encoding.UTF8);

					//here save cookieContainer
					File.WriteAllText(App.filePathCk, JsonConvert.SerializeObject(cookieContainer.GetCookies(serviceUri).Cast<Cookie>().ToList()), Encoding.UTF8);
				}

				return response;
			}
		}

		/// <summary>
		/// Only status 200 counts as success; any other status returns (false, response body).
		/// </summary>
		static async Task<(bool, string)> fileDownload(string url)
		{
			var handler = new HttpClientHandler { CookieContainer = cookieContainer };
			using (var hc = new HttpClient(handler))
			{
				var httpResp = await hc.GetAsync(url);

				if (httpResp.StatusCode != HttpStatusCode.OK)
				{
					var resp = await httpResp.Content.ReadAsStringAsync();
					return (false, resp);
				}

				// FileNameStar, the decoded RFC 5987 form, is preferred over FileName. Surrounding
				// quotes are stripped before the name is made unique in the temp folder.
				var originalName = (httpResp.Content.Headers?.ContentDisposition?.FileNameStar ?? httpResp.Content.Headers?.ContentDisposition?.FileName ?? "non-name").Trim();
				var newFileName = GetNewFileName(Path.GetTempPath(), originalName.Trim('\"'));
				Log.Info("start download, original name: " + originalName);
				using (FileStream sw = File.OpenWrite(newFileName))
				using (var sr = await httpResp.Content.ReadAsStreamAsync())
				{
					await sr.CopyToAsync(sw);
				}
				Log.Info("download finish, file: " + newFileName);
				return (true, newFileName);
			}
		}
		/// <summary>
		/// For example, if "report.pdf" and "report (2).pdf" both exist, the loop stops at n = 3
		/// and returns "report (3).pdf".
		/// </summary>
		private static string GetNewFileName(string path, string originalName)
		{
			originalName = InvalidFileNameChar.Replace(originalName, "_");
			string filepath = Path.Combine(path, originalName);
			if (File.Exists(filepath))
			{
				// Braces in the name are doubled so string.Format keeps them literally. For
				// example, "a{1}.txt" becomes the template "a{{1}} ({0}).txt" and formats to "a{1}
				// (2).txt".
				string template = Path.Combine(path, Path.GetFileNameWithoutExtension(originalName)).Replace("{", "{{").Replace("}", "}}") + " ({0})" + Path.GetExtension(originalName).Replace("{", "{{").Replace("}", "}}");
				int n = 2;
				while (File.Exists(string.Format(template, n))) { n += 1; }

				filepath = string.Format(template, n);
			}
			return filepath;
		}
		static async Task<(bool, string)> fileUpload(string url, string path)
		{
			Log.Info("upload start, file: " + path + ", to url: " + url);
			var handler = new HttpClientHandler { CookieContainer = cookieContainer };
			using (var hc = new HttpClient(handler))
			{
				// FileShare.ReadWrite lets the file be read even while another program holds it
				// open for writing.
				var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				var content = new StreamContent(stream);
				// The part is sent as form-data with the fixed file name "b" and no field name.
				content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { FileName = "b" };

				var form = new MultipartFormDataContent();
				form.Add(content);
				var httpResp = await hc.PostAsync(url, form);

				if (httpResp.StatusCode != HttpStatusCode.OK)
				{
					var resp = await httpResp.Content.ReadAsStringAsync();
					return (false, resp);
				}

				var uploadResponse = await httpResp.Content.ReadAsStringAsync();
				Log.Info("upload success , with response: " + uploadResponse);
				return (true, uploadResponse);
			}
		}
		public static void OpenFileWithDefaultApp(string filePath)
		{
			// UseShellExecute makes Windows open the file with the app associated with its type.
			var process = Process.Start(new ProcessStartInfo(filePath)
			{
				UseShellExecute = true
			});
			WindowHelper.StartProcessAndFocus(process);
		}
		/// <summary>
		/// With a file name, "/select," opens the folder with that file highlighted; otherwise the
		/// folder itself is opened. The quotes keep paths with spaces as one argument.
		/// </summary>
		public static void ShowFileInExplorer(string folderPath, string fileName)
		{
			string cmdArgs = null;

			if (fileName != null && fileName.Length > 0)
			{
				var filePath = Path.Combine(folderPath, fileName);
				cmdArgs = "/select,\"" + filePath + "\"";
			}
			else
			{
				cmdArgs = "\"" + folderPath + "\"" ;
			}
			Process.Start(new ProcessStartInfo("explorer", cmdArgs));
			WindowHelper.FocusMostRecentExplorerWindow();
		}
	}

}
