using System;
using System.ComponentModel;
using System.Net;

namespace ValteMex.Diagnostics.Extensions
{
    /// <summary>
    /// Sends files to support, reporting progress and asking CheckCancel whether to stop.
    /// </summary>
    public interface IUploadClient
    {
        event ProgressChangedEventHandler OnUploadProgressUpdate;

        event EventHandler<CancelEventArgs> CheckCancel;

        WebExceptionStatus UploadFiles(string[] pathsToFiles);
    }
}
