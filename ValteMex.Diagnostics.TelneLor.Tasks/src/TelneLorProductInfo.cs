/*
 * Describes the TelneLor product to the ProductInfo base: the plugin keys it answers to and the
 * folder where its assembly is installed.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ValteMex.Diagnostics.Tasks.Extension.NonTasks;

namespace ValteMex.Diagnostics.TelneLor.Tasks.Extension
{
    public class TelneLorProductInfo : ProductInfo
    {
        /// <summary>
        /// Builds a new two-entry array on each read, with a null key first and then "TelneLor".
        /// </summary>
        public override IEnumerable<string> PluginKeys => new[]
        {
            null,
            "TelneLor"
        };

        /// <summary>
        /// The single folder listed is the directory of the loaded assembly file that contains this
        /// class.
        /// </summary>
        public override IEnumerable<string> InstalledAssemblyFolders => new[]
        {
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
        };
    }
}
