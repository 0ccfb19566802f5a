/*
 * Runs WindowsUpdatesProvider end to end against the stub update store. Each test writes a JSON
 * store and a configuration file into its own temporary folder, points WUAPILIB_DATA at the store,
 * runs the provider with a list collector and checks what was collected and what the state file
 * holds. Runs within one test share the state file, so each run sees the records the previous run
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsUpdates;
using IXVEVO.TouchpointAnalyticsClient.Providers.WindowsUpdates;
using Interop.WUApiLib;
using Xunit;

namespace WindowsUpdates.Tests
{
    /// <summary>
    /// Runs the provider as the client does. One class, since WUAPILIB_DATA and the configuration
    /// instance are process-wide.
    /// </summary>
    public class WindowsUpdatesProviderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temporary folder,
        /// state file and configuration; Dispose deletes the folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly ProviderStateFile _stateFile;
        /// <summary>
        /// JSON fragment, in the single quotes Newtonsoft accepts, for a history entry of a
        /// successful installation; it is spliced into history objects without braces.
        /// </summary>
        private const string Installed = "'Operation':'uoInstallation','ResultCode':'orcSucceeded'";

        public WindowsUpdatesProviderTests()
        {
            // The state subfolder does not exist yet: ReadFile gives null until the first
            // WriteFile, which creates the folder.
            _stateFile = new ProviderStateFile(Path.Combine(_folder, "state", "WindowsUpdates.json"));
            // Replaces the process-wide configuration so that a setting written by another test
            // cannot carry over.
            Configure("{}");
        }

        public void Dispose()
        {
            // Clears the store path so that no later test finds this test's store.
            Environment.SetEnvironmentVariable("WUAPILIB_DATA", null);
            Directory.Delete(_folder, true);
        }

        private void Configure(string json)
        {
            var path = Path.Combine(_folder, "TaConfiguration.json");
            File.WriteAllText(path, json);
            TaConfigurationFile.Instance = new TaConfigurationFile(path);
        }

        /// <summary>
        /// Builds one update object; status and more are appended after the defaults and must start
        /// with a comma. A key they repeat comes later and replaces the default, as with A's
        /// 'dpHigh' in the first test, while Update("C") holds only id, title, dpNormal and
        /// utSoftware.
        /// </summary>
        private static string Update(string id, string status = "", string more = "")
        {
            return $"{{'Identity':{{'UpdateID':'{id}'}},'Title':'{id}','DownloadPriority':'dpNormal','Type':'utSoftware'{status}{more}}}";
        }

        /// <summary>
        /// One provider run over a store of these updates and history entries; null updates
        /// leave the store out, as when the Windows Update service is unavailable.
        /// </summary>
        private List<WindowsUpdatesDataClass> Run(string updates, string history = "", WindowsUpdatesProvider provider = null)
        {
            var dataFile = Path.Combine(_folder, "updates.json");
            File.WriteAllText(dataFile, $"{{'Updates':[{updates}],'History':[{history}]}}");
            // With updates null the store is still written but the variable is cleared, so the
            // stub's CreateUpdateSearcher throws a COMException.
            Environment.SetEnvironmentVariable("WUAPILIB_DATA", updates == null ? null : dataFile);
            var collector = new ListCollector();
            (provider ?? new WindowsUpdatesProvider()).CollectNewDataClasses(_stateFile, collector);
            // Cast throws if the provider collected any record that is not a
            // WindowsUpdatesDataClass.
            return collector.Collected.Cast<WindowsUpdatesDataClass>().ToList();
        }

        private class FailingSearchProvider : WindowsUpdatesProvider
        {
            /// <summary>
            /// Fails after a searcher exists, at the step that lists updates, unlike Run(null),
            /// which fails when the searcher is created.
            /// </summary>
            protected override List<WindowsUpdatesDataClass> GetWindowsUpdatesList(IUpdateSearcher uSearcher)
            {
                throw new COMException("The search failed");
            }
        }

        private class ListCollector : IDataClassCollector
        {
            public List<DataClass> Collected { get; } = new List<DataClass>();

            public void Collect(DataClass dataClass)
            {
                Collected.Add(dataClass);
            }
        }

        [Fact]
        public void FirstRunCollectsUpdatesAndHistoryWithHistoryWinning()
        {
            // Two classification categories: the test expects A's Classification and CategoryID
            // from the first of them, 'Drivers' and 'd', and not from the product category.
            var categories = ",'Categories':[{'Name':'OS','Type':'Product','CategoryID':'p'},"
                + "{'Name':'Drivers','Type':'UpdateClassification','CategoryID':'d'},{'Name':'Other','Type':'UpdateClassification','CategoryID':'o'}]";
            // H is both in the store and in history; C has only a failed installation and A only
            // an uninstallation in history, and the asserts show that neither of these changes
            // their status.
            var collected = Run(
                Update("A", ",'IsDownloaded':true,'DownloadPriority':'dpHigh','Type':'utDriver','KBArticleIDs':['1','2']", categories)
                + "," + Update("B", ",'IsInstalled':true") + "," + Update("C") + "," + Update("H"),
                $"{{{Installed},'UpdateIdentity':{{'UpdateID':'H'}},'Title':'Fix (KB42) and KB7','Categories':[{{'Name':'Fixes','Type':'updateclassification','CategoryID':'f'}}]}},"
                + "{'Operation':'uoInstallation','ResultCode':'orcFailed','UpdateIdentity':{'UpdateID':'C'}},"
                + "{'Operation':'uoUninstallation','ResultCode':'orcSucceeded','UpdateIdentity':{'UpdateID':'A'}}");

            Assert.Equal(new[] { "A", "B", "C", "H" }, collected.Select(u => u.Id));
            var a = collected[0];
            // KBCode 'KB2' comes from the last of A's KBArticleIDs, '1' and '2', with the prefix
            // added.
            Assert.Equal(("High", "Driver", "Downloaded", "KB2", "Drivers", "d"), (a.DownloadPriority, a.Type, a.Status, a.KBCode, a.Classification, a.CategoryID));
            Assert.Equal(new[] { "Installed", "Not Downloaded" }, collected.Skip(1).Take(2).Select(u => u.Status));
            var h = collected[3];
            // H takes its name, status and classification from the history entry; the first KB
            // number in the title gives KB42, and the lower-case 'updateclassification' still
            // counts.
            Assert.Equal(("Fix (KB42) and KB7", "Installed", "KB42", "Fixes"), (h.Name, h.Status, h.KBCode, h.Classification));
            var state = _stateFile.ReadFile();
            // The state file holds the collected list serialized as JSON; these two checks find
            // A's id and H's KB code in it.
            Assert.Contains("\"1\":\"A\"", state);
            Assert.Contains("\"10\":\"KB42\"", state);
        }

        [Fact]
        public void LaterRunsCollectOnlyNewOrChangedRecords()
        {
            Run(Update("A") + "," + Update("B"));

            // A new title alone makes no record new; this run still stores the renamed list, and
            // the next run's original title does not make A new either.
            Assert.Empty(Run(Update("A", "", ",'Title':'Renamed'") + "," + Update("B")));
            var changed = Run(Update("A") + "," + Update("B", ",'IsInstalled':true"));
            Assert.Equal(("B", "Installed"), (changed.Single().Id, changed.Single().Status));

            // Unreadable state deserializes to null and counts as an empty list, so every record
            // is new again.
            _stateFile.WriteFile("not json");
            Assert.Equal(2, Run(Update("A") + "," + Update("B")).Count);
        }

        [Fact]
        public void VanishedPendingUpdateIsReportedNotApplicableOnce()
        {
            Run(Update("A") + "," + Update("B") + "," + Update("I", ",'IsInstalled':true"));

            // B, never installed, disappears and is reported once as Not Applicable; I, which was
            // installed, disappears without a report.
            var vanished = Run(Update("A"));
            Assert.Equal(("B", "Not Applicable"), (vanished.Single().Id, vanished.Single().Status));
            // The next identical run reports nothing, so the Not Applicable record is not
            // repeated.
            Assert.Empty(Run(Update("A")));

            Run(Update("A") + "," + Update("C"));
            // With disableClean set, C vanishing from the store is not reported.
            Configure("{'providers':{'WindowsUpdates':{'disableClean':true}}}");
            Assert.Empty(Run(Update("A")));
        }

        [Fact]
        public void DncHistorySkipsTheHistory()
        {
            Configure("{'providers':{'WindowsUpdates':{'dncHistory':true}}}");

            // With dncHistory set, the history entry H is not collected, only the store's update
            // A.
            var collected = Run(Update("A"), $"{{{Installed},'UpdateIdentity':{{'UpdateID':'H'}},'Title':'H'}}");

            Assert.Equal("A", collected.Single().Id);
        }

        [Fact]
        public void TestingFlagAddsANewDummyUpdateEachRun()
        {
            Configure("{'testing':{'addDummyUpdate':true}}");

            var first = Run(Update("A")).Single(u => u.Name == "DummyUpdate");
            // In the second run a new dummy with a different id comes first, then the previous
            // dummy as Not Applicable; A is unchanged and goes unreported.
            var second = Run(Update("A"));

            Assert.Equal(2, second.Count);
            Assert.NotEqual(first.Id, second[0].Id);
            Assert.Equal((first.Id, "Not Applicable"), (second[1].Id, second[1].Status));
        }

        [Fact]
        public void UnavailableServiceOrFailedSearchEndsTheRunAndKeepsTheState()
        {
            Run(Update("A") + "," + Update("I", ",'IsInstalled':true"));
            var state = _stateFile.ReadFile();

            // A missing store and a failing search each end the run without an exception reaching
            // the test, and nothing is collected.
            Assert.Empty(Run(null));
            Assert.Empty(Run(Update("A"), "", new FailingSearchProvider()));
            // Neither failed run rewrote the state, so the next good run still compares against
            // the first run's records.
            Assert.Equal(state, _stateFile.ReadFile());
        }
    }
}
