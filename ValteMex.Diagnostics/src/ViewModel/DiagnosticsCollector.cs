/*
 * Holds the diagnostics wizard state: the current page, the user's comments, the attachment paths
 * and the log-age limit, and passes them to a DiagnosticsEngine. Engine and task status events are
 * raised again as its own events, and the Progress page listens to them while collection runs.
 * CollectDiagnostics shows a Progress page, and that page calls StartEngine on its own thread.
 * StartEngine bundles the comments file and the attachments into one extra task group before the
 * engine runs. Dispose cancels a running Progress page, removes the static task event handler and
 * disposes the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValteMex.Diagnostics.Extensions;
using ValteMex.Diagnostics.Strings;
using ValteMex.Diagnostics.Tasks.Extension;
using ValteMex.Logging;

namespace ValteMex.Diagnostics.ViewModel
{
    internal class DiagnosticsCollector : ViewModelBase, IDisposable
    {
        private const string CommentsFileName = "Comments.txt";
        private const string ActiveDiagnosticsLauncherName = "ValteMex.Orion.ActiveDiagnostics.Launcher.exe";

        private static readonly Log Log = new Log();

        private readonly string _activeDiagnosticsInstallerPath = Environment
            .ExpandEnvironmentVariables("%ALLUSERSPROFILE%\\Application Data\\ValteMex\\Installers\\ValteMexActiveDiagnostics.msi");

        private readonly DiagnosticsEngine _engine;

        private ViewModelBase _currentPage;

        public DiagnosticsCollector()
        {
        }

        /// <summary>
        /// Members that read _engine (Groups, FileName, ReloadTasks, StartEngine, Dispose) need
        /// this constructor, because the parameterless one leaves _engine null.
        /// </summary>
        public DiagnosticsCollector(DiagnosticsEngine engine) : this()
        {
            _engine = engine;
            MaxLogDays = App.DefaultIgnoreLogFilesOlderThanDays;
            _currentPage = new Configuration(this);
            _engine.RunTasksStatusChanged += engine_RunTasksStatusChanged;
            // This event is static on Task, so the handler keeps this instance reachable until
            // Dispose removes it.
            ValteMex.Diagnostics.Extensions.Task.EngineRunStoringStatusChanged += Task_EngineRunStoringStatusChanged;
        }

        /// <summary>
        /// Returns the current page only when its runtime type name matches, for example
        /// this["Progress"] while collection runs, and null for any other name. This lets each view
        /// bind to one page by name.
        /// </summary>
        public ViewModelBase this[string name]
        {
            get
            {
                return _currentPage != null && _currentPage.GetType().Name == name
                    ? _currentPage
                    : null;
            }
        }

        public ViewModelBase CurrentPage
        {
            get { return _currentPage; }
            set
            {
                _currentPage = value;
                // "Item[]" is the property name WPF watches for indexer bindings, so every
                // this[name] binding is evaluated again when the page changes.
                OnPropertyChanged("Item[]");
            }
        }

        public IList<ITaskGroup> Groups
        {
            get { return _engine.Groups; }
        }

        public string WindowTitle
        {
            get { return Resources.DIAGNCODE_VB1_1; }
        }

        public string WindowCaption
        {
            get { return Resources.Diagnostics_Window_Caption; }
        }

        public string FileName
        {
            get { return _engine.OutputZipFile; }
            set { _engine.OutputZipFile = value; }
        }

        public string Comments { get; set; }

        public IList<string> Attachments { get; set; }

        public int MaxLogDays { get; set; }

        public event EventHandler<RunTasksStatusChangedEventArgs> EngineRunTasksStatusChanged;

        public event EventHandler<StoringFileStatusChangedEventArgs> EngineStoringFileStatusChanged;


        public void ReloadTasks()
        {
            _engine.LoadAllGroups();
            // The fresh Configuration page is created after the groups are reloaded, so it reads
            // the new groups.
            CurrentPage = new Configuration(this);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A running Progress page is cancelled before the engine is disposed, so its
                // collection thread is aborted and joined first.
                var progress = _currentPage as Progress;
                if (progress != null)
                    progress.CancelCommand.Execute(null);

                ValteMex.Diagnostics.Extensions.Task.EngineRunStoringStatusChanged -= Task_EngineRunStoringStatusChanged;
                _engine.Dispose();
            }
        }

        /// <summary>
        /// Raises the engine event again with the original sender, so listeners need no reference
        /// to the engine.
        /// </summary>
        private void engine_RunTasksStatusChanged(object sender, RunTasksStatusChangedEventArgs e)
        {
            if (EngineRunTasksStatusChanged != null)
                EngineRunTasksStatusChanged(sender, e);
        }

        private void Task_EngineRunStoringStatusChanged(object sender, StoringFileStatusChangedEventArgs e)
        {
            if (EngineStoringFileStatusChanged != null)
                EngineStoringFileStatusChanged(sender, e);
        }


        public void CollectDiagnostics()
        {
            var progress = new Progress(this);
            progress.Run();
        }

        public void StartEngine()
        {
            // Runs on the calling thread until the engine finishes, so Progress calls it on a
            // separate thread. The attachments group may be null when there is nothing to attach.
            _engine.RunTasks(MaxLogDays, GetAttachmentsTaskGroup());
        }

        private string CreateCommentsFile()
        {
            // Null, empty or whitespace comments produce no file. Otherwise the trimmed text is
            // written to a fixed name in the temp folder, replacing any earlier file there.
            if (string.IsNullOrWhiteSpace(Comments)) return null;

            var applicableComment = Comments.Trim();

            if (applicableComment == string.Empty) return null;

            try
            {
                var commentsFilePath = Path.Combine(Path.GetTempPath(), CommentsFileName);

                File.WriteAllText(commentsFilePath, applicableComment);

                return commentsFilePath;
            }
            catch (Exception e)
            {
                Log.Error("Creation of Diagnostics Comments file failed", e);
                return null;
            }
        }

        private ITaskGroup GetAttachmentsTaskGroup()
        {
            try
            {
                var tasks = new List<ITask>();

                var commentsFilePath = CreateCommentsFile();
                // File.Exists returns false for a null path, so when no comments file exists, no
                // task is added for it.
                if (File.Exists(commentsFilePath))
                    tasks.Add(new AttachmentCopyTask(commentsFilePath, null));

                if (Attachments != null && Attachments.Any())
                {
                    // Keys are the names used inside the output and values are the source paths;
                    // AttachmentCopyTask takes the path first and then the name. The comments file
                    // is passed a null name.
                    foreach (var attachment in GetUniqueAttachments(Attachments))
                        tasks.Add(new AttachmentCopyTask(attachment.Value, attachment.Key));
                }

                // Returns null instead of an empty group when nothing is to be attached. Any
                // exception also results in null and is logged.
                return tasks.Any() ? new BasicTaskGroup("Diagnostics Attachment", tasks) : null;
            }
            catch (Exception e)
            {
                Log.Error("Creation of Diagnostics Attachment tasks failed", e);
                return null;
            }
        }

        private static IDictionary<string, string> GetUniqueAttachments(IEnumerable<string> attachments)
        {
            var uniqueDictionary = new Dictionary<string, string>();
            foreach (var file in attachments)
                AddUniqueAttachment(uniqueDictionary, file);
            return uniqueDictionary;
        }

        /// <summary>
        /// Resolves a name clash by putting a counter before the extension. For example, adding
        /// C:\a\log.txt and then D:\b\log.txt gives the keys log.txt and log(1).txt, and a third
        /// log.txt gives log(2).txt. A user file named Comments.txt becomes Comments(1).txt so it
        /// cannot clash with the comments file.
        /// </summary>
        private static void AddUniqueAttachment(IDictionary<string, string> attachments, string filePath)
        {
            var fileName = Path.GetFileName(filePath);
            var pureName = Path.GetFileNameWithoutExtension(filePath);
            var extName = Path.GetExtension(filePath);

            var count = 1;
            while (attachments.ContainsKey(fileName) || fileName == CommentsFileName)
            {
                fileName = string.Format("{0}({1}){2}", pureName, count++, extName);
            }

            attachments.Add(fileName, filePath);
        }
    }
}
