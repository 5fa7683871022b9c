/*
 * Wraps each task of a group in a new task view model and lists them all under the group's
 * description.
 */
using System.Linq;
using ValteMex.Diagnostics.Extensions;

namespace ValteMex.Diagnostics.ViewModel
{
    internal class TaskGroupViewModel : TaskContainerViewModel
    {
        public TaskGroupViewModel(ITaskGroup group)
            : base(group.Description, group.Tasks.Select(t => new TaskViewModel(t)))
        {
        }
    }
}
