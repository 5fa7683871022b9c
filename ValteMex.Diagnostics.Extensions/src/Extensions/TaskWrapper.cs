/*
 * Binds a task to its group and to the run's age limit, so the parallel runner can call GetFiles
 * with only the properties shared by the run.
 */
using System.Collections.Generic;

namespace ValteMex.Diagnostics.Extensions
{
    /// <summary>
    /// A task bound to its group and to the run's age limit.
    /// </summary>
    public class TaskWrapper
    {
        private readonly ITask _task;
        private readonly ITaskGroup _group;
        private readonly int _ignoreFilesOlderThanDays;

        private TaskWrapper(ITask task, ITaskGroup group, int ignoreFilesOlderThanDays)
        {
            _task = task;
            _group = group;
            _ignoreFilesOlderThanDays = ignoreFilesOlderThanDays;
        }

        /// <summary>
        /// The default of 0 keeps files of any age.
        /// </summary>
        public static TaskWrapper WrapTask(ITask task, ITaskGroup group, int ignoreFilesOlderThanDays = 0)
        {
            return new TaskWrapper(task, group, ignoreFilesOlderThanDays);
        }

        public string Description => _task.Description;

        public bool ShouldExecute => _task.ShouldExecute;

        public bool IsFinal => _task.IsFinal;

        public IEnumerable<KeyValuePair<string, string>> GetFiles(IDictionary<string, object> properties)
        {
            // The task receives the bound group and limit and decides from them both the entry
            // names and which files to leave out.
            return _task.GetFiles(_group, _ignoreFilesOlderThanDays, properties);
        }
    }
}
