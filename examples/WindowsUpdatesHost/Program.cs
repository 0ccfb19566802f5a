// An example host: does the part of the client program that loads providers, which is not in
// this project. It runs the Windows updates provider once and prints what it collects.
using System;
using System.IO;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Providers.WindowsUpdates;
using Newtonsoft.Json;

namespace WindowsUpdatesHost
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the state folder (default "state"), then optionally a configuration file.
        /// </summary>
        public static void Main(string[] args)
        {
            var stateFolder = args.Length > 0 ? args[0] : "state";
            if (args.Length > 1)
            {
                TaConfigurationFile.Instance = new TaConfigurationFile(args[1]);
            }

            var provider = new WindowsUpdatesProvider();
            var key = provider.DataClassType.GetCustomAttribute<DataClassKeyAttribute>().Key;
            var stateFile = new ProviderStateFile(Path.Combine(stateFolder, $"{provider.Name}.json"));
            provider.CollectNewDataClasses(stateFile, new PrintingCollector(key));
        }

        /// <summary>
        /// Prints each record on one line: the data class key, then the record as JSON.
        /// </summary>
        private class PrintingCollector : IDataClassCollector
        {
            private readonly string _key;

            public PrintingCollector(string key)
            {
                _key = key;
            }

            public void Collect(DataClass dataClass)
            {
                Console.WriteLine($"{_key} {JsonConvert.SerializeObject(dataClass)}");
            }
        }
    }
}
