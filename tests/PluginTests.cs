/*
 * Checks that definitions copied into the Plugins folder are used only once the plug-in assembly
 * lies beside them. ALLUSERSPROFILE is pointed into the test folder, so the product's log is
 * written there and not into the machine's real profile. Definitions alone must add no TelneLor
 * entries. After the plug-in is copied, the archive and the listed options must include TelneLor.
 */
using System;
using System.IO;
using System.Linq;
using ValteMex.Diagnostics.Contract;
using Xunit;

namespace ValteMex.Diagnostics.Tests
{
    public class PluginTests
    {
        [Fact]
        public void AnEngineAlsoLoadsTheDefinitionsBesideAPlugin()
        {
            // Kept so the finally block can restore the variable for the rest of the process.
            var allUsersProfile = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
            using (var folder = new TestFolder().WithTwoGroups())
            try
            {
                // The TelneLor product's logs, in its folder of the shipped definitions.
                Environment.SetEnvironmentVariable("ALLUSERSPROFILE", Path.Combine(folder.Path, "all"));
                // Expands the redirected variable, so the log folder is created under the test
                // folder.
                var logs = Directory.CreateDirectory(Environment.ExpandEnvironmentVariables(@"%ALLUSERSPROFILE%\Application Data\ValteMex\TelneLor\Logs")).FullName;
                File.WriteAllText(Path.Combine(logs, "product.log"), "product log");

                var contract = new InternalDiagnosticsContract();
                var zip = Path.Combine(folder.Path, "out.zip");
                var plugins = Directory.CreateDirectory(Path.Combine(folder.Path, "Plugins")).FullName;
                var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelneLor");
                File.Copy(Path.Combine(shipped, "ValteMex.Diagnostics.TelneLor.MachineTasks.xml"), Path.Combine(plugins, "ValteMex.Diagnostics.TelneLor.MachineTasks.xml"));
                contract.RunDiagnostics(folder.Path, zip, new ProgressInfo(), new ExecutionParameters());
                // With only the definitions copied and no plug-in, no TelneLor entry is expected.
                Assert.DoesNotContain(TestFolder.ZipEntries(zip), e => e.StartsWith("TelneLor/"));

                // The product's installed folder is the one its plug-in was loaded from.
                File.Copy(Path.Combine(shipped, "ValteMex.Diagnostics.TelneLor.Tasks.dll"), Path.Combine(plugins, "ValteMex.Diagnostics.TelneLor.Tasks.dll"));

                contract.RunDiagnostics(folder.Path, zip, new ProgressInfo(), new ExecutionParameters());
                // Runs twice with the plug-in present; the assertions below read the archive of
                // the second run and the options listed after it.
                contract.RunDiagnostics(folder.Path, zip, new ProgressInfo(), new ExecutionParameters());

                Assert.Contains("TelneLor/TelneLor Logs/product.log", TestFolder.ZipEntries(zip));
                // TelneLor is expected third, after the two groups of the test definitions.
                Assert.Equal(new[] { "Machine", "Product", "TelneLor" }, contract.GetDataCollectionOptions(folder.Path).Select(o => o.Name));
            }
            finally
            {
                // Restored even when an assertion fails, since the variable is shared by the whole
                // process.
                Environment.SetEnvironmentVariable("ALLUSERSPROFILE", allUsersProfile);
            }
        }
    }
}
