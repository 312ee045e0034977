/*
 * Builds the settings that the plugin's installer and updater share. It reads the product name and
 * version from the running assembly, takes the host year from the end of the product name and maps
 * it to a version number, sets up a Serilog logger with a rolling file sink and a CloudWatch sink,
 * and derives the registry, app-data, bundle, plugin and temp paths. Every path after the logger
 * depends on that year. Registry-backed properties are re-read on each access. The methods use
 * these paths to copy plugin files, edit PackageContents.xml, clean temp folders and find running
 * host processes, logging most failures instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Collections.Generic;
using Amazon;
using Amazon.CloudWatchLogs;
using Serilog.Sinks.AwsCloudWatch;
using System.Globalization;
using Serilog.Configuration;
using Serilog.Formatting.Json;
using System.Net;
using Version = System.Version;
using Amazon.Util;
using System.Xml;

namespace BelnoTro.Sherlock {
	public class Config {
		/// <summary>
		/// Matches the Description attribute of this year's Components element in
		/// PackageContents.xml; for NavisYear "2020" it is "2020 parts", so each year keeps its own
		/// entry.
		/// </summary>
		private string PackageContentsNodeDescription => $"{NavisYear} parts";

		public Config() {
			var thisAssembly = Assembly.GetExecutingAssembly();
			SherlockProductName = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(thisAssembly,
				typeof(AssemblyProductAttribute), false)).Product;
			SherlockAssemblyVersion = thisAssembly.GetName().Version.ToString();

			// The year is the last four characters of the product name, so a name ending in "2020"
			// gives "2020"; a name shorter than four characters throws here.
			NavisYear = SherlockProductName.Substring(SherlockProductName.Length - 4, 4);

			var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); //appdata
			SherlockYearSpecificAppDataFolder = System.IO.Path.Combine(appDataPath, @"BelnoTro\Sherlock" + NavisYear);

			// The Information minimum level applies to every sink, so the Debug calls elsewhere in
			// this class are dropped even though the file sink itself accepts Verbose.
			var loggerConfig = new LoggerConfiguration()
				.MinimumLevel.Information();

			loggerConfig.Enrich.WithProperty("SherlockVersion", SherlockAssemblyVersion);
			loggerConfig.Enrich.WithProperty("NavisworksYear", NavisYear);
			loggerConfig.Enrich.WithProperty("OsVersion", Environment.OSVersion);
			loggerConfig.Enrich.WithProperty("MachineName", Environment.MachineName);
			loggerConfig.Enrich.WithProperty("MachineUser", Environment.UserName);
			loggerConfig.Enrich.FromLogContext();

			// Sink setup can throw, so the exception is held until the logger exists; it is then
			// written through whatever sinks were added before the failure.
			Exception logException = null;

			try {

				// Writes through a background queue to one file per day in the year-specific
				// app-data folder. Each file is capped at 1073741824 bytes (1 GiB) and 31 files
				// are kept. The shared flag is set so several processes can write the same file.
				loggerConfig.WriteTo.Async(
					a => a.RollingFile(System.IO.Path.Combine(SherlockYearSpecificAppDataFolder, "log-{Date}.txt"),
						LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
						null, 1073741824L, 31, null, false, true, null)
					);

				const string logGroupName = "/sherlock/ga/logs";
				loggerConfig.Enrich.WithProperty("Environment", "ga");

				// Sends JSON batches of up to 100 events every 10 seconds, queues at most 10000
				// events, creates the log group when it is missing and retries 5 times.
				var cwConfig = new CloudWatchSinkOptions {
					LogGroupName = logGroupName,
					TextFormatter = new JsonFormatter(),
					MinimumLogEventLevel = LogEventLevel.Information,
					BatchSizeLimit = 100,
					QueueSizeLimit = 10000,
					Period = TimeSpan.FromSeconds(10),
					CreateLogGroup = true,
					LogStreamNameProvider = new DefaultLogStreamProvider(),
					RetryAttempts = 5
				};


				var awsKey = "YOUR_AWS_ACCESS_KEY_ID";
				var awsSecret = "YOUR_AWS_SECRET_ACCESS_KEY";

				var client = new AmazonCloudWatchLogsClient(awsKey, awsSecret, RegionEndpoint.USEast2);

				loggerConfig.WriteTo.AmazonCloudWatch(cwConfig, client);
			}
			catch (Exception ex) {
				logException = ex;
			}

			Logger = loggerConfig
				.CreateLogger();

			if (logException != null) {
				Logger.Error(logException, "Failed to create a logger sink");
			}


			// An unknown year makes the constructor fail: the fatal entry is written, the logger
			// is disposed to flush it, and the exception leaves the caller with no Config.
			NavisVersionNumberString = GetNavisVersionFromYear(NavisYear);

			if (string.IsNullOrWhiteSpace(NavisVersionNumberString)) {
				Logger.Fatal("Unknown Navisworks version number");
				Logger.Dispose();
				throw new ArgumentException("Unknown Navisworks version number");
			}

			// The en-US culture keeps the "." in a value like "16.0" a decimal point whatever the
			// machine's culture. Flooring then gives 16, which names the plugin subfolder "v16"
			// and fills SeriesMin and SeriesMax.
			var enUsCulture = CultureInfo.CreateSpecificCulture("en-US");
			if (!double.TryParse(NavisVersionNumberString, NumberStyles.Number, enUsCulture,
				out var navisVersionAsDouble)) {
				throw new ArgumentException("Failed to parse Navis version number: " + NavisVersionNumberString);
			}
			NavisVersionNumber = Convert.ToInt16(Math.Floor(navisVersionAsDouble), enUsCulture);

			NavisPluginsFolder = System.IO.Path.Combine(appDataPath, @"Autodesk\ApplicationPlugins");

			// Path.Combine joins the parts with backslashes, giving a registry subkey path such as
			// SOFTWARE\...\16.0\Location.
			var x64RegPath = System.IO.Path.Combine("SOFTWARE", "Autodesk\\Navisworks Manage x64", NavisVersionNumberString, "Location");
			var nonX64RegPath = System.IO.Path.Combine("SOFTWARE", "Autodesk\\Navisworks Manage", NavisVersionNumberString, "Location");

			// The 64-bit key is tried first, and the other only when the first has no string Path
			// value; with neither, NavisInstallFolder is an empty string, not null.
			using (var key = Registry.LocalMachine.OpenSubKey(x64RegPath)) {
				var pathValue = key?.GetValue("Path") as string;
				if (pathValue == null) {
					using (var regKey = Registry.LocalMachine.OpenSubKey(nonX64RegPath)) {
						pathValue = regKey?.GetValue("Path") as string;
					}
				}
				NavisInstallFolder = pathValue ?? string.Empty;
			}

			SherlockCommonAppDataFolder = System.IO.Path.Combine(appDataPath, @"BelnoTro\Sherlock");
			SherlockBundleFolder = System.IO.Path.Combine(NavisPluginsFolder, "BelnoTro.Sherlock.bundle");
			// Legacy per-year plugin folder, which RemoveOldAppDataBasedPluginFolderIfExists
			// deletes.
			OldAppDataBasedPluginFolderPath = Path.Combine(appDataPath, @"Autodesk Navisworks Manage " + NavisYear, "Plugins", "BelnoTro.Sherlock");

			SherlockBundleContentsFolder = System.IO.Path.Combine(SherlockBundleFolder, "Contents");

			SherlockPluginsFolder =
				System.IO.Path.Combine(SherlockBundleContentsFolder, $"v{NavisVersionNumber}");


			// CleanOldTempFolders deletes any temp subfolder whose name contains this designation,
			// so it is year-specific.
			SherlockTempFolderDesignation = "BelnoTroSherlock" + NavisYear;
			SherlockTempFolderRoot = Path.GetTempPath();

			SherlockHkcuCommonRegistryKeyPath = System.IO.Path.Combine("SOFTWARE", "BelnoTro", "Sherlock");
			SherlockHkcuYearSpecificRegistryKeyPath =
				System.IO.Path.Combine("SOFTWARE", "BelnoTro", "Sherlock" + NavisYear);

			// Creates both app-data folders; CreateDirectory does nothing when a folder already
			// exists.
			Directory.CreateDirectory(SherlockCommonAppDataFolder);
			Directory.CreateDirectory(SherlockYearSpecificAppDataFolder);

		}

		public Logger Logger { get; }


		public string NavisYear { get; }

		public int NavisVersionNumber { get; }

		public string NavisVersionNumberString { get; }

		public string SherlockHkcuCommonRegistryKeyPath { get; }

		public string SherlockHkcuYearSpecificRegistryKeyPath { get; }

		public string SherlockCommonAppDataFolder { get; }

		public string SherlockYearSpecificAppDataFolder { get; }

		public string NavisPluginsFolder { get; }

		public string NavisInstallFolder { get; }

		public string SherlockBundleFolder { get; }

		public string OldAppDataBasedPluginFolderPath { get; }

		public string SherlockBundleContentsFolder { get; }

		public string SherlockPluginsFolder { get; }

		public string SherlockTempFolderDesignation { get; }

		public string SherlockTempFolderRoot { get; }

		public string SherlockProductName { get; }
		public string SherlockAssemblyVersion { get; }

		/// <summary>
		/// Re-read from HKCU on every access. Returns null when the InstallFolder value is missing
		/// or blank, so callers that combine it into a path fail at that point.
		/// </summary>
		public string SherlockInstallFolder {
			get {
				var installFolderPath = string.Empty;
				using (var key = Registry.CurrentUser.OpenSubKey(SherlockHkcuYearSpecificRegistryKeyPath)) {
					installFolderPath = key?.GetValue("InstallFolder") as string ?? string.Empty;
				}
				if (string.IsNullOrWhiteSpace(installFolderPath)) {
					Logger.Debug(@"Could not get registry value of {Key} located at {KeyPath}", SherlockHkcuYearSpecificRegistryKeyPath, "InstallFolder");
					return null;
				}
				// A vNext folder beside the install folder wins: "C:\Apps\X\app-1.2" gives
				// "C:\Apps\X\vNext" when that folder exists, else the registry value is kept.
				var vnextFolder =  Path.GetFullPath(Path.Combine(installFolderPath, @"..\vNext")) ?? string.Empty;
				if (Directory.Exists(vnextFolder)) {
					installFolderPath = vnextFolder;
				}
				return installFolderPath;
			}
		}

		/// <summary>
		/// Empty string, not null, when the key or its CurrentVersion value is missing.
		/// </summary>
		public string SherlockRegistryVersion {
			get {
				using (var key = Registry.CurrentUser.OpenSubKey(SherlockHkcuYearSpecificRegistryKeyPath)) {
					return key?.GetValue("CurrentVersion") as string ?? string.Empty;
				}
			}
		}

		/// <summary>
		/// Works out the update feed again on every read. An existing local folder URI is returned
		/// as it is. Otherwise the registry URL, or the per-year default when that is blank, gets
		/// the update track appended. The result is kept only if its RELEASES file answers 200.
		/// </summary>
		public string ReleaseLocation {
			get {
				string url;
				string updateTrack;

				using (var key = Registry.CurrentUser.OpenSubKey(SherlockHkcuYearSpecificRegistryKeyPath)) {
					url = key?.GetValue("ReleaseLocation") as string;
					updateTrack = key?.GetValue("UpdateTrack") as string;
				}

				Uri locationUri;
				// A string that isn't an absolute URI skips this branch and carries on as a web
				// URL. A file URI to a missing folder is cleared, so the default is used.
				if (Uri.TryCreate(url, UriKind.Absolute, out locationUri)) {
					if (locationUri.IsFile) {
						if (Directory.Exists(locationUri.LocalPath)) {
							Logger.Information(@"Release URI is pointing to a local folder {uri}", url);
							return url;
						}
						Logger.Information(@"Release URI is pointing to a non-existent local folder {uri}", url);
						url = string.Empty;
					}
				}

				var fallbackUrl = @"https://releases.example/sherlock/releases/BelnoTroSherlock" + NavisYear + @"/";

				if (string.IsNullOrWhiteSpace(url)
				) {
					url = fallbackUrl;
					Logger.Information(@"Falling back to default release URI {uri}", url);
				}

			var builder = new UriBuilder(url);
			// Any track other than "Stable" becomes a lower-case subfolder: ".../X2020/" with
			// track "Beta" becomes ".../X2020/beta".
			if (!string.IsNullOrWhiteSpace(updateTrack) && updateTrack != "Stable") {
				builder.Path = builder.Path.TrimEnd('/') + @"/" + updateTrack.ToLower();
			}

				var releaseUri = builder.Uri;
				if (CheckForReleasesFile(releaseUri)) {
					Logger.Information(@"Validated update track URI {uri}", releaseUri.AbsoluteUri);
					return releaseUri.AbsoluteUri;
				}

				// Any failed check, even one for a custom registry URL, falls back to the default,
				// which is returned without being checked.
				Logger.Information(@"Falling back to stable URI {uri}", fallbackUrl);
				return fallbackUrl;
			}
		}

		/// <summary>
		/// Does nothing when two or more host processes of this version are running. With one or
		/// none, it deletes every temp subfolder whose name contains SherlockTempFolderDesignation.
		/// </summary>
		public void CleanOldTempFolders() {
			if (GetRunningNavisworksProcesses().Count > 1) {
				return;
			}

			var di = new DirectoryInfo(SherlockTempFolderRoot);

			foreach (var directory in di.GetDirectories()) {
				// Contains, not equality, so names with text before or after the designation match
				// too.
				if (directory.Name.Contains(SherlockTempFolderDesignation)) {
					try {
						Directory.Delete(directory.FullName, true);
						Logger.Information(@"Deleted directory {Directory}", directory.FullName);
					}
					catch (Exception ex) {
						// Debug is below the logger's Information minimum, so a folder that can't
						// be deleted is skipped without a log entry.
						Logger.Debug(ex, "Failed to delete directory {Directory}", directory.FullName);
					}

				}
			}
		}

		public void RemoveOldAppDataBasedPluginFolderIfExists() {
			try {
				if (Directory.Exists(OldAppDataBasedPluginFolderPath)) {
					Directory.Delete(OldAppDataBasedPluginFolderPath, true);
				}
			}
			catch (Exception ex) {
				Logger.Error(ex, "Failed to delete old appdata based plugin folder");
			}
			
		}

		private string PathToBundlePackageContents => System.IO.Path.Combine(SherlockBundleFolder, @"PackageContents.xml");

		/// <summary>
		/// Removes only the first Components element under the root whose Description matches this
		/// year, leaving other years' entries. A missing file or entry is a no-op, and
		/// PreserveWhitespace keeps the file's layout on save.
		/// </summary>
		public void DeregisterFromPackageContents()
		{
			if (!File.Exists(PathToBundlePackageContents)) {
				return;
			}

			try {
				var xmlDoc = new XmlDocument { PreserveWhitespace = true };
				xmlDoc.Load(PathToBundlePackageContents);

				var node = xmlDoc.DocumentElement.SelectSingleNode(
					"/ApplicationPackage/Components[@Description='" + PackageContentsNodeDescription + "']");

				if (node == null) {
					return;
				}

				xmlDoc.DocumentElement.RemoveChild(node);
				xmlDoc.Save(PathToBundlePackageContents);

			}
			catch (Exception ex) {
				
				Logger.Error(ex, "Failed to remove entry from PackageContents");
			}
		}

		/// <summary>
		/// Loads the bundle's PackageContents.xml, or the copy in the install folder when the
		/// bundle file is not found. It then replaces or adds this year's entry and saves to the
		/// bundle path. For NavisVersionNumber 17 the entry gets SeriesMin and SeriesMax "Nw17" and
		/// ModuleName "./Contents/v17/BelnoTro.Sherlock.dll".
		/// </summary>
		public void RegisterWithPackageContents() {
			try {
				var xmlDoc = new XmlDocument { PreserveWhitespace = true };
				try {
					xmlDoc.Load(PathToBundlePackageContents);
				}
				catch (FileNotFoundException) {
					xmlDoc.Load(Path.Combine(SherlockInstallFolder, "PackageContents.xml"));
				}

				const string modulePattern = "./Contents/v{0}/BelnoTro.Sherlock.dll";
				var moduleName = string.Format(modulePattern, NavisVersionNumber);

				const string navisInnerXmlPattern = @"
  <RuntimeRequirements OS=""Win64"" Platform=""NAVMAN"" SeriesMin=""Nw{0}"" SeriesMax=""Nw{1}"" />
" + @"  <ComponentEntry AppType=""ManagedPlugin"" ModuleName=""{2}"" />
";

				var sherlockInnerXml = string.Format(navisInnerXmlPattern,
					NavisVersionNumber, NavisVersionNumber, moduleName);


				var node = xmlDoc.DocumentElement.SelectSingleNode(
					"/ApplicationPackage/Components[@Description='" + PackageContentsNodeDescription + "']");
				// With no entry for this year, a new Components element is appended under
				// ApplicationPackage; otherwise its contents are overwritten, so repeated calls
				// leave one entry.
				if (node == null) {
					var appPackageNode = xmlDoc.DocumentElement.SelectSingleNode("/ApplicationPackage");
					var createdNode = xmlDoc.CreateElement(string.Empty, "Components", string.Empty);
					createdNode.SetAttribute("Description", PackageContentsNodeDescription ?? "");
					createdNode.InnerXml = sherlockInnerXml;
					appPackageNode.AppendChild(createdNode);
				}
				else {
					node.InnerXml = sherlockInnerXml;
				}
				// Only XmlException is handled here; other save failures, such as I/O errors,
				// reach the outer catch.
				try {
					xmlDoc.Save(PathToBundlePackageContents);
				}
				catch (System.Xml.XmlException ex) {
					Logger.Error(ex, "Failed to write PackageContents.xml");
				}
			}
			catch (Exception ex) {
				Logger.Error(ex, @"Failed for some reason.");
			}
		}

		/// <summary>
		/// Copies the plugin assembly and its logging, AWS and JSON dependencies from the install
		/// folder into v{NavisVersionNumber}, overwriting existing copies. Each file is tried on
		/// its own, so one failure is logged and the rest still copy. SherlockInstallFolder is
		/// re-read from the registry for each file.
		/// </summary>
		public void CopyFilesToNavisworksPluginFolder() {
			try {
				Directory.CreateDirectory(SherlockPluginsFolder);
			}
			catch (Exception ex) {
				Logger.Error(ex, @"Failed to create Sherlock plugin folder at {Directory}", SherlockPluginsFolder);
			}

			var fileNames = new[] {
				@"BelnoTro.Sherlock.dll",
				@"Serilog.dll",
				@"Serilog.Sinks.Async.dll",
				@"Serilog.Sinks.File.dll",
				@"Serilog.Sinks.PeriodicBatching.dll",
				@"Serilog.Sinks.RollingFile.dll",
				@"AWSSDK.Core.dll",
				@"AWSSDK.CloudWatchLogs.dll",
				@"Serilog.Sinks.AwsCloudWatch.dll",
				@"Newtonsoft.Json.dll"
			};

			foreach (var fileName in fileNames) {
				try {
					System.IO.File.Copy(System.IO.Path.Combine(SherlockInstallFolder, fileName), System.IO.Path.Combine(SherlockPluginsFolder, fileName), true);
				}
				catch (Exception ex) {
					Logger.Error(ex, @"Failed to copy {FileName} from {Directory} to Sherlock plugin folder", fileName, SherlockInstallFolder);
				}

			}
			
		}

		/// <summary>
		/// Returns the processes named "roamer" whose main module's file major version equals
		/// NavisVersionNumber, such as 17 for a 17.x executable. The caller owns the returned
		/// Process objects and must dispose them; non-matching ones are disposed here.
		/// </summary>
		public List<Process> GetRunningNavisworksProcesses() {
			Process[] processCollection = Process.GetProcessesByName("roamer");
			var listProcesses = new List<Process>();

			for (int i = 0; i < processCollection.Length; i++) {
				try {
					if (processCollection[i].MainModule.FileVersionInfo.FileMajorPart == NavisVersionNumber) {
						listProcesses.Add(processCollection[i]);
						continue;
					}
				}
				catch (Exception) {
					// A process whose main module can't be read, another user's or one that has
					// exited, is left out.
				}
				processCollection[i].Dispose();
			}

			return listProcesses;
		}

		/// <summary>
		/// Appends /RELEASES to the path and sends the request through the system proxy with the
		/// user's default credentials. Returns true only on HTTP 200; error statuses make
		/// GetResponse throw, which is logged and gives false.
		/// </summary>
		private bool CheckForReleasesFile(Uri uriToCheck) {
			var builder = new UriBuilder(uriToCheck);
			builder.Path = builder.Path.TrimEnd('/') + "/RELEASES";
			var request = (HttpWebRequest)WebRequest.Create(builder.Uri);
			var proxy = WebRequest.GetSystemWebProxy();
			proxy.Credentials = CredentialCache.DefaultCredentials;

			request.Proxy = proxy;

			try {
				using (var response = (HttpWebResponse)request.GetResponse()) {
					return response.StatusCode == HttpStatusCode.OK;
				}
			}
			catch (Exception ex) {
				Logger.Error(ex, "Failed to get response from update server at URI {uri}", request.RequestUri);
			}

			return false;
		}

		/// <summary>
		/// Maps a four-digit year to its version string, so "2020" gives "17.0". Any other year
		/// gives an empty string, which the constructor treats as fatal.
		/// </summary>
		private string GetNavisVersionFromYear(string year) {
			switch (year) {
				case "2015":
					return "12.0";
				case "2016":
					return "13.0";
				case "2017":
					return "14.0";
				case "2018":
					return "15.0";
				case "2019":
					return "16.0";
				case "2020":
					return "17.0";
				case "2021":
					return "18.0";
				case "2022":
					return "19.0";
				case "2023":
					return "20.0";
			}
			return string.Empty;
		}
	}

	/// <summary>
	/// Value names under the common HKCU key at SherlockHkcuCommonRegistryKeyPath.
	/// </summary>
	public static class SherlockCommonRegistryKeyNames
	{
		public const string UserId = "UserId";
		public const string LicenseReturnDate = "LicenseReturnDate";
		public const string LicenseType = "LicenseType";
	}


	/// <summary>
	/// Value names under the year-specific HKCU key. Config reads these values through its own
	/// string literals, so changing a constant here does not change what Config reads.
	/// </summary>
	public static class SherlockYearSpecificRegistryKeyNames
	{
		public const string AcceptedLicense = "AcceptedLicense";
		public const string UpdateTrack = "UpdateTrack";
		public const string CurrentVersion = "CurrentVersion";
		public const string ReleaseUri = "ReleaseLocation";
		public const string InstallFolder = "InstallFolder";
		public const string RootAppFolder = "RootAppFolder";
		public const string ShowUpdateBanner = "ShowUpdateBanner";	
	}
}
