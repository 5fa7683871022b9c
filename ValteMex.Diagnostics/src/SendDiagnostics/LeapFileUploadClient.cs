/*
 * Sends one or more files to a web drop service by replaying its browser form flow over HTTP. A
 * GET opens a session, two form posts send the ValteMexMail address and then the sender's details,
 * and a multipart post streams the files. One helper builds every request with the same cookie
 * container, so the cookies from the first step travel with the later ones and the steps must run
 * in that order. The first step that fails ends the flow with its WebExceptionStatus. During
 * streaming, callers can pause the upload through an optional event, cancel it through CheckCancel
 * and follow its percentage progress.
 */
using ValteMex.Diagnostics.Extensions;
using ValteMex.Logging;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;

namespace ValteMex.Diagnostics.SendDiagnostics
{
    /// <summary>
    /// Holds the values posted to the service's forms. Its setters are internal, so code outside
    /// the assembly fills them only through the constructors.
    /// </summary>
    public class LeapFileSetting
    {
        public LeapFileSetting() { }

        public LeapFileSetting(string valteMexMail, string clientName, string clientMail, string subject,
            string message, bool notifyDownload)
        {
            ValteMexMail = valteMexMail;
            ClientName = clientName;
            ClientMail = clientMail;
            Subject = subject;
            Message = message;
            NotifyDownload = notifyDownload;
        }

        public string ValteMexMail { get; internal set; }
        public string ClientName { get; internal set; }
        public string ClientMail { get; internal set; }
        public string Subject { get; internal set; }
        public string Message { get; internal set; }
        public bool NotifyDownload { get; internal set; }
    }

    public class LeapFileUploadClient : IUploadClient
    {
        /// <summary>
        /// Optional gate that is checked before each file chunk is written. While it is reset the
        /// uploading thread blocks, and when it is null the upload cannot be paused.
        /// </summary>
        private readonly ManualResetEventSlim _pauseEventSlim;

        /// <summary>
        /// Form field names and fixed values that the service's pages expect in the two form posts.
        /// </summary>
        private const string SwEmailSubmitUserIdInputKey = "userid";
        private const string SwEmailSubmitInputNameKey = "Submit";
        private const string SwEmailSubmitInputValue = "Start";

        private const string SwUserDataSubmitNameInputKey = "name";
        private const string SwUserDataSubmitEmailInputKey = "email";
        private const string SwUserDataSubmitConfEmailInputKey = "confEmail";
        private const string SwUserDataSubmitDescriptionInputKey = "description";
        private const string SwUserDataSubmitMsgInputKey = "msg";
        private const string SwUserDataSubmitDeliveryNotificationInputKey = "delivNotif";
        private const string SwUserDataSubmitRuriInputKey = "ruri";
        private const string SwUserDataSubmitRuriInputValue = "Regular.jsp";

        private const string SwUploadFileInputNameTemplate = "file{0}";
        /// <summary>
        /// The body lines add two leading hyphens to it, as multipart requires.
        /// </summary>
        private const string SwUploadFileBoundaryTemplate = "----WebKitFormBoundary7MA4YWxkTrZu0gW";

        /// <summary>
        /// HttpWebRequest.Timeout is in milliseconds, so the multipart post waits up to 100 seconds
        /// on GetRequestStream and GetResponse.
        /// </summary>
        private const int LeapUploadTimeout = 100000;

        /// <summary>
        /// Every request this instance makes uses this one container, so cookies set by the
        /// session-opening GET are sent with each later post.
        /// </summary>
        private readonly CookieContainer _cookieContainer;

        private static readonly Log Log = new Log();

        public event ProgressChangedEventHandler OnUploadProgressUpdate;

        public event EventHandler<CancelEventArgs> CheckCancel;

        private static readonly ASCIIEncoding AsciiEncoder = new ASCIIEncoding();

        /// <summary>
        /// urlmon content sniffing, used only to choose each file part's Content-Type. The callee
        /// allocates the returned string, and GetMimeFromFile frees it.
        /// </summary>
        [DllImport(@"urlmon.dll", CharSet = CharSet.Auto)]
        private static extern uint FindMimeFromData(uint pBC, [MarshalAs(UnmanagedType.LPStr)] string pwzUrl,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pBuffer, uint cbSize,
            [MarshalAs(UnmanagedType.LPStr)] string pwzMimeProposed, uint dwMimeFlags, out IntPtr ppwzMimeOut,
            uint dwReserverd);

