namespace App.Interfaces
{
    public interface IPluginPathService
    {
        string GetPluginsTempPath();

        string GetPluginsBackupPath();

        string GetPluginBackupPath(string pluginFolderName);

        string GetPluginTempZipFilePath(string pluginFolderName);

        string GetPluginTempPath(string pluginFolderName);

        string GetPluginPath(string pluginFolderName);
    }
}
