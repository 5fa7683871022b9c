using System;
using System.Collections.Generic;

namespace ValteMex.Diagnostics.Contract
{
    /// <summary>
    /// One task group with its tasks, as offered to a host for selection.
    /// </summary>
    [Serializable]
    public class DataCollectionOption
    {
        public string Name { get; set; }

        public List<DataCollectionOptionTask> Tasks { get; set; }
    }

    [Serializable]
    public class DataCollectionOptionTask
    {
        public string Name { get; set; }

        public List<string> Categories { get; set; }

        public bool IsChecked { get; set; }
    }
}
