/*
 * Runs the machine-level diagnostics tasks and packs their output into a single zip at
 * OutputZipFile. Its group definitions are found through the machine definitions file pattern in
 * the folder passed to the base class. RunTasks wraps each platform-enabled task with its group
 * and day cutoff and keeps only those marked to execute. It then appends an optional attachments
 * group and runs the tasks in two parallel phases, all others first and final ones second. Both
 * phases share one zip stream, one file map and one property bag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;

using ValteMex.Diagnostics.Contract;
using ValteMex.Diagnostics.Extensions;
using ValteMex.Diagnostics.Extensions.Util;

namespace ValteMex.Diagnostics
{
    /// <summary>
    /// Engine running the machine diagnostics tasks and packing their output into a zip file.
    /// </summary>
    class DiagnosticsEngine : DiagnosticsElementBase, IDisposable
    {

        protected override string GroupDefinitionsFilePattern { get; } = FileExtensionSettings.MachineDefinitionsFilePattern;

        public DiagnosticsEngine(DirectoryInfo directoryInfo) : base(directoryInfo)
        {
        }

        /// <summary>
        /// define just one Diagnostics DLL for the engine
        /// </summary>
        public override IEnumerable<string> PluginKeys
        {
            get
            {
                // A one-element array whose only entry is null, giving the engine exactly one
                // plugin key.
                return new string[1];
            }
        }

        public override void RunTasks(ExecutionParameters parameters)
        {
            RunTasks(parameters.IgnoreFilesOlderThanDays);
        }

        public void RunTasks(int ignoreLogFilesOlderThanDays, ITaskGroup attachmentsGroup = null)
        {
            Log.DebugFormat("Skipping files older then {0} days.", ignoreLogFilesOlderThanDays);
            try
            {
                EnsureZipPathIsCorrect(OutputZipFile);
                var files = new ConcurrentDictionary<string, string>();
                var properties = new Dictionary<string, object>();

                // File.Create overwrites any existing zip at that path.
                using (Stream diagnosticsOut = File.Create(OutputZipFile))
                {
                    using (var zsOut = new ZipOutputStream(diagnosticsOut))
                    {
                        zsOut.SetLevel(Deflater.BEST_COMPRESSION);
                        // Zip64 is off, so the archive uses only the classic zip size limits.
                        zsOut.UseZip64 = UseZip64.Off;

                        // apply ignoreFileOlderThanDays mechanism
                        // run the tasks
                        var allTasks = Groups.SelectMany(g => g.Tasks.Where(t => t.EnabledOnThisPlatform)
                            .Select(t => TaskWrapper.WrapTask(t, g, ignoreLogFilesOlderThanDays)))
                            .Where(t => t.ShouldExecute).ToList();

                        // Attacments group will be passed with GUI.
                        if (attachmentsGroup != null && attachmentsGroup.Tasks.Any())
                        {
                            // Attachment tasks get no day cutoff and are added without checking
                            // ShouldExecute.
                            allTasks.AddRange(attachmentsGroup.Tasks.Select(t => TaskWrapper.WrapTask(t, attachmentsGroup)));
                        }

                        // Both sequences are lazy queries over allTasks, evaluated when their
                        // phase runs; Except also removes duplicate wrappers.
                        var finalTasks = allTasks.Where(t => t.IsFinal);
                        var tasksOtherThanFinal = allTasks.Except(finalTasks);

                        if (ProgressInfo != null)
                        {
                            ProgressInfo.TotalTaskCount = TotalTaskCount;
                        }

                        // Final tasks are started only after the call for the other phase has
                        // returned.
                        IEnumerable<TaskWrapper>[] tasksPerPhases = { tasksOtherThanFinal, finalTasks };
                        foreach (var phase in tasksPerPhases)
                        {
                            if (phase == null) continue;
                            ExecuteTasksParallel(phase, zsOut, files, properties);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // When a thread abort is requested the catch neither rethrows nor marks the run
                // cancelled; any other failure sets the Cancelled state and is rethrown.
                if (!Thread.CurrentThread.ThreadState.HasFlag(ThreadState.AbortRequested))
                {
                    if (ProgressInfo != null)
                    {
                        ProgressInfo.State = DiagnosticsState.Cancelled;
                    }
                    throw;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// There is nothing to release, so both paths simply return.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
        }
    }
}
