using System.Collections.Generic;
using System.IO;
using ValteMex.Diagnostics.Extensions;

namespace ValteMex.Diagnostics.Tasks.Extension.NonTasks
{
    /// <summary>
    /// A product that a plug-in declares. Engines whose plug-in keys meet the product's also load the
    /// definition files in its installed folders.
    /// </summary>
    public abstract class ProductInfo
    {
        public abstract IEnumerable<string> PluginKeys { get; }

        public abstract IEnumerable<string> InstalledAssemblyFolders { get; }

        /// <summary>
        /// The engine this product supplies under the name, or null; a product supplies none unless it
        /// overrides this.
        /// </summary>
        public virtual DiagnosticsElementBase CreateDiagnosticEngine(string name, DirectoryInfo directoryInfo)
        {
            return null;
        }
    }
}
