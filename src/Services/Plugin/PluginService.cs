/*
 * Downloads, stages and installs the plugins listed in an organization's update manifest, and
 * reads their configuration files. LoadPlugins fetches a plugin's zip when the staged version
 * differs from the wanted one and unpacks it into a temp folder, marking the plugin as loading in
 * the shared cache while it works. InstallPlugins later moves a staged plugin into the live folder
 * when versions differ or files are missing. It skips plugins still marked as loading, and it
 * refuses to delete a running plugin unless hot update is enabled and the plugin state shows the
 * lock screen. Versions are read from the library named in each folder's Manifest.xml.
 */
using System;
using System.Diagnostics;
using System.IO;
using LazyCache;
using System.Linq;
using System.Xml;
using Serilog;
using App.Interfaces;
using App.Models;
using Clients.UpdateSystem.Interfaces;
using Clients.UpdateSystem.Models;
using App.Extensions;
using App.Helpers;

namespace App.Services.Plugin
{
    public class PluginService : IPluginService
    {
        private const string PluginManifestFileName = "Manifest.xml";

        private readonly IPluginPathService _pluginPathService;
        private readonly IConfigurationService _configurationService;
        private readonly IPluginProcessService _pluginProcessService;
        private readonly IUpdateManifestService _updateManifestService;
        private readonly IFrontPathService _frontPathService;
        private readonly IFrontService _frontService;
        private readonly IComponentClient _componentClient;
        private readonly IZipArchiveService _zipArchiveService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        public PluginService(
            IPluginPathService pluginPathService,
            IConfigurationService configurationService,
            IPluginProcessService pluginProcessService,
            IFrontPathService frontPathService,
            IFrontService frontService,
            IComponentClient componentClient,
            IUpdateManifestService updateManifestService,
            IZipArchiveService zipArchiveService,
            IAppCache appCache,
            ILogger logger
        )
        {
            _pluginPathService = pluginPathService;
            _configurationService = configurationService;
            _pluginProcessService = pluginProcessService;
            _updateManifestService = updateManifestService;
            _frontPathService = frontPathService;
            _frontService = frontService;
            _componentClient = componentClient;
            _zipArchiveService = zipArchiveService;
            _appCache = appCache;
            _logger = logger;
        }

        /// <summary>
        /// Gives the version of the copy staged in the temp folder, while GetInstalledVersion reads
        /// the live folder; both return null when no readable library exists.
        /// </summary>
        public string GetLoadedVersion(string pluginFolderName)
        {
            return GetVersion(_pluginPathService.GetPluginTempPath(pluginFolderName));
        }

        public string GetInstalledVersion(string pluginFolderName)
        {
            return GetVersion(_pluginPathService.GetPluginPath(pluginFolderName));
        }

        public void LoadPlugins(string organizationKey)
        {
            // The temp and backup folders are ensured before any download because LoadPlugin
            // writes the zip into the temp area; the backup folder also gets Modify rights for
            // Users.
            if (!Directory.Exists(_pluginPathService.GetPluginsTempPath()))
            {
                Directory.CreateDirectory(_pluginPathService.GetPluginsTempPath());
            }
            DirectoryHelper.TryCreateDirectoryWithFullAccess(_pluginPathService.GetPluginsBackupPath(), _logger);

            var pluginsToInstall = _updateManifestService.GetPluginsToInstall(organizationKey);
            // Plugins load one after another, and LoadPlugin catches its own errors, so one
            // failing plugin does not stop the rest.
            pluginsToInstall.ToList().ForEach(LoadPlugin);
        }

        public void DeletePlugins(string organizationKey)
        {
            var pluginsToDelete = _updateManifestService.GetPluginsToUninstall(organizationKey);
            // DeletePlugin's false result is not checked here, so a running plugin without
            // hot-update access simply stays in place.
            pluginsToDelete.Select(item => item.Key).ToList().ForEach(item =>
            {
                DeletePlugin(item);
            });
        }

