// Stand-in for Squirrel.Windows, which no registry here serves: checks, downloads and applies full
// releases the way Squirrel lays out an installed app. The app root is the folder above the running
// program's folder; root/packages holds the downloaded packages and a RELEASES file of what was
// applied, and each applied release is unpacked into root/app-<version>.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using NuGet;

namespace Squirrel {
	public class UpdateManager : IDisposable {
		private readonly string urlOrPath;
		private readonly string rootDirectory;

		public UpdateManager(string urlOrPath) {
			this.urlOrPath = urlOrPath;
			rootDirectory = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
		}

		private string PackagesDirectory => Path.Combine(rootDirectory, "packages");

		private string LocalReleasesFile => Path.Combine(PackagesDirectory, "RELEASES");

		/// <summary>
		/// The full releases of the location newer than the newest one applied, oldest first; all of
		/// them when nothing was applied yet.
		/// </summary>
		public Task<UpdateInfo> CheckForUpdate() => Task.Run(() => {
			var available = ReleaseEntry.ParseReleaseFile(Encoding.UTF8.GetString(Fetch("RELEASES")));
			var newestApplied = NewestAppliedVersion();
			return new UpdateInfo {
				ReleasesToApply = available.Where(r => newestApplied == null || r.Version > newestApplied)
					.OrderBy(r => r.Version).ToList()
			};
		});

		/// <summary>
		/// A package is kept in root/packages only when its SHA1 and size match its RELEASES entry.
		/// </summary>
		public Task DownloadReleases(IEnumerable<ReleaseEntry> releases) => Task.Run(() => {
			Directory.CreateDirectory(PackagesDirectory);
			foreach (var release in releases) {
				var data = Fetch(release.Filename);
				using (var sha1 = SHA1.Create()) {
					var hash = BitConverter.ToString(sha1.ComputeHash(data)).Replace("-", string.Empty);
					if (data.Length != release.Filesize || !hash.Equals(release.SHA1, StringComparison.OrdinalIgnoreCase)) {
						throw new InvalidDataException($"{release.Filename} does not match its RELEASES entry (SHA1 {hash}, {data.Length} bytes)");
					}
				}
				File.WriteAllBytes(Path.Combine(PackagesDirectory, release.Filename), data);
			}
		});

		/// <summary>
		/// Unpacks the newest release's lib/&lt;framework&gt;/ files into root/app-&lt;version&gt;
		/// and records every applied entry in root/packages/RELEASES.
		/// </summary>
		public Task ApplyReleases(UpdateInfo updateInfo) => Task.Run(() => {
			var newest = updateInfo.ReleasesToApply.Last();
			var appDirectory = Path.Combine(rootDirectory, "app-" + newest.Version);
			using (var package = ZipFile.OpenRead(Path.Combine(PackagesDirectory, newest.Filename))) {
				foreach (var entry in package.Entries) {
					var parts = entry.FullName.Split('/');
					if (parts.Length < 3 || parts[0] != "lib" || entry.Name == string.Empty) {
						continue;
					}
					var target = Path.Combine(appDirectory, Path.Combine(parts.Skip(2).ToArray()));
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					entry.ExtractToFile(target, true);
				}
			}
			File.AppendAllLines(LocalReleasesFile, updateInfo.ReleasesToApply.Select(r => r.EntryAsString));
		});

		public Task CreateUninstallerRegistryEntry() => Task.Run(() => {
			var name = Path.GetFileName(rootDirectory);
			var keyPath = Path.Combine("Software", "Microsoft", "Windows", "CurrentVersion", "Uninstall", name);
			using (var key = Registry.CurrentUser.CreateSubKey(keyPath)) {
				key.SetValue("DisplayName", name);
				key.SetValue("DisplayVersion", NewestAppliedVersion().ToString());
				key.SetValue("InstallLocation", rootDirectory);
			}
		});

		public void Dispose() {
		}

		/// <summary>
		/// The newest version recorded in root/packages/RELEASES; null when nothing was applied yet.
		/// </summary>
		private SemanticVersion NewestAppliedVersion() => File.Exists(LocalReleasesFile)
			? ReleaseEntry.ParseReleaseFile(File.ReadAllText(LocalReleasesFile)).Select(r => r.Version).Max()
			: null;

		/// <summary>
		/// The location is an http(s) URL or a local folder; WebClient reads both.
		/// </summary>
		private byte[] Fetch(string fileName) {
			var location = new Uri(urlOrPath.TrimEnd('/') + "/");
			using (var client = new WebClient()) {
				return client.DownloadData(new Uri(location, fileName));
			}
		}
	}

	public class UpdateInfo {
		public List<ReleaseEntry> ReleasesToApply { get; set; }
	}

	public class ReleaseEntry {
		private static readonly Regex FullPackageName = new Regex(@"^.+-(\d+(\.\d+)*(-[0-9A-Za-z.]+)?)-full\.nupkg$");

		public string SHA1 { get; private set; }
		public string Filename { get; private set; }
		public long Filesize { get; private set; }
		public SemanticVersion Version { get; private set; }

		public string EntryAsString => $"{SHA1} {Filename} {Filesize}";

		/// <summary>
		/// One line a package, "&lt;SHA1&gt; &lt;file name&gt; &lt;size&gt;"; lines that name no
		/// full package are left out.
		/// </summary>
		public static List<ReleaseEntry> ParseReleaseFile(string releases) {
			var entries = new List<ReleaseEntry>();
			foreach (var line in releases.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
				var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				var match = FullPackageName.Match(parts[1]);
				if (match.Success) {
					entries.Add(new ReleaseEntry {
						SHA1 = parts[0], Filename = parts[1], Filesize = long.Parse(parts[2]),
						Version = SemanticVersion.Parse(match.Groups[1].Value)
					});
				}
			}
			return entries;
		}
	}
}
