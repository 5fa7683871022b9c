/*
 * Remotable entry point (a MarshalByRefObject with an unlimited lease) through which a caller runs
 * diagnostics or lists what can be collected. RunDiagnostics first sets the culture and loads
 * extensions from the engine path. When no entity type is given, it builds a machine engine,
 * narrows its tasks with the group and task filters and runs it. Otherwise it asks the extensions
 * for an "Entity" engine and runs that unfiltered. GetDataCollectionOptions reports each group
 * with its tasks, categories and default selection. Unhandled exceptions in the domain are logged
 * by a handler attached in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using ValteMex.Diagnostics.Contract;
using ValteMex.Diagnostics.Extensions;
using ValteMex.Logging;

namespace ValteMex.Diagnostics
{
    public sealed class InternalDiagnosticsContract : MarshalByRefObject, IInternalDiagnosticsContract
    {
        private static readonly Log Log = new Log();

        public InternalDiagnosticsContract()
        {
            // The static handler is subscribed once per instance created, so several instances log
            // the same exception several times.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        public void RunDiagnostics(
            string engPath,
            string filePath,
            ProgressInfo progressInfo,
            ExecutionParameters execParameters)
        {
            // Must run before either engine is created so the extensions are loaded from engPath.
            PrepareResources(engPath);

            // Null or empty entity type selects the machine engine; Filter is applied only on this
            // path.
            if (string.IsNullOrEmpty(execParameters.EntityType))
            {
                using (var engine = CreateEngine(engPath))
                {
                    engine.ProgressInfo = progressInfo;
                    engine.OutputZipFile = filePath;

                    Filter(engine, execParameters);

                    engine.RunTasks(execParameters);
                }
            }
            else
            {
                Log.DebugFormat("Creating engine for entity {0} ID {1}", execParameters.EntityType, execParameters.EntityId);

                var engine = CreateEntityEngine(engPath);

                // Null means no extension supplied an engine for the "Entity" key.
                if (engine == null)
                {
                    Log.Error("Unable to create the Orion Diagnostics Entity Engine, are you missing the Orion Tasks Extension Plugin?");
                    throw new InvalidOperationException("Unable to create the Orion Diagnostics Entity Engine, are you missing the Orion Tasks Extension Plugin?");
                }

                engine.ProgressInfo = progressInfo;
                engine.OutputZipFile = filePath;

                engine.RunTasks(execParameters);
            }

        }

        /// <summary>
        /// Builds one option per group in engine order; IsChecked reflects ShouldExecute as loaded
        /// from the definitions, before any filter.
        /// </summary>
        public List<DataCollectionOption> GetDataCollectionOptions(string enginePath)
        {
            using (var engine = CreateEngine(enginePath))
            {
                var options = new List<DataCollectionOption>();
                foreach (var group in engine.Groups)
                {
                    var groupModel = new DataCollectionOption()
                    {
                        Name = group.Description,
                        Tasks = new List<DataCollectionOptionTask>()
                    };


                    foreach (ITask task in group.Tasks)
                    {

                        groupModel.Tasks.Add(new DataCollectionOptionTask()
                        {
                            Name = task.Description,
                            Categories = task.Categories.ToList(),
                            IsChecked = task.ShouldExecute,
                        });
                    }

                    options.Add(groupModel);
                }

                return options;
            }

        }

        public override object InitializeLifetimeService()
        {
            // Returning null effectively grants an infinite object lease.
            return null;
        }

        /// <summary>
        /// Two independent passes that only deselect, so a task runs only if it survives both; a
        /// null or empty list skips its pass. Example: with IncludedGroups {A}, a task in
        /// categories A and B is dropped, while a task with no categories is kept.
        /// </summary>
        private static void Filter(DiagnosticsEngine engine, ExecutionParameters executionParameters)
        {
            if (executionParameters.IncludedGroups != null && executionParameters.IncludedGroups.Count > 0)
            {
                engine.Groups.ForEach(x => x.Tasks.ForEach(y =>
                {
                    if (y.Categories.Any(c => !executionParameters.IncludedGroups.Contains(c))) y.ShouldExecute = false;
                    Log.DebugFormat("Filter: excluded category {0} ", y.Description);
                }));
            }

            if (executionParameters.IncludedTasks != null && executionParameters.IncludedTasks.Count > 0)
            {
                engine.Groups.ForEach(x => x.Tasks.ForEach(y =>
                {
                    // Exact, case-sensitive match of the task description against the listed
                    // names.
                    if (!executionParameters.IncludedTasks.Contains(y.Description)) y.ShouldExecute = false;
                    Log.DebugFormat("FilterGroups: excluded task {0}", y.Description);
                }));
            }
        }

        private static void PrepareResources(string enginePath)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            ExtensionManager.OnStartup(enginePath);
        }

        private static DiagnosticsEngine CreateEngine(string enginePath)
        {
            // The trailing separator makes GetDirectoryName return the folder itself: "C:\Eng"
            // becomes "C:\Eng\" and yields "C:\Eng", whereas without it the result would be "C:\".
            if (!enginePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                enginePath += Path.DirectorySeparatorChar;
            var directory = Path.GetDirectoryName(enginePath);
            var engine = new DiagnosticsEngine(new DirectoryInfo(directory));
            Log.DebugFormat("{0} task groups loaded from {1}", engine.Groups.Count, directory);

            return engine;
        }

        private static DiagnosticsElementBase CreateEntityEngine(string enginePath)
        {
            if (!enginePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                enginePath += Path.DirectorySeparatorChar;
            var directory = Path.GetDirectoryName(enginePath);
            // May return null when no extension provides the "Entity" engine; RunDiagnostics
            // throws in that case.
            var engine = ExtensionManager.GetDiagnosticEngine("Entity", new DirectoryInfo(directory));

            if (engine != null)
                Log.DebugFormat("{0} entity task groups loaded from {1}", engine.Groups.Count, directory);

            return engine;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so non-Exception objects are logged by
            // their string form.
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                Log.Error("Unhandled exception occured in Diagnostics domain.", ex);
            }
            else
            {
                Log.ErrorFormat("Unhandled exception object thrown in Diagnostics domain: {0}", e.ExceptionObject);
            }
        }
    }
}
