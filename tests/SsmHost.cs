/*
 * Gives the tests control over the machine the migration runs on. Use switches the installed
 * version by rewriting registry uninstall keys and rerunning host.sh, then points PGPASSFILE at
 * the file that script names. Run starts a child process and collects its exit code and standard
 * output. Execute and Query each open a new Npgsql connection from an ExportTask's database
 * settings. CloseMessageBoxes lets a Windows Forms job that shows modal boxes run without a user.
 * The registry, the database and PGPASSFILE are shared by the whole process, so test
 * parallelization is turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExportTool;
using Microsoft.Win32;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SsmMigration.Tests
{
    // Drives the SSM machine stand-in (stubs/ssm/host.sh) and the programs' message boxes.
    internal static class SsmHost
    {
        /// <summary>
        /// Use keeps only one of these two uninstall keys present at a time, which is how the tools
        /// tell the installed version apart.
        /// </summary>
        private const string Ssm160Key = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{2A3D4159-C2D9-4213-9563-85F2AD9F7424}";
        private const string Ssm200Key = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{74CEFF30-80BC-4DF8-B5F6-EDF615F90355}";

        /// <summary>
        /// Computed once, when SsmHost is first used.
        /// </summary>
        public static readonly string Root = FindRoot();

        // SSM 1.60 rows: an MG server with an NVR of two cameras (one device) and a Recording Server
        // with a camera, and a domain with a user group, user, site, layout and two rules on one camera.
        public const string Rows160 = @"
insert into ssm_system (guid, parent_guid, deleted) values ('system', '00000000-0000-0000-0000-000000000000', false);
insert into ssm_domain (guid, system_guid, deleted) values ('domain', 'system', false);
insert into ssm_server (guid, name, type, tcp, deleted) values ('mg', 'MG', 4097, '10.0.0.1', false);
insert into ssm_component (guid, parent_guid, recorder_type, type, name, tcp, model_name, model_type, vendor_name, oid, create_time, deleted)
    values ('nvr', 'mg', 1, 4098, 'NVR', '10.0.0.2', 'XRN-1610', 'Quavilor NVR', 'Quavilor', '0001', 1, false),
           ('rs', 'mg', 5, 4099, 'Recording Server', '10.0.0.3', 'RS', 'RS', 'Quavilor', '0002', 2, false);
insert into ssm_channel (guid, parent_guid, type, name, model_name, http, mac_address, oid, deleted)
    values ('camera-1', 'nvr', 8192, 'Camera 1', 'XNO-6010R', '10.0.0.11', '00:16:6C:00:00:01', '000000000000000001', false),
           ('camera-2', 'nvr', 8192, 'Camera 2', 'XNO-6010R', '10.0.0.11', '00:16:6C:00:00:01', '000000000000000002', false),
           ('camera-3', 'rs', 8192, 'Camera 3', 'XND-6080', '10.0.0.13', '00:16:6C:00:00:03', '000100030000', false);
insert into ssm_site_channel_mapping (channel_guid, site_guid) values ('camera-1', 'site');
insert into ssm_usergroup (guid, name, permission, group_type, type, create_time, deleted) values ('group', 'Operators', 1, 1, 1, 5, false);
insert into ssm_usergroup_channel_mapping (channel_guid, user_group_guid) values ('camera-1', 'group');
insert into ssm_user (guid, parent_guid, name, user_name, password, deleted) values ('user', 'group', 'admin', 'Administrator', 'secret', false);
insert into ssm_site (guid, parent_site_guid, name, top, create_time, deleted) values ('site', null, 'Lobby', true, 6, false);
insert into ssm_layout (guid, parent_guid, name, type, layout_type, pattern_id, screen_mode, create_time)
    values ('layout', 'domain', 'Lobby layout', 0, 0, 12, 0, 7);
insert into ssm_layout_channel (channel_guid, layout_guid, profile, index) values ('camera-1', 'layout', 0, 4);
insert into ssm_usergroup_layout_mapping (user_group_guid, layout_guid) values ('group', 'layout');
insert into ssm_rule (rule_id, name, is_enable, rule_type) values ('rule', 'Motion', true, 1), ('rule-2', 'Tampering', true, 1);
insert into ssm_rule_event (rule_id, source, source_parent, type) values ('rule', 'camera-1', 'nvr', 1), ('rule', 'camera-1', 'nvr', 3), ('rule-2', 'camera-1', 'nvr', 2);
insert into ssm_rule_action (rule_id, action, actuator_type, parameter, target, target_parent) values ('rule', 10, 0, 'preset', 'camera-3', 'rs');
";

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The walk goes up one directory at a time from the test binaries until it finds the
            // folder holding stubs/ssm/host.sh.
            while (!File.Exists(Path.Combine(dir, "stubs", "ssm", "host.sh")))
            {
                // The trailing slash is trimmed first; otherwise GetDirectoryName of "a/b/"
                // returns "a/b" and the loop would not move up.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        // Makes this machine an SSM 1.60 or 2.00 machine with an empty database. host.sh writes the
        // registry files; Mono caches the keys that this process has opened, so the version keys
        // are also set here through the registry API.
        public static void Use(int version)
        {
            // The other version's key is removed; false means no error if it is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(version == 160 ? Ssm200Key : Ssm160Key, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(version == 160 ? Ssm160Key : Ssm200Key))
            {
                // For 160 this stores major 1 and minor 60; for 200 it stores 2 and 0.
                key.SetValue("VERSIONMAJOR", version / 100);
                key.SetValue("VERSIONMINOR", version % 100);
            }
            // Pooled connections to the previous database are dropped, so later connections reach
            // the new one.
            NpgsqlConnection.ClearAllPools();
            string output = Run("bash", "\"" + Path.Combine(Root, "stubs", "ssm", "host.sh") + "\" " + version).Item2;
            // The script's trimmed output is taken as one "export PGPASSFILE=path" line, and only
            // the path is kept. Child processes such as ImportTool inherit the variable.
            Environment.SetEnvironmentVariable("PGPASSFILE", output.Trim().Substring("export PGPASSFILE=".Length));
        }

        public static Tuple<int, string> Run(string file, string arguments)
        {
            // Standard error is not redirected, so it goes to the test runner's console and is not
            // part of the returned text.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before waiting, so a child that fills the pipe cannot
                // block both sides.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Tuple<int, string>(process.ExitCode, output);
            }
        }

        private static NpgsqlConnection Connect(ExportTask task)
        {
            // The host is always localhost; port, user, password and database come from the task.
            // The caller owns and disposes the open connection.
            NpgsqlConnection conn = new NpgsqlConnection(string.Format("Host=localhost;Port={0};Username={1};Password={2};Database={3}",
                task.DbPort, task.DbUser, task.DbPassword, task.DbName));
            conn.Open();
            return conn;
        }

        public static void Execute(ExportTask task, string sql)
        {
            using (NpgsqlConnection conn = Connect(task))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                // The text may hold several statements separated by semicolons, as Rows160 does,
                // and all run in this one command.
                cmd.ExecuteNonQuery();
            }
        }

        public static List<object[]> Query(ExportTask task, string sql)
        {
            List<object[]> rows = new List<object[]>();
            using (NpgsqlConnection conn = Connect(task))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    // GetValues fills boxed values and puts DBNull where a column is null.
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        // Runs a job on this thread and closes each message box that it shows, as a user would;
        // returns their captions. The timer ticks inside the box's modal loop.
        public static List<string> CloseMessageBoxes(Action job)
        {
            List<string> captions = new List<string>();
            using (Timer timer = new Timer())
            {
                // Every 100 ms each open form is recorded and closed.
                timer.Interval = 100;
                timer.Tick += (sender, e) =>
                {
                    // The forms are copied to an array first because closing one changes
                    // Application.OpenForms while it is being enumerated.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                // The job runs on this thread, so ticks only arrive while it pumps messages, such
                // as inside a modal box. The timer is disposed right after, so no tick comes
                // later.
                job();
            }
            return captions;
        }
    }
}
