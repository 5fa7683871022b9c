using System.Collections.Generic;

namespace ValteMex.Diagnostics.Contract
{
    /// <summary>
    /// What a host program calls, across an application domain, to collect diagnostics.
    /// </summary>
    public interface IInternalDiagnosticsContract
    {
        void RunDiagnostics(string engPath, string filePath, ProgressInfo progressInfo, ExecutionParameters execParameters);

        List<DataCollectionOption> GetDataCollectionOptions(string enginePath);
    }
}
