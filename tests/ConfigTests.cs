/*
 * Runs Config against the real current-user registry, AppData and temp folder, one test at a time.
 * Each test gets a fresh Config and its own scratch folder from the constructor. Registry values
 * go through SetRegistryValue, so Dispose can delete exactly those names, then the bundle folder
 * and the scratch folder, and dispose the logger. The release-location tests answer on a loopback
 * HttpListener that StartListener binds to a free port. ReplyOnce answers a single request, so
 * awaiting its task shows that Config did send a request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, AppData and the temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelnoTro.Sherlock.Tests {
	/// <summary>
	/// Config as the plug-in and the updater call it, on this user's registry and AppData: each test
	/// removes the registry values and the bundle it makes.
	/// </summary>
	public class ConfigTests : IDisposable {
		/// <summary>
		/// Expected whenever a configured release location is rejected, so it must equal the
		/// location Config falls back to.
		/// </summary>
		private const string DefaultReleaseLocation = "https://releases.example/sherlock/releases/BelnoTroSherlock2021/";

		private readonly Config config = new Config();
		/// <summary>
		/// A fresh name per test instance, so a folder left by one test can't satisfy another
		/// test's Directory.Exists checks.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "config-test-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Every name written through SetRegistryValue, duplicates included; Dispose deletes each
		/// one with throwOnMissingValue false, so a name listed twice doesn't fail on its second
		/// delete.
		/// </summary>
		private readonly List<string> registryValueNames = new List<string>();

		public ConfigTests() {
			Directory.CreateDirectory(folder);
		}

		public void Dispose() {
			// CreateSubKey opens the key or creates it, so cleanup works even when no test wrote
			// to it.
			using (var key = Registry.CurrentUser.CreateSubKey(config.SherlockHkcuYearSpecificRegistryKeyPath)) {
				registryValueNames.ForEach(name => key.DeleteValue(name, false));
			}
			// Only some tests make the bundle folder, so it is removed only when present, while
			// the scratch folder always exists because the constructor made it.
			if (Directory.Exists(config.SherlockBundleFolder)) {
				Directory.Delete(config.SherlockBundleFolder, true);
			}
			Directory.Delete(folder, true);
			config.Logger.Dispose();
		}

		private void SetRegistryValue(string name, string value) {
			using (var key = Registry.CurrentUser.CreateSubKey(config.SherlockHkcuYearSpecificRegistryKeyPath)) {
				key.SetValue(name, value);
			}
			// Recorded only after SetValue succeeded.
			registryValueNames.Add(name);
		}

		private static HttpListener StartListener(out string url) {
			// Port 0 lets the system pick a free port, and the probe is stopped so that
			// HttpListener can bind that same port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			// The URL handed to Config names loopback, while the listener's prefix below takes any
			// host.
			url = $"http://127.0.0.1:{port}/";
			probe.Stop();
			var listener = new HttpListener();
			// Any host, so that it also answers as the proxy.
			listener.Prefixes.Add($"http://*:{port}/");
			listener.Start();
			return listener;
		}

		/// <summary>
		/// Answers the next request with the status that its path gets.
		/// </summary>
		private static Task ReplyOnce(HttpListener listener, Func<string, int> statusOfPath) =>
			listener.GetContextAsync().ContinueWith(t => {
				// The status is chosen from the path so a test can tell which URL Config asked
				// for: with a handler that gives 200 only to paths ending in /beta/RELEASES, a
				// request for any other path gets 500.
				t.Result.Response.StatusCode = statusOfPath(t.Result.Request.Url.AbsolutePath);
				// Closing the response sends it; until then Config's request stays open.
				t.Result.Response.Close();
			});

		[Fact]
		public void ConstructionDerivesTheVersionAndMakesTheAppDataFolders() {
			Assert.Equal(18, config.NavisVersionNumber);
			Assert.Equal("v18", Path.GetFileName(config.SherlockPluginsFolder));
			Assert.True(Directory.Exists(config.SherlockYearSpecificAppDataFolder));
			Assert.True(Directory.Exists(config.SherlockCommonAppDataFolder));
		}

		[Fact]
		public void ReleaseLocationTakesAnExistingLocalFolderOnly() {
			// An existing local folder is expected back unchanged, and a path that doesn't exist
			// falls back to the default.
			SetRegistryValue(SherlockYearSpecificRegistryKeyNames.ReleaseUri, folder);
			Assert.Equal(folder, config.ReleaseLocation);

			SetRegistryValue(SherlockYearSpecificRegistryKeyNames.ReleaseUri, Path.Combine(folder, "missing"));
			Assert.Equal(DefaultReleaseLocation, config.ReleaseLocation);
		}

		[Fact]
		public async Task ReleaseLocationTakesTheTrackOfAUrlOnlyWhenItsReleasesAnswers() {
			using (var listener = StartListener(out var url)) {
				SetRegistryValue(SherlockYearSpecificRegistryKeyNames.ReleaseUri, url);
				SetRegistryValue(SherlockYearSpecificRegistryKeyNames.UpdateTrack, "Beta");

				// The Beta track is expected to appear as a lowercase /beta segment, and only url
				// + beta/RELEASES gets a 200 here.
				var reply = ReplyOnce(listener, path => path.EndsWith("/beta/RELEASES") ? 200 : 500);
				// Reading ReleaseLocation is what sends the request, so the reply is awaited only
				// after the read.
				Assert.EndsWith("/beta", config.ReleaseLocation);
				await reply;

				// A 404 for RELEASES is expected to make Config reject the URL and fall back to
				// the default.
				reply = ReplyOnce(listener, path => 404);
				Assert.Equal(DefaultReleaseLocation, config.ReleaseLocation);
				await reply;

				// Behind the system's proxy, a location this machine can't reach directly is checked through it.
				Environment.SetEnvironmentVariable("http_proxy", url);
				try {
					// The .invalid name never resolves, so the 200 can only come from routing the
					// request through http_proxy to the listener, which answers for any host.
					SetRegistryValue(SherlockYearSpecificRegistryKeyNames.ReleaseUri, "http://releases.invalid/");
					reply = ReplyOnce(listener, path => path.EndsWith("/beta/RELEASES") ? 200 : 500);
					Assert.StartsWith("http://releases.invalid/", config.ReleaseLocation);
					await reply;
				}
				finally {
					// Cleared in finally so that later tests aren't routed through the listener.
					Environment.SetEnvironmentVariable("http_proxy", null);
				}
			}
		}

		[Fact]
		public void InstallFolderAndVersionComeFromTheYearsRegistryKey() {
			// With no InstallFolder value set, the property is expected to be null.
			Assert.Null(config.SherlockInstallFolder);

			var installFolder = Path.Combine(folder, "app-1.0.0");
			SetRegistryValue(SherlockYearSpecificRegistryKeyNames.InstallFolder, installFolder);
			Assert.Equal(installFolder, config.SherlockInstallFolder);
			Directory.CreateDirectory(Path.Combine(folder, "vNext"));
			// A vNext folder beside the registered install folder is expected to take its place
			// once it exists, even though app-1.0.0 itself was never created.
			Assert.Equal(Path.Combine(folder, "vNext"), config.SherlockInstallFolder);

			SetRegistryValue(SherlockYearSpecificRegistryKeyNames.CurrentVersion, "1.2.3");
			Assert.Equal("1.2.3", config.SherlockRegistryVersion);
		}

		[Fact]
		public void RegisteringTwiceKeepsOneEntryAndDeregisteringRemovesOnlyThisYears() {
			// The test's build output holds the PackageContents.xml template, as the install folder does.
			SetRegistryValue(SherlockYearSpecificRegistryKeyNames.InstallFolder, AppDomain.CurrentDomain.BaseDirectory);
			// Registering is expected to write PackageContents.xml into this folder.
			Directory.CreateDirectory(config.SherlockBundleFolder);
			var bundleFile = Path.Combine(config.SherlockBundleFolder, "PackageContents.xml");
			const string thisYear = "/ApplicationPackage/Components[@Description='2021 parts']";
			const string otherYear = "/ApplicationPackage/Components[@Description='2022 parts']";

			config.RegisterWithPackageContents();
			// The second call shows that registration replaces this year's entry instead of adding
			// another, so only one ComponentEntry is left.
			config.RegisterWithPackageContents();

			var document = new XmlDocument();
			document.Load(bundleFile);
			var entries = document.SelectNodes(thisYear + "/ComponentEntry");
			Assert.Equal(1, entries.Count);
			Assert.Equal("./Contents/v18/BelnoTro.Sherlock.dll", ((XmlElement)entries[0]).GetAttribute("ModuleName"));

			// A Components group for another year is added by hand, so the test can show that
			// deregistering removes only this year's group.
			var other = document.CreateElement("Components");
			other.SetAttribute("Description", "2022 parts");
			document.DocumentElement.AppendChild(other);
			document.Save(bundleFile);
			config.DeregisterFromPackageContents();

			document.Load(bundleFile);
			Assert.Null(document.SelectSingleNode(thisYear));
			Assert.NotNull(document.SelectSingleNode(otherYear));
		}

		[Fact]
		public void CleanOldTempFoldersRemovesOnlyTheDesignatedOnes() {
			// The designation sits inside the name between a prefix and a suffix, and the test
			// still expects the folder to be removed.
			var designated = Path.Combine(config.SherlockTempFolderRoot, "old" + config.SherlockTempFolderDesignation + "-1");
			Directory.CreateDirectory(designated);

			config.CleanOldTempFolders();

			Assert.False(Directory.Exists(designated));
			// The scratch folder's name lacks the designation, so it must survive.
			Assert.True(Directory.Exists(folder));
		}

		[Fact]
		public void OldAppDataPluginFolderIsRemoved() {
			Directory.CreateDirectory(config.OldAppDataBasedPluginFolderPath);
			// A file inside means the folder can only go if the removal is recursive.
			File.WriteAllText(Path.Combine(config.OldAppDataBasedPluginFolderPath, "BelnoTro.Sherlock.dll"), "old");

			config.RemoveOldAppDataBasedPluginFolderIfExists();

			Assert.False(Directory.Exists(config.OldAppDataBasedPluginFolderPath));
		}

		[Fact]
		public void CopyOverwritesExistingFilesAndGoesOnPastAMissingOne() {
			var installFolder = Path.Combine(folder, "app-1.0.0");
			Directory.CreateDirectory(installFolder);
			File.WriteAllText(Path.Combine(installFolder, "BelnoTro.Sherlock.dll"), "new");
			// Serilog.dll is left out on purpose: the copy must go on past the missing file and
			// still copy Newtonsoft.Json.dll.
			File.WriteAllText(Path.Combine(installFolder, "Newtonsoft.Json.dll"), "new");
			SetRegistryValue(SherlockYearSpecificRegistryKeyNames.InstallFolder, installFolder);
			Directory.CreateDirectory(config.SherlockPluginsFolder);
			// An older file already in place has to be overwritten.
			File.WriteAllText(Path.Combine(config.SherlockPluginsFolder, "BelnoTro.Sherlock.dll"), "old");

			config.CopyFilesToNavisworksPluginFolder();

			Assert.Equal("new", File.ReadAllText(Path.Combine(config.SherlockPluginsFolder, "BelnoTro.Sherlock.dll")));
			Assert.False(File.Exists(Path.Combine(config.SherlockPluginsFolder, "Serilog.dll")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(config.SherlockPluginsFolder, "Newtonsoft.Json.dll")));
		}

		[Fact]
		public void RunningNavisworksLeavesOutARoamerOfAnotherVersion() {
			var roamer = Path.Combine(folder, "roamer");
			// A copy of /bin/sleep named roamer gives a process that GetProcessesByName finds
			// under that name but that runs another program, and Config is expected to leave it
			// out.
			File.Copy("/bin/sleep", roamer);
			using (var process = Process.Start(roamer, "30")) {
				try {
					Assert.NotEmpty(Process.GetProcessesByName("roamer"));
					Assert.Empty(config.GetRunningNavisworksProcesses());
				}
				finally {
					// Killed in finally so that a failed assert doesn't leave the 30-second
					// process running.
					process.Kill();
				}
			}
		}
	}
}
