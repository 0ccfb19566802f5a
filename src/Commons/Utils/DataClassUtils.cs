using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class DataClassUtils
    {
        /// <summary>
        /// The JSON array as a list; null for null, empty or unreadable text.
        /// </summary>
        public static List<T> DeserializeArray<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                return JsonConvert.DeserializeObject<List<T>>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
