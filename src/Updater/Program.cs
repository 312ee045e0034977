/*
 * Entry point of the updater. Squirrel install, update, obsolete and uninstall events stop the
 * run, while a normal or first launch builds a Config, quits if another copy of this executable is
 * running, and otherwise updates. Whatever the update's outcome, the plugin files are then copied
 * into the plugin folder and the logger is disposed, which flushes its sinks.
 */
using BelnoTro.Sherlock;
using Squirrel;
using System;

namespace BelnoTro.Sherlock.Updater
{
    public class Program
    {
        static void Main(string[] args)
        {
            var shouldRun = true;
            
            using (var mgr = new Squirrel.UpdateManager(string.Empty)) {
                SquirrelAwareApp.HandleEvents(
                    onInitialInstall: v => {
                        shouldRun = false;
                    },
                    onAppUpdate: v => {
                        shouldRun = false;
                    },
                    onAppObsoleted: v => {
                        shouldRun = false;
                    },
                    onAppUninstall: v => {
                        shouldRun = false;
                    },
                    onFirstRun: () => {
                        shouldRun = true;
                    });

            }
            
            // Config is built only after this check, so a lifecycle-event run creates no logger
            // and no folders.
            if (!shouldRun) {
                return;
            }
            

            var config = new Config();
            var updater = new Updater(config);

            if (updater.Duplicate) {
                config.Logger.Debug(@"Duplicate updater already running");
                config.Logger.Dispose();
                return;
            }

            try {
                updater.Update();
            }
            catch (Exception ex) {
                config.Logger.Error(ex, @"Failed to update Sherlock");
            }
            finally {
                
                config.CopyFilesToNavisworksPluginFolder();
                config.Logger.Dispose();
            }
        }
    }
}
