/*
 * Lists task view models under one category description; the container base supplies selection and
 * change notices.
 */
using System.Collections.Generic;

namespace ValteMex.Diagnostics.ViewModel
{
    internal class TaskCategoryViewModel : TaskContainerViewModel
    {
        public TaskCategoryViewModel(string description, IEnumerable<TaskViewModel> tasks)
            : base(description, tasks)
        {
        }
    }
}
