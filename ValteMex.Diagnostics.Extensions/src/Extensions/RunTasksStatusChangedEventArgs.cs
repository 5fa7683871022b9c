using System;

namespace ValteMex.Diagnostics.Extensions
{
    /// <summary>
    /// A task has started or finished; PercentCompleted counts the finished tasks of the run.
    /// </summary>
    public class RunTasksStatusChangedEventArgs : EventArgs
    {
        public RunTasksStatusChangedEventArgs(string description, bool finished, int percentCompleted)
        {
            Description = description;
            Finished = finished;
            PercentCompleted = percentCompleted;
        }

        public string Description { get; }

        public bool Finished { get; }

        public int PercentCompleted { get; }
    }
}
