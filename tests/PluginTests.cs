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
            using (var folder = new TestFolder().WithTwoGroups())
            {
                var contract = new InternalDiagnosticsContract();
                var zip = Path.Combine(folder.Path, "out.zip");
                folder.WriteDefinition("<group description='TelneLor'><task description='Product Logs'><category>Log Files</category><files folder='data/logs' pattern='new.log' /></task></group>", "Plugins");
                contract.RunDiagnostics(folder.Path, zip, new ProgressInfo(), new ExecutionParameters());
                Assert.DoesNotContain(TestFolder.ZipEntries(zip), e => e.StartsWith("TelneLor/"));

                // The product's installed folder is the one its plug-in was loaded from.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelneLor", "ValteMex.Diagnostics.TelneLor.Tasks.dll"),
                    Path.Combine(folder.Path, "Plugins", "ValteMex.Diagnostics.TelneLor.Tasks.dll"));

                contract.RunDiagnostics(folder.Path, zip, new ProgressInfo(), new ExecutionParameters());
                contract.RunDiagnostics(folder.Path, zip, new ProgressInfo(), new ExecutionParameters());

                Assert.Contains("TelneLor/Product Logs/new.log", TestFolder.ZipEntries(zip));
                Assert.Equal(new[] { "Machine", "Product", "TelneLor" }, contract.GetDataCollectionOptions(folder.Path).Select(o => o.Name));
            }
        }
    }
}
