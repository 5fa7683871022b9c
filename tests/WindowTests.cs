/*
 * xUnit tests that drive the diagnostics window's view models against a temporary folder. Each
 * test builds a TestFolder, opens a DiagnosticsCollector over a DiagnosticsEngine rooted there,
 * and reaches the Configuration page through the collector's string indexer. The tests then act
 * through that page's commands and properties and check the current page, the selection states,
 * the summary text and the written archive. DataSelection holds saved selection state that is
 * shared between tests, so it is reset before each one.
 */
using System.IO;
using System.Linq;
using ValteMex.Diagnostics.ViewModel;
using Xunit;

namespace ValteMex.Diagnostics.Tests
{
    public class WindowTests
    {
        public WindowTests()
        {
            // xUnit creates a new instance for every test, so this reset runs before each test and
            // stops a selection saved by one test from changing what another one loads.
            DataSelection.ResetState();
        }

        /// <summary>
        /// The collector is handed back as well, because tests need to inspect its CurrentPage,
        /// Groups and events alongside the returned page.
        /// </summary>
        private static Configuration OpenWindow(TestFolder folder, out DiagnosticsCollector collector)
        {
            collector = new DiagnosticsCollector(new DiagnosticsEngine(new DirectoryInfo(folder.Path)));
            return (Configuration)collector["Configuration"];
        }

        [Fact]
        public void TheWindowOpensOnTheConfigurationPage()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            {
                var configuration = OpenWindow(folder, out var collector);

                Assert.Same(configuration, collector.CurrentPage);
                Assert.Equal(new[] { "Machine", "Product" }, configuration.Groups.Select(g => g.Description));
                Assert.Equal(new[] { "Configuration Files", "Crash Dumps", "Log Files", "Other" }, configuration.Categories.Select(c => c.Description));
                Assert.Equal(new[] { "Summary" }, configuration.Categories.Last().Tasks.Select(t => t.Description));
                // From the two-group folder, all five task items start selected.
                Assert.Equal("5 of 5 data items will be included (1 not available on this computer).", configuration.Summary);
            }
        }

        [Fact]
        public void TogglesChangeTheSelectionAndTheSummary()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            {
                var configuration = OpenWindow(folder, out var collector);
                var machine = configuration.Groups[0];
                var logs = configuration.Categories.Single(c => c.Description == "Log Files");

                configuration.ToggleTaskItemCommand.Execute(machine.Tasks[0]);
                // Toggling a view item changes ShouldExecute on the underlying collector task as
                // well.
                Assert.False(collector.Groups[0].Tasks[0].ShouldExecute);
                // The first Machine task belongs to Log Files. Its group and its category
                // therefore both become mixed, which shows as null.
                Assert.Null(machine.ShouldExecute);
                Assert.Null(logs.ShouldExecute);
                Assert.StartsWith("4 of 5", configuration.Summary);

                // A mixed container selects all its tasks, a full one clears them.
                configuration.ToggleTaskItemCommand.Execute(logs);
                // Selecting every Log Files task restores the one cleared Machine task, so Machine
                // is full again.
                Assert.Equal(true, machine.ShouldExecute);
                configuration.ToggleTaskItemCommand.Execute(machine);
                Assert.Equal(false, machine.ShouldExecute);
                // Log Files stays mixed because it also has a task outside Machine. Machine holds
                // three of the five tasks, so clearing them leaves 5 − 3 = 2.
                Assert.Null(logs.ShouldExecute);
                Assert.StartsWith("2 of 5", configuration.Summary);
            }
        }

        [Fact]
        public void ASavedSelectionComesBackOnTheNextLoad()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            {
                var configuration = OpenWindow(folder, out _);
                // The Product group is full, so toggling it clears both of its tasks before the
                // state is saved.
                configuration.ToggleTaskItemCommand.Execute(configuration.Groups[1]);
                DataSelection.SaveState(configuration.Groups.SelectMany(g => g.Tasks));

                var reloaded = OpenWindow(folder, out _);

                // The reset happens before the assertion, so the saved state is cleared even if
                // the assertion fails.
                DataSelection.ResetState();
                Assert.Equal(new[] { true, true, true, false, false }, reloaded.Groups.SelectMany(g => g.Tasks).Select(t => t.ShouldExecute));
            }
        }

        [Fact]
        public void CollectingGoesThroughProgressToOutcome()
        {
            using (var folder = new TestFolder().WithTwoGroups())
            {
                var configuration = OpenWindow(folder, out var collector);
                configuration.FileName = Path.Combine(folder.Path, "out", "diagnostics.zip");
                configuration.Comments = "It fails at noon.";
                // Crash Dumps starts full, so this toggle excludes it, and no crash dump entry is
                // expected in the archive.
                configuration.ToggleTaskItemCommand.Execute(configuration.Categories.Single(c => c.Description == "Crash Dumps"));
                // Both attachments are named notes.txt, and the second one is stored as
                // notes(1).txt.
                collector.Attachments = new[] { folder.Write("a/notes.txt", "first"), folder.Write("b/notes.txt", "second") };
                var progressShown = false;
                // The Progress page may already be gone by the time the outcome appears. Every
                // property change is checked instead, and |= keeps the flag true once progress has
                // been seen.
                collector.PropertyChanged += (sender, e) => progressShown |= collector["Progress"] != null;

                collector.CollectDiagnostics();
                TestFolder.WaitUntil(() => collector["Outcome"] != null);

                Assert.True(progressShown);
                var entries = TestFolder.ZipEntries(configuration.FileName);
                // Comments.txt holds the Comments text, and each collected file lies under its
                // group and task folders.
                Assert.Equal(new[] { "Comments.txt", "Machine/Config/app.config", "Machine/Logs/new.log", "Machine/Logs/old.log", "Product/Summary/new.log", "notes(1).txt", "notes.txt" }, entries);
                Assert.Equal($"Size: {new FileInfo(configuration.FileName).Length} B", ((Outcome)collector.CurrentPage).SizeInfo);
            }
        }

        [Fact]
        public void CancelDeletesTheArchiveAndReturnsToConfiguration()
        {
            using (var folder = new TestFolder())
            {
                folder.WriteDefinition("<group description='Big'><task description='Big'><files folder='data' pattern='*.bin' /></task></group>");
                // A fixed seed makes the data repeatable. Random bytes hardly compress, so four 16
                // MiB files take long enough to store that the cancel arrives mid-write.
                var random = new System.Random(1);
                Directory.CreateDirectory(Path.Combine(folder.Path, "data"));
                for (var i = 0; i < 4; i++)
                {
                    var data = new byte[16 * 1024 * 1024];
                    random.NextBytes(data);
                    File.WriteAllBytes(Path.Combine(folder.Path, "data", i + ".bin"), data);
                }

                var configuration = OpenWindow(folder, out var collector);
                configuration.FileName = Path.Combine(folder.Path, "out.zip");
                var storing = false;
                collector.EngineStoringFileStatusChanged += (sender, e) => storing = true;

                collector.CollectDiagnostics();
                // Waiting for the first storing event ensures the archive is already being written
                // when the cancel is issued.
                TestFolder.WaitUntil(() => storing);
                ((Progress)collector.CurrentPage).CancelCommand.Execute(null);
                TestFolder.WaitUntil(() => collector["Configuration"] != null);

                Assert.Same(configuration, collector.CurrentPage);
                // Cancelling both restores the same Configuration instance and removes the partial
                // archive.
                Assert.False(File.Exists(configuration.FileName));
            }
        }
    }
}
