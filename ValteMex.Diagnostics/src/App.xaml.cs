/*
 * Sets up and runs the diagnostics application in one of two modes. At startup it attaches an
 * assembly resolver that falls back to loading a DLL by simple name from the plugin folder. It
 * then forces an en-US UI culture, configures logging and extensions, and enables TLS 1.0 to 1.2
 * while clearing SSL3. With any command-line arguments it runs headless and then shuts down: the
 * first argument is the output zip, the optional second is a day cutoff, and the rest are either
 * exclusion switches or task and group names to include. Without arguments it shows the main
 * window, whose data context wraps an engine built from the executable's folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

using ValteMex.Diagnostics;
using ValteMex.Diagnostics.Extensions;
using ValteMex.Diagnostics.Extensions.Util;
using ValteMex.Diagnostics.Strings;
using ValteMex.Diagnostics.View;
using ValteMex.Diagnostics.ViewModel;

using ValteMex.Logging;

namespace ValteMex.Diagnostics
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    internal partial class App : Application
    {
        #region Fields & Properties
        /// <summary>
        /// Cutoff used when no second argument is given or it is not an integer.
        /// </summary>
        public const int DefaultIgnoreLogFilesOlderThanDays = 5;
        private static readonly Log Log = new Log();

        /// <summary>
        /// Each switch maps to the category titles it deselects; a task is dropped when any of its
        /// categories is in the list, while "-nopend" is matched by task description instead and
        /// its entry is only logged.
        /// </summary>
        private static Dictionary<string, List<string>> excludeArgs = new Dictionary<string, List<string>>
        {
            { "-noad", new List<string> { Strings.Resources.DIAGNCFGDATA_SO0_17 } },
            { "-nodump", new List<string> { Strings.Resources.Diagnostics_Carsh_Dumps_Category_Title } },
            { "-nologs", new List<string> { Strings.Resources.Diagnostics_Log_Files_Category_Title } },
            { "-noconfig", new List<string> { Strings.Resources.Diagnostics_Configuration_Files_Category_Title,
                                              Strings.Resources.Diagnostics_Database_Configuration_and_Statistics_Category_Title } },
            { "-nosys", new List<string> { Strings.Resources.Diagnostics_System_Information_Category_Title } },
            { "-nodb", new List<string> { Strings.Resources.Diagnostics_Database_Data_Category_Title,
                                          Strings.Resources.Diagnostics_Database_Credential_Title } },
            { "-nopend", new List<string> { "Pending Windows Updates AD Test" } },
        };
        /// <summary>
        /// Supplies PluginPath, the only folder the assembly resolver searches.
        /// </summary>
        static PluginInfo pluginInfo = new PluginInfo();
        #endregion

        protected override void OnStartup(StartupEventArgs e)


        {
            // Attached before the startup calls below so that assembly loads failing during them
            // can already fall back to the plugin folder.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            ValteMex.Logging.Log.Configure(string.Empty);
            ExtensionManager.OnStartup();

            // OR adds the three TLS flags to whatever protocols are already enabled, and the next
            // line clears only the SSL3 bit.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls
                | System.Net.SecurityProtocolType.Tls11
                | System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Ssl3;

            // Any argument at all selects headless mode; Shutdown then ends the application
            // without a window ever being shown.
            if (e.Args.Length != 0)
            {
                RunWithoutGui(e.Args);
                Shutdown();
            }
            else
            {
                // Workaround for AsyncShutdownInProgress exception. See http://social.msdn.microsoft.com/Forums/de-DE/wpf/thread/a030f905-a133-4266-9c30-f81ab244c652.
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

                var window = new MainWindow {DataContext = new DiagnosticsCollector(CreateDiagnosticsEngine()) };
                window.Show();
            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var reqAssm = (args.RequestingAssembly == null) ? "<null>" : args.RequestingAssembly.ToString();

            Log.Info($"Assembly Resolve failed.  Trying to resolve by loading assembly without version or strong name regards.  Name = {args.Name} Assembly = {reqAssm}");

            var index = args.Name.IndexOf(',');
            if (index <= 0)
                return null;


            var assemblyName = args.Name.Substring(0, index);
            var targetFileName = Path.Combine(pluginInfo.PluginPath, assemblyName + ".dll");
            Log.Info($"Attempting to load assembly {targetFileName}");
            if (!File.Exists(targetFileName))
            {
                Log.Info($"No file by the name {targetFileName} in plugin folder.");
                return null;
            }


            return Assembly.LoadFile(targetFileName);
        }

        private static DiagnosticsEngine CreateDiagnosticsEngine()
        {
            // Task group definitions are read from the folder of the entry executable, not the
            // current directory.
            var directory =  Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var engine = new DiagnosticsEngine(new DirectoryInfo(directory));
            Log.DebugFormat("{0} task groups loaded from {1}", engine.Groups.Count, directory);

            return engine;
        }

        /// <summary>
        /// Example: "out.zip 3 -nologs -nodb" writes out.zip, skips log files older than 3 days and
        /// deselects tasks in the log, database data and credential categories; "out.zip x" falls
        /// back to the default cutoff.
        /// </summary>
        private static void RunWithoutGui(string[] args)
        {
            using (var engine = CreateDiagnosticsEngine())
            {
                // Parse the output path. It is first command line argument.
                engine.OutputZipFile = args[0];

                int ignoreLogFilesOlderThanDays = DefaultIgnoreLogFilesOlderThanDays;

                // Parse arguments.
                if (args.Length > 1 && !int.TryParse(args[1], out ignoreLogFilesOlderThanDays))
                {
                    // The reset is needed because a failed int.TryParse leaves the out value at 0,
                    // not at its earlier value.
                    ignoreLogFilesOlderThanDays = DefaultIgnoreLogFilesOlderThanDays;
                }

                // Is there any array specified?
                if (args.Length > 2)
                {
                    Log.DebugFormat("Arguments passed: {0}", string.Join(", ", args));

                    // Remove args[0] and args[1]
                    var taskNamesList = new List<string>(args);
                    taskNamesList.RemoveRange(0, 2);

                    // Decide if remaining params are exclusions or list.
                    if (taskNamesList.Any(t => t.StartsWith("-")))
                    {
                        ExcludeCategories(taskNamesList, engine);
                    }
                    else
                    {
                        IncludeTasks(taskNamesList, engine);
                    }   
                }

                Log.Info(string.Format("Diagnostics will be generated to {0}, ignoring log files older than {1} days.", engine.OutputZipFile, ignoreLogFilesOlderThanDays));

                // Run the tasks.
                engine.RunTasks(ignoreLogFilesOlderThanDays);
            }
        }

        /// <summary>
        /// Selects exactly the tasks whose own description, or whose group's description, equals
        /// one of the names (case-sensitive); unknown names match nothing, and if nothing matches
        /// no task is left selected.
        /// </summary>
        private static void IncludeTasks(List<string> taskNamesList, DiagnosticsEngine engine)
        {
            // First unselect all...
            engine.Groups.ForEach(x => x.Tasks.ForEach(y => y.ShouldExecute = false));

            // ...and select only those in the list
            var tasksToExecute = engine.Groups.SelectMany(x => x.Tasks.Where(task => taskNamesList.Any(y => string.Equals(task.Description, y) ||
                                                                                                                     string.Equals(x.Description, y))))
                                                                                        .ToList();

            Log.DebugFormat("Tasks to be executed count: {0}", tasksToExecute.Count);

            tasksToExecute.ForEach(x => x.ShouldExecute = true);
        }

        /// <summary>
        /// Switches only ever deselect tasks, never reselect them, so repeated or overlapping
        /// switches are harmless and unknown switches are skipped.
        /// </summary>
        private static void ExcludeCategories(List<string> taskNamesList, DiagnosticsEngine engine)
        {
            foreach (var removeTasks in taskNamesList)
            {
                // Names that are not switches are ignored, as IncludeTasks ignores unknown names.
                if (!excludeArgs.ContainsKey(removeTasks))
                    continue;

                if (removeTasks == "-nopend")
                {
                    engine.Groups.ForEach(x => x.Tasks.ForEach(y =>
                    {
                        // Case-insensitive substring match on the description; tasks with a null
                        // description are left selected.
                        if (y.Description != null && y.Description.ToLower().Contains("pending windows")) y.ShouldExecute = false;
                        // The debug line is written for every task visited, whether or not it was
                        // deselected.
                        Log.DebugFormat("Excluded: {0}", y.Description);
                    }));
                }
                else
                {
                    engine.Groups.ForEach(x => x.Tasks.ForEach(y =>
                    {
                        // Deselects the task if any one of its categories appears in this switch's
                        // title list.
                        if (y.Categories.Any(c => excludeArgs[removeTasks].Contains(c))) y.ShouldExecute = false;
                        Log.DebugFormat("Excluded: {0}", y.Description);
                    }));
                }

                foreach (var category in excludeArgs[removeTasks])
                {
                    Log.DebugFormat("Removed category: {0}", category);
                }
            }
        }
    }
}
