/*
 * Backs the dialog that sends the selected files to support. The user fills in a name, an address
 * with its confirmation, and a case id; Send checks them and starts the upload on a background
 * task. The injected client, or a new one built from the settings, reports its progress into
 * UploadProgress and asks CheckCancel, which reads the flag that CancelCommand sets. When the
 * upload ends, its result or UnknownError is put into UploadStatus, from which StatusMessage is
 * derived. IsUploading blocks a second send until then.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Input;
using ValteMex.Diagnostics.Extensions;
using ValteMex.Diagnostics.SendDiagnostics;
using ValteMex.Diagnostics.Strings;
using ValteMex.Logging;

namespace ValteMex.Diagnostics.ViewModel
{
    /// <summary>
    /// View model of the dialog that sends the archive, and any other files, to support.
    /// </summary>
    internal class SendDiagnostics : ViewModelBase, IDataErrorInfo
    {
        private static readonly Log Log = new Log();

        private readonly IUploadClient _uploadClient;
        /// <summary>
        /// Set by CancelCommand on the UI thread and read by the client's CheckCancel handler on
        /// the upload thread.
        /// </summary>
        private volatile bool _cancelRequested;
        private bool _isUploading;
        private int _uploadProgress;
        private WebExceptionStatus? _uploadStatus;

        /// <summary>
        /// Without an upload client, each send goes through a new LeapFile client.
        /// </summary>
        public SendDiagnostics(string initialPath, IUploadClient uploadClient)
        {
            _uploadClient = uploadClient;
            LogFilesToSend = new ObservableCollection<FileInfo>();
            if (!string.IsNullOrEmpty(initialPath)) LogFilesToSend.Add(new FileInfo(initialPath));
        }

        public string UserName { get; set; }

        public string UserEmailAddress { get; set; }

        public string ConfirmEmailAddress { get; set; }

        public string NetSuiteCaseId { get; set; }

        public ObservableCollection<FileInfo> LogFilesToSend { get; private set; }

        public bool IsUploading
        {
            get { return _isUploading; }
            private set
            {
                _isUploading = value;
                OnPropertyChanged("IsUploading");
            }
        }

        public int UploadProgress
        {
            get { return _uploadProgress; }
            private set
            {
                _uploadProgress = value;
                OnPropertyChanged("UploadProgress");
            }
        }

        /// <summary>
        /// The outcome of the last send; null before the first one ends.
        /// </summary>
        public WebExceptionStatus? UploadStatus
        {
            get { return _uploadStatus; }
            private set
            {
                _uploadStatus = value;
                OnPropertyChanged("UploadStatus");
                // StatusMessage is computed from UploadStatus, so both are announced together.
                OnPropertyChanged("StatusMessage");
            }
        }

        public string StatusMessage
        {
            get
            {
                // Empty while no send has finished; Success gives the success text, and any other
                // status, such as Timeout, is formatted into the failure text.
                if (!UploadStatus.HasValue) return string.Empty;
                return UploadStatus == WebExceptionStatus.Success
                    ? Resources.DIAGNCFGDATA_IO1_36
                    : string.Format(Resources.DIAGNCFGDATA_IO1_37, UploadStatus);
            }
        }

        public ICommand SendCommand
        {
            // A new command is built on each read; it only calls Send, which checks its own
            // preconditions.
            get { return new RelayCommand(anything => Send()); }
        }

        public ICommand CancelCommand
        {
            get { return new RelayCommand(anything => _cancelRequested = true); }
        }

        public string Error
        {
            // Only the confirmation mismatch is reported here, and Send refuses to run while it is
            // set.
            get { return this["ConfirmEmailAddress"]; }
        }

        /// <summary>
        /// The confirmation must repeat the address; the other fields are checked by the view's rules.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                return columnName == "ConfirmEmailAddress" && ConfirmEmailAddress != UserEmailAddress
                    ? Resources.DIAGNCFGDATA_IO1_32
                    : null;
            }
        }

        /// <summary>
        /// Starts the upload in the background, unless one is running or the name, the address and its
        /// confirmation, or the files are missing.
        /// </summary>
        private void Send()
        {
            if (IsUploading || string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(UserEmailAddress)
                || Error != null || !LogFilesToSend.Any())
                return;

            // A null case id formats as an empty string in the subject.
            var client = _uploadClient ?? new LeapFileUploadClient(new LeapFileSetting(
                ConfigurationManager.AppSettings["LeapFileSupportMail"], UserName, UserEmailAddress,
                string.Format("Diagnostics for case {0}", NetSuiteCaseId), string.Empty, false));
            var paths = LogFilesToSend.Select(f => f.FullName).ToArray();

            // Kept in locals so that exactly these handlers can be removed once the upload ends,
            // leaving an injected client, which is reused for every send, without handlers from
            // earlier sends.
            ProgressChangedEventHandler onProgress = (sender, e) => UploadProgress = e.ProgressPercentage;
            EventHandler<CancelEventArgs> onCheckCancel = (sender, e) => e.Cancel = _cancelRequested;
            client.OnUploadProgressUpdate += onProgress;
            client.CheckCancel += onCheckCancel;

            // The state is reset before IsUploading is set, so a watcher never sees the old
            // progress or status with a new upload.
            _cancelRequested = false;
            UploadProgress = 0;
            UploadStatus = null;
            IsUploading = true;

            // The continuation runs whether the upload succeeded or faulted, so IsUploading is
            // always cleared and the handlers always removed.
            System.Threading.Tasks.Task.Run(() => client.UploadFiles(paths)).ContinueWith(upload =>
            {
                client.OnUploadProgressUpdate -= onProgress;
                client.CheckCancel -= onCheckCancel;
                if (upload.IsFaulted) Log.Error("Sending the diagnostics failed.", upload.Exception);
                // Result is read only when the task did not fault, since reading it on a faulted
                // task would throw.
                UploadStatus = upload.IsFaulted ? WebExceptionStatus.UnknownError : upload.Result;
                IsUploading = false;
            });
        }
    }
}
