using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ValteMex.Diagnostics.ViewModel
{
    /// <summary>
    /// A set of tasks selected together, such as a group or a category.
    /// </summary>
    internal abstract class TaskContainerViewModel : ViewModelBase
    {
        protected TaskContainerViewModel(string description, IEnumerable<TaskViewModel> tasks)
        {
            Description = description;
            Tasks = tasks.ToList();
            foreach (var task in Tasks)
            {
                task.PropertyChanged += task_PropertyChanged;
            }
        }

        public string Description { get; private set; }

        public IList<TaskViewModel> Tasks { get; private set; }

        public int ActiveTasksCount
        {
            get { return Tasks.Count(t => t.ShouldExecute); }
        }

        /// <summary>
        /// True when all tasks are selected, false when none is, null when they are mixed. Setting
        /// true or false sets every task.
        /// </summary>
        public bool? ShouldExecute
        {
            get
            {
                var active = ActiveTasksCount;
                if (active == Tasks.Count) return true;
                if (active == 0) return false;
                return null;
            }
            set
            {
                if (!value.HasValue) return;
                foreach (var task in Tasks)
                {
                    task.ShouldExecute = value.Value;
                }
            }
        }

        private void task_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "ShouldExecute") return;
            OnPropertyChanged("ShouldExecute");
            OnPropertyChanged("ActiveTasksCount");
        }
    }
}
