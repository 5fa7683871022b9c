using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteMex.Diagnostics.Extensions
{
    /// <summary>
    /// Base of the tasks that store files. A task runs on every platform, in the first phase, and is
    /// selected until told otherwise.
    /// </summary>
    public abstract class Task : ITask
    {
        protected Task(string description, IEnumerable<string> categories)
        {
            Description = description;
            Categories = categories.ToList();
            ShouldExecute = true;
        }

        /// <summary>
        /// Raised for each file as it is stored into the archive.
        /// </summary>
        public static event EventHandler<StoringFileStatusChangedEventArgs> EngineRunStoringStatusChanged;

        public string Description { get; }

        public IEnumerable<string> Categories { get; }

        public bool ShouldExecute { get; set; }

        public virtual bool EnabledOnThisPlatform => true;

        public virtual bool IsFinal => false;

        public abstract IEnumerable<KeyValuePair<string, string>> GetFiles(ITaskGroup group, int ignoreFilesOlderThanDays,
            IDictionary<string, object> properties);

        internal static void OnStoringFile(object sender, string file)
        {
            EngineRunStoringStatusChanged?.Invoke(sender, new StoringFileStatusChangedEventArgs(file));
        }
    }
}