        /// <summary>
        /// The four addresses of the drop service come from the application's settings.
        /// </summary>
        private static string InitialUrlAddress => ConfigurationManager.AppSettings["LeapFileInitialUrl"];

        /// <summary>
        /// Each access reads appSettings again, and the value is not cached.
        /// </summary>
        private static string SwEmailSubmitUrlAddress =>
            ConfigurationManager.AppSettings["LeapFileEmailSubmitUrl"];

        private static string SwUserDataSubmitUrlAddress =>
            ConfigurationManager.AppSettings["LeapFileUserDataSubmitUrl"];

        private static string SwUploadFileUrlAddress =>
            ConfigurationManager.AppSettings["LeapFileUploadFileUrl"];

        public LeapFileSetting LeapFileSettings { get; }

        public LeapFileUploadClient(LeapFileSetting leapFileSetting) : this(leapFileSetting, null)
        {
        }

        public LeapFileUploadClient(LeapFileSetting leapFileSetting, ManualResetEventSlim blocker)
        {
            LeapFileSettings = leapFileSetting;
            _cookieContainer = new CookieContainer();
            _pauseEventSlim = blocker;
        }

        /// <summary>
        /// Runs the full four-step flow for a one-element array.
        /// </summary>
        public WebExceptionStatus UploadFile(string pathToFile)
        {
            Log.Info($"LeapFileUploadClient::UploadFile upload of file {pathToFile} has started.");
            return UploadFiles(new[] {pathToFile});
        }

        public WebExceptionStatus UploadFiles(string[] pathsToFiles)
        {
            Log.Info($"LeapFileUploadClient::UploadFile: Upload of files has started. File count: {pathsToFiles.Length}.");

            // Order matters: the two form posts and the file post depend on the session cookies
            // that this GET puts in the shared container.
            var result = InitSession();

            if (result != WebExceptionStatus.Success)
            {
                Log.Error(
                    $"LeapFileUploadClient::UploadFile: Could not initialize the session. WebExceptionStatus: {result}.");
                return result;
            }

            Log.Info("LeapFileUploadClient::UploadFile: Session was created successfully.");

            result = PostSubmitEmailAddress();

            if (result != WebExceptionStatus.Success)
            {
                Log.Error(
                    $"LeapFileUploadClient::UploadFile: Could not post the ValteMex support address. WebExceptionStatus: {result}.");
                return result;
            }

            Log.Info("LeapFileUploadClient::UploadFile: Posted ValteMex support address successfully.");

            result = PostUserData();

            if (result != WebExceptionStatus.Success)
            {
                Log.Error(
                    $"LeapFileUploadClient::UploadFile: Could not post user input data. WebExceptionStatus: {result}.");
                return result;
            }

            Log.Info("LeapFileUploadClient::UploadFile: Posted post user input data successfully.");

            // Files are read and sent only after both form posts succeed.
            result = PostFiles(pathsToFiles);

            if (result != WebExceptionStatus.Success)
            {
                Log.Error(
                    $"LeapFileUploadClient::UploadFile: File upload failed. WebExceptionStatus: {result}.");
            }

            Log.Info("LeapFileUploadClient::UploadFile: File upload has finished successfully.");
            return result;
        }

        /// <summary>
        /// Handlers run synchronously on the uploading thread, between chunk writes, so a slow
        /// handler slows the upload.
        /// </summary>
        private void ReportUploadProgress(int percent)
        {
            OnUploadProgressUpdate?.Invoke(this, new ProgressChangedEventArgs(percent, null));
        }

        /// <summary>
        /// Returns false when there are no subscribers. All subscribers share one CancelEventArgs,
        /// so the value left after the last handler runs decides.
        /// </summary>
        private bool OnCheckCancel()
        {
            var handler = CheckCancel;

            if (handler != null)
            {
                var ea = new CancelEventArgs();
                handler(this, ea);
                return ea.Cancel;
            }

            return false;
        }

