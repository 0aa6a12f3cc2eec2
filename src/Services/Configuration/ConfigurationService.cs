/*
 * Loads the updater configuration from a JSON file on the first call and returns the cached object
 * on later calls. A missing file yields default settings, and blank plugin or cash-server folder
 * paths are filled by searching through IFrontPathService, so the cached object also holds the
 * search results.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Serilog;
using App.Interfaces;
using App.Models.Config;

namespace App.Services.Configuration
{
    public class ConfigurationService : IConfigurationService
    {
        private readonly string _configFilePath;
        private readonly IFrontPathService _frontPathService;
        private readonly ILogger _logger;
        private UpdaterConfig _config;

        public ConfigurationService(string configFilePath, IFrontPathService frontPathService, ILogger logger)
        {
            _configFilePath = configFilePath;
            _frontPathService = frontPathService;
            _logger = logger;
        }

        public UpdaterConfig Get()
        {
            if (_config != null)
            {
                return _config;
            }

            var config = File.Exists(_configFilePath)
                ? JsonConvert.DeserializeObject<UpdaterConfig>(File.ReadAllText(_configFilePath))
                : new UpdaterConfig();

            if (string.IsNullOrWhiteSpace(config.IikoPluginsFolderPath))
            {
                // This search is not guarded: if it throws, nothing is cached and the next Get
                // repeats the whole load.
                config.IikoPluginsFolderPath = _frontPathService.SearchPluginsFolder();
            }

            if (string.IsNullOrWhiteSpace(config.IikoCashServerFolderPath))
            {
                try
                {
                    // A failed search is only logged and leaves the path blank; when no folders
                    // are found, FirstOrDefault yields null.
                    config.IikoCashServerFolderPath = _frontPathService.SearchCashServerFolders().FirstOrDefault();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to find the CashServer folder: {ErrorMessage}", ex.Message);
                }
            }

            // The cache is set without locking; Program makes its first Get call before starting
            // the worker loops.
            _config = config;
            return _config;
        }
    }
}
