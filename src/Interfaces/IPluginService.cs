/*
 * Plugin operations per organization key: load, install, delete one set or all, plus loaded and
 * installed versions and typed config files looked up by plugin folder name.
 */
namespace App.Interfaces
{
    public interface IPluginService
    {
        string GetLoadedVersion(string pluginFolderName);

        string GetInstalledVersion(string pluginFolderName);

        void LoadPlugins(string organizationKey);

        void DeletePlugins(string organizationKey);

        void DeleteAllPlugins(string organizationKey);

        void InstallPlugins(string organizationKey);

        T GetConfigFile<T>(string pluginFolderName, string configFileName) where T : class, new();
    }
}
