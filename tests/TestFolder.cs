using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;

// Engines, plug-ins and the storing event are shared by the whole process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ValteMex.Diagnostics.Tests
{
    /// <summary>
    /// A temporary folder with the files and definition files of a test.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// Two groups over files of this folder: a task of another platform, a final task, a task
        /// without categories and, in data/logs, a log file 3 days old.
        /// </summary>
        public const string TwoGroups = @"
<group description='Machine'>
  <task description='Logs'><category>Log Files</category><files folder='data/logs' pattern='*.log' /></task>
  <task description='Config'><category>Configuration Files</category><files folder='data/logs' pattern='*.config' /></task>
  <task description='Xbox Only' platform='Xbox'><category>Log Files</category><files folder='data/logs' pattern='*.log' /></task>
</group>
<group description='Product'>
  <task description='Dumps'><category>Crash Dumps</category><category>Log Files</category><files folder='data/dumps' pattern='*.dmp' /></task>
  <task description='Summary' final='true'><files folder='data/logs' pattern='new.log' /></task>
</group>";

        public TestFolder()
        {
            Path = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ValteMexTests", Guid.NewGuid().ToString("N"))).FullName;
        }

        public string Path { get; }

        public string Write(string relativePath, string content, int daysOld = 0)
        {
            var path = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        /// <summary>
        /// Writes the groups into a definition file, with the folders made absolute under this folder.
        /// </summary>
        public string WriteDefinition(string groups, string relativeFolder = "")
        {
            return Write(System.IO.Path.Combine(relativeFolder, "Test.MachineTasks.xml"),
                "<taskGroups>" + groups.Replace("folder='", "folder='" + Path + "/") + "</taskGroups>");
        }

        /// <summary>
        /// The definition of TwoGroups with its files.
        /// </summary>
        public TestFolder WithTwoGroups()
        {
            WriteDefinition(TwoGroups);
            Write("data/logs/new.log", "new log");
            Write("data/logs/old.log", "old log", 3);
            Write("data/logs/app.config", "<configuration />");
            Write("data/dumps/crash.dmp", "dump");
            return this;
        }

        public static List<string> ZipEntries(string zipPath)
        {
            using (var zip = new ZipFile(zipPath))
            {
                return zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
            }
        }

        public static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new TimeoutException();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
