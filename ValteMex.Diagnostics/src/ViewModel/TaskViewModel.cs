using System.Collections.Generic;
using System.Linq;
using ValteMex.Diagnostics.Extensions;

namespace ValteMex.Diagnostics.ViewModel
{
    /// <summary>
    /// One task of the Configuration page. Its selection is the task's own, so the engine runs what
    /// the page selected.
    /// </summary>
    internal class TaskViewModel : ViewModelBase
    {
        private readonly ITask _task;

        public TaskViewModel(ITask task)
        {
            _task = task;
            CategoryNames = task.Categories.ToList();
        }

        public string Description
        {
            get { return _task.Description; }
        }

        public IList<string> CategoryNames { get; private set; }

        /// <summary>
        /// The task's categories in one text; saved with the description to find the task again.
        /// </summary>
        public string CategoryTag
        {
            get { return string.Join(";", CategoryNames); }
        }

        public bool EnabledOnThisPlatform
        {
            get { return _task.EnabledOnThisPlatform; }
        }

        public bool ShouldExecute
        {
            get { return _task.ShouldExecute; }
            set
            {
                _task.ShouldExecute = value;
                OnPropertyChanged("ShouldExecute");
            }
        }
    }
}
