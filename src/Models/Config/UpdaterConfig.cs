/*
 * Defines the JSON shape of the updater configuration: folder paths, a hot-update flag and
 * interval settings for the update workers, mapped to snake_case keys through JsonProperty. Each
 * nested settings class has a Default property that builds a fresh instance. UpdaterConfig
 * initialises WorkersConfig from that default, so JSON without a workers_config key still yields
 * populated intervals. GetHashCode fingerprints the whole configuration through its JSON text.
 */
using Newtonsoft.Json;

namespace App.Models.Config
{
    public class UpdateComponentWorkersConfig
    {
        [JsonProperty("component_load_interval")]
        public System.TimeSpan ComponentLoadInterval { get; set; }

        [JsonProperty("component_install_interval")]
        public System.TimeSpan ComponentInstallInterval { get; set; }

        /// <summary>
        /// Returns a new object on every read, so a caller that modifies it does not affect later
        /// defaults.
        /// </summary>
        public static UpdateComponentWorkersConfig Default
        {
            get
            {
                return new UpdateComponentWorkersConfig
                {
                    ComponentLoadInterval = System.TimeSpan.FromMinutes(10),
                    ComponentInstallInterval = System.TimeSpan.FromSeconds(1),
                };
            }
        }
    }

    public class UpdateServiceWorkersConfig
    {
        [JsonProperty("component_service_update_interval")]
        public System.TimeSpan ComponentServiceUpdateInterval { get; set; }

        [JsonProperty("service_update_interval")]
        public System.TimeSpan ServiceUpdateInterval { get; set; }

        public static UpdateServiceWorkersConfig Default
        {
            get
            {
                return new UpdateServiceWorkersConfig
                {
                    ComponentServiceUpdateInterval = System.TimeSpan.FromMinutes(30),
                    ServiceUpdateInterval = System.TimeSpan.FromSeconds(1),
                };
            }
        }
    }


    public class WorkersConfig
    {
        [JsonProperty("update_service_workers")]
        public UpdateServiceWorkersConfig UpdateServiceWorkers { get; set; }

        [JsonProperty("update_component_workers")]
        public UpdateComponentWorkersConfig UpdateComponentWorkers { get; set; }

        public static WorkersConfig Default
        {
            get
            {
                // Composes the two nested defaults: components load every 10 minutes and install
                // every second, while the service update check runs every 30 minutes and the
                // service update step every second.
                return new WorkersConfig
                {
                    UpdateComponentWorkers = UpdateComponentWorkersConfig.Default,
                    UpdateServiceWorkers = UpdateServiceWorkersConfig.Default
                };
            }
        }
    }

    public class UpdaterConfig
    {
        [JsonProperty("plugins_folder_path")]
        public string IikoPluginsFolderPath { get; set; }

        [JsonProperty("cash_server_folder_path")]
        public string IikoCashServerFolderPath { get; set; }

        [JsonProperty("hot_update_plugin")]
        public bool HotUpdate { get; set; }

        /// <summary>
        /// The initializer runs at construction, so when the JSON has no workers_config key the
        /// default intervals remain.
        /// </summary>
        [JsonProperty("workers_config")]
        public WorkersConfig WorkersConfig { get; set; } = WorkersConfig.Default;

        /// <summary>
        /// Hashes the serialized JSON, so configurations with equal property values produce equal
        /// text and therefore equal hash codes. A change to any serialized field, including an
        /// interval, changes the text and usually the hash.
        /// </summary>
        internal int GetHashCode()
        {
            var serialized = JsonConvert.SerializeObject(this);
            return serialized.GetHashCode();
        }
    }
}
