using System;
using System.Collections.Generic;
using System.IO;
using ValteMex.Diagnostics.Extensions;

namespace ValteMex.Diagnostics.Tasks.Extension
{
    /// <summary>
    /// A task of a definition file: stores the files matching each folder and name pattern, under
    /// "group/task/file name". Environment variables in the folders are expanded.
    /// </summary>
    public class FileCollectionTask : Task
    {
        private readonly IList<KeyValuePair<string, string>> _folderPatterns;
        private readonly string _platform;
        private readonly bool _isFinal;

        /// <summary>
        /// A null platform means every platform; otherwise it names a PlatformID, such as Win32NT.
        /// </summary>
        public FileCollectionTask(string description, IEnumerable<string> categories,
            IList<KeyValuePair<string, string>> folderPatterns, string platform, bool isFinal)
            : base(description, categories)
        {
            _folderPatterns = folderPatterns;
            _platform = platform;
            _isFinal = isFinal;
        }

        public override bool EnabledOnThisPlatform => _platform == null || _platform == Environment.OSVersion.Platform.ToString();

        public override bool IsFinal => _isFinal;

        public override IEnumerable<KeyValuePair<string, string>> GetFiles(ITaskGroup group, int ignoreFilesOlderThanDays,
            IDictionary<string, object> properties)
        {
            var oldestKept = DateTime.Now.AddDays(-ignoreFilesOlderThanDays);
            foreach (var folderPattern in _folderPatterns)
            {
                var folder = Environment.ExpandEnvironmentVariables(folderPattern.Key);
                if (!Directory.Exists(folder)) continue;

                foreach (var file in Directory.GetFiles(folder, folderPattern.Value))
                {
                    if (ignoreFilesOlderThanDays > 0 && File.GetLastWriteTime(file) < oldestKept) continue;

                    yield return new KeyValuePair<string, string>($"{group.Description}/{Description}/{Path.GetFileName(file)}", file);
                }
            }
        }
    }
}
