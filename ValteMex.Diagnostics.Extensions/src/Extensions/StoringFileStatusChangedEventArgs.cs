using System;

namespace ValteMex.Diagnostics.Extensions
{
    /// <summary>
    /// Description is the path of the file being stored.
    /// </summary>
    public class StoringFileStatusChangedEventArgs : EventArgs
    {
        public StoringFileStatusChangedEventArgs(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
