using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValteMex.Diagnostics.Extensions;

namespace ValteMex.Diagnostics.Tasks.Extension
{
    /// <summary>
    /// Stores one file at the archive's root under the given name, or under its own file name when the
    /// name is null. It has no categories and ignores the age limit.
    /// </summary>
    public class AttachmentCopyTask : Task
    {
        private readonly string _filePath;

        public AttachmentCopyTask(string filePath, string name)
            : base(name ?? Path.GetFileName(filePath), Enumerable.Empty<string>())
        {
            _filePath = filePath;
        }

        public override IEnumerable<KeyValuePair<string, string>> GetFiles(ITaskGroup group, int ignoreFilesOlderThanDays,
            IDictionary<string, object> properties)
        {
            yield return new KeyValuePair<string, string>(Description, _filePath);
        }
    }
}
