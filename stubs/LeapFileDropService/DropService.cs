// Stand-in for the LeapFile drop service, which can't be reached from here. It serves the four steps
// that LeapFileUploadClient takes, on an address of this machine: a GET opens a session and sets its
// cookie; CMD=1 takes the support mailbox, CMD=3 the user's details and CMD=4 the multipart files,
// which it stores with those details in a folder of their own. A step out of order, or without the
// session's cookie, is refused with 403.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace LeapFileDropService
{
    public class DropService : IDisposable
    {
        private const string SessionCookieName = "DropSession";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _storageFolder;
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

        /// <summary>
        /// Listens on the prefix, such as "http://127.0.0.1:18080/", and stores each transfer in a
        /// folder under storageFolder.
        /// </summary>
        public DropService(string prefix, string storageFolder)
        {
            _storageFolder = storageFolder;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18080/";
            var folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "LeapFileDrop");
            using (new DropService(prefix, folder))
            {
                Console.WriteLine($"Drop service on {prefix}, storing into {folder}. Press Enter to stop.");
                Console.ReadLine();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    var refusal = Handle(context.Request, context.Response);
                    Reply(context.Response, refusal == null ? 200 : 403, refusal ?? "OK");
                }
                catch (Exception e)
                {
                    try { Reply(context.Response, 400, e.Message); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Returns why the request is refused, or null when it was taken.
        /// </summary>
        private string Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var command = request.QueryString["CMD"];
            if (command == null)
            {
                var id = Guid.NewGuid().ToString("N");
                lock (_sessions) _sessions[id] = new Session();
                response.SetCookie(new Cookie(SessionCookieName, id, "/"));
                return null;
            }

            var cookie = request.Cookies[SessionCookieName];
            Session session;
            lock (_sessions)
            {
                if (cookie == null || !_sessions.TryGetValue(cookie.Value, out session)) return "No session.";
            }

            lock (session)
            {
                if (request.HttpMethod != "POST") return "Steps are posted.";

                switch (command)
                {
                    case "1":
                        if (session.Step != 0) return "The mailbox is the first step.";
                        session.Mailbox = ReadForm(request)["userid"];
                        if (string.IsNullOrEmpty(session.Mailbox)) return "No mailbox.";
                        break;
                    case "3":
                        if (session.Step != 1) return "The user's details follow the mailbox.";
                        session.Details = ReadForm(request);
                        if (string.IsNullOrEmpty(session.Details["name"]) || string.IsNullOrEmpty(session.Details["email"])
                            || session.Details["email"] != session.Details["confEmail"])
                            return "The name or e-mail address is missing.";
                        break;
                    case "4":
                        if (session.Step != 2) return "The files follow the user's details.";
                        StoreTransfer(cookie.Value, session, request);
                        break;
                    default:
                        return "Unknown step.";
                }

                session.Step++;
                return null;
            }
        }

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.ASCII))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Splits the multipart body at its boundary and writes each part's file, and the details of
        /// the transfer, into the transfer's folder.
        /// </summary>
        private void StoreTransfer(string id, Session session, HttpListenerRequest request)
        {
            var boundary = request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }

            if (body.Length != request.ContentLength64) throw new IOException("The upload ended early.");

            var folder = Directory.CreateDirectory(Path.Combine(_storageFolder, id)).FullName;
            var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            var start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                var partStart = start + delimiter.Length;
                if (body[partStart] == '-' && body[partStart + 1] == '-') break;

                var contentStart = IndexOf(body, headerEnd, partStart) + headerEnd.Length;
                var headers = Encoding.UTF8.GetString(body, partStart, contentStart - partStart);
                var next = IndexOf(body, delimiter, contentStart);
                var fileName = headers.Split(new[] { "filename=\"" }, StringSplitOptions.None)[1].Split('"')[0];
                fileName = fileName.Substring(fileName.LastIndexOfAny(new[] { '\\', '/' }) + 1);

                using (var file = File.Create(Path.Combine(folder, fileName)))
                {
                    file.Write(body, contentStart, next - contentStart);
                }

                start = next;
            }

            var details = new StringBuilder().AppendLine("mailbox=" + session.Mailbox);
            foreach (var key in session.Details.AllKeys)
            {
                details.AppendLine(key + "=" + session.Details[key]);
            }
            File.WriteAllText(Path.Combine(folder, "details.txt"), details.ToString());
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }

            return -1;
        }

        private static void Reply(HttpListenerResponse response, int status, string text)
        {
            response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private class Session
        {
            public int Step;
            public string Mailbox;
            public NameValueCollection Details;
        }
    }
}
