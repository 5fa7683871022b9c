using System;

namespace ValteMex.Diagnostics.Contract
{
    public enum DiagnosticsState
    {
        Running,
        Finished,
        Cancelled
    }

    /// <summary>
    /// Passed by reference across the domain, so the host reads the engine's updates while it runs.
    /// </summary>
    public class ProgressInfo : MarshalByRefObject
    {
        public int TotalTaskCount { get; set; }

        public DiagnosticsState State { get; set; }

        public override object InitializeLifetimeService()
        {
            // Lives as long as the run that updates it.
            return null;
        }
    }
}
