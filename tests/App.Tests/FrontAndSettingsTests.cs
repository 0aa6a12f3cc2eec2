using System;
using System.IO;
using App.Helpers;
using App.Services.Configuration;
using Xunit;

namespace App.Tests
{
    public class FrontAndSettingsTests : UpdaterTestBase
    {
        [Fact]
        public void Front_IsSeenRunningAndItsFoldersAreUnderTheCashServerFolder()
        {
            // The front counts as running only inside WhileFrontRuns.
            Assert.False(FrontService.IsFrontRun);
            WhileFrontRuns(() => Assert.True(FrontService.IsFrontRun));
            // Both folders are found under CashServerFolder.
            Assert.Equal(Path.Combine(CashServerFolder, "Logs"), FrontPathService.SearchLogsFolder(ConfigurationService));
            Assert.Equal(Path.Combine(CashServerFolder, "PluginConfigs"),
                FrontPathService.SearchPluginConfigsFolder(ConfigurationService));
        }

        [Fact]
        public void ConfigurationService_ReadsConfigJson()
        {
            // Keys are snake_case and intervals are "hh:mm:ss". For example, "00:02:00" is 2
            // minutes and "01:00:00" is 1 hour.
            File.WriteAllText(ConfigFilePath, @"{""plugins_folder_path"": ""/plugins"", ""cash_server_folder_path"": ""/cash"",
                ""hot_update_plugin"": true, ""workers_config"": {
                ""update_component_workers"": {""component_load_interval"": ""00:02:00"", ""component_install_interval"": ""00:00:03""},
                ""update_service_workers"": {""component_service_update_interval"": ""01:00:00"", ""service_update_interval"": ""00:00:04""}}}");

            var config = ConfigurationService.Get();

            Assert.Equal("/plugins", config.IikoPluginsFolderPath);
            Assert.Equal("/cash", config.IikoCashServerFolderPath);
            Assert.True(config.HotUpdate);
            Assert.Equal(TimeSpan.FromMinutes(2), config.WorkersConfig.UpdateComponentWorkers.ComponentLoadInterval);
            Assert.Equal(TimeSpan.FromSeconds(3), config.WorkersConfig.UpdateComponentWorkers.ComponentInstallInterval);
            Assert.Equal(TimeSpan.FromHours(1), config.WorkersConfig.UpdateServiceWorkers.ComponentServiceUpdateInterval);
            Assert.Equal(TimeSpan.FromSeconds(4), config.WorkersConfig.UpdateServiceWorkers.ServiceUpdateInterval);
        }

        [Fact]
        public void ConfigurationService_GivesTheDefaultsAndSearchesThePluginsFolderWithoutConfigJson()
        {
            // Without a config file, the plugins folder is searched under %ProgramW6432%. The
            // variable is pointed into the test folder so that no real Program Files is touched.
            var programFiles = Path.Combine(Folder, "Program Files");
            var pluginsFolder = Path.Combine(programFiles, @"iiko\SyrveRMS\Front.Net\Plugins");
            Directory.CreateDirectory(pluginsFolder);
            Environment.SetEnvironmentVariable("ProgramW6432", programFiles);

            // missing.json is never written, so the defaults apply.
            var config = new ConfigurationService(Path.Combine(Folder, "missing.json"), FrontPathService, Logger).Get();

            Assert.Equal(pluginsFolder, config.IikoPluginsFolderPath);
            Assert.False(config.HotUpdate);
            // The defaults are 10 minutes to load, 1 second to install, 30 minutes for the service
            // update and 1 second for the service check.
            Assert.Equal(TimeSpan.FromMinutes(10), config.WorkersConfig.UpdateComponentWorkers.ComponentLoadInterval);
            Assert.Equal(TimeSpan.FromSeconds(1), config.WorkersConfig.UpdateComponentWorkers.ComponentInstallInterval);
            Assert.Equal(TimeSpan.FromMinutes(30), config.WorkersConfig.UpdateServiceWorkers.ComponentServiceUpdateInterval);
            Assert.Equal(TimeSpan.FromSeconds(1), config.WorkersConfig.UpdateServiceWorkers.ServiceUpdateInterval);
        }

        [Fact]
        public void DirectoryHelper_CreatesClearsReadOnlyAndCreatesWithFullAccess()
        {
            var nested = Path.Combine(Folder, "a", "b", "c");
            DirectoryHelper.CreateDirectoryRecursively(nested);
            Assert.True(Directory.Exists(nested));

            // A read-only file on each of the three levels shows that the clearing goes all the
            // way down.
            var files = new[] { Path.Combine(Folder, "a", "file"), Path.Combine(Folder, "a", "b", "file"), Path.Combine(nested, "file") };
            foreach (var file in files)
            {
                File.WriteAllText(file, string.Empty);
                File.SetAttributes(file, FileAttributes.ReadOnly);
            }

            DirectoryHelper.ClearReadOnlyDeep(new DirectoryInfo(Path.Combine(Folder, "a")));
            foreach (var file in files)
            {
                Assert.False(File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly));
            }

            var fullAccess = Path.Combine(Folder, "full_access");
            // Only the folder's existence is checked here, not the access rights it gets.
            DirectoryHelper.TryCreateDirectoryWithFullAccess(fullAccess, Logger);
            Assert.True(Directory.Exists(fullAccess));
        }

        [Fact]
        public void Main_WithoutArgumentsPrintsItsUsageAndExitsWithOne()
        {
            // With no arguments, Main returns exit code 1.
            Assert.Equal(1, Program.Main(new string[0]));
        }
    }
}
