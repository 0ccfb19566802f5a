using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// The client's JSON configuration file.
    /// </summary>
    public class TaConfigurationFile
    {
        public static TaConfigurationFile Instance { get; set; } =
            new TaConfigurationFile(Path.Combine(AppContext.BaseDirectory, "TaConfiguration.json"));

        private readonly JObject _configuration;

        /// <summary>
        /// A missing file reads as empty.
        /// </summary>
        public TaConfigurationFile(string path)
        {
            _configuration = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        /// <summary>
        /// Follows a dotted key such as "providers.WindowsUpdates.disableClean"; null where absent.
        /// </summary>
        public bool? ReadBool(string key)
        {
            return (bool?)_configuration.SelectToken(key);
        }
    }
}
