/*
 * Runs diagnostics over the two test groups of TestFolder and checks the archive's entry names,
 * the progress, the order of task events, the listed options and the shipped definitions. Most
 * tests go through InternalDiagnosticsContract, passing the definitions folder, the archive path,
 * a ProgressInfo and ExecutionParameters. Two tests build a DiagnosticsEngine on a folder
 * themselves. Expected entries are named group/task/file and are compared in ordinal order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValteMex.Diagnostics.Contract;
using ValteMex.Diagnostics.Extensions;
using Xunit;

namespace ValteMex.Diagnostics.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Writes the archive to out/diagnostics.zip inside the test folder and returns its sorted
        /// entry names, so assertions can compare exact arrays; a new ProgressInfo is used when
        /// none is given.
        /// </summary>
        private static List<string> RunDiagnostics(TestFolder folder, ExecutionParameters parameters, ProgressInfo progress = null)
        {
            var zip = Path.Combine(folder.Path, "out", "diagnostics.zip");
            new InternalDiagnosticsContract().RunDiagnostics(folder.Path, zip, progress ?? new ProgressInfo(), parameters);
            return TestFolder.ZipEntries(zip);
        }

        [Fact]
        public void RunDiagnosticsStoresTheFilesOfEveryTaskThatCanRun()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            {
                var progress = new ProgressInfo();

                var entries = RunDiagnostics(folder, new ExecutionParameters { IgnoreFilesOlderThanDays = 1 }, progress);

                // old.log is 3 days old, past the one-day limit, so it is left out; the Xbox Only
                // task is expected to add nothing; Summary's pattern picks only new.log.
                Assert.Equal(new[] { "Machine/Config/app.config", "Machine/Logs/new.log", "Product/Dumps/crash.dmp", "Product/Summary/new.log" }, entries);
                // Five tasks are defined; the assertion expects four to count, leaving out the
                // Xbox one.
                Assert.Equal(4, progress.TotalTaskCount);
                Assert.Equal(DiagnosticsState.Finished, progress.State);
            }
        }

        [Fact]
        public void ZeroDaysKeepsOldFiles()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            {
                var entries = RunDiagnostics(folder, new ExecutionParameters { IgnoreFilesOlderThanDays = 0 });

                Assert.Contains("Machine/Logs/old.log", entries);
            }
        }

        [Fact]
        public void IncludedGroupsAndTasksDropTheOtherTasks()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            {
                // A task is kept when all its categories are listed; one without categories always is.
                var byCategory = RunDiagnostics(folder, new ExecutionParameters { IncludedGroups = new List<string> { "Log Files" } });
                // Logs (only Log Files) and Summary (no categories) are kept, while Config and
                // Dumps (whose Crash Dumps is not listed) are dropped; old.log is expected as
                // well, unlike in the one-day run.
                Assert.Equal(new[] { "Machine/Logs/new.log", "Machine/Logs/old.log", "Product/Summary/new.log" }, byCategory);

                var byTask = RunDiagnostics(folder, new ExecutionParameters { IncludedTasks = new List<string> { "Config", "Dumps" } });
                // The final task Summary is not listed, so its new.log is expected to be missing
                // too.
                Assert.Equal(new[] { "Machine/Config/app.config", "Product/Dumps/crash.dmp" }, byTask);
            }
        }

        [Fact]
        public void FinalTasksStartAfterAllOtherTasksFinished()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            using (var engine = new DiagnosticsEngine(new DirectoryInfo(folder.Path)) { OutputZipFile = Path.Combine(folder.Path, "out.zip") })
            {
                var events = new List<RunTasksStatusChangedEventArgs>();
                // The list is locked because events may be raised from more than one thread.
                engine.RunTasksStatusChanged += (sender, e) => { lock (events) events.Add(e); };

                engine.RunTasks(0);

                var finalStart = events.FindIndex(e => e.Description == "Summary" && !e.Finished);
                // The three finish events before Summary starts are those of Logs, Config and
                // Dumps, the other tasks that can run here.
                Assert.Equal(3, events.Take(finalStart).Count(e => e.Finished));
                Assert.Equal(100, events.Last().PercentCompleted);
            }
        }

        [Fact]
        public void GetDataCollectionOptionsListsGroupsAndTasks()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            {
                var options = new InternalDiagnosticsContract().GetDataCollectionOptions(folder.Path);

                Assert.Equal(new[] { "Machine", "Product" }, options.Select(o => o.Name));
                // Dumps is the first task of the second group, Product, and its categories are
                // expected in definition order.
                var dumps = options[1].Tasks[0];
                Assert.Equal("Dumps", dumps.Name);
                Assert.Equal(new[] { "Crash Dumps", "Log Files" }, dumps.Categories);
                Assert.True(dumps.IsChecked);
            }
        }

        [Fact]
        public void AnEntityTypeNeedsAnExtensionEngine()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            {
                // This folder loads no extension engine, so an entity type is expected to be
                // refused with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => new InternalDiagnosticsContract().RunDiagnostics(
                    folder.Path, Path.Combine(folder.Path, "out.zip"), new ProgressInfo(), new ExecutionParameters { EntityType = "Node", EntityId = "1" }));
            }
        }

        [Fact]
        public void ShippedDefinitionsUseTheCategoriesOfTheCommandLineSwitches()
        {
            var switchCategories = new[]
            {
                Strings.Resources.DIAGNCFGDATA_SO0_17, Strings.Resources.Diagnostics_Carsh_Dumps_Category_Title,
                Strings.Resources.Diagnostics_Log_Files_Category_Title, Strings.Resources.Diagnostics_Configuration_Files_Category_Title,
                Strings.Resources.Diagnostics_System_Information_Category_Title
            };

            // The base directory of the tests holds the shipped definitions, which this engine
            // loads.
            using (var engine = new DiagnosticsEngine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory)))
            {
                var tasks = engine.Groups.SelectMany(g => g.Tasks).ToList();

                Assert.NotEmpty(tasks);
                Assert.All(tasks.SelectMany(t => t.Categories), c => Assert.Contains(c, switchCategories));
                // ToLower makes the description match regardless of case.
                Assert.Contains(tasks, t => t.Description.ToLower().Contains("pending windows"));
            }
        }
    }
}
