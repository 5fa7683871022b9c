using System.IO;

namespace ValteMex.Diagnostics.Extensions
{
    /// <summary>
    /// The plug-in folder: "Plugins" under the engine's folder, by default the folder of this assembly.
    /// </summary>
    public class PluginInfo
    {
        public PluginInfo() : this(Path.GetDirectoryName(typeof(PluginInfo).Assembly.Location))
        {
        }

        public PluginInfo(string enginePath)
        {
            PluginPath = Path.Combine(enginePath, "Plugins");
        }

        public string PluginPath { get; }
    }
}
