// Stand-in for the Windows Update Agent API (wuapi), which these machines do not have. It holds
// only the members that WindowsUpdatesProvider calls, and reads the machine's update store from
// the JSON file named by the environment variable WUAPILIB_DATA (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Interop.WUApiLib
{
    public enum DownloadPriority
    {
        dpLow = 1,
        dpNormal,
        dpHigh,
        dpExtraHigh
    }

    public enum UpdateType
    {
        utSoftware = 1,
        utDriver
    }

    public enum UpdateOperation
    {
        uoInstallation = 1,
        uoUninstallation
    }

    public enum OperationResultCode
    {
        orcNotStarted,
        orcInProgress,
        orcSucceeded,
        orcSucceededWithErrors,
        orcFailed,
        orcAborted
    }

    public class UpdateIdentity
    {
        public string UpdateID { get; set; }

        public int RevisionNumber { get; set; }
    }

    public interface ICategory
    {
        string Name { get; }
        string Type { get; }
        string CategoryID { get; }
    }

    public class Category : ICategory
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string CategoryID { get; set; }
    }

    public interface IUpdate5
    {
        UpdateIdentity Identity { get; }
        string Title { get; }
        string Description { get; }
        DownloadPriority DownloadPriority { get; }
        UpdateType Type { get; }
        bool IsInstalled { get; }
        bool IsDownloaded { get; }
        bool IsPresent { get; }
        decimal MinDownloadSize { get; }
        decimal MaxDownloadSize { get; }
        string MsrcSeverity { get; }
        List<string> KBArticleIDs { get; }
        List<Category> Categories { get; }
    }

    public class Update : IUpdate5
    {
        public UpdateIdentity Identity { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public DownloadPriority DownloadPriority { get; set; }

        public UpdateType Type { get; set; }

        public bool IsInstalled { get; set; }

        public bool IsDownloaded { get; set; }

        public bool IsPresent { get; set; }

        public decimal MinDownloadSize { get; set; }

        public decimal MaxDownloadSize { get; set; }

        public string MsrcSeverity { get; set; }

        public List<string> KBArticleIDs { get; set; } = new List<string>();

        public List<Category> Categories { get; set; } = new List<Category>();
    }

    public interface IUpdateHistoryEntry2
    {
        DateTime Date { get; }
        UpdateOperation Operation { get; }
        OperationResultCode ResultCode { get; }
        UpdateIdentity UpdateIdentity { get; }
        string Title { get; }
        string Description { get; }
        List<Category> Categories { get; }
    }

    public class UpdateHistoryEntry : IUpdateHistoryEntry2
    {
        public DateTime Date { get; set; }

        public UpdateOperation Operation { get; set; }

        public OperationResultCode ResultCode { get; set; }

        public UpdateIdentity UpdateIdentity { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public List<Category> Categories { get; set; } = new List<Category>();
    }

    public class SearchResult
    {
        public List<Update> Updates { get; set; }
    }

    public interface IUpdateSearcher
    {
        bool Online { get; set; }
        SearchResult Search(string criteria);
        int GetTotalHistoryCount();
        List<UpdateHistoryEntry> QueryHistory(int startIndex, int count);
    }

    /// <summary>
    /// The update store as the data file holds it: the arrays Updates and History.
    /// </summary>
    public class UpdateSearcher : IUpdateSearcher
    {
        public List<Update> Updates { get; set; } = new List<Update>();

        public List<UpdateHistoryEntry> History { get; set; } = new List<UpdateHistoryEntry>();

        /// <summary>
        /// The stub stores Online, but neither Search nor any other member reads it, unlike the
        /// real searcher, where it decides whether the search goes online; JsonIgnore keeps it out
        /// of the data file.
        /// </summary>
        [JsonIgnore]
        public bool Online { get; set; }

        // The one criteria the provider sends matches hidden and non-hidden updates: all of them.
        public SearchResult Search(string criteria)
        {
            // The criteria string is ignored and the store's own list is returned as it is,
            // whereas the real Search filters updates by the criteria it is given.
            return new SearchResult() { Updates = Updates };
        }

        public int GetTotalHistoryCount()
        {
            return History.Count;
        }

        public List<UpdateHistoryEntry> QueryHistory(int startIndex, int count)
        {
            return History.Skip(startIndex).Take(count).ToList();
        }
    }

    public class UpdateSession
    {
        /// <summary>
        /// Throws when there is no update store, as the real call does when the Windows Update
        /// service is disabled.
        /// </summary>
        public IUpdateSearcher CreateUpdateSearcher()
        {
            var path = Environment.GetEnvironmentVariable("WUAPILIB_DATA");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new COMException($"Windows Update service unavailable: no update store at '{path}'");
            }
            return JsonConvert.DeserializeObject<UpdateSearcher>(File.ReadAllText(path));
        }
    }
}
