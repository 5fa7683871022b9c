using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using ValteMex.Diagnostics.Contract;
using ValteMex.Diagnostics.Tasks.Extension;
using ValteMex.Logging;

namespace ValteMex.Diagnostics.Extensions
{
    /// <summary>
    /// Base of the diagnostics engines: loads the task groups from the definition files and stores the
    /// output of the tasks into a zip archive.
    /// </summary>
    public abstract class DiagnosticsElementBase
    {
        private const string FinishedTaskCountProperty = "FinishedTaskCount";

        protected static readonly Log Log = new Log();

        private readonly DirectoryInfo _directoryInfo;

        protected DiagnosticsElementBase(DirectoryInfo directoryInfo)
        {
            _directoryInfo = directoryInfo;
            OutputZipFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                $"ValteMexDiagnostics{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            LoadAllGroups();
        }

        /// <summary>
        /// Name pattern of the definition files that this engine loads.
        /// </summary>
        protected abstract string GroupDefinitionsFilePattern { get; }

        /// <summary>
        /// The engine also loads the definition files of every product that shares one of these keys.
        /// </summary>
        public abstract IEnumerable<string> PluginKeys { get; }

        public List<ITaskGroup> Groups { get; private set; }

        public string OutputZipFile { get; set; }

        public ProgressInfo ProgressInfo { get; set; }

        /// <summary>
        /// The selected tasks that can run on this platform.
        /// </summary>
        public int TotalTaskCount
        {
            get { return Groups.SelectMany(g => g.Tasks).Count(t => t.EnabledOnThisPlatform && t.ShouldExecute); }
        }

        public event EventHandler<RunTasksStatusChangedEventArgs> RunTasksStatusChanged;

        public abstract void RunTasks(ExecutionParameters parameters);

        /// <summary>
        /// Reads the groups of the definition files in the engine's folder and in the installed
        /// folders of the products that share a plug-in key with it. A file that can't be read is
        /// logged and skipped.
        /// </summary>
        public void LoadAllGroups()
        {
            var folders = new[] { _directoryInfo.FullName }
                .Concat(ExtensionManager.Products
                    .Where(p => p.PluginKeys.Intersect(PluginKeys).Any())
                    .SelectMany(p => p.InstalledAssemblyFolders)
                    .Where(f => f != null)
                    .Select(Path.GetFullPath))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(Directory.Exists);

            Groups = folders.SelectMany(f => Directory.GetFiles(f, GroupDefinitionsFilePattern))
                .SelectMany(LoadGroups)
                .ToList();
        }

        /// <summary>
        /// Creates the archive's folder when it is missing.
        /// </summary>
        protected static void EnsureZipPathIsCorrect(string zipPath)
        {
            if (string.IsNullOrWhiteSpace(zipPath)) throw new ArgumentException("No output zip file is set.");

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath)));
        }

        /// <summary>
        /// Runs the tasks in parallel. Each zip entry is written once, under a lock, since the stream
        /// is not thread-safe; a task that fails is logged and counted as finished. When the calling
        /// thread leaves early (the run is aborted), the tasks still running stop storing within one
        /// buffer, before the caller closes the stream.
        /// </summary>
        protected void ExecuteTasksParallel(IEnumerable<TaskWrapper> tasks, ZipOutputStream zipOutputStream,
            ConcurrentDictionary<string, string> files, Dictionary<string, object> properties)
        {
            var stopped = new CancellationTokenSource();
            if (ProgressInfo != null) ProgressInfo.State = DiagnosticsState.Running;

            try
            {
                Parallel.ForEach(tasks, (task, loopState) =>
                {
                    OnRunTasksStatusChanged(task.Description, false, properties);
                    try
                    {
                        foreach (var file in task.GetFiles(properties))
                        {
                            if (!files.TryAdd(file.Key, file.Value)) continue;

                            using (var source = OpenSourceFile(file.Value))
                            {
                                if (source == null) continue;

                                lock (zipOutputStream)
                                {
                                    if (stopped.IsCancellationRequested)
                                    {
                                        loopState.Stop();
                                        return;
                                    }

                                    Task.OnStoringFile(this, file.Value);
                                    zipOutputStream.PutNextEntry(new ZipEntry(file.Key) { DateTime = File.GetLastWriteTime(file.Value) });
                                    if (!CopyUntilStopped(source, zipOutputStream, stopped.Token))
                                    {
                                        loopState.Stop();
                                        return;
                                    }

                                    zipOutputStream.CloseEntry();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Task {task.Description} failed.", e);
                    }

                    lock (properties) properties[FinishedTaskCountProperty] = GetFinishedTaskCount(properties) + 1;
                    OnRunTasksStatusChanged(task.Description, true, properties);
                });
            }
            finally
            {
                stopped.Cancel();
                // Waits for the task storing a file to see the stop.
                lock (zipOutputStream) { }
            }

            if (ProgressInfo != null && GetFinishedTaskCount(properties) >= ProgressInfo.TotalTaskCount)
                ProgressInfo.State = DiagnosticsState.Finished;
        }

        private void OnRunTasksStatusChanged(string description, bool finished, Dictionary<string, object> properties)
        {
            var total = TotalTaskCount;
            var percent = total == 0 ? 100 : Math.Min(100, GetFinishedTaskCount(properties) * 100 / total);
            RunTasksStatusChanged?.Invoke(this, new RunTasksStatusChangedEventArgs(description, finished, percent));
        }

        private static int GetFinishedTaskCount(Dictionary<string, object> properties)
        {
            lock (properties)
            {
                object finished;
                return properties.TryGetValue(FinishedTaskCountProperty, out finished) ? (int)finished : 0;
            }
        }

        private static bool CopyUntilStopped(Stream source, Stream target, CancellationToken stop)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (stop.IsCancellationRequested) return false;
                target.Write(buffer, 0, read);
            }

            return true;
        }

        /// <summary>
        /// Returns null, after logging, for a file that can't be opened; files still being written by
        /// others are read as they are.
        /// </summary>
        private static Stream OpenSourceFile(string path)
        {
            try
            {
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Error($"Cannot read {path}.", e);
                return null;
            }
        }

        /// <summary>
        /// A definition file holds groups of tasks; each task names its categories and the folders and
        /// name patterns of the files it stores, and may name the platform it is for and be final:
        /// &lt;taskGroups&gt;&lt;group description=".."&gt;&lt;task description=".." platform="Win32NT" final="true"&gt;
        /// &lt;category&gt;..&lt;/category&gt;&lt;files folder="%SystemRoot%\.." pattern="*.log"/&gt;&lt;/task&gt;&lt;/group&gt;&lt;/taskGroups&gt;
        /// </summary>
        private static IEnumerable<ITaskGroup> LoadGroups(string definitionFile)
        {
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = XmlReader.Create(definitionFile, settings))
                {
                    return XDocument.Load(reader).Root.Elements("group")
                        .Select(g => new BasicTaskGroup((string)g.Attribute("description"), g.Elements("task")
                            .Select(t => (ITask)new FileCollectionTask(
                                (string)t.Attribute("description"),
                                t.Elements("category").Select(c => c.Value),
                                t.Elements("files").Select(f => new KeyValuePair<string, string>((string)f.Attribute("folder"), (string)f.Attribute("pattern"))).ToList(),
                                (string)t.Attribute("platform"),
                                (bool?)t.Attribute("final") ?? false))
                            .ToList()))
                        .ToList();
                }
            }
            catch (Exception e)
            {
                Log.Error($"Cannot load the task definitions of {definitionFile}.", e);
                return Enumerable.Empty<ITaskGroup>();
            }
        }
    }
}
