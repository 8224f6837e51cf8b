/*
 * Checks end to end that ImportTool.exe, run under mono as a separate process, moves data exported
 * from a 1.60 machine into a 2.00 database. Each test seeds the 1.60 database with SsmHost.Rows160
 * and runs the export task into a temporary folder that belongs to that test. It then switches the
 * machine to 2.00 and runs the tool on the three exported files. Results are read back with SQL
 * through the export task's database settings and compared as flat strings built by Rows. Dispose
 * removes the folder after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExportTool;
using Xunit;

namespace SsmMigration.Tests
{
    public class ImportToolTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder. The "N"
        /// format gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The folder exists only once an export has written to it, so the check keeps a test that
        /// failed early from failing again here. The recursive delete removes the exported files
        /// too.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        // Exports Rows160 from an SSM 1.60 machine, then makes the machine an SSM 2.00 one.
        private string[] ExportFrom160()
        {
            SsmHost.Use(160);
            ExportTask task = new ExportTask();
            // The seed rows go in before OutputFolder is set, so the task is used here only for
            // its database settings.
            SsmHost.Execute(task, SsmHost.Rows160);
            task.OutputFolder = _folder;
            // The backup must show exactly one box, captioned "Exporting", which is closed as a
            // user would close it. A second box, such as an error, would fail the assertion.
            Assert.Equal(new[] { "Exporting" }, SsmHost.CloseMessageBoxes(task.executeBackup));
            // Switching after the export leaves the files on disk but gives the import an empty
            // 2.00 database.
            SsmHost.Use(200);
            // These are the names the export is expected to write for the Recording Server, the
            // NVR side and the domain. Import fails with "does not exist" if any of them is
            // absent.
            return new[] { "10.0.0.3_RS.rec", "10.0.0.1_NVRorDVR.nvd", "Domain.domain" }.Select(name => Path.Combine(_folder, name)).ToArray();
        }

        private static Tuple<int, string> Import(params string[] files)
        {
            string importTool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImportTool.exe");
            // Each path is quoted so folders with spaces survive, giving for example mono
            // "…/ImportTool.exe" "a.rec" "b.nvd".
            return SsmHost.Run("mono", "\"" + importTool + "\" " + string.Join(" ", files.Select(file => "\"" + file + "\"")));
        }

        private static string Rows(ExportTask task, string sql)
        {
            // Columns are joined with "," and rows with "; ", so the rows (nvr) and (rs) give
            // "nvr; rs". A null column prints as an empty string, and a bool prints as True or
            // False.
            return string.Join("; ", SsmHost.Query(task, sql).Select(row => string.Join(",", row)));
        }

        [Fact]
        public void ImportMigratesComponentsAndDomainUnderThisServer()
        {
            string[] files = ExportFrom160();
            // This task is used only to reach the 2.00 database with its connection settings.
            ExportTask task = new ExportTask();
            // An NVR of another server, whose camera keeps its oid.
            SsmHost.Execute(task, @"
insert into ssm_device_base_entity (guid, parent_guid, recorder_type, type, entity_type, name, oid, deleted)
    values ('other-nvr', 'other-server', 1, 4098, 6, 'Other NVR', '0001', false);
insert into ssm_device_base_entity (guid, parent_guid, type, entity_type, name, device_id, oid, deleted)
    values ('other-camera', 'other-nvr', 8192, 7, 'Gate', 'mac-other', '000100050000', false);");

            Tuple<int, string> import = Import(files);

            // Exit code 0 means every file was imported.
            Assert.Equal(0, import.Item1);
            // The local server and root domain guids are created by the import, so they are read
            // back rather than hard-coded.
            string server = Rows(task, "select guid from ssm_local_server");
            string domain = Rows(task, "select guid from ssm_domain where parent_guid = '00000000-0000-0000-0000-000000000000'");
            // Both components are reparented to the local server, with oids 0001 and 0002 and
            // entity type 6. Their cameras get type 7 and 12-character oids numbered per
            // component, so camera-3 becomes 000100010000 under rs. The other server's rows stay
            // unchanged.
            Assert.Equal(
                "camera-1,nvr,000100010000,7,XNO-6010R; camera-2,nvr,000100020000,7,XNO-6010R; camera-3,rs,000100010000,7,XND-6080; " +
                "nvr," + server + ",0001,6,Elmebex; other-camera,other-nvr,000100050000,7,Gate; other-nvr,other-server,0001,6,Other NVR; " +
                "rs," + server + ",0002,6,Elmebex",
                Rows(task, "select guid, parent_guid, oid, entity_type, coalesce(vendor_name, name) from ssm_device_base_entity order by guid"));
            Assert.Equal("nvr; rs", Rows(task, "select guid from ssm_component order by guid"));
            // Only camera-1 had a site mapping in 1.60, so only it gets a site_guid. The others
            // show an empty second column.
            Assert.Equal("camera-1,site; camera-2,; camera-3,", Rows(task, "select guid, site_guid from ssm_device_base_entity d join ssm_channel c using (guid) order by guid"));

            // The group's permission 1 in 1.60 is expected to become 4294967295, and the group now
            // sits under the root domain.
            Assert.Equal("group,False,4294967295," + domain, Rows(task, "select guid, deleted, permission, parent_guid from ssm_usergroup where name = 'Operators'"));
            Assert.Equal("user,admin,group", Rows(task, "select guid, user_id, parent_guid from ssm_user"));
            Assert.Equal("site," + domain, Rows(task, "select guid, parent_guid from ssm_site"));
            Assert.Equal("3,3,268435462," + domain, Rows(task, "select total_columns, total_rows, type, parent_guid from ssm_layout"));
            // The 3x3 layout has one 2x2 tile at (0,0) and five 1x1 tiles: 4 + 5 = 9 cells, so the
            // grid is fully covered.
            Assert.Equal("2,0,0,2; 1,2,0,1; 1,2,1,1; 1,0,2,1; 1,1,2,1; 1,2,2,1",
                Rows(task, "select column_span, coordinatex, coordinatey, row_span from ssm_layout_tile_rect order by coordinatey, coordinatex"));
            Assert.Equal("camera-1,group", Rows(task, "select source_guid, target_guid from ssm_usergroup_channel"));
            Assert.Equal("4,camera-1,layout", Rows(task, "select index, source_guid, target_guid from ssm_layout_channel"));
            Assert.Equal("layout,group", Rows(task, "select source_guid, target_guid from ssm_usergroup_layout"));
            Assert.Equal("Motion,True", Rows(task, "select name, enable from ssm_rule where guid = 'rule'"));
            // The two 1.60 events of rule (types 1 and 3) merge into one row with [1,3]. Both rows
            // take the local server as source server.
            Assert.Equal("camera-1,rule,[1,3]," + server + "; camera-1,rule-2,[2]," + server,
                Rows(task, "select source, ssm_rule_guid, event_types, source_server_guid from ssm_rule_event order by ssm_rule_guid"));
            // The 1.60 action value 10 is expected as 9 after the import.
            Assert.Equal("9,camera-3,rule", Rows(task, "select action, target, parent_guid from ssm_action"));
            // No table whose name ends in _migration may remain after the import.
            Assert.Equal("", Rows(task, "select tablename from pg_tables where tablename like '%_migration'"));
        }

        [Fact]
        public void ImportRefusesMigratedFilesMissingFilesAndAnotherSsmVersion()
        {
            string[] files = ExportFrom160();
            Assert.Equal(0, Import(files).Item1);

            // A second run over the same files into the same database must refuse each file and
            // report why.
            Tuple<int, string> again = Import(files);

            Assert.Equal(1, again.Item1);
            Assert.Contains("_RS.rec is not imported : The recording server is already migrated", again.Item2);
            Assert.Contains("_NVRorDVR.nvd is not imported : The component is already migrated", again.Item2);
            Assert.Contains("Domain.domain is not imported : Domain is already migrated", again.Item2);

            // A nonexistent path is rejected on its own with the same exit code 1.
            Tuple<int, string> missing = Import(Path.Combine(_folder, "missing.nvd"));
            Assert.Equal(1, missing.Item1);
            Assert.Contains("missing.nvd is not imported : SM Migration file does not exist", missing.Item2);

            // Switching back to 1.60 makes the tool refuse before importing anything.
            SsmHost.Use(160);
            Tuple<int, string> version = Import(files);
            Assert.Equal(1, version.Item1);
            Assert.Contains("SSM version is not 2.00.x. Check your version of SSM.", version.Item2);
        }
    }
}