        private WebExceptionStatus PostFiles(string[] pathsToFiles)
        {
            Log.Info($"LeapFileUploadClient::PostFiles: Uploading files through leapfile. Files to upload could: {pathsToFiles.Length}.");

            // Delimiter written before each part, and the closing delimiter written after the last
            // part. The leading CRLF belongs to the delimiter, so file bytes need no newline of
            // their own. With this boundary these arrays are 43 and 45 bytes long.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes($"\r\n--{SwUploadFileBoundaryTemplate}\r\n");
            byte[] boundaryEndBytes = System.Text.Encoding.ASCII.GetBytes($"\r\n--{SwUploadFileBoundaryTemplate}--\r\n");

            string contentType = $"multipart/form-data; boundary={SwUploadFileBoundaryTemplate}";

            var request = CreateSharedSessionKeepAliveHttpWebRequest(SwUploadFileUrlAddress, "POST", contentType);

            request.Timeout = LeapUploadTimeout;

            // With write buffering off, the body goes straight to the connection. ContentLength
            // must therefore be set before GetRequestStream and must equal the bytes actually
            // written.
            request.AllowWriteStreamBuffering = false;

            string headerTemplate =
                "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";

            // First pass: sums each part's delimiter, header and file size without sending
            // anything. Example: one 1,000-byte file whose header encodes to 120 bytes gives 43 +
            // 120 + 1,000 = 1,163. Adding the 45-byte closing delimiter sets ContentLength to
            // 1,208.
            long totalLengthInBytes = 0;

            Log.Info("LeapFileUploadClient::PostFiles: Calculating total request content length.");

            for (int i = 0; i < pathsToFiles.Length; i++)
            {
                Log.Debug($"LeapFileUploadClient::PostFiles: Calculating request length for file {pathsToFiles[i]}.");

                // The header is built exactly as in the sending loop, including the sniffed type,
                // so both passes agree on its byte count. A missing file throws
                // FileNotFoundException here, outside the try below, and the exception reaches the
                // caller.
                string mimeType = GetMimeFromFile(pathsToFiles[i]);

                Log.Debug($"LeapFileUploadClient::PostFiles: File {pathsToFiles[i]} has {mimeType} content type.");

                // The file name in the header is the path exactly as given. Field names follow the
                // index as file0, file1 and so on. UTF-8 counts the real byte length of non-ASCII
                // paths.
                var headerBytes = System.Text.Encoding.UTF8.GetBytes(string.Format(headerTemplate,
                    string.Format(SwUploadFileInputNameTemplate, i), pathsToFiles[i], mimeType));

                Log.Debug($"LeapFileUploadClient::PostFiles: File {pathsToFiles[i]} has header length of {headerBytes.Length} bytes.");

                using (var fileStream = new FileStream(pathsToFiles[i], FileMode.Open, FileAccess.Read))
                {
                    totalLengthInBytes += boundarybytes.Length;
                    totalLengthInBytes += headerBytes.Length;
                    // The stream is opened here only to read its length.
                    totalLengthInBytes += fileStream.Length;
                    fileStream.Close();
                }
            }

            // The closing delimiter is counted once, after all parts. totalLengthInBytes itself
            // leaves it out and serves as the progress denominator.
            request.ContentLength = totalLengthInBytes + boundaryEndBytes.Length;

            Log.Info($"LeapFileUploadClient::PostFiles: Finished calculating request content length. Total length is {request.ContentLength} bytes.");

            try
            {
                using (var requestStream = request.GetRequestStream())
                {
                    long totalBytesUploaded = 0;

                    for (int i = 0; i < pathsToFiles.Length; i++)
                    {
                        Log.Debug($"LeapFileUploadClient::PostFiles: File {pathsToFiles[i]} is preparing for upload.");

                        requestStream.Write(boundarybytes, 0, boundarybytes.Length);

                        string mimeType = GetMimeFromFile(pathsToFiles[i]);

                        Log.Debug($"LeapFileUploadClient::PostFiles: File {pathsToFiles[i]} has {mimeType} content type.");

                        string header = string.Format(headerTemplate,
                            string.Format(SwUploadFileInputNameTemplate, i), pathsToFiles[i], mimeType);

                        var headerBytes = System.Text.Encoding.UTF8.GetBytes(header);

                        Log.Debug($"LeapFileUploadClient::PostFiles: File {pathsToFiles[i]} has header length of {headerBytes.Length} bytes.");

                        requestStream.Write(headerBytes, 0, headerBytes.Length);
                        // Delimiter and header bytes count toward progress, just as file bytes do.
                        totalBytesUploaded += boundarybytes.Length + headerBytes.Length;

                        Log.Debug($"LeapFileUploadClient::PostFiles: Header for file {pathsToFiles[i]} has been written into request stream.");

                        Log.Debug($"LeapFileUploadClient::PostFiles: Beginning to upload file {pathsToFiles[i]}.");

                        using (var fileStream = new FileStream(pathsToFiles[i], FileMode.Open, FileAccess.Read))
                        {
                            int bytesRead;
                            byte[] buffer = new byte[4096];

                            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                // The pause and cancel checks run once per chunk, after the read
                                // and before the write, so a cancel leaves the chunk just read
                                // unsent.
                                _pauseEventSlim?.Wait();

                                if (OnCheckCancel())
                                {
                                    Log.Info($"LeapFileUploadClient::PostFiles: File upload has been canceled on file: {pathsToFiles[i]}. Total bytes uploaded: {totalBytesUploaded}.");
                                    // Cancelling returns RequestCanceled without asking the server
                                    // for a response.
                                    return WebExceptionStatus.RequestCanceled;
                                }

                                totalBytesUploaded += bytesRead;
                                requestStream.Write(buffer, 0, bytesRead);
                                // Progress is a percentage of totalLengthInBytes. Because that
                                // total excludes the closing delimiter, the last file chunk
                                // reports 100. Example: with 1,163 in total, after 163 delimiter
                                // and header bytes and a 1,000-byte chunk, 1,163 × 100 / 1,163
                                // gives 100.
                                ReportUploadProgress((int)((totalBytesUploaded * 100.0f) / totalLengthInBytes));
                            }

                            fileStream.Close();
                        }

                        Log.Debug($"LeapFileUploadClient::PostFiles: File {pathsToFiles[i]} has finished uploading successfully.");
                    }

                    // Written only after every file part, and it ends the body.
                    requestStream.Write(boundaryEndBytes, 0, boundaryEndBytes.Length);
                    Log.Info("LeapFileUploadClient::PostFiles: All files were wrote into reuqest stream successfully.");
                }

                Log.Debug("LeapFileUploadClient::PostFiles: Retrieving post-upload response (confirmation).");

                // HttpWebRequest raises WebException for error status codes, and the catch below
                // returns its Status. Otherwise the response body is read only so it can be
                // logged.
                using (var response = request.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            Log.Error("LeapFileUploadClient::PostFiles: Response stream is empty.");
                            return WebExceptionStatus.UnknownError;
                        }

                        string responseContent = new StreamReader(responseStream).ReadToEnd();

                        Log.Debug($"LeapFileUploadClient::PostFiles: Response has been retrieved successfully. Response: {responseContent}.");
                    }
                }
            }
            catch (WebException wEx)
            {
                // A WebException ends this step with its Status. Any other exception is logged and
                // rethrown to the caller of UploadFiles.
                Log.Error($"LeapFileUploadClient::PostFiles: File upload has failed with web exception. Status: {wEx.Status}.", wEx);
                return wEx.Status;
            }
            catch (Exception ex)
            {
                Log.Error("LeapFileUploadClient::PostFiles: File upload has failed with exception.", ex);
                throw;
            }

            Log.Info("LeapFileUploadClient::PostFiles: Upload process has finished successfully.");
            return WebExceptionStatus.Success;
        }

        private WebExceptionStatus PostUserData()
        {
            Log.Info("LeapFileUploadClient::PostUserData: Started sending user data to LeapFiles.");

            var request = CreateSharedSessionKeepAliveHttpWebRequest(SwUserDataSubmitUrlAddress, "POST", "application/x-www-form-urlencoded");

            try
            {
                // ParseQueryString on an empty string gives an empty collection whose ToString
                // URL-encodes each key and value into pairs joined by &. The output is therefore
                // ASCII, and the ASCII encoding below loses nothing.
                NameValueCollection postData = HttpUtility.ParseQueryString(string.Empty);
                postData.Add(SwUserDataSubmitNameInputKey, LeapFileSettings.ClientName);
                postData.Add(SwUserDataSubmitEmailInputKey, LeapFileSettings.ClientMail);
                // The client address fills both the address field and its confirmation field.
                postData.Add(SwUserDataSubmitConfEmailInputKey, LeapFileSettings.ClientMail);
                postData.Add(SwUserDataSubmitDescriptionInputKey, LeapFileSettings.Subject);
                postData.Add(SwUserDataSubmitMsgInputKey, LeapFileSettings.Message);

                // The notification field is sent as "y" only when NotifyDownload is set. When it
                // is false, the field is left out entirely.
                if (LeapFileSettings.NotifyDownload)
                    postData.Add(SwUserDataSubmitDeliveryNotificationInputKey, "y");

                // Every user-data post carries the fixed page value ruri=Regular.jsp.
                postData.Add(SwUserDataSubmitRuriInputKey, SwUserDataSubmitRuriInputValue);

                string postDataStr = postData.ToString();

                Log.Debug($"LeapFileUploadClient::PostUserData: Data to be sent: {postDataStr}.");

                byte[] requestContent = AsciiEncoder.GetBytes(postDataStr);

                Log.Debug($"LeapFileUploadClient::PostUserData: Preparing to write request with length of {requestContent.Length} bytes.");

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestContent, 0, requestContent.Length);
                    requestStream.Flush();
                }

                Log.Debug("LeapFileUploadClient::PostUserData: Wrote request successfully. Preparing to get the response.");

                using (var response = request.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            Log.Error("LeapFileUploadClient::PostUserData: Response stream is empty.");
                            return WebExceptionStatus.UnknownError;
                        }

                        string responseContent = new StreamReader(responseStream).ReadToEnd();

                        Log.Debug($"LeapFileUploadClient::PostUserData: Response has been retrieved successfully. Response: {responseContent}.");
                    }
                }
            }
            catch (WebException wEx)
            {
                Log.Error($"LeapFileUploadClient::PostUserData: User data sending has failed with web exception. Status: {wEx.Status}.", wEx);
                return wEx.Status;
            }
            catch (Exception ex)
            {
                Log.Error("LeapFileUploadClient::PostUserData: User data sending has failed with exception.", ex);
                throw;
            }

            Log.Info("LeapFileUploadClient::PostUserData: User data sending have finished successfully.");
            return WebExceptionStatus.Success;
        }

        /// <summary>
        /// Posts the ValteMexMail address as userid together with Submit=Start. It must follow
        /// InitSession so the session cookies go with it.
        /// </summary>
        private WebExceptionStatus PostSubmitEmailAddress()
        {
            Log.Info("LeapFileUploadClient::PostSubmitEmailAddress: Started sending submit address to LeapFiles.");

            var request = CreateSharedSessionKeepAliveHttpWebRequest(SwEmailSubmitUrlAddress, "POST", "application/x-www-form-urlencoded");

            try
            {
                NameValueCollection postData = HttpUtility.ParseQueryString(string.Empty);
                postData.Add(SwEmailSubmitUserIdInputKey, LeapFileSettings.ValteMexMail);
                postData.Add(SwEmailSubmitInputNameKey, SwEmailSubmitInputValue);

                string postDataStr = postData.ToString();

                Log.Debug($"LeapFileUploadClient::PostSubmitEmailAddress: Data to be sent: {postDataStr}.");

                byte[] requestContent = AsciiEncoder.GetBytes(postDataStr);

                Log.Debug($"LeapFileUploadClient::PostSubmitEmailAddress: Preparing to write request with length of {requestContent.Length} bytes.");

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestContent, 0, requestContent.Length);
                    requestStream.Flush();
                }

                Log.Debug("LeapFileUploadClient::PostSubmitEmailAddress: Wrote request successfully. Preparing to get the response.");

                using (var response = request.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            Log.Error("LeapFileUploadClient::PostSubmitEmailAddress: Response stream is empty.");
                            return WebExceptionStatus.UnknownError;
                        }

                        string responseContent = new StreamReader(responseStream).ReadToEnd();

                        Log.Debug($"LeapFileUploadClient::PostSubmitEmailAddress: Response has been retrieved successfully. Response: {responseContent}.");
                    }
                }
            }
            catch (WebException wEx)
            {
                Log.Error($"LeapFileUploadClient::PostSubmitEmailAddress: Submit e-mail address sending has failed with web exception. Status: {wEx.Status}.", wEx);
                return wEx.Status;
            }
            catch (Exception ex)
            {
                Log.Error("LeapFileUploadClient::PostSubmitEmailAddress: Submit e-mail address sending has failed with exception.", ex);
                throw;
            }

            return WebExceptionStatus.Success;
        }

        private WebExceptionStatus InitSession()
        {
            Log.Info($"LeapFileUploadClient::InitSession: Initializing session to LeapFiles. URL:{InitialUrlAddress}.");

            // A GET with no body. Here it only needs a response without a WebException and
            // whatever cookies that response sets in the shared container.
            var request = CreateSharedSessionKeepAliveHttpWebRequest(InitialUrlAddress, "GET", string.Empty);

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    Log.Debug($"LeapFileUploadClient::InitSession: Response retrieved. Status: {response.StatusCode}, Description: {response.StatusDescription}.");
                    // Any status code that does not raise a WebException counts as success.
                    return WebExceptionStatus.Success;
                }
            }
            catch (WebException wEx)
            {
                Log.Error($"LeapFileUploadClient::InitSession: Failed to initialize session to LeapFiles. URL:{InitialUrlAddress}. Status: {wEx.Status}.", wEx);
                return wEx.Status;
            }
            catch (Exception ex)
            {
                Log.Error("LeapFileUploadClient::InitSession: Failed to initialize session to LeapFiles.", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds each request with keep-alive, the current user's default credentials, the shared
        /// cookie container and the product's proxy. Creation errors are logged and rethrown.
        /// </summary>
        private HttpWebRequest CreateSharedSessionKeepAliveHttpWebRequest(string url, string method, string contentType)
        {
            Log.Debug($"LeapFileUploadClient::CreateSharedSessionKeepAliveHttpWebRequest: Request creation has started. URL: {url}. Method: {method}, Content type: {contentType}.");

            HttpWebRequest result;

            try
            {
                result = (HttpWebRequest)WebRequest.Create(url);
                result.Method = method;
                result.KeepAlive = true;
                result.Credentials = CredentialCache.DefaultCredentials;
                result.ContentType = contentType;
                result.CookieContainer = _cookieContainer;
                // The proxy is looked up from the product settings each time a request is created.
                result.Proxy = ExtensionManager.GetProductSettings().HttpWebProxy;
            }
            catch (Exception ex)
            {
                Log.Error($"LeapFileUploadClient::CreateSharedSessionKeepAliveHttpWebRequest: Request creation has started. URL: {url}. Method: {method}, Content type: {contentType}.", ex);
                throw;
            }

            Log.Debug("LeapFileUploadClient::CreateSharedSessionKeepAliveHttpWebRequest: Request has been created.");

            return result;
        }

        /// <summary>
        /// Sniffs a content type from the first bytes of the file through urlmon. A missing file
        /// throws FileNotFoundException, and failures inside the sniffing call fall back to
        /// unknown/unknown.
        /// </summary>
        private static string GetMimeFromFile(string filename)
        {
            Log.Debug($"LeapFileUploadClient::GetMimeFromFile: Mime type retrieval has started. File: {filename}.");

            if (!File.Exists(filename))
                throw new FileNotFoundException(filename + " not found");

            // Reads up to 256 bytes. A shorter file leaves the rest of the buffer zeroed, and the
            // call below always passes 256 as the size.
            byte[] buffer = new byte[256];
            int bytesRead = 0;

            using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                if (fileStream.Length >= 256)
                    bytesRead = fileStream.Read(buffer, 0, 256);
                else
                    bytesRead = fileStream.Read(buffer, 0, (int)fileStream.Length);

                // An empty file is only logged, not rejected, and sniffing still runs.
                if (bytesRead <= 0)
                    Log.Warn($"LeapFileUploadClient::GetMimeFromFile: Could not read bytes from file {filename}. It may be empty.");
            }

            var ptrMimeOut = IntPtr.Zero;

            try
            {
                FindMimeFromData(0, null, buffer, 256, null, 0, out ptrMimeOut, 0);
                string mimeOut = Marshal.PtrToStringUni(ptrMimeOut);

                Log.Debug($"LeapFileUploadClient::GetMimeFromFile: Successfully retrieved mime type: {mimeOut}. File: {filename}.");

                return mimeOut;
            }
            catch (Exception ex)
            {
                Log.Error($"LeapFileUploadClient::GetMimeFromFile: Could not retrieve mime type for file: {filename}. ", ex);
                return "unknown/unknown";
            }
            finally
            {
                // The returned string lives in COM task memory, so it is released here whether or
                // not reading it succeeded.
                if (ptrMimeOut != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(ptrMimeOut);
            }
        }
    }
}
