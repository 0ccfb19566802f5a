using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// A source of records that the client runs, handing in its state file and its collector.
    /// </summary>
    public abstract class Provider
    {
        public abstract string Name { get; }

        public abstract Type DataClassType { get; }

        public abstract WindowsEventCodes DefaultErrorCode { get; }

        public abstract void CollectNewDataClasses(ProviderStateFile providerStateFile,
            IDataClassCollector dataClassCollector);

        /// <summary>
        /// Collects each record that no stored record equals, then stores the whole list as the
        /// next run's old list.
        /// </summary>
        protected void CollectOnlyNewAndStoreOldDataClasses<T>(List<T> dataClasses,
            ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector) where T : DataClass
        {
            var oldDataClasses = DataClassUtils.DeserializeArray<T>(providerStateFile.ReadFile()) ?? new List<T>();
            foreach (var dataClass in dataClasses)
            {
                if (!oldDataClasses.Contains(dataClass))
                {
                    dataClassCollector.Collect(dataClass);
                }
            }
            providerStateFile.WriteFile(JsonConvert.SerializeObject(dataClasses));
        }
    }
}
