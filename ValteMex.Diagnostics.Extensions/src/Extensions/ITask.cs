using System.Collections.Generic;

namespace ValteMex.Diagnostics.Extensions
{
    public interface ITask
    {
        string Description { get; }

        IEnumerable<string> Categories { get; }

        bool ShouldExecute { get; set; }

        bool EnabledOnThisPlatform { get; }

        /// <summary>
        /// A final task runs after every other task of the run has finished.
        /// </summary>
        bool IsFinal { get; }

        /// <summary>
        /// The files to store, as pairs of zip entry name and source path. Files last written more
        /// than ignoreFilesOlderThanDays days ago are left out; 0 keeps all. The properties are shared
        /// by every task of the run.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> GetFiles(ITaskGroup group, int ignoreFilesOlderThanDays,
            IDictionary<string, object> properties);
    }
}
