/*
 * Holds a description and the task list it was given; the list is stored as is, so later changes
 * to it show in Tasks.
 */
using System.Collections.Generic;
using ValteMex.Diagnostics.Extensions;

namespace ValteMex.Diagnostics.Tasks.Extension
{
    public class BasicTaskGroup : ITaskGroup
    {
        public BasicTaskGroup(string description, List<ITask> tasks)
        {
            Description = description;
            Tasks = tasks;
        }

        public string Description { get; }

        public List<ITask> Tasks { get; }
    }
}