        public void DeleteAllPlugins(string organizationKey)
        {
            // Removes both wanted and unwanted plugins: first every plugin in the install list,
            // then those in the uninstall list.
            var pluginsToInstall = _updateManifestService.GetPluginsToInstall(organizationKey);
            pluginsToInstall.Select(item => item.Key).ToList().ForEach(item =>
            {
                DeletePlugin(item);
            });
            DeletePlugins(organizationKey);
        }

        public void InstallPlugins(string organizationKey)
        {
            if (!Directory.Exists(_pluginPathService.GetPluginsTempPath()))
            {
                Directory.CreateDirectory(_pluginPathService.GetPluginsTempPath());
            }
            // Nothing is downloaded here; only folders already staged by LoadPlugins can be
            // installed.
            _updateManifestService.GetPluginsToInstall(organizationKey).Select(item => item.Key).ToList().ForEach(InstallPlugin);
        }

        public T GetConfigFile<T>(string pluginFolderName, string configFileName) where T : class, new()
        {
            // The cache key joins folder name and file name with spaces, so each pair is cached
            // separately. Fallback objects are cached as well, for one minute in most cases and
            // for thirty minutes when the XML cannot be parsed.
            return _appCache.GetOrAdd("GetConfigFile " + pluginFolderName + " " + configFileName, (entry) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(pluginFolderName))
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                        return new T();
                    }

                    if (string.IsNullOrWhiteSpace(configFileName))
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                        return new T();
                    }

                    string pluginConfigsFolderPath = _frontPathService.SearchPluginConfigsFolder(_configurationService);

