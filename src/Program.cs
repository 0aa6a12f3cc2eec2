/*
 * Console entry point that takes an organization key and an update-system folder, builds every
 * service by hand, and then runs four endless polling loops. The loops sync plugins, install
 * plugins, sync Windows services and make sure both updaters are installed, each on its own
 * configured interval. All loops share the same service instances and run at the same time on the
 * thread pool.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Clients.UpdateSystem;
using LazyCache;
using Serilog;
using App.Services.Common;
using App.Services.Configuration;
using App.Services.Front;
using App.Services.Plugin;
using App.Services.Updater;
using App.Services.WindowsService;

namespace App
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both arguments are required; with fewer than two the program prints usage and exits
            // with code 1.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: App.exe <organizationKey> <updateSystemFolder>");
                return 1;
            }

            var organizationKey = args[0];
            var updateSystemFolder = args[1];

            var dateTimeService = new DateTimeService();
            var updaterPathService = new UpdaterPathService(dateTimeService);
            // Logs go to the console and to the file whose path UpdaterPathService provides, so
            // the path service is built first.
            ILogger logger = new LoggerConfiguration()
                .WriteTo.Console()
                .WriteTo.File(updaterPathService.CurrentLogFilePath)
                .CreateLogger();

            var frontPathService = new FrontPathService(logger);
            var configurationService = new ConfigurationService(
                Path.Combine(updaterPathService.ServiceFolderPath, "config.json"), frontPathService, logger);
            var frontService = new FrontService();
            var pluginProcessService = new PluginProcessService(logger);
            var pluginPathService = new PluginPathService(updaterPathService, configurationService);
            var windowsServicePathService = new WindowsServicePathService(updaterPathService);
            var zipArchiveService = new ZipArchiveService();
            var cmdService = new CmdService(logger);
            var appCache = new CachingService();
            var componentClient = new ComponentClient(updateSystemFolder);
            var updateManifestService = new UpdateManifestService(updateSystemFolder);
            var pluginService = new PluginService(pluginPathService, configurationService, pluginProcessService,
                frontPathService, frontService, componentClient, updateManifestService, zipArchiveService, appCache,
                logger);
            var windowsServiceService = new WindowsServiceService(windowsServicePathService, updateManifestService,
                zipArchiveService, componentClient, cmdService, logger);
            var updaterService = new UpdaterService(updaterPathService, cmdService, logger);

            updaterService.CreateAllNeedFolders();

            // Intervals are read once here, before any loop starts; Get caches its result, so
            // later edits to config.json do not change them while the process runs.
            var workersConfig = configurationService.Get().WorkersConfig;
            // Blocks Main for as long as the loops run; none of them has an exit condition.
            Task.WaitAll(
                RunWorker(workersConfig.UpdateComponentWorkers.ComponentLoadInterval, logger, () =>
                {
                    // Within one pass, loading always happens before deleting; installing runs in
                    // a separate loop with its own interval.
                    pluginService.LoadPlugins(organizationKey);
                    pluginService.DeletePlugins(organizationKey);
                }),
                RunWorker(workersConfig.UpdateComponentWorkers.ComponentInstallInterval, logger,
                    () => pluginService.InstallPlugins(organizationKey)),
                RunWorker(workersConfig.UpdateServiceWorkers.ComponentServiceUpdateInterval, logger, () =>
                {
                    windowsServiceService.InstallWindowsServices(organizationKey);
                    windowsServiceService.DeleteWindowsServices(organizationKey);
                }),
                RunWorker(workersConfig.UpdateServiceWorkers.ServiceUpdateInterval, logger, () =>
                {
                    // When no component updater is installed, its exe and packages zip are
                    // downloaded, the zip is unpacked into ComponentsUpdaterPath, and only then is
                    // the updater installed and started.
                    if (updaterService.GetInstallVersionComponentUpdater() == null)
                    {
                        updaterService.LoadComponentUpdaterExe(componentClient);
                        updaterService.LoadComponentUpdaterPackagesZip(componentClient);
                        zipArchiveService.Unzip(updaterPathService.TempComponentsUpdaterPackagesZipPath,
                            updaterPathService.ComponentsUpdaterPath);
                        updaterService.InstallAndRunComponentUpdater();
                    }

                    // Same steps for the service updater, whose packages are unpacked into
                    // ServiceFolderPath, the folder that also holds config.json.
                    if (updaterService.GetInstallVersionServiceUpdater() == null)
                    {
                        updaterService.LoadUpdaterExe(componentClient);
                        updaterService.LoadUpdaterPackagesZip(componentClient);
                        zipArchiveService.Unzip(updaterPathService.TempUpdaterPackagesZipPath,
                            updaterPathService.ServiceFolderPath);
                        updaterService.InstallAndRunUpdater();
                    }
                }));
            return 0;
        }

        /// <summary>
        /// Each exception from work is logged and swallowed, so one failed pass does not end the
        /// loop. The wait starts after work returns, so 5 s of work with a 60 s interval gives a
        /// pass every 65 s.
        /// </summary>
        private static Task RunWorker(TimeSpan interval, ILogger logger, Action work)
        {
            return Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, ex.Message);
                    }

                    await Task.Delay(interval);
                }
            });
        }
    }
}
