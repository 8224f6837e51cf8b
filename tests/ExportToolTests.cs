using System;
using System.IO;
using System.Linq;
using ExportTool;
using Xunit;

namespace SsmMigration.Tests
{
    public class ExportToolTests : IDisposable
    {
        private readonly string _outputFolder = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_outputFolder))
            {
                Directory.Delete(_outputFolder, true);
            }
        }

        private string[] OutputFiles()
        {
            return Directory.GetFiles(_outputFolder).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        private static string ListDump(string file)
        {
            Tuple<int, string> list = SsmHost.Run(Path.Combine(SsmHost.Root, "stubs", "ssm", "pg_restore.exe"), "--list \"" + file + "\"");
            Assert.Equal(0, list.Item1);
            return list.Item2;
        }

        [Fact]
        public void SystemManagerExportDumpsComponentsRecordingServersAndDomain()
        {
            SsmHost.Use(160);
            ExportTask task = new ExportTask();
            SsmHost.Execute(task, SsmHost.Rows160);
            task.OutputFolder = _outputFolder;

            Assert.Equal(new[] { "Exporting" }, SsmHost.CloseMessageBoxes(task.executeBackup));

            Assert.Equal(new[] { "10.0.0.1_NVRorDVR.nvd", "10.0.0.3_RS.rec", "Domain.domain" }, OutputFiles());
            foreach (string file in new[] { "10.0.0.1_NVRorDVR.nvd", "10.0.0.3_RS.rec" })
            {
                string list = ListDump(Path.Combine(_outputFolder, file));
                Assert.Contains("TABLE public component_migration ", list);
                Assert.Contains("TABLE public channel_migration ", list);
                Assert.Contains("TABLE public sitemapping_migration ", list);
            }
            string domain = ListDump(Path.Combine(_outputFolder, "Domain.domain"));
            foreach (string table in new[] { "usergroup", "user", "site", "layout", "usergroupmapping", "layoutchannelmapping", "usergrouplayoutmapping", "rule", "rule_event", "rule_action" })
            {
                Assert.Contains("TABLE public " + table + "_migration ", domain);
            }
            Assert.Empty(SsmHost.Query(task, "select 1 from pg_tables where tablename like '%_migration'"));
        }

        [Fact]
        public void SystemManagerExportWarnsWithoutSsm160()
        {
            SsmHost.Use(200);
            ExportTask task = new ExportTask();
            task.OutputFolder = _outputFolder;

            Assert.Equal(new[] { "Warning" }, SsmHost.CloseMessageBoxes(task.executeBackup));

            Assert.Empty(OutputFiles());
        }

        [Fact]
        public void RecordingServerExportCopiesItsDatabaseAndWarnsWhenItIsMissing()
        {
            SsmHost.Use(160);
            ExportTask task = new ExportTask();
            task.OutputFolder = _outputFolder;
            string master = Path.Combine(task.GetRSPath(), "System", "MS_MASTER.mdb");
            File.Delete(master);

            Assert.Equal(new[] { "Warning" }, SsmHost.CloseMessageBoxes(task.executeRsBackup));
            Assert.Empty(OutputFiles());

            File.WriteAllText(master, "recording server database");
            Assert.Equal(new[] { "Exporting internal database of Recording Server" }, SsmHost.CloseMessageBoxes(task.executeRsBackup));
            Assert.Equal("recording server database", File.ReadAllText(Path.Combine(_outputFolder, "MS_MASTER.mdb")));
            File.Delete(master);
        }
    }
}
