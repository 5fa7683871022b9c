/*
 * Wizard page that runs diagnostics collection off the UI thread and shows its progress. Run
 * remembers the current page and shows itself. It then starts a BackgroundWorker whose DoWork
 * starts and joins a further thread running the collector's StartEngine, so that cancelling can
 * abort that thread. Engine and storing events raised on the collection thread are sent on through
 * ReportProgress, so ProgressChanged updates the bound properties on the thread that started the
 * worker. On completion every handler is removed and the worker is disposed. A normal finish moves
 * on to an Outcome page, while a cancelled run deletes the output file and restores the remembered
 * page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using ValteMex.Diagnostics.Extensions;
using ValteMex.Diagnostics.Strings;
using ValteMex.Logging;

namespace ValteMex.Diagnostics.ViewModel
{
    internal class Progress : ViewModelBase
    {
        /// <summary>
        /// Holds descriptions of tasks that have started but not finished, in start order. It is
        /// read and changed only under _runningTasksLock inside GetTaskProgressCaption.
        /// </summary>
        private readonly List<string> _runningTasks = new List<string>();
        private readonly object _runningTasksLock = new object();
        private readonly DiagnosticsCollector _godViewModel;
        /// <summary>
        /// Set once by CancelCollect. RunWorkerCompleted reads it to choose between showing Outcome
        /// and going back to the previous page.
        /// </summary>
        private bool _aborted;
        private string _taskDetails;
        private string _storingDetails;
        private BackgroundWorker _backgroundWorker;
        private Thread _killableThread;
        private ViewModelBase _previousPage;
        private int _progressValue;

        public Progress(DiagnosticsCollector godViewModel)
        {
            _godViewModel = godViewModel;
        }

        public ICommand CancelCommand
        {
            get { return new RelayCommand(anything => CancelCollect()); }
        }

        public string Caption
        {
            get { return Resources.DIAGNCODE_VB1_3; }
        }

        public string CancelCaption
        {
            get { return Resources.Diagnostics_Cancel_Caption; }
        }

        public int ProgressValue
        {
            // Values below 2, such as the starting 0, are read as 2; larger values pass through
            // unchanged.
            get { return Math.Max(2, _progressValue); }
            set
            {
                _progressValue = value;
                OnPropertyChanged("ProgressValue");
            }
        }

        public string TaskDetails
        {
            get { return _taskDetails; }
            set
            {
                _taskDetails = value;
                OnPropertyChanged("TaskDetails");
            }
        }

        public string StoringDetails
        {
            get { return _storingDetails; }
            set
            {
                _storingDetails = value;
                OnPropertyChanged("StoringDetails");
            }
        }

        public void Run()
        {
            // The previous page is stored before this page replaces it, so a cancel can return to
            // it.
            _previousPage = _godViewModel.CurrentPage;
            _godViewModel.CurrentPage = this;
            StartEngine();
        }

        private void StartEngine()
        {
            // Handlers are attached before the worker starts, so status events from the first
            // tasks are not missed. They are removed again in RunWorkerCompleted.
            _godViewModel.EngineRunTasksStatusChanged += godViewModel_Engine_RunTasksStatusChanged;
            _godViewModel.EngineStoringFileStatusChanged += _godViewModel_EngineStoringFileStatusChanged;
            _backgroundWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            _backgroundWorker.DoWork += backgroundWorker_DoWork;
            _backgroundWorker.ProgressChanged += backgroundWorker_ProgressChanged;
            _backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
            _backgroundWorker.RunWorkerAsync();
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Change the thread culture info to get the same formatting (e.g. date and time) 
            // across different computers with different language settings.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

            //The worker is executed in its own thread (see above),
            //the sub-thread (_killableThread) is created just to get the chance to abort it on demand
            _killableThread = new Thread(_godViewModel.StartEngine);
            // The thread that runs the engine needs its own culture setting; the worker thread's
            // setting above does not carry over to it.
            _killableThread.CurrentUICulture = new CultureInfo("en-US");

            //if the thread freezes the Abort will not be called, and the process will not quit
            _killableThread.IsBackground = true; 

            _killableThread.Start();
            // Join keeps DoWork, and so the worker, busy until the engine run ends or the thread
            // is aborted. RunWorkerCompleted fires only after that.
            _killableThread.Join();
        }

        private void godViewModel_Engine_RunTasksStatusChanged(object sender, RunTasksStatusChangedEventArgs e)
        {
            // Called on the collection thread. The percentage comes from the engine, and the whole
            // event args travel as UserState.
            _backgroundWorker.ReportProgress(e.PercentCompleted, e);
        }

        private void _godViewModel_EngineStoringFileStatusChanged(object sender, StoringFileStatusChangedEventArgs e)
        {
            // Storing events carry no percentage, so the last value is reported again and the bar
            // stays where it was.
            _backgroundWorker.ReportProgress(_progressValue, e);
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressValue = e.ProgressPercentage;

            // UserState holds one of two event types, and each type updates only its own text.
            var args = e.UserState as RunTasksStatusChangedEventArgs;
            if (args != null)
            {
                TaskDetails = GetTaskProgressCaption(args);
            }

            var storingArgs = e.UserState as StoringFileStatusChangedEventArgs;
            if (storingArgs != null)
            {
                StoringDetails = GetStoringProgressCaption(storingArgs.Description);
            }
        }


        private string GetStoringProgressCaption(string file)
        {
            // A null or empty description clears the storing label.
            return !string.IsNullOrEmpty(file) ? string.Format(Resources.Diagnostics_Progress_Storing_Label, file) : string.Empty;
        }

        /// <summary>
        /// Started tasks are tracked by description, and a finish for an unknown description is
        /// ignored. List.Remove drops only the first match, so a duplicate description stays listed
        /// until it finishes again. With 8 running, the newest 5 are shown plus a line carrying the
        /// count 3.
        /// </summary>
        private string GetTaskProgressCaption(RunTasksStatusChangedEventArgs args)
        {
            var currentProgress = string.Empty;

            if (args != null)
            {
                var currentTask = args.Description;

                lock (_runningTasksLock)
                {
                    // A start always appends, even when the same description is already listed.
                    if (!args.Finished)
                    {
                        _runningTasks.Add(currentTask);
                    }
                    else if (args.Finished && _runningTasks.Contains(currentTask))
                    {
                        _runningTasks.Remove(currentTask);
                    }

                    var hiddenRunningTasksCount = _runningTasks.Count > 5 ? _runningTasks.Count - 5 : 0;

                    var runningTasks = _runningTasks.Skip(hiddenRunningTasksCount).ToList();

                    if (hiddenRunningTasksCount > 0)
                    {
                        runningTasks.Add(string.Format(Resources.Diagnostics_Progress_More_Running_Task,
                            hiddenRunningTasksCount));
                    }

                    currentProgress = runningTasks.Any() ? string.Join(Environment.NewLine, runningTasks) : string.Empty;
                }
            }

            return currentProgress;
        }

        private void CancelCollect()
        {
            // The _aborted flag stops a second abort. A null thread means DoWork has not created
            // it yet, and cancelling then does nothing. Join blocks the caller until the aborted
            // thread has ended.
            if (_killableThread != null && !_aborted)
            {
                _aborted = true;
                _killableThread.Abort();
                _killableThread.Join();
            }
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Removing these handlers stops later collector events from reaching this finished
            // page and its disposed worker.
            _godViewModel.EngineRunTasksStatusChanged -= godViewModel_Engine_RunTasksStatusChanged;
            _godViewModel.EngineStoringFileStatusChanged -= _godViewModel_EngineStoringFileStatusChanged;
            _backgroundWorker.DoWork -= backgroundWorker_DoWork;
            _backgroundWorker.ProgressChanged -= backgroundWorker_ProgressChanged;
            _backgroundWorker.RunWorkerCompleted -= backgroundWorker_RunWorkerCompleted;
            _backgroundWorker.Dispose();
            _backgroundWorker = null;

            if (!_aborted)
            {
                var page = new Outcome(_godViewModel);
                page.GatherInfo();

                _godViewModel.CurrentPage = page;
            }
            else
            {
                // On cancel, the partly written archive is removed if it exists, and the
                // remembered page is shown again.
                if (File.Exists(_godViewModel.FileName))
                {
                    File.Delete(_godViewModel.FileName);
                }

                _godViewModel.CurrentPage = _previousPage;
            }
        }
    }
}