                    if (string.IsNullOrWhiteSpace(pluginConfigsFolderPath))
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                        return new T();
                    }

                    string usersSettingFolderPath = Path.Combine(pluginConfigsFolderPath, pluginFolderName);

                    // The file is looked for first under the path GetPluginBackupPath returns for
                    // the plugin's config folder, then directly in PluginConfigs\pluginFolderName.
                    // For plugin X and file a.xml, the second try is ...\PluginConfigs\X\a.xml.
                    string usersSettingFilePath = Path.Combine(_pluginPathService.GetPluginBackupPath(usersSettingFolderPath), configFileName);
                    if (!File.Exists(usersSettingFilePath))
                    {
                        usersSettingFilePath = Path.Combine(usersSettingFolderPath, configFileName);

                        if (string.IsNullOrWhiteSpace(usersSettingFilePath))
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                            return new T();
                        }

                        if (!File.Exists(usersSettingFilePath))
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                            return new T();
                        }
                    }

                    string rawValue = File.ReadAllText(usersSettingFilePath);

                    // Expiry is set before parsing so that a successful result lives one minute. A
                    // parse failure reported as InvalidOperationException overrides it to thirty
                    // minutes, so a broken file is read again only after that.
                    try
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                        return rawValue.FromXml<T>();
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger.Information(ex, "Горячее обновление недоступно, т.к. неудалось получить конфигурационный файл {FileName} для плагина {PluginName}: {ErrorMessage}\n{RawValue}", configFileName, pluginFolderName, ex.Message, rawValue);
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(30);
                        return new T();
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                    return new T();
                }
            });
        }

        /// <summary>
        /// Stages one plugin: it resolves the wanted version, downloads and unpacks only if the
        /// staged copy differs, and keeps the loading flag set throughout so that InstallPlugin
        /// skips the plugin meanwhile.
        /// </summary>
        internal void LoadPlugin(IikoPlugin iikoPlugin)
        {
            try
            {
                // The flag is set before anything else and cleared in finally, including after an
                // early return or an exception.
                AsLoading(iikoPlugin.Key);
                string loadedVersion = GetLoadedVersion(iikoPlugin.Key);
                string actualVersion = null;
                // A pinned version is used as given; otherwise the server is asked for the current
                // version at the plugin's path.
                if (iikoPlugin.SpecificVersion)
                {
                    actualVersion = iikoPlugin.Version;
                }
                else
                {
                    actualVersion = _componentClient.GetComponentVersion(iikoPlugin.Path);
                }
                // Without a version nothing can be fetched, so the staged copy stays as it is.
                if (string.IsNullOrWhiteSpace(actualVersion))
                {
                    return;
                }
                string pluginBackupPath = _pluginPathService.GetPluginBackupPath(iikoPlugin.Key);
                string pluginTempZipFilePath = _pluginPathService.GetPluginTempZipFilePath(iikoPlugin.Key);
                string pluginsTempPath = _pluginPathService.GetPluginsTempPath();
                // Failures here are only logged, so downloading proceeds even if the backup folder
                // could not be prepared.
                DirectoryHelper.TryCreateDirectoryWithFullAccess(pluginBackupPath, _logger);
                // Staged 1.2.0 with wanted 1.3.0 triggers a download, while staged 1.3.0 with
                // wanted 1.3.0 skips it. Versions compare as exact strings, so 1.3 and 1.3.0 count
                // as different.
                if (string.IsNullOrWhiteSpace(loadedVersion) || loadedVersion != actualVersion)
                {
                    try
                    {
                        LoadPluginZip(iikoPlugin.Path, actualVersion, iikoPlugin.Key);
                        // Deleting the previous staged folder first means no files from the older
                        // package remain there when the archive is unpacked.
                        OldUnzipDelete(iikoPlugin.Key);
                        _zipArchiveService.Unzip(pluginTempZipFilePath, pluginsTempPath);
                        _logger.Information("{ComponentProjectName} version {ActualVersion} loaded", iikoPlugin.Key, actualVersion);
                    }
                    catch (InvalidDataException e)
                    {
                        _logger.Information(e, "{ErrorMessage}\n  IikoPluginPath: {IikoPluginPath}\n  IikoPluginKey: {IikoPluginKey}\n  ActualVersion: {ActualVersion}\n  PluginBackupPath: {PluginBackupPath}\n  PluginTempZipFilePath: {PluginTempZipFilePath}\n  PluginsTempPath: {PluginsTempPath}",
                            e.Message,
                            iikoPlugin.Path,
                            iikoPlugin.Key,
                            actualVersion,
                            pluginBackupPath,
                            pluginTempZipFilePath,
                            pluginsTempPath
                        );
                        // The staged folder was already deleted before extraction, so on the next
                        // run the loaded version is empty and the download repeats.
                        File.Delete(pluginTempZipFilePath);
                        return;
                    }
                    catch (DirectoryNotFoundException e)
                    {
                        // DirectoryNotFoundException derives from IOException, so this handler
                        // must stay above the IOException handler to be reached.
                        _logger.Information("{ErrorMessage}\n  IikoPluginPath: {IikoPluginPath}\n  IikoPluginKey: {IikoPluginKey}\n  ActualVersion: {ActualVersion}\n  PluginBackupPath: {PluginBackupPath}\n  PluginTempZipFilePath: {PluginTempZipFilePath}\n  PluginsTempPath: {PluginsTempPath}",
                            e.Message,
                            iikoPlugin.Path,
                            iikoPlugin.Key,
                            actualVersion,
                            pluginBackupPath,
                            pluginTempZipFilePath,
                            pluginsTempPath
                        );
                        return;
                    }
                    catch (IOException e)
                    {
                        // Also catches the FileNotFoundException that LoadPluginZip throws when
                        // the download returns nothing.
                        _logger.Information("{ErrorMessage}\n  IikoPluginPath: {IikoPluginPath}\n  IikoPluginKey: {IikoPluginKey}\n  ActualVersion: {ActualVersion}\n  PluginBackupPath: {PluginBackupPath}\n  PluginTempZipFilePath: {PluginTempZipFilePath}\n  PluginsTempPath: {PluginsTempPath}",
                            e.Message,
                            iikoPlugin.Path,
                            iikoPlugin.Key,
                            actualVersion,
                            pluginBackupPath,
                            pluginTempZipFilePath,
                            pluginsTempPath
                        );
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "{ErrorMessage}\n  IikoPluginPath: {IikoPluginPath}\n  IikoPluginKey: {IikoPluginKey}", e.Message, iikoPlugin.Path, iikoPlugin.Key);
            }
            finally
            {
                AsLoaded(iikoPlugin.Key);
            }
        }

        /// <summary>
        /// Returns false when the plugin may be in use and cannot be stopped, and true once the
        /// live folder is gone or was already absent. When per-process checks are unavailable, any
        /// running front blocks deletion; otherwise only a running instance of this plugin does,
        /// and that instance is killed if hot update is allowed.
        /// </summary>
        internal bool DeletePlugin(string pluginFolderName)
        {
            if (!_pluginProcessService.CheckAccessWin32ProcessInstances())
            {
                if (_frontService.IsFrontRun)
                {
                    return false;
                }
            }
            else if (_pluginProcessService.IsRun(pluginFolderName))
            {
                // Hot-update access is checked against the state of one fixed plugin folder, not
                // the folder being replaced.
                if (CheckHotUpdateAccess("Braleria.System"))
                {
                    _pluginProcessService.KillProcessAndWaitExit(pluginFolderName);
                    _logger.Information("When installing {PluginFolderName}, hot update function was activated.", pluginFolderName);
                }
                else
                {
                    return false;
                }
            }
            if (Directory.Exists(_pluginPathService.GetPluginPath(pluginFolderName)))
            {
                // Deletes recursively; an exception from a locked file propagates to the caller.
                Directory.Delete(_pluginPathService.GetPluginPath(pluginFolderName), true);
                _logger.Information("{PluginFolderName} deleted", pluginFolderName);
            }
            return true;
        }

        internal void InstallPlugin(string pluginFolderName)
        {
            try
            {
                // A plugin that is still being downloaded or unpacked is skipped this round.
                if (IsLoading(pluginFolderName))
                {
                    return;
                }

                string loadedVersion = GetLoadedVersion(pluginFolderName);
                string installedVersion = GetInstalledVersion(pluginFolderName);
                if (string.IsNullOrWhiteSpace(loadedVersion))
                {
                    return;
                }
                // Reinstalls when versions differ or when a top-level DLL in the staged copy is
                // missing from the live folder. For example, staged 2.0 and live 2.0 still trigger
                // a reinstall if the live folder lacks B.dll.
                if (loadedVersion != installedVersion || !CheckIntegrity(pluginFolderName))
                {
                    if (DeletePlugin(pluginFolderName))
                    {
                        try
                        {
                            // The move consumes the staged copy; until LoadPlugin stages a new
                            // one, InstallPlugin returns early because the loaded version is
                            // empty.
                            Directory.Move(_pluginPathService.GetPluginTempPath(pluginFolderName), _pluginPathService.GetPluginPath(pluginFolderName));
                            _logger.Information("{PluginFolderName} version {LoadedVersion} installed", pluginFolderName, loadedVersion);
                        }
                        catch (IOException)
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        internal void OldUnzipDelete(string pluginFolderName)
        {
            try
            {
                // A missing staged folder counts as already deleted; other errors propagate to
                // LoadPlugin's handlers.
                Directory.Delete(_pluginPathService.GetPluginTempPath(pluginFolderName), true);
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        /// <summary>
        /// Downloads the archive into memory and writes it over any existing temp zip. A null
        /// payload becomes FileNotFoundException, which LoadPlugin handles as an IOException.
        /// </summary>
        internal void LoadPluginZip(string remoteDeployFolder, string version, string pluginFolderName)
        {
            byte[] componentData = _componentClient.GetComponentData(remoteDeployFolder, version);
            if (componentData is null)
            {
                throw new FileNotFoundException("Failed to download packages for update service.");
            }
            File.WriteAllBytes(_pluginPathService.GetPluginTempZipFilePath(pluginFolderName), componentData);
        }

        /// <summary>
        /// Null means there is no manifest, no FileName or no library file. Malformed manifest XML
        /// yields "0.0.0", which differs from any real version string and so forces a new download
        /// or install.
        /// </summary>
        internal string GetVersion(string pluginFolderPath)
        {
            try
            {
                PluginManifest pluginManifest = GetComponentManifest(pluginFolderPath);
                if (string.IsNullOrWhiteSpace(pluginManifest.FileName))
                {
                    return null;
                }
                var libraryPath = Path.Combine(pluginFolderPath, pluginManifest.FileName);
                if (File.Exists(libraryPath))
                {
                    return FileVersionInfo.GetVersionInfo(libraryPath).FileVersion;
                }
                return null;
            }
            catch (XmlException e)
            {
                _logger.Error(e, e.Message);
                return "0.0.0";
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return null;
            }
        }

        /// <summary>
        /// A missing folder or manifest gives an empty manifest, so GetVersion sees no FileName and
        /// returns null.
        /// </summary>
        internal PluginManifest GetComponentManifest(string pluginFolderPath)
        {
            if (Directory.Exists(pluginFolderPath))
            {
                var manifestFilePath = Path.Combine(pluginFolderPath, PluginManifestFileName);
                if (File.Exists(manifestFilePath))
                {
                    var xml = File.ReadAllText(manifestFilePath);
                    return xml.FromXml<PluginManifest>();
                }
            }
            return new PluginManifest();
        }

        /// <summary>
        /// Compares only top-level DLL file names: the result is true when every staged DLL also
        /// exists in the live folder, regardless of content or version. GetFiles throws if the
        /// staged folder is missing.
        /// </summary>
        internal bool CheckIntegrity(string pluginFolderName)
        {
            if (Directory.GetFiles(_pluginPathService.GetPluginTempPath(pluginFolderName), "*.dll", SearchOption.TopDirectoryOnly).Select(path =>
            {
                return Path.GetFileName(path);
            }).Select(path =>
            {
                return new
                {
                    TempPath = Path.Combine(_pluginPathService.GetPluginTempPath(pluginFolderName), path),
                    CurrentPath = Path.Combine(_pluginPathService.GetPluginPath(pluginFolderName), path)
                };
            }).Any(item =>
            {
                if (!File.Exists(item.CurrentPath))
                {
                    return true;
                }
                return false;
            }))
            {
                return false;
            }
            return true;
        }

        internal PluginState GetComponentState(string pluginFolderName)
        {
            return GetConfigFile<PluginState>(pluginFolderName, "plugin_state.xml");
        }

        /// <summary>
        /// The flag lives in the shared cache under "PluginService" plus the folder name, with the
        /// cache's default lifetime; IsLoading treats a missing entry as not loading.
        /// </summary>
        internal void AsLoading(string pluginFolderName)
        {
            _appCache.Add("PluginService" + pluginFolderName, true);
        }

        internal void AsLoaded(string pluginFolderName)
        {
            _appCache.Add("PluginService" + pluginFolderName, false);
        }

        internal bool IsLoading(string pluginFolderName)
        {
            // Reading the value as bool? separates an absent entry, which is null, from a stored
            // false.
            var value = _appCache.Get<bool?>("PluginService" + pluginFolderName);
            if (value == null)
            {
                return false;
            }
            else
            {
                return value.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Hot update needs both the configuration flag and a saved plugin state showing
        /// LockScreen. A missing or unreadable state file yields a default object with no screen,
        /// which denies access.
        /// </summary>
        internal bool CheckHotUpdateAccess(string pluginFolderName)
        {
            var configuration = _configurationService.Get();
            if (!configuration.HotUpdate)
            {
                return false;
            }
            var componentState = GetComponentState(pluginFolderName);
            if (componentState?.CurrentScreen != "LockScreen")
            {
                return false;
            }
            return true;
        }
    }
}
