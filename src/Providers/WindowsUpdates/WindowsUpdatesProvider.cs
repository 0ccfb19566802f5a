/*
 * Reads Windows Update data through the WUApiLib COM interface and hands the resulting records to
 * the data class collector. CollectNewDataClasses runs GetWindowsUpdates on a worker task and
 * waits up to three minutes for it. GetWindowsUpdates runs an offline search of the update list
 * and reads the install history, turns each entry into a WindowsUpdatesDataClass through the two
 * GetDataClassFromUpdate overloads, and merges the two so that a history record replaces a list
 * record with the same Id. Unless cleaning is disabled in configuration, an optional test record
 * is added. Updates still pending in the previous state file but no longer found are then carried
 * forward as "Not Applicable". The final list is passed with the state file to
 * CollectOnlyNewAndStoreOldDataClasses.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using System;
using System.Collections.Generic;

using System.Linq;
using System.Text.RegularExpressions;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Interop.WUApiLib;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsUpdates;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.WindowsUpdates
{
    public class WindowsUpdatesProvider : Commons.Provider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WindowsUpdatesProvider));
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(WindowsUpdatesProvider));

        public override string Name
        {
            get
            {
                return "WindowsUpdates";
            }
        }

        public override System.Type DataClassType
        {
            get
            {
                return typeof(WindowsUpdatesDataClass);
            }
        }

        public override WindowsEventCodes DefaultErrorCode
        {
            get
            {
                return WindowsEventCodes.ERR_PROVIDER_WINDOWSUPDATES;
            }
        }

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile,
            IDataClassCollector dataClassCollector)
        {
            Task<List<WindowsUpdatesDataClass>> windowsUpdatesTask;
            List<WindowsUpdatesDataClass> windowsUpdates;

            try
            {
                windowsUpdatesTask = Task.Run(() => GetWindowsUpdates());
                // If the search takes longer than three minutes, this returns without cancelling
                // it. A faulted task makes Wait throw, and the catch below handles that. A null
                // result means the updates could not be read. Either way nothing is collected
                // this run.
                windowsUpdatesTask.Wait(TimeSpan.FromMinutes(3)); //3min timeout
                // Result is only read after RanToCompletion is confirmed, through
                // short-circuiting, so the check never blocks on a search that is still running.
                if (windowsUpdatesTask.Status != TaskStatus.RanToCompletion || !windowsUpdatesTask.IsCompleted || windowsUpdatesTask.Result == null)
                {
                    LOG.Info("Failed to get windows updates, ending for provider");
                    // A task that is still running cannot be disposed.
                    if (windowsUpdatesTask.IsCompleted)
                    {
                        windowsUpdatesTask.Dispose();
                    }
                    return;
                }
                else
                {
                    windowsUpdates = windowsUpdatesTask.Result;
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Failed to get windows updates : {ex.Message}");
                _logManager.LogWindowsEventInformation(ex.Message, WindowsEventCodes.ERR_PROVIDER_WINDOWSUPDATES);
                return;
            }
            // windowsUpdates is non-null here, because a null result returned above.
            LOG.Info($"returned dataclass count {windowsUpdates.Count}");

            try
            {
                // ReadBool yields a nullable value, and a missing key
                // "providers.WindowsUpdates.disableClean" counts as false, so cleaning runs by
                // default.
                if (!(TaConfigurationFile.Instance.ReadBool($"providers.{Name}.disableClean") ?? false))
                {
                    // The test record is added before cleanup and gets a fresh Id each run. If an
                    // earlier test record with status "Not Downloaded" is read back from the state
                    // file, it can never be matched, so cleanup reports it as "Not Applicable".
                    AddDummyUpdate(windowsUpdates);
                    this.CleanOldUpdatesState(providerStateFile, windowsUpdates);
                }
            }
            catch (Exception e)
            {
                // A cleanup failure is only logged at debug level. Collection still goes ahead
                // with the list as it stands, which may already hold some carried-forward records.
                LOG.Debug(e.Message ?? "");
            }

            this.CollectOnlyNewAndStoreOldDataClasses(windowsUpdates, providerStateFile, dataClassCollector);
        }
        private List<WindowsUpdatesDataClass> GetWindowsUpdates()
        {
            var data = new List<WindowsUpdatesDataClass>();
            List<WindowsUpdatesDataClass> updateEvents = new List<WindowsUpdatesDataClass>();
            List<WindowsUpdatesDataClass> historyEvents = new List<WindowsUpdatesDataClass>();
            Interop.WUApiLib.IUpdateSearcher searcher = null;
            try
            {
                // Online = false makes searches use the locally cached update data rather than
                // contacting the update service.
                searcher = (new Interop.WUApiLib.UpdateSession()).CreateUpdateSearcher();
                searcher.Online = false; 
            }
            catch (Exception ex)
            {
                LOG.Warn("Cannot create update searcher: " + ex.Message);
            }

            // Null, not an empty list, so that cleanup does not take every previously pending
            // update for vanished.
            if (searcher == null)
            {
                string message = "Failed to create searcher, either service is disabled or some exception encountered";
                _logManager.LogWindowsEventInformation(message, WindowsEventCodes.WARN_UNABLETO_SECTION);
                LOG.Warn(message);
                return null;
            }

            // A failed list search ends the run in the same way. A failed history read leaves
            // the history empty, and the list is still used.
            try
            {
                updateEvents = this.GetWindowsUpdatesList(searcher) ?? new List<WindowsUpdatesDataClass>(0);
                LOG.Info($"Collected #{updateEvents.Count} updates from list");
            }
            catch (Exception ex)
            {
                string message = $"Error getting Windows updates, {ex}";
                _logManager.LogWindowsEventInformation(message, WindowsEventCodes.WARN_UNABLETO_SECTION);
                LOG.Warn(message);
                return null;
            }
            try
            {
                historyEvents = this.GetWindowsUpdatesHistory(searcher) ?? new List<WindowsUpdatesDataClass>(0);
                LOG.Info($"Collected #{historyEvents.Count} updates from history");
            }
            catch (Exception ex)
            {
                string message = "Failed to get history, either service is disabled or some exception encountered: " + ex.Message;
                _logManager.LogWindowsEventInformation(message, WindowsEventCodes.WARN_UNABLETO_SECTION);
                LOG.Warn(message);
            }
            // Keeps list records that have no history record with the same Id, then appends every
            // history record. For example, list {A, B} and history {B installed, C} give {A, B
            // installed, C}. Several history entries with the same Id are all kept.
            foreach (var update in updateEvents)
            {
                if (historyEvents.Find(u => u.Id == update.Id) == null)
                {
                    data.Add(update);
                }
            }

            data.AddRange(historyEvents);
            return data;
        }
        protected virtual List<WindowsUpdatesDataClass> GetWindowsUpdatesList(Interop.WUApiLib.IUpdateSearcher uSearcher)
        {
            var updatesEvents = new List<WindowsUpdatesDataClass>();
            // The criteria match both hidden and non-hidden updates.
            var searchResult = uSearcher.Search("IsHidden = 0 OR IsHidden = 1");

            var message = $"WUApiLib returned {searchResult.Updates.Count} Windows Updates";
            LOG.Debug(message);
            _logManager.LogWindowsEventInformation(message, WindowsEventCodes.INF_UPDATE_LIST);

            foreach (IUpdate5 update in searchResult.Updates)
            {
                try
                {
                    updatesEvents.Add(GetDataClassFromUpdate(update));
                    // A mismatch is logged as an error, but the record has already been added,
                    // with its Status taken from IsInstalled.
                    if (update.IsInstalled != update.IsPresent)
                    {
                        var invalidUpdateLog = $"Installation Status mismatch found Title : {update.Title}, IsPresent : {update.IsPresent.ToString()} IsInstalled : {update.IsInstalled.ToString()}";
                        LOG.Debug(invalidUpdateLog);
                        _logManager.LogWindowsEventError(invalidUpdateLog, WindowsEventCodes.InValidWindowsUpdate);
                    }
                    LOG.Debug($"Update Info Name : {update.Title}, Unpdate ID : {update.Identity.UpdateID}, Update Revision Number : {update.Identity.RevisionNumber.ToString()} ");
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error getting Windows update" + ex);
                    _logManager.LogWindowsEventError($"Error getting Windows update: {ex.ToString()}", WindowsEventCodes.WARN_UNABLE_WINDOWS_UPDATES);
                }
            }

            return updatesEvents;

        }
        protected virtual List<WindowsUpdatesDataClass> GetWindowsUpdatesHistory(Interop.WUApiLib.IUpdateSearcher uSearcher)
        {
            var updatesEvents = new List<WindowsUpdatesDataClass>();
            // When "providers.WindowsUpdates.dncHistory" is true, history is skipped and an empty
            // list is returned, so every list record survives the merge.
            if (TaConfigurationFile.Instance.ReadBool($"providers.{this.Name}.dncHistory") ?? false)
            {
                return updatesEvents;
            }

            // Queries the whole history, from index 0 up to the total count.
            int totalHistoryCount = uSearcher.GetTotalHistoryCount();
            var windowsUpdatesHistory = uSearcher.QueryHistory(0, totalHistoryCount);

            foreach (IUpdateHistoryEntry2 update in windowsUpdatesHistory)
            {
                try
                {
                    var dataClass = GetDataClassFromUpdate(update);
                    // A null result marks an entry that is not a successful installation, and it
                    // is dropped.
                    if (dataClass != null)
                    {
                        updatesEvents.Add(dataClass);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error getting Windows update History", ex);
                    _logManager.LogWindowsEventError($"Error getting Windows update History: {ex.ToString()}", WindowsEventCodes.WARN_UNABLE_WINDOWS_UPDATES);
                }
            }

            return updatesEvents;
        }
        private static WindowsUpdatesDataClass GetDataClassFromUpdate(IUpdate5 update)
        {
            // Substring(2) strips the two-letter WUApiLib enum prefix, so dpNormal becomes
            // "Normal" and utSoftware becomes "Software". Status checks IsInstalled before
            // IsDownloaded. DateTime is the collection time, not the install time.
            var data = new WindowsUpdatesDataClass()
            {
                DateTime = DateTime.Now,
                Id = update.Identity.UpdateID,
                Name = update.Title,
                Description = update.Description,
                DownloadPriority = update.DownloadPriority.ToString().Substring(2),
                Type = update.Type.ToString().Substring(2),
                Status = update.IsInstalled ? "Installed" : (update.IsDownloaded ? "Downloaded" : "Not Downloaded"),
                MinDownloadSize = update.MinDownloadSize,
                MaxDownloadSize = update.MaxDownloadSize,
                Severity = update.MsrcSeverity
            };

            // When there are several KB IDs the last one wins. With none, KBCode stays null.
            foreach (string kbArticleId in update.KBArticleIDs)
            {
                data.KBCode = "KB" + kbArticleId;
            }

            // Takes the first category whose Type matches "UpdateClassification" without regard to
            // case. If none matches, Classification and CategoryID keep their empty defaults.
            foreach (ICategory category in update.Categories)
            {
                if (category.Type.ToLower() == "UpdateClassification".ToLower())
                {
                    data.Classification = category.Name;
                    data.CategoryID = category.CategoryID;
                    break;
                }
            }
            return data;
        }
        private static WindowsUpdatesDataClass GetDataClassFromUpdate(IUpdateHistoryEntry2 update)
        {
            // Only a successful installation is reported, as Installed; a failed or aborted attempt
            // or an uninstallation gives null, so that it does not replace the update in the list.
            // Size, priority, type and severity are not set, so sizes stay zero and the strings
            // stay null.
            if (update.Operation != UpdateOperation.uoInstallation
                || (update.ResultCode != OperationResultCode.orcSucceeded && update.ResultCode != OperationResultCode.orcSucceededWithErrors))
            {
                return null;
            }
            // DateTime is the date of the history entry, unlike list records, which are stamped
            // with the current time.
            var data = new WindowsUpdatesDataClass()
            {
                DateTime = update.Date,
                Id = update.UpdateIdentity.UpdateID,
                Name = update.Title,
                Description = update.Description,
                Status = "Installed",
            };

            try
            {
                // Takes the first "KB" followed by digits in the title, so a title ending
                // "(KB5034441)" gives "KB5034441". The match is case-sensitive. A null title makes
                // Match throw, the empty catch swallows it, and KBCode stays null.
                var re = new Regex(@"(KB(\d)+)");
                var m = re.Match(data.Name);
                if (m.Success)
                {
                    data.KBCode = m.Groups[1].ToString();
                }
            }
            catch
            {
                //Ignore
            }

            foreach (ICategory category in update.Categories)
            {
                if (category.Type.ToLower() == "UpdateClassification".ToLower())
                {
                    data.Classification = category.Name;
                    data.CategoryID = category.CategoryID;
                    break;
                }
            }

            return data;
        }

        private void CleanOldUpdatesState(ProviderStateFile providerStateFile, List<WindowsUpdatesDataClass> newDataClasses)
        {
            // Keeps only previously stored records that are still pending, meaning any status
            // other than "Installed" or "Not Applicable". A null deserialization result leaves
            // nothing to check.
            var odcList = DataClassUtils.DeserializeArray<WindowsUpdatesDataClass>(providerStateFile.ReadFile())?.FindAll(
                dc => dc.Status != "Installed" && dc.Status != "Not Applicable");

            foreach (var odc in (odcList ?? Enumerable.Empty<WindowsUpdatesDataClass>()))
            {
                // If the state holds X as "Not Downloaded" and this run finds no X, X is re-added
                // as "Not Applicable" with the current time. On the next run that status filters X
                // out above, so it is not reported again.
                if (newDataClasses.Find(dc => dc.Id == odc.Id) == null)
                {
                    LOG.Info(odc.Id + " is neither installed nor found anymore");
                    odc.Status = "Not Applicable";
                    odc.DateTime = System.DateTime.Now;
                    newDataClasses.Add(odc);
                }
            }
        }

        private static void AddDummyUpdate(List<WindowsUpdatesDataClass> newDataClasses)
        {
            try
            {
                // The record is added only when the testing flag is set. Any exception here is
                // logged at debug level and ignored.
                if (TestingProperties.Instance.AddDummyUpdate)
                {
                    // A null list is skipped by the null-conditional call rather than throwing.
                    newDataClasses?.Add(new WindowsUpdatesDataClass()
                    {
                        DateTime = DateTime.Now,
                        Id = Guid.NewGuid().ToString(),
                        CategoryID = Guid.NewGuid().ToString(),
                        Name = "DummyUpdate",
                        Description = "Dummy Update for testing purpose (KB0000000)",
                        Type = "Update",
                        Severity = "Critical",
                        Status = "Not Downloaded",
                        Classification = "Dummy Updates",
                        DownloadPriority = "Normal"
                    });
                }
            }
            catch (Exception ex)
            {
                LOG.Debug("Exception while adding dummy update " + ex.Message);
            }
        }
    }
}
