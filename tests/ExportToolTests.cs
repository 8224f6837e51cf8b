/*
 * Checks ExportTask against setups chosen with SsmHost.Use(160) or Use(200). Each test calls an
 * export method directly and takes the titles of the message boxes it shows from
 * SsmHost.CloseMessageBoxes. It then checks the files left in a temp folder unique to the test
 * instance. Dumps are read back with the stub pg_restore.
 */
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
            // The test never creates the folder itself, so it may not exist.
            if (Directory.Exists(_outputFolder))
            {
                Directory.Delete(_outputFolder, true);
            }
        }

        private string[] OutputFiles()
        {
            // Bare file names, sorted so they can be compared with fixed arrays.
            return Directory.GetFiles(_outputFolder).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        private static string ListDump(string file)
        {
            // --list prints the dump's table of contents; the caller gets that text only after
            // exit code 0 is checked.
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

            // Recorder dumps are named address_NVRorDVR.nvd and recording server dumps
            // address_RS.rec, and the domain goes alone to Domain.domain.
            Assert.Equal(new[] { "10.0.0.1_NVRorDVR.nvd", "10.0.0.3_RS.rec", "Domain.domain" }, OutputFiles());
            foreach (string file in new[] { "10.0.0.1_NVRorDVR.nvd", "10.0.0.3_RS.rec" })
            {
                string list = ListDump(Path.Combine(_outputFolder, file));
                // The trailing space keeps a longer table name that starts the same way from
                // matching.
                Assert.Contains("TABLE public component_migration ", list);
                Assert.Contains("TABLE public channel_migration ", list);
                Assert.Contains("TABLE public sitemapping_migration ", list);
            }
            string domain = ListDump(Path.Combine(_outputFolder, "Domain.domain"));
            foreach (string table in new[] { "usergroup", "user", "site", "layout", "usergroupmapping", "layoutchannelmapping", "usergrouplayoutmapping", "rule", "rule_event", "rule_action" })
            {
                Assert.Contains("TABLE public " + table + "_migration ", domain);
            }
            // No tables ending in _migration are left in the database after the export.
            Assert.Empty(SsmHost.Query(task, "select 1 from pg_tables where tablename like '%_migration'"));
        }

        [Fact]
        public void SystemManagerExportSplitsRecordersPast3000Cameras()
        {
            SsmHost.Use(160);
            ExportTask task = new ExportTask();
            // generate_series(0, 6000) makes 6001 cameras: camera-0 on nvr-5 and the other 6000 on
            // nvr-1, so one recorder alone is past 3000.
            SsmHost.Execute(task, @"
insert into ssm_server (guid, type, tcp, deleted) values ('mg', 4097, '10.0.0.1', false);
insert into ssm_component (guid, parent_guid, recorder_type, deleted) values ('nvr-1', 'mg', 1, false), ('nvr-2', 'mg', 3, false),
    ('nvr-3', 'mg', 1, false), ('nvr-4', 'mg', 1, false), ('nvr-5', 'mg', 3, false);
insert into ssm_channel (guid, parent_guid, type, mac_address, deleted)
    select 'camera-' || n, case when n = 0 then 'nvr-5' else 'nvr-1' end, 8192, 'mac-' || n, false from generate_series(0, 6000) n;");
            task.OutputFolder = _outputFolder;

            Assert.Equal(new[] { "Exporting" }, SsmHost.CloseMessageBoxes(task.executeBackup));

            // Six thousand and one cameras make three parts: five recorders go two, two and one.
            Assert.Equal(new[] { "10.0.0.1_NVRorDVR_1.nvd", "10.0.0.1_NVRorDVR_2.nvd", "10.0.0.1_NVRorDVR_3.nvd", "Domain.domain" }, OutputFiles());
            // -f - sends the data of the two tables to standard output, read back as Item2; the
            // third part must hold the last recorder, nvr-5, with its camera, and neither nvr-4
            // nor the large nvr-1.
            Tuple<int, string> third = SsmHost.Run(Path.Combine(SsmHost.Root, "stubs", "ssm", "pg_restore.exe"),
                "--data-only -t component_migration -t channel_migration -f - \"" + Path.Combine(_outputFolder, "10.0.0.1_NVRorDVR_3.nvd") + "\"");
            Assert.Contains("nvr-5", third.Item2);
            Assert.Contains("camera-0", third.Item2);
            Assert.DoesNotContain("nvr-4", third.Item2);
            Assert.DoesNotContain("nvr-1", third.Item2);
        }

        [Fact]
        public void SystemManagerExportReportsAFolderOrDatabaseThatFailsAndRunsAgain()
        {
            SsmHost.Use(160);
            string properties = Path.Combine(Path.GetDirectoryName(new ExportTask().GetRSPath()), "SystemManager", "config", "application.properties");
            string password = File.ReadAllText(properties);
            // The wrong password is in the file only while the constructor runs; the real one is
            // put back at once so later tests are not affected.
            File.WriteAllText(properties, "spring.datasource.password=wrong");
            ExportTask task = new ExportTask();
            File.WriteAllText(properties, password);
            task.OutputFolder = _outputFolder;

            // The bad credentials give two warnings.
            Assert.Equal(new[] { "Warning", "Warning" }, SsmHost.CloseMessageBoxes(task.executeBackup));

            task = new ExportTask();
            // A plain file where a folder is needed makes the output folder impossible to create.
            File.WriteAllText(Path.Combine(_outputFolder, "file"), "a file");
            task.OutputFolder = Path.Combine(_outputFolder, "file", "export");
            Assert.Equal(new[] { "Warning" }, SsmHost.CloseMessageBoxes(task.executeBackup));
            // The same task, after the failed run, exports once it is given a usable folder.
            task.OutputFolder = _outputFolder;
            Assert.Equal(new[] { "Exporting" }, SsmHost.CloseMessageBoxes(task.executeBackup));
        }

        [Fact]
        public void SystemManagerExportWarnsWithoutSsm160()
        {
            SsmHost.Use(200);
            ExportTask task = new ExportTask();
            task.OutputFolder = _outputFolder;

            Assert.Equal(new[] { "Warning" }, SsmHost.CloseMessageBoxes(task.executeBackup));

            // Nothing is written when the setup is not 1.60.
            Assert.Empty(OutputFiles());
        }

        [Fact]
        public void RecordingServerExportCopiesItsDatabaseAndWarnsWhenItIsMissing()
        {
            SsmHost.Use(160);
            ExportTask task = new ExportTask();
            task.OutputFolder = _outputFolder;
            // The recording server's database sits in System under the path GetRSPath returns.
            string master = Path.Combine(task.GetRSPath(), "System", "MS_MASTER.mdb");
            File.Delete(master);

            Assert.Equal(new[] { "Warning" }, SsmHost.CloseMessageBoxes(task.executeRsBackup));
            Assert.Empty(OutputFiles());

            // Any content serves here; the assertion below checks that the exported copy has the
            // same text.
            File.WriteAllText(master, "recording server database");
            Assert.Equal(new[] { "Exporting internal database of Recording Server" }, SsmHost.CloseMessageBoxes(task.executeRsBackup));
            Assert.Equal("recording server database", File.ReadAllText(Path.Combine(_outputFolder, "MS_MASTER.mdb")));
            File.Delete(master);
        }
    }
}
