/*
 * Locates the logs, plugin-config, plugins and cash-server folders; ConfigurationService uses the
 * last two.
 */
namespace App.Interfaces
{
    public interface IFrontPathService
    {
        string SearchLogsFolder(IConfigurationService configurationService);

        string SearchPluginConfigsFolder(IConfigurationService configurationService);

        string SearchPluginsFolder();

        string[] SearchCashServerFolders();
    }
}
