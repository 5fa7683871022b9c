// Stand-in for the maker's logging library (ValteMex.Logging), which can't be had here: the members
// this product calls, each writing one plain line (time, thread, level, message, exception) to a log file.
using System;
using System.IO;
using System.Threading;

namespace ValteMex.Logging
{
    public class Log
    {
        private static readonly object FileLock = new object();

        private static readonly string DefaultLogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValteMex", "Logs", "ValteMex.Diagnostics.log");

        private static string _logFile = DefaultLogFile;

        /// <summary>
        /// Takes the path of the log file; an empty value keeps the default file.
        /// </summary>
        public static void Configure(string logFile)
        {
            _logFile = string.IsNullOrEmpty(logFile) ? DefaultLogFile : logFile;
        }

        public void Debug(string message) => Write("DEBUG", message, null);

        public void DebugFormat(string format, params object[] args) => Write("DEBUG", string.Format(format, args), null);

        public void Info(string message) => Write("INFO", message, null);

        public void Warn(string message) => Write("WARN", message, null);

        public void Error(string message) => Write("ERROR", message, null);

        public void Error(string message, Exception exception) => Write("ERROR", message, exception);

        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args), null);

        private static void Write(string level, string message, Exception exception)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Thread.CurrentThread.ManagedThreadId}] {level} {message}{Environment.NewLine}";
            if (exception != null) line += exception + Environment.NewLine;

            try
            {
                lock (FileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_logFile));
                    File.AppendAllText(_logFile, line);
                }
            }
            catch (IOException)
            {
                // A log file that can't be written must not stop the tool.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
