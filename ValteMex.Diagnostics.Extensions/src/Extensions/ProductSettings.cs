using System;
using System.IO;
using System.Net;

namespace ValteMex.Diagnostics.Extensions
{
    public class ProductSettings
    {
        /// <summary>
        /// The user's own folder for the tool's state; created on first use.
        /// </summary>
        public string DiagnosticsSelectionStateFolder => Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValteMex", "Diagnostics")).FullName;

        /// <summary>
        /// The proxy that the application's configuration sets, or the system's.
        /// </summary>
        public IWebProxy HttpWebProxy => WebRequest.DefaultWebProxy;
    }
}
