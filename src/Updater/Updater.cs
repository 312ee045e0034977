/*
 * Runs one Squirrel update pass for the plugin. The feed URI comes from Config.ReleaseLocation,
 * and releases are downloaded while the host may still be open but applied only once every host
 * process of this version has exited. The async calls run on a pool thread and are waited on
 * synchronously, so their errors arrive as AggregateException and are logged, not thrown.
 */
using BelnoTro.Sherlock;
using System;

using System.Diagnostics;
using Version = NuGet.SemanticVersion;

using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

using Squirrel;

namespace BelnoTro.Sherlock.Updater {
	public class Updater {

		private readonly Config config;

		public Updater(Config config)
		{
			Duplicate = AmIADuplicateProcess();
			this.config = config;
		}

		public bool Duplicate { get; }

		public void Update() {
			// ReleaseLocation probes the server on each read, so it is read once and reused.
			var updateUri = config.ReleaseLocation;
			
			var squirrelTask = Task.Run(async () => {
				using (var mgr = new UpdateManager(updateUri)) {
					var updateInfo = TryToDownloadUpdate(mgr, updateUri);
	
					WaitForNavisworksToClose();
	
					// When the first check found nothing or failed, the feed is checked and
					// downloaded once more after the wait; if there is still nothing, null is
					// returned and logged as no updates.
					if (!AreThereReleasesToApply(updateInfo)) {
						updateInfo = TryToDownloadUpdate(mgr, updateUri);
						if (!AreThereReleasesToApply(updateInfo)) {
							return null;
						}
					}
	
					await mgr.ApplyReleases(updateInfo);
					await mgr.CreateUninstallerRegistryEntry();
					return updateInfo.ReleasesToApply;
				}
			});
			
			try {
				squirrelTask.Wait();
				if (squirrelTask.Result == null || !squirrelTask.Result.Any()) {
					config.Logger.Information(@"No updates to apply for {User} {Computer}", Environment.UserName, Environment.MachineName);
					return;
				}

				// The applied list is oldest first, so its last release is the version now installed.
				config.Logger.Information(@"Updated {User} {Computer} to {Version}", Environment.UserName, Environment.MachineName, squirrelTask.Result.Last().Version);
			}	catch (Exception ex) {
				config.Logger.Error(ex, @"Failed to update Sherlock, URI was {uri}", updateUri);
			}
		}

		/// <summary>
		/// Blocks until no matching process remains: it waits on the first one, disposes the whole
		/// list and queries again, so processes started in the meantime are waited for too.
		/// </summary>
		private void WaitForNavisworksToClose() {
			List<Process> listProcesses = config.GetRunningNavisworksProcesses();

			while (listProcesses.Count > 0) {
				listProcesses[0].WaitForExit();
				listProcesses.ForEach(p => p.Dispose());
				listProcesses = config.GetRunningNavisworksProcesses();
			}
		}

		/// <summary>
		/// Returns null when the check or the download throws; an UpdateInfo with no releases is
		/// returned as it is.
		/// </summary>
		private UpdateInfo TryToDownloadUpdate(UpdateManager mgr, string updateUri) {
			var downloadTask = Task.Run(async () => {
				var updateInfo = await mgr.CheckForUpdate();

				if (updateInfo.ReleasesToApply != null && updateInfo.ReleasesToApply.Count > 0) {
					await mgr.DownloadReleases(updateInfo.ReleasesToApply);
				}
				return updateInfo;
			});

			try {
				downloadTask.Wait();
				return downloadTask.Result;
			}
			catch (Exception ex) {
				config.Logger.Error(ex, @"Failed to download Sherlock update, URI was {uri}", updateUri);
			}
			return null;
		}

		private bool AreThereReleasesToApply(UpdateInfo updateInfo) {
			return updateInfo != null && updateInfo.ReleasesToApply != null && updateInfo.ReleasesToApply.Any();
		}

		/// <summary>
		/// The current process is found by name as well, so it counts itself: a count of 2 means
		/// one other copy of the same executable path is running. Same-name processes from other
		/// paths are not counted.
		/// </summary>
		private bool AmIADuplicateProcess() {
			var currentProcess = Process.GetCurrentProcess();
			var processes = Process.GetProcessesByName(currentProcess.ProcessName);
			var count = 0;
			foreach (var process in processes) {
				try {
					if (process.MainModule.FileName == currentProcess.MainModule.FileName) {
						count++;
					}
				}
				catch (Exception) {
					// A process whose main module can't be read, another user's or one that has
					// exited, is not counted.
				}
				process.Dispose();
			}
			currentProcess.Dispose();

			return count > 1;
		}
	}
}
