using System.IO;
using System.Linq;
using System.Net;
using LeapFileDropService;
using ValteMex.Diagnostics.SendDiagnostics;
using Xunit;

namespace ValteMex.Diagnostics.Tests
{
    /// <summary>
    /// The test's App.config points the LeapFile addresses at the drop service stand-in on 127.0.0.1:18080.
    /// </summary>
    public class UploadTests
    {
        /// <summary>
        /// This is also the prefix each DropService listens on; it ends in a slash, as HttpListener
        /// prefixes must.
        /// </summary>
        private const string ServiceAddress = "http://127.0.0.1:18080/";

        /// <summary>
        /// Runs once, before the first use of this class, so the encoder is set before any upload.
        /// </summary>
        static UploadTests()
        {
            // Under Mono, HttpUtility's first look for a configured encoder puts the web configuration
            // in place of the test's App.config; an encoder set beforehand keeps it from looking.
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
        }

        /// <summary>
        /// The first file goes to the dialog's constructor and the rest to LogFilesToSend; the
        /// user's details are fixed so the stored details can be checked.
        /// </summary>
        private static ViewModel.SendDiagnostics Send(string[] files, bool cancelOnProgress = false)
        {
            var dialog = new ViewModel.SendDiagnostics(files[0], null)
            {
                UserName = "Jane Roe", UserEmailAddress = "jane@example.org", ConfirmEmailAddress = "jane@example.org", NetSuiteCaseId = "12345"
            };
            foreach (var file in files.Skip(1)) dialog.LogFilesToSend.Add(new FileInfo(file));
            if (cancelOnProgress)
                dialog.PropertyChanged += (sender, e) => { if (dialog.UploadProgress > 0) dialog.CancelCommand.Execute(null); };

            dialog.SendCommand.Execute(null);
            // Polls every 20 ms until UploadStatus has a value, or throws TimeoutException after
            // 60 seconds.
            TestFolder.WaitUntil(() => dialog.UploadStatus.HasValue);
            return dialog;
        }

        [Fact]
        public void SendingDeliversTheFilesWithTheUsersDetails()
        {
            using (var folder = new TestFolder())
            using (new DropService(ServiceAddress, Path.Combine(folder.Path, "drop")))
            {
                var files = new[] { folder.Write("diagnostics.zip", "archive bytes"), folder.Write("notes.txt", "more notes") };

                var dialog = Send(files);

                Assert.Equal(WebExceptionStatus.Success, dialog.UploadStatus);
                Assert.Equal(100, dialog.UploadProgress);
                // Single requires exactly one transfer folder, the one the service names after the
                // session.
                var transfer = Directory.GetDirectories(Path.Combine(folder.Path, "drop")).Single();
                Assert.Equal("archive bytes", File.ReadAllText(Path.Combine(transfer, "diagnostics.zip")));
                Assert.Equal("more notes", File.ReadAllText(Path.Combine(transfer, "notes.txt")));
                var details = File.ReadAllLines(Path.Combine(transfer, "details.txt"));
                Assert.Contains("mailbox=support@vendor.example", details);
                Assert.Contains("name=Jane Roe", details);
                Assert.Contains("email=jane@example.org", details);
                // The description is expected to carry the case id 12345 set in Send.
                Assert.Contains("description=Diagnostics for case 12345", details);
            }
        }

        [Fact]
        public void CancellingDuringTheUploadReturnsRequestCanceled()
        {
            using (var folder = new TestFolder())
            using (new DropService(ServiceAddress, Path.Combine(folder.Path, "drop")))
            {
                var big = Path.Combine(folder.Path, "big.zip");
                // 8 MiB of zeros, so that progress is reported before the upload can finish.
                File.WriteAllBytes(big, new byte[8 * 1024 * 1024]);

                Assert.Equal(WebExceptionStatus.RequestCanceled, Send(new[] { big }, true).UploadStatus);
            }
        }

        [Fact]
        public void WithoutTheServiceTheConnectionFails()
        {
            using (var folder = new TestFolder())
            {
                // No service is started, so nothing is expected to listen on port 18080.
                Assert.Equal(WebExceptionStatus.ConnectFailure, Send(new[] { folder.Write("diagnostics.zip", "archive") }).UploadStatus);
            }
        }

        [Fact]
        public void ARefusedStepStopsTheUpload()
        {
            using (var folder = new TestFolder())
            using (new DropService(ServiceAddress, Path.Combine(folder.Path, "drop")))
            {
                var client = new LeapFileUploadClient(new LeapFileSetting(string.Empty, "Jane Roe", "jane@example.org", "case", string.Empty, false));

                // The service answers a refused step with 403, which the client is expected to
                // report as ProtocolError.
                Assert.Equal(WebExceptionStatus.ProtocolError, client.UploadFiles(new[] { folder.Write("diagnostics.zip", "archive") }));
                // The service creates the drop folder only when it stores files, so its absence
                // shows the files step never ran.
                Assert.False(Directory.Exists(Path.Combine(folder.Path, "drop")));
            }
        }
    }
}
