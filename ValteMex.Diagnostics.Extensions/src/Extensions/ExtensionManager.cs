/*
 * Keeps one process-wide list of products found in plug-in assemblies and hands it to the
 * diagnostics engines. Each OnStartup scans the Plugins folder under the default or given engine
 * path and adds the concrete ProductInfo types of assemblies not loaded before. Products returns a
 * copy of that list, which engine construction (through LoadAllGroups) and GetDiagnosticEngine
 * read. For an engine to see plug-in products, OnStartup has to run before the engine is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ValteMex.Diagnostics.Tasks.Extension.NonTasks;
using ValteMex.Logging;

namespace ValteMex.Diagnostics.Extensions
{
    /// <summary>
    /// Loads the product plug-ins and hands their products and engines to the diagnostics engines.
    /// </summary>
    public static class ExtensionManager
    {
        private static readonly Log Log = new Log();
        /// <summary>
        /// This list is also the lock that guards LoadedPluginFiles, so both collections change
        /// together.
        /// </summary>
        private static readonly List<ProductInfo> LoadedProducts = new List<ProductInfo>();
        /// <summary>
        /// Full paths compared without case, so one file reached by a relative path or other casing
        /// counts as already loaded.
        /// </summary>
        private static readonly HashSet<string> LoadedPluginFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void OnStartup()
        {
            LoadPlugins(new PluginInfo());
        }

        public static void OnStartup(string enginePath)
        {
            LoadPlugins(new PluginInfo(enginePath));
        }

        internal static IList<ProductInfo> Products
        {
            get
            {
                // A copy taken under the lock, so callers can enumerate it while another thread
                // loads plug-ins.
                lock (LoadedProducts) return LoadedProducts.ToList();
            }
        }

        public static ProductSettings GetProductSettings()
        {
            return new ProductSettings();
        }

        /// <summary>
        /// Returns null when no loaded product supplies an engine of that name.
        /// </summary>
        public static DiagnosticsElementBase GetDiagnosticEngine(string name, DirectoryInfo directoryInfo)
        {
            // Products are asked in load order and the query stops at the first non-null engine,
            // so an earlier product wins a shared name.
            return Products.Select(p => p.CreateDiagnosticEngine(name, directoryInfo)).FirstOrDefault(e => e != null);
        }

        /// <summary>
        /// Each plug-in file is loaded once per process, so repeated start-ups add no products.
        /// </summary>
        private static void LoadPlugins(PluginInfo pluginInfo)
        {
            // A missing plug-in folder leaves the products unchanged and logs nothing.
            if (!Directory.Exists(pluginInfo.PluginPath)) return;

            lock (LoadedProducts)
            {
                foreach (var file in Directory.GetFiles(pluginInfo.PluginPath, "*.dll"))
                {
                    // The file is recorded before it is loaded, so a file that fails to load is
                    // not tried again on a later start-up.
                    if (!LoadedPluginFiles.Add(Path.GetFullPath(file))) continue;

                    try
                    {
                        // Each type needs a public parameterless constructor; if one throws,
                        // ToList fails and none of that file's products are added.
                        var products = Assembly.LoadFrom(file).GetExportedTypes()
                            .Where(t => typeof(ProductInfo).IsAssignableFrom(t) && !t.IsAbstract)
                            .Select(t => (ProductInfo)Activator.CreateInstance(t)).ToList();
                        LoadedProducts.AddRange(products);
                        Log.Info($"{products.Count} products loaded from plug-in {file}");
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Cannot load plug-in {file}.", e);
                    }
                }
            }
        }
    }
}
