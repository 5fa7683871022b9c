/*
 * Final wizard page, shown after a collection that was not cancelled. It reports the output
 * archive's name and size, and offers commands to open its folder, send it, open support pages or
 * close the window. Progress creates it, calls GatherInfo and only then makes it the current page.
 * GatherInfo reads the archive size right away and queues the issue search on the thread pool,
 * passing the dispatcher captured at call time. The static properties expose resource strings and
 * fixed addresses for the view to bind to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ValteMex.Diagnostics.Extensions;
using ValteMex.Diagnostics.Strings;
using ValteMex.Diagnostics.View;
using ValteMex.Logging;

namespace ValteMex.Diagnostics.ViewModel
{
    internal class Outcome : ViewModelBase
    {
        private static readonly Log Log = new Log();

        /// <summary>
        /// The shared collector supplies the archive path through FileName for every file operation
        /// on this page.
        /// </summary>
        private readonly DiagnosticsCollector _godViewModel;
        private bool _issueAnalysisProgress;

        public Outcome(DiagnosticsCollector godViewModel)
        {
            _godViewModel = godViewModel;
        }

        public static string NextStepsCaption
        {
            get { return Resources.Diagnostics_Outview_NextSteps_Caption; }
        }

        public static string NextStepsText
        {
            get { return Resources.Diagnostics_Outview_NextSteps_Detail; }
        }

        public static string HasSupportCaseText
        {
            get { return Resources.Diagnostics_Outview_Has_Support_Case; }
        }

        public static string NoSupportCaseText
        {
            get { return Resources.Diagnostics_Outview_No_Support_Case; }
        }

        public static string NotifySupportText
        {
            get { return Resources.Diagnostics_Outview_InformSupport_Caption; }
        }

        public static string CreateCaseWarning
        {
            get { return Resources.Diagnostics_Outview_Create_Support_Case; }
        }

        public static Uri WorkingWithSupportLink
        {
            get { return new Uri("https://support.vendor.example/Success_Center/Working_With_Support"); }
        }

        public static Uri CreateSupportTicketLink
        {
            get { return new Uri("https://www.product.example/"); }
        }

        public static string WorkingWithSupportText
        {
            get { return Resources.Diagnostics_Outview_Working_With_Support; }
        }

        public static string CreateSupportTicketText
        {
            get { return Resources.Diagnostics_Outview_Create_Support_Ticket; }
        }

        public static string TitleHeader
        {
            get { return Resources.Diagnostics_Issue_Table_Title_Column; }
        }

        public static string KbHeader
        {
            get { return Resources.Diagnostics_Issue_Table_KB_Column; }
        }

        public static string DescriptionHeader
        {
            get { return Resources.Diagnostics_Issue_Table_Description_Column; }
        }

        public static string ResolutionHeader
        {
            get { return Resources.Diagnostics_Issue_Table_Resolution_Header; }
        }

        public static string DiscoveredHeader
        {
            get { return Resources.Diagnostics_Issue_Table_Discovered_Column; }
        }

        public static string ExpandHint
        {
            get { return Resources.Diagnostics_Issue_Table_ExpandHint; }
        }

        public static string SeeKbTextPrefix
        {
            get { return Resources.Diagnostics_Issue_Table_SeeKbTextPrefix; }
        }

        public static string SeeKbTextSuffix
        {
            get { return Resources.Diagnostics_Issue_Table_SeeKbTextSuffix; }
        }

        public string LocationInfo
        {
            // Only the file name is shown, not its folder.
            get { return Path.GetFileName(_godViewModel.FileName); }
        }

        public string DiagnosticsSuccessCaption
        {
            get { return Resources.Diagnostics_Success_Text; }
        }

        public string OpenFileLocationCaption
        {
            get { return Resources.Diagnostics_Open_File_Location_Caption; }
        }

        public string FinishCommandCaption
        {
            get { return Resources.Diagnostics_Finish_Button; }
        }

        public string UploadCommandCaption
        {
            get { return Resources.Diagnostics_SendDiagnostics_Button; }
        }

        public string SizeInfo { get; private set; }
        public bool IssuesFound => false;
        /// <summary>
        /// This property has no notifying setter; SearchForKnownIssues raises the change itself
        /// after setting it.
        /// </summary>
        public bool IssuesAnalyzed { get; private set; }

        public static string IssueAnalysisProgressMessage
        {
            get { return Resources.Diagnostics_Outcome_Searching_for_issues_Message; }
        }

        /// <summary>
        /// Set from the work item that GatherInfo queues, so the change notification is raised on a
        /// thread-pool thread.
        /// </summary>
        public bool IssueAnalysisProgress
        {
            get { return _issueAnalysisProgress; }
            private set
            {
                _issueAnalysisProgress = value;
                OnPropertyChanged("IssueAnalysisProgress");
            }
        }

        public ICommand OpenFileLocationCommand
        {
            get
            {
                // Each read builds a new RelayCommand, and the command parameter is ignored.
                return new RelayCommand(anything => ShowInFolder());
            }
        }

        public ICommand ExitCommand
        {
            // Closing the main window ends the wizard.
            get { return new RelayCommand(anything => Application.Current.MainWindow.Close()); }
        }

        public ICommand UploadCommand
        {
            get
            {
                return new RelayCommand(() =>
                                        {
                                            // The send dialog is modal and receives the full
                                            // archive path.
                                            var sendDiagnosticsView = new SendDiagnosticsView(_godViewModel.FileName);
                                            sendDiagnosticsView.ShowDialog();
                                        });
            }
        }

        public ICommand NavigateToWorkingWithSupport
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Passing the address to Process.Start opens it with the shell's default
                    // handler.
                    Process.Start(new ProcessStartInfo(WorkingWithSupportLink.AbsoluteUri));
                });
            }
        }

        public ICommand CreateSupportTicket
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Process.Start(new ProcessStartInfo(CreateSupportTicketLink.AbsoluteUri));
                });
            }
        }

        /// <summary>
        /// FileName must name an existing file, because FileInfo.Length throws
        /// FileNotFoundException otherwise. SizeInfo raises no change notification, so it has to be
        /// set before the view binds to this page; Progress does this by calling GatherInfo before
        /// it assigns CurrentPage.
        /// </summary>
        public void GatherInfo()
        {
            SizeInfo = GetSizeInfo(new FileInfo(_godViewModel.FileName).Length);

            // CurrentDispatcher is read here on the calling thread, because reading it inside the
            // pool work item would return that thread's dispatcher instead.
            var dispatcher = Dispatcher.CurrentDispatcher;

            System.Threading.ThreadPool.QueueUserWorkItem(stateInfo => SearchForKnownIssues(dispatcher));
        }

        private void SearchForKnownIssues(Dispatcher dispatcher)
        {
            // Resets both flags and notifies the view, which leaves the searching indicator
            // hidden.
            IssueAnalysisProgress = false;
            IssuesAnalyzed = false;
            OnPropertyChanged("IssuesAnalyzed");
        }

        /// <summary>
        /// Divides by 1024 with integer truncation for each step, and stops at GB. For example,
        /// 5,500,000 bytes becomes 5371 KB and then 5 MB; 1023 stays 1023 B; and 3 TB shows as 3072
        /// GB.
        /// </summary>
        private static string GetSizeInfo(long fileSize)
        {
            string[] sizes = {"B", "KB", "MB", "GB"};
            var order = 0;
            while (fileSize >= 1024 && order < sizes.Length - 1)
            {
                order++;
                fileSize = fileSize/1024;
            }

            return string.Format(Resources.Diagnostics_Size_Of_The_File_Message, fileSize, sizes[order]);
        }

        private void ShowInFolder()
        {
            // The "/select," switch makes Explorer open the containing folder with the file
            // highlighted. The quotes keep a path with spaces together as one argument.
            Process.Start("explorer.exe", "/select,\"" + _godViewModel.FileName + "\"");
        }
    }
}
