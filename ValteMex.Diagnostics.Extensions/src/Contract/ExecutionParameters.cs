using System;
using System.Collections.Generic;

namespace ValteMex.Diagnostics.Contract
{
    /// <summary>
    /// Copied into the diagnostics domain. An empty EntityType selects the machine engine.
    /// </summary>
    [Serializable]
    public class ExecutionParameters
    {
        public int IgnoreFilesOlderThanDays { get; set; }

        public string EntityType { get; set; }

        public string EntityId { get; set; }

        /// <summary>
        /// Category names; a task runs only when all of its categories are listed.
        /// </summary>
        public List<string> IncludedGroups { get; set; }

        /// <summary>
        /// Task descriptions; a task runs only when it is listed.
        /// </summary>
        public List<string> IncludedTasks { get; set; }
    }
}
