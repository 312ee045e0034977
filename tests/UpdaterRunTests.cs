/*
 * Runs the built updater under mono as a separate process, against a root, home and release folder
 * kept in a throwaway test folder, then checks what it left on disk and in its log. The
 * constructor copies the test build output into root/app-1.0.0, so UpdateManager takes root as the
 * app root. It also writes the Mono registry key that points ReleaseLocation at the release folder
 * and InstallFolder at app-1.0.0. Publish places one package and its RELEASES line, and RunUpdater
 * returns the text of the updater's log files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace BelnoTro.Sherlock.Tests {
	/// <summary>
	/// The built updater, started as the README starts it from a copy in root/app-1.0.0, with HOME
	/// (and so the registry and AppData) and the temp folder in a folder of the test's own.
	/// </summary>
	public class UpdaterRunTests : IDisposable {
		private readonly string folder = Path.Combine(Path.GetTempPath(), "updater-run-" + Guid.NewGuid().ToString("N"));

		private string AppFolder(string version) => Path.Combine(folder, "root", "app-" + version);
		private string Home => Path.Combine(folder, "home");
		private string Releases => Path.Combine(folder, "releases");
		/// <summary>
		/// With HOME moved and XDG_CONFIG_HOME removed, the application-data folder resolves under
		/// Home/.config, so this is where the copied plug-in files are expected.
		/// </summary>
		private string BundlePluginsFolder => Path.Combine(Home, ".config", "Autodesk", "ApplicationPlugins", "BelnoTro.Sherlock.bundle", "Contents", "v18");

		public UpdaterRunTests() {
			Directory.CreateDirectory(AppFolder("1.0.0"));
			foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)) {
				File.Copy(file, Path.Combine(AppFolder("1.0.0"), Path.GetFileName(file)));
			}
			Directory.CreateDirectory(Releases);
			Directory.CreateDirectory(Path.Combine(folder, "tmp"));
			// Mono keeps the current user's registry as one folder per key, with lowercase names,
			// under HOME/.mono/registry and the key's values in values.xml.
			var keyFolder = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "belnotro", "sherlock2021");
			Directory.CreateDirectory(keyFolder);
			File.WriteAllText(Path.Combine(keyFolder, "values.xml"), $@"<values>
<value name=""ReleaseLocation"" type=""string"">{Releases}</value>
<value name=""InstallFolder"" type=""string"">{AppFolder("1.0.0")}</value>
</values>");
		}

		public void Dispose() => Directory.Delete(folder, true);

		private void Publish(string version, bool matchingSha1) {
			var fileName = $"BelnoTroSherlock2021-{version}-full.nupkg";
			var path = Path.Combine(Releases, fileName);
			using (var package = ZipFile.Open(path, ZipArchiveMode.Create))
			using (var writer = new StreamWriter(package.CreateEntry("lib/net48/release.txt").Open())) {
				writer.Write(version);
			}
			var data = File.ReadAllBytes(path);
			// Without a matching hash, forty zeros go in the SHA1 field, so DownloadReleases
			// throws InvalidDataException and the package is never saved.
			var sha1 = matchingSha1 ? BitConverter.ToString(SHA1.Create().ComputeHash(data)).Replace("-", "") : new string('0', 40);
			// Overwrites RELEASES, so it always lists just the last package published.
			File.WriteAllText(Path.Combine(Releases, "RELEASES"), $"{sha1} {fileName} {data.Length}\n");
		}

		private string RunUpdater(params string[] args) {
			// The arguments are joined with spaces and not quoted, so none may contain a space.
			var start = new ProcessStartInfo("mono", Path.Combine(AppFolder("1.0.0"), "BelnoTro.Sherlock.Updater.exe") + " " + string.Join(" ", args)) {
				UseShellExecute = false
			};
			start.EnvironmentVariables["HOME"] = Home;
			start.EnvironmentVariables["TMPDIR"] = Path.Combine(folder, "tmp");
			// Set to all so that Mono matches file paths regardless of case.
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
			using (var process = Process.Start(start)) {
				process.WaitForExit();
			}
			var logFolder = Path.Combine(Home, ".config", "BelnoTro", "Sherlock2021");
			// Empty when the run wrote no log folder.
			return Directory.Exists(logFolder) ? string.Concat(Directory.GetFiles(logFolder, "log-*.txt").Select(File.ReadAllText)) : string.Empty;
		}

		[Fact]
		public void UpdateRunAppliesANewerReleaseOnceAndCopiesThePluginFiles() {
			Publish("1.0.1", true);

			var log = RunUpdater();

			Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(AppFolder("1.0.1"), "release.txt")));
			Assert.Contains("Updated", log);
			Assert.True(File.Exists(Path.Combine(BundlePluginsFolder, "BelnoTro.Sherlock.dll")));
			Assert.True(File.Exists(Path.Combine(BundlePluginsFolder, "Serilog.Sinks.AwsCloudWatch.dll")));
			// The log events land under TMPDIR/cloudwatchlogs/<region>/<group without its leading
			// slash>, and Single requires exactly one stream file.
			var cloudWatchStream = Directory.GetFiles(Path.Combine(folder, "tmp", "cloudwatchlogs", "us-east-2", "sherlock", "ga", "logs")).Single();
			Assert.Contains(@"""MessageTemplate"":""Updated {User} {Computer} to {Version}""", File.ReadAllText(cloudWatchStream));

			// The second run finds 1.0.1 recorded in packages/RELEASES, so nothing newer is
			// offered.
			Assert.Contains("No updates to apply", RunUpdater());
		}

		[Fact]
		public void LifecycleArgumentEndsTheRunWithoutUpdatingOrCopying() {
			Publish("1.0.1", true);

			// A lifecycle argument followed by a version ends the run before any update or copy.
			RunUpdater("--squirrel-install", "1.0.1");

			Assert.False(Directory.Exists(AppFolder("1.0.1")));
			Assert.False(Directory.Exists(BundlePluginsFolder));
		}

		[Fact]
		public void PackageThatDoesNotMatchReleasesIsNotApplied() {
			Publish("1.0.1", false);

			var log = RunUpdater();

			Assert.False(Directory.Exists(AppFolder("1.0.1")));
			// The mismatch is logged, and the same run then reports that there are no updates to
			// apply.
			Assert.Contains("does not match its RELEASES entry", log);
			Assert.Contains("No updates to apply", log);
		}
	}
}
