/*
 * Builds plugin-related file system paths. Temporary and backup locations sit under the updater's
 * temp and backup folders, in a "plugins" subfolder. The live plugin location comes from the
 * configured plugins folder. Every path is recomputed on each call, so changes to the updater
 * paths or the configuration apply immediately.
 */
using System.IO;
using App.Interfaces;

namespace App.Services.Plugin
{
    public class PluginPathService : IPluginPathService
    {
        private readonly IUpdaterPathService _updaterPathService;
        private readonly IConfigurationService _configurationService;

        public PluginPathService(
            IUpdaterPathService updaterPathService,
            IConfigurationService configurationService)
        {
            _updaterPathService = updaterPathService;
            _configurationService = configurationService;
        }

        public string GetPluginsTempPath() =>
            Path.Combine(_updaterPathService.TempFolderPath, "plugins");

        public string GetPluginsBackupPath() => Path.Combine(_updaterPathService.BackupFolderPath, "plugins");

        /// <summary>
        /// For a folder name "X", the result is BackupFolderPath\plugins\X.
        /// </summary>
        public string GetPluginBackupPath(string pluginFolderName) =>
            Path.Combine(GetPluginsBackupPath(), pluginFolderName);

        /// <summary>
        /// The zip sits beside the unpacked temp folder of the same name: temp\plugins\X.zip next
        /// to temp\plugins\X.
        /// </summary>
        public string GetPluginTempZipFilePath(string pluginFolderName) =>
            Path.Combine(GetPluginsTempPath(), pluginFolderName + ".zip");

        public string GetPluginTempPath(string pluginFolderName) =>
            Path.Combine(GetPluginsTempPath(), pluginFolderName);

        /// <summary>
        /// Reads the configuration on every call instead of caching the folder.
        /// </summary>
        public string GetPluginPath(string pluginFolderName) => Path.Combine(
            _configurationService.Get().IikoPluginsFolderPath, pluginFolderName);
    }
}
