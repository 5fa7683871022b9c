/*
 * A named list of tasks; FileCollectionTask puts the group's description into its entry names.
 */
using System.Collections.Generic;

namespace ValteMex.Diagnostics.Extensions
{
    public interface ITaskGroup
    {
        string Description { get; }

        List<ITask> Tasks { get; }
    }
}
