// Stand-in for Squirrel.Windows, which no registry here serves: the lifecycle arguments Squirrel
// passes to an app it installs, handed to the app's own actions.
using System;
using System.Collections.Generic;
using NuGet;

namespace Squirrel {
	public static class SquirrelAwareApp {
		/// <summary>
		/// "--squirrel-firstrun" calls onFirstRun; the other lifecycle arguments call their action
		/// with the version that follows them; any other start calls nothing.
		/// </summary>
		public static void HandleEvents(Action<SemanticVersion> onInitialInstall = null,
			Action<SemanticVersion> onAppUpdate = null, Action<SemanticVersion> onAppObsoleted = null,
			Action<SemanticVersion> onAppUninstall = null, Action onFirstRun = null) {
			var args = Environment.GetCommandLineArgs();
			if (args.Length > 1 && args[1] == "--squirrel-firstrun") {
				onFirstRun?.Invoke();
				return;
			}

			var handlers = new Dictionary<string, Action<SemanticVersion>> {
				["--squirrel-install"] = onInitialInstall,
				["--squirrel-updated"] = onAppUpdate,
				["--squirrel-obsolete"] = onAppObsoleted,
				["--squirrel-uninstall"] = onAppUninstall
			};
			if (args.Length > 2 && handlers.TryGetValue(args[1], out var handler)) {
				handler?.Invoke(SemanticVersion.Parse(args[2]));
			}
		}
	}
}
