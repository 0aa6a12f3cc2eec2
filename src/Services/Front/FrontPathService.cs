/*
 * Locates folders of the front application on the local machine. The plugin folder search first
 * checks a fixed list of candidate install paths, Syrve ones before iiko ones. Only when none of
 * them exists does it walk every drive recursively for a Plugins directory whose parent is named
 * Front.Net. Log and plugin-config folders are derived from the cash-server path in the updater
 * configuration. SearchCashServerFolders scans each profile under the Users folder next to the
 * Windows directory for an existing CashServer roaming folder.
 */
using System;
using Serilog;
using System.IO;
using System.Linq;
using App.Interfaces;

namespace App.Services.Front
{
    public class FrontPathService : IFrontPathService
    {
        private const string IikoCashServerFolderPath = @"AppData\Roaming\iiko\CashServer";
        private const string IikoPluginConfigsFolderPath = "PluginConfigs";
        private const string IikoLogsFolderPath = "Logs";
        private const string UsersFolderName = "Users";
        private const string IikoFrontPath = @"iiko\iikoRMS\Front.Net\Plugins";
        private const string SyrveFrontPath = @"iiko\SyrveRMS\Front.Net\Plugins";

        private readonly ILogger _logger;

        /// <summary>
        /// Order sets priority, because the first existing entry wins: environment-variable forms
        /// come first, then fixed C: and D: locations. An undefined variable is left unexpanded by
        /// ExpandEnvironmentVariables, which gives a relative path that normally does not exist.
        /// </summary>
        internal string[] ComponentFolderPathList
        {
            get
            {
                return new string[]
                {
                    Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), SyrveFrontPath),
                    Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"), SyrveFrontPath),
                    Path.Combine(@"C:\Program Files", SyrveFrontPath),
                    Path.Combine(@"C:\Program Files (x86)", SyrveFrontPath),
                    Path.Combine(@"D:\Program Files", SyrveFrontPath),
                    Path.Combine(@"D:\Program Files (x86)", SyrveFrontPath),
                    Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), IikoFrontPath),
                    Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"), IikoFrontPath),
                    Path.Combine(@"C:\Program Files", IikoFrontPath),
                    Path.Combine(@"C:\Program Files (x86)", IikoFrontPath),
                    Path.Combine(@"D:\Program Files", IikoFrontPath),
                    Path.Combine(@"D:\Program Files (x86)", IikoFrontPath),
                };
            }
        }

        public FrontPathService(ILogger logger)
        {
            _logger = logger;
        }

        public string SearchLogsFolder(IConfigurationService configurationService)
        {
            // Returns null when no cash-server path is configured; otherwise returns the Logs
            // subfolder path whether or not it exists.
            string iikoCashServerFolderPath = configurationService.Get().IikoCashServerFolderPath;
            if (string.IsNullOrWhiteSpace(iikoCashServerFolderPath))
            {
                return null;
            }
            return Path.Combine(iikoCashServerFolderPath, IikoLogsFolderPath);
        }

        public string SearchPluginConfigsFolder(IConfigurationService configurationService)
        {
            // Same rule as SearchLogsFolder, but for the PluginConfigs subfolder.
            string iikoCashServerFolderPath = configurationService.Get().IikoCashServerFolderPath;
            if (string.IsNullOrWhiteSpace(iikoCashServerFolderPath))
            {
                return null;
            }
            return Path.Combine(iikoCashServerFolderPath, IikoPluginConfigsFolderPath);
        }

        public string SearchPluginsFolder()
        {
            try
            {
                // Directory.Exists returns false instead of throwing for missing or inaccessible
                // paths, so this scan is cheap; only the drive walk below can be slow.
                var value = ComponentFolderPathList.FirstOrDefault(Directory.Exists);

                if (value == null)
                {
                    // Drives are tried in the order DriveInfo returns them, and because Select is
                    // lazy the first non-null result stops the walk of the remaining drives.
                    var componentFolderPath = DriveInfo.GetDrives().Select(driveInfo => driveInfo.Name).Select(driveName =>
                        GetDirectory(driveName, "Plugins", "Front.Net")
                    ).FirstOrDefault(path => path != null);

                    return componentFolderPath;
                }
                else
                {
                    return value;
                }
            }
            catch (Exception e)
            {
                // Any failure, including one from the drive walk, yields null instead of a path.
                _logger.Error(e, "An error occurred while searching for the Components folder: {ErrorMessage}", e.Message);
                return null;
            }
        }

        public string[] SearchCashServerFolders()
        {
            // The Users folder is taken as a sibling of the Windows directory, so C:\Windows gives
            // C:\Users, and each profile P is kept only if P\AppData\Roaming\iiko\CashServer
            // exists. There is no exception handling here, so an unreadable Users folder throws to
            // the caller.
            return Directory.GetDirectories(Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Windows)).FullName, UsersFolderName)).Select((item) =>
            {
                return Path.Combine(item, IikoCashServerFolderPath);
            }).Where((item) =>
            {
                return Directory.Exists(item);
            }).ToArray();
        }

        /// <summary>
        /// Depth-first search. A path that does not contain target is expanded into its
        /// subdirectories. A path that does contain target is accepted only if its direct parent is
        /// named parent; otherwise that branch ends without descending. The exclusion checks match
        /// substrings anywhere in the path, so anything under a path containing Default, for
        /// instance, is skipped.
        /// </summary>
        private string GetDirectory(string startDirectory, string target, string parent)
        {
                    if (startDirectory.Contains("Docker")) { return null; }
                    if (startDirectory.Contains("ProgramData")) { return null; }
                    if (startDirectory.Contains("All Users")) { return null; }
                    if (startDirectory.Contains("Default")) { return null; }
                    if (startDirectory.Contains("Documents and Settings")) { return null; }
                    if (startDirectory.Contains("System Volume Information")) { return null; }

                    // For example, D:\Soft\Front.Net\Plugins contains Plugins and its parent is
                    // Front.Net, so it is returned. D:\Plugins also contains the target, but its
                    // parent D:\ is not Front.Net, so nothing below D:\Plugins is searched.
                    if (!startDirectory.Contains(target))
                    {
                        try
                        {
                            string[] subDirectories = Directory.EnumerateDirectories(startDirectory).ToArray();
                            foreach (string subDirectory in subDirectories)
                            {
                                string fromDirectory = GetDirectory(subDirectory, target, parent);
                                if (fromDirectory != null) { return fromDirectory; }
                            }
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // Folders that deny access are logged at information level and
                            // skipped, so the walk continues with the next sibling.
                            _logger.Information("Не удалось получить данные о директории {Dir}: {ErrorMessage}", startDirectory, e.Message);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, ex.Message);
                        }
                        return null;
                    }

                    if (Directory.GetParent(startDirectory)?.Name == parent) { return startDirectory; }
                    return null;
        }
    }
}
