/*
 * Exports data from a local PostgreSQL database into pg_dump archive files: one set per row that
 * GET_MG_GUID_QUERY returns, plus one file for domain-wide data. migrationDataBackup opens one
 * connection and transaction, removes leftover *_migration tables, and reads those rows. For each
 * row it runs checkNVROrDVR and then checkRecordingServer, and after the loop it runs
 * checkDomainInfo. Each export step copies selected rows into fixed-name *_migration tables with
 * create-table-as-select, commits so the separate pg_dump process can see them, dumps those tables
 * to a file, then drops them and commits again. Every step reuses the same table names, so the
 * steps must run one after another, and each drop must finish before the next create.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ExportTool
{
    /// <summary>
    /// Holds one connection and one current transaction, which every export step below shares;
    /// calls on one instance must not overlap.
    /// </summary>
    class Database
    {
        /// <summary>
        /// Created once in the constructor and reopened by create(); every command in this class
        /// runs on it.
        /// </summary>
        private NpgsqlConnection conn;
        /// <summary>
        /// Set by create() and replaced by commitAgain(), so commit, save and rollback always act
        /// on the most recent transaction.
        /// </summary>
        private NpgsqlTransaction trans;
        public const string GET_MG_GUID_QUERY = "select guid, tcp from ssm_server where type = 4097 and deleted = false";
        public string GET_RS_GUID_QUERY = "select guid, tcp from ssm_component where parent_guid = @guid and recorder_type = 5 and deleted = false";
        public const string GET_NVR_OR_DVR_GUID_QUERY = "select guid from ssm_component where parent_guid = @guid and (recorder_type = 1 or recorder_type = 3) and deleted = false";
        /// <summary>
        /// The create statements copy a snapshot of rows into standalone tables whose names match
        /// the -t options that dumpScriptFile and dumpDomainScriptFile pass to pg_dump; renaming a
        /// table here means changing it there too.
        /// </summary>
        public const string CREATE_COMPONENT_MIGRATION_TABLE_BY_MG_GUID = "create table component_migration as select * from ssm_component where parent_guid = @guid and (recorder_type = 1 or recorder_type = 3) and deleted = false";
        public const string CREATE_COMPONENT_MIGRATION_TABLE_BY_RS_GUID = "create table component_migration as select * from ssm_component where guid = @guid and deleted = false";
        public const string CREATE_CHANNEL_MIGRATION_TABLE_BY_PARENT_GUID = "create table channel_migration as select * from ssm_channel where parent_guid = @guid and (type = 8192 or type = 8193 or type = 8194) and deleted = false";
        public const string CREATE_SITECHANNEL_MAPPING_MIGRATION_TABLE = "create table sitemapping_migration as select * from ssm_site_channel_mapping";
        public const string CREATE_USERGROUPCHANNEL_MAPPING_MIGRATION_TABLE = "create table usergroupmapping_migration as select * from ssm_usergroup_channel_mapping";
        public const string CREATE_LAYOUTCHANNEL_MAPPING_MIGRATION_TABLE = "create table layoutchannelmapping_migration as select * from ssm_layout_channel";
        public const string CREATE_USERGROUPLAYOUT_MAPPING_MIGRATION_TABLE = "create table usergrouplayoutmapping_migration as select * from ssm_usergroup_layout_mapping";
        public const string CREATE_RULE_MIGRATION_TABLE = "create table rule_migration as select * from ssm_rule";
        public const string CREATE_RULE_EVENT_MIGRATION_TABLE = "create table rule_event_migration as select * from ssm_rule_event";
        public const string CREATE_RULE_ACTION_MIGRATION_TABLE = "create table rule_action_migration as select * from ssm_rule_action";
        public const string CREATE_USERGROUP_MIGRATION_TABLE = "create table usergroup_migration as select * from ssm_usergroup where deleted = false";
        public const string CREATE_USER_MIGRATION_TABLE = "create table user_migration as select * from ssm_user where deleted = false";
        public const string CREATE_SITE_MIGRATION_TABLE = "create table site_migration as select * from ssm_site where deleted = false";
        public const string CREATE_LAYOUT_MIGRATION_TABLE = "create table layout_migration as select * from ssm_layout where screen_mode in (0,1) and layout_type = 0";
        /// <summary>
        /// Changes only the copied layout rows, setting parent_guid to null on those that point at
        /// the domain picked by the nested subqueries; ssm_layout itself is untouched. It must run
        /// after CREATE_LAYOUT_MIGRATION_TABLE.
        /// </summary>
        public const string UPDATE_LAYOUT_MIGRATION_TABLE = "update layout_migration set parent_guid = null where parent_guid = (select guid from ssm_domain where deleted = false and system_guid = (select guid from ssm_system where deleted = false and parent_guid = '00000000-0000-0000-0000-000000000000'))";
        /// <summary>
        /// Each drop uses "if exists" so it succeeds on a database where the table was never
        /// created or was already removed.
        /// </summary>
        public const string DROP_COMPONENT_MIGRATION_TABLE = "drop table if exists component_migration";
        public const string DROP_CHANNEL_MIGRATION_TABLE = "drop table if exists channel_migration";
        public const string DROP_SITECHANNEL_MAPPING_MIGRATION_TABLE = "drop table if exists sitemapping_migration";
        public const string DROP_USERGROUP_MIGRATION_TABLE = "drop table if exists usergroup_migration";
        public const string DROP_USERGROUPCHANNEL_MAPPING_MIGRATION_TABLE = "drop table if exists usergroupmapping_migration";
        public const string DROP_USER_MIGRATION_TABLE = "drop table if exists user_migration";
        public const string DROP_SITE_MIGRATION_TABLE = "drop table if exists site_migration";
        public const string DROP_LAYOUT_MIGRATION_TABLE = "drop table if exists layout_migration";
        public const string DROP_LAYOUTCHANNEL_MIGRATION_TABLE = "drop table if exists layoutchannelmapping_migration";
        public const string DROP_USERGROUPLAYOUT_MIGRATION_TABLE = "drop table if exists usergrouplayoutmapping_migration";
        public const string DROP_RULE_MIGRATION_TABLE = "drop table if exists rule_migration";
        public const string DROP_RULE_EVENT_MIGRATION_TABLE = "drop table if exists rule_event_migration";
        public const string DROP_RULE_ACTION_MIGRATION_TABLE = "drop table if exists rule_action_migration";

        /// <summary>
        /// These values are kept after construction because dumpScriptFile and dumpDomainScriptFile
        /// pass DbPort, DbUser and DbName to pg_dump on its command line.
        /// </summary>
        public int DbPort { get; private set; }
        public string DbName { get; private set; }
        public string DbUser { get; private set; }
        public string DbPassword { get; private set; }
        public string ConnString { get; private set; }

        public Database(int dbPort, string dbName, string dbUser, string dbPassword)
        {
            DbPort = dbPort;
            DbName = dbName;
            DbUser = dbUser;
            DbPassword = dbPassword;

            // Always targets localhost; the same host, port and user must be reachable by the
            // pg_dump process started later.
            ConnString = new NpgsqlConnectionStringBuilder { Host = "localhost", Port = DbPort, Username = DbUser, Password = DbPassword, Database = DbName }.ConnectionString;
            conn = new NpgsqlConnection(ConnString);
        }

        /// <summary>
        /// Opens the shared connection and starts the transaction that commit, commitAgain, save
        /// and rollback act on, so it must run before any of them.
        /// </summary>
        public void create()
        {
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                MessageBox.Show("open error : " + e.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            trans = conn.BeginTransaction();
        }

        public void close()
        {
            conn.Close();
        }

        public void commit()
        {
            trans.Commit();
        }

        /// <summary>
        /// Makes the work done so far permanent and starts a fresh transaction on the same
        /// connection. The export steps call this before pg_dump runs, because pg_dump uses its own
        /// connection and sees only committed tables.
        /// </summary>
        public void commitAgain()
        {
            trans.Commit();
            trans = conn.BeginTransaction();
        }

        public void save(string savePoint)
        {
            trans.Save(savePoint);
        }

        public void rollback()
        {
            trans.Rollback();
        }

        /// <summary>
        /// Runs the whole export under one connection. If a PostgresException occurs, only the work
        /// since the last commitAgain is rolled back; tables committed earlier stay until a later
        /// run drops them. Exceptions of other types skip the catch, and the connection is still
        /// closed.
        /// </summary>
        internal void migrationDataBackup(string outputFolder)
        {
            try
            {
                create();
                List<Tuple<string, string>> mgGuidList = new List<Tuple<string, string>>();

                //drop migration tables
                dropMigrationTables();
                // Both table groups are dropped first because "create table ... as" fails when a
                // table of that name is left over from an interrupted run. Each drop method
                // commits its own work.
                dropDomainMigrationTables();

                using (NpgsqlCommand npgsqlCmd = new NpgsqlCommand(GET_MG_GUID_QUERY, conn))
                {
                    using (NpgsqlDataReader reader = npgsqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string mgGuid = reader["guid"].ToString();
                            string ipAddress = reader["tcp"].ToString();
                            mgGuidList.Add(new Tuple<string, string>(mgGuid, ipAddress));
                        }
                    }
                }

                // The GUID list is filled and its reader disposed before this loop, because the
                // steps inside run further commands on the same connection.
                mgGuidList.ForEach(mg =>
                {
                    checkNVROrDVR(outputFolder, mg.Item1, mg.Item2);
                    checkRecordingServer(outputFolder, mg.Item1);
                });

                // Runs once, after all per-row exports, and writes the single "Domain.domain"
                // file.
                checkDomainInfo(outputFolder);
                // Commits the transaction left open by the last commitAgain inside the steps
                // above.
                commit();
                MessageBox.Show("Exporting database of System Manager is done successfully.", "Exporting", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (PostgresException e)
            {
                rollback();
                MessageBox.Show("Exception on database operation :" + e.Message, "Exporing error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success and on failure, so the connection is released even when a
                // non-Postgres exception propagates.
                close();
            }
        }

        /// <summary>
        /// The statements run in order. The layout update needs layout_migration to exist already,
        /// so CREATE_LAYOUT_MIGRATION_TABLE must stay before UPDATE_LAYOUT_MIGRATION_TABLE.
        /// </summary>
        private void createDomainMigrationTables()
        {
            using (NpgsqlCommand cmdMigration = new NpgsqlCommand())
            {
                cmdMigration.Connection = conn;
                //user and usergroup
                cmdMigration.CommandText = CREATE_USERGROUP_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = CREATE_USERGROUPCHANNEL_MAPPING_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = CREATE_USER_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();

                //layouts
                cmdMigration.CommandText = CREATE_SITE_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = CREATE_LAYOUT_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = UPDATE_LAYOUT_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = CREATE_LAYOUTCHANNEL_MAPPING_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = CREATE_USERGROUPLAYOUT_MAPPING_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();

                //rules
                cmdMigration.CommandText = CREATE_RULE_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = CREATE_RULE_EVENT_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = CREATE_RULE_ACTION_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
            }
            // Commits so the pg_dump process started by dumpDomainScriptFile can read the new
            // tables.
            commitAgain();
        }

        /// <summary>
        /// Covers the same ten tables that createDomainMigrationTables makes and
        /// dumpDomainScriptFile dumps; a table added there needs a matching drop here.
        /// </summary>
        private void dropDomainMigrationTables()
        {
            using (NpgsqlCommand cmdMigration = new NpgsqlCommand())
            {
                cmdMigration.Connection = conn;
                cmdMigration.CommandText = DROP_USERGROUP_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_USERGROUPCHANNEL_MAPPING_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_USER_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_SITE_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_LAYOUT_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_LAYOUTCHANNEL_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_USERGROUPLAYOUT_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();

                //rules
                cmdMigration.CommandText = DROP_RULE_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_RULE_EVENT_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_RULE_ACTION_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
            }
            commitAgain();
        }

        /// <summary>
        /// Removes the three tables that dumpScriptFile dumps, so the next recorder export can
        /// recreate them under the same names.
        /// </summary>
        private void dropMigrationTables()
        {
            using (NpgsqlCommand cmdMigration = new NpgsqlCommand())
            {
                cmdMigration.Connection = conn;
                cmdMigration.CommandText = DROP_COMPONENT_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_CHANNEL_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
                cmdMigration.CommandText = DROP_SITECHANNEL_MAPPING_MIGRATION_TABLE;
                cmdMigration.ExecuteNonQuery();
            }
            commitAgain();
        }

        /// <summary>
        /// Checks the Domain Info
        /// </summary>
        private void checkDomainInfo(string outputFolder)
        {
            // Create, dump and drop must stay in this order: the dump reads the committed tables,
            // and the drop clears the names for any later run.
            createDomainMigrationTables();
            dumpDomainScriptFile(outputFolder, "Domain");
            dropDomainMigrationTables();
        }

        /// <summary>
        /// Checks the NVR or DVR recorders using MG Guid
        /// </summary>
        private void checkNVROrDVR(string outputFolder, string mgGuid, string ipAddress)
        {
            // Collects recorder GUIDs under the given mgGuid. When none are found, nothing is
            // created or dumped for this row.
            List<string> guidList = new List<string>();
            bool isSingleFile = false;
            using (NpgsqlCommand npgsqlCmd = new NpgsqlCommand())
            {
                npgsqlCmd.Connection = conn;
                npgsqlCmd.CommandText = GET_NVR_OR_DVR_GUID_QUERY;
                npgsqlCmd.Parameters.AddWithValue("guid", mgGuid);

                using (NpgsqlDataReader reader = npgsqlCmd.ExecuteReader())
                {
                    while (reader.Read())
                        guidList.Add((string)reader["guid"]);
                }

                if (guidList.Count > 0)
                {
                    long nvrCount = 0;
                    // The command is reused. It counts ssm_channel rows of type 8192 with a
                    // non-empty mac_address whose parent is any collected GUID, and the array
                    // binds to @guids for the any() test.
                    npgsqlCmd.CommandText = "select count(*) from ssm_channel where parent_guid = any(@guids) and type = 8192 and mac_address != ''";
                    npgsqlCmd.Parameters.AddWithValue("guids", guidList.ToArray());
                    using (NpgsqlDataReader reader = npgsqlCmd.ExecuteReader())
                    {
                        if (reader.Read())
                            nvrCount = (long)reader["count"];
                        // Closing the reader early lets the cmdMigration commands below run on the
                        // same connection while this using block is still open; Npgsql allows only
                        // one open reader per connection.
                        reader.Close();

                        long seperateMigCount = 3000;
                        // The number of output files is one more than the whole thousands-of-3000
                        // in the channel count, computed with integer division. For example, a
                        // count of 2999 gives 0 + 1 = 1, so one file is made, and 7500 gives 2 + 1
                        // = 3.
                        long thresholdCount = (nvrCount / seperateMigCount) + 1;
                        // With one part, the component table is filled by parent MG GUID and the
                        // channel table by the whole recorder list. The result is a single file
                        // named "<tcp>_NVRorDVR.nvd".
                        if (thresholdCount == 1)
                        {
                            isSingleFile = true;
                            using (NpgsqlCommand cmdMigration = new NpgsqlCommand())
                            {
                                cmdMigration.Connection = conn;
                                cmdMigration.CommandText = CREATE_SITECHANNEL_MAPPING_MIGRATION_TABLE;
                                cmdMigration.ExecuteNonQuery();
                                cmdMigration.CommandText = CREATE_COMPONENT_MIGRATION_TABLE_BY_MG_GUID;
                                cmdMigration.Parameters.AddWithValue("guid", mgGuid);
                                cmdMigration.ExecuteNonQuery();
                            }
                            using (NpgsqlCommand cmdMigration = new NpgsqlCommand())
                            {
                                cmdMigration.Connection = conn;
                                cmdMigration.CommandText = "create table channel_migration as select * from ssm_channel where parent_guid = any(@guids) and (type = 8192 or type = 8193 or type = 8194) and mac_address != ''";
                                cmdMigration.Parameters.AddWithValue("guids", guidList.ToArray());
                                cmdMigration.ExecuteNonQuery();
                            }
                            // Commits so pg_dump can see the three tables before they are dumped.
                            commitAgain();

                            if (isSingleFile)
                            {
                                dumpScriptFile(outputFolder, ipAddress, "NVRorDVR", "nvd");
                            }
                            dropMigrationTables();
                        }
                        else
                        {
                            int index = 0;
                            // Splits the recorder GUID list, not the channels, into at most
                            // thresholdCount groups. Each group is exported, dumped and dropped
                            // before the next group is created, because all groups share the same
                            // table names.
                            foreach (List<string> data in Split(guidList, (int)thresholdCount))
                            {
                                using (NpgsqlCommand cmdMigration = new NpgsqlCommand())
                                {
                                    cmdMigration.Connection = conn;
                                    cmdMigration.CommandText = CREATE_SITECHANNEL_MAPPING_MIGRATION_TABLE;
                                    cmdMigration.ExecuteNonQuery();
                                    // The parameter is added after the sitemapping statement has
                                    // run, so it binds only to the two statements that use @guids.
                                    cmdMigration.Parameters.AddWithValue("guids", data.ToArray());
                                    cmdMigration.CommandText = "create table component_migration as select * from ssm_component where guid = any(@guids) and (recorder_type = 1 or recorder_type = 3) and deleted = false";
                                    cmdMigration.ExecuteNonQuery();
                                    cmdMigration.CommandText = "create table channel_migration as select * from ssm_channel where parent_guid = any(@guids) and (type = 8192 or type = 8193 or type = 8194) and mac_address != ''";
                                    cmdMigration.ExecuteNonQuery();
                                }
                                // The tables must be committed before pg_dump can read them from
                                // its own connection.
                                commitAgain();

                                index++;
                                // The index starts at 1 here, so files come out as
                                // "<tcp>_NVRorDVR_1.nvd", "<tcp>_NVRorDVR_2.nvd" and so on.
                                dumpScriptFile(outputFolder, ipAddress, "NVRorDVR_" + index, "nvd");
                                dropMigrationTables();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cuts source into consecutive slices of ceil(Count / dividedValue) items each, so
        /// dividedValue is an upper bound on the number of slices. For example, 5 items with
        /// dividedValue 2 give a size of 3 and the slices [0..3) and [3..5). With 4 items and
        /// dividedValue 3 the size is 2, giving only 2 slices. An empty source returns an empty
        /// list, and a dividedValue of zero throws DivideByZeroException.
        /// </summary>
        public static List<List<string>> Split(List<string> source, int dividedValue)
        {
            int nvrPartCount = 0;
            // Rounds the slice size up, so the remainder lands in the last, shorter slice instead
            // of creating an extra one.
            if (source.Count % dividedValue == 0)
                nvrPartCount = source.Count / dividedValue;
            else
                nvrPartCount = (source.Count / dividedValue) + 1;

            var list = new List<List<string>>();
            // Math.Min trims the final slice to the items left. For example, with 5 items and a
            // size of 3, the second slice starts at 3 and takes 2.
            for (var i = 0; i < source.Count; i += nvrPartCount)
                list.Add(source.GetRange(i, Math.Min(nvrPartCount, source.Count - i)));
            return list;
        }

        /// <summary>
        /// Checks the recoding server using MG Guid
        /// </summary>
        private void checkRecordingServer(string outputFolder, string mgGuid)
        {
            // The results are kept as pairs: the guid drives the table filters, and the tcp value
            // becomes the file name prefix.
            List<Tuple<string, string>> rsGuidList = new List<Tuple<string, string>>();
            using (NpgsqlCommand npgsqlCmd = new NpgsqlCommand())
            {
                npgsqlCmd.Connection = conn;
                npgsqlCmd.CommandText = GET_RS_GUID_QUERY;
                npgsqlCmd.Parameters.AddWithValue("guid", mgGuid);

                using (NpgsqlDataReader reader = npgsqlCmd.ExecuteReader())
                {
                    while (reader.Read())
                        rsGuidList.Add(new Tuple<string, string>(reader["guid"].ToString(), reader["tcp"].ToString()));
                }
            }

            // Each matching component gets its own export. The three tables are created,
            // committed, dumped to "<tcp>_RS.rec" and dropped before the next component starts.
            rsGuidList.ForEach(rs =>
            {
                using (NpgsqlCommand cmdMigration = new NpgsqlCommand())
                {
                    cmdMigration.Connection = conn;
                    cmdMigration.CommandText = CREATE_SITECHANNEL_MAPPING_MIGRATION_TABLE;
                    cmdMigration.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmdMigration = new NpgsqlCommand())
                {
                    cmdMigration.Connection = conn;
                    cmdMigration.CommandText = CREATE_COMPONENT_MIGRATION_TABLE_BY_RS_GUID;
                    cmdMigration.Parameters.AddWithValue("guid", rs.Item1);
                    cmdMigration.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmdMigration = new NpgsqlCommand())
                {
                    cmdMigration.Connection = conn;
                    cmdMigration.CommandText = CREATE_CHANNEL_MIGRATION_TABLE_BY_PARENT_GUID;
                    cmdMigration.Parameters.AddWithValue("guid", rs.Item1);
                    cmdMigration.ExecuteNonQuery();
                }
                // Commits before pg_dump runs, because the dump reads from a separate connection.
                commitAgain();

                dumpScriptFile(outputFolder, rs.Item2, "RS", "rec");
                dropMigrationTables();
            });
        }

        /// <summary>
        /// Creates outputFolder if it does not exist, then runs pg_dump from
        /// getPostgreBinDirectory() in custom format (-Fc) on the three recorder tables. For
        /// example, a tcp value "host1" with comment "RS" and ext "rec" writes "host1_RS.rec". No
        /// password is passed on the command line, so pg_dump relies on its own credential lookup.
        /// </summary>
        internal void dumpScriptFile(string outputFolder, string ipAddress, string comment, string ext)
        {
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            // The folder and file name are quoted so that paths containing spaces stay one
            // argument.
            ExportTask.runExternal(getPostgreBinDirectory() + "\\pg_dump.exe",
                string.Format("-p {0} -U {1} -t component_migration -t channel_migration -t sitemapping_migration -Fc -f \"{2}\\{3}_{4}.{5}\" {6}",
                DbPort, DbUser, outputFolder, ipAddress, comment, ext, DbName));
        }

        /// <summary>
        /// Dumps the ten domain tables from createDomainMigrationTables into
        /// "&lt;outputFolder&gt;\&lt;comment&gt;.domain" in pg_dump custom format, creating the
        /// folder first if needed.
        /// </summary>
        internal void dumpDomainScriptFile(string outputFolder, string comment)
        {
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            ExportTask.runExternal(getPostgreBinDirectory() + "\\pg_dump.exe",
                string.Format("-p {0} -U {1} -t usergroup_migration -t user_migration -t site_migration -t layout_migration", DbPort, DbUser) +
                " -t usergroupmapping_migration -t layoutchannelmapping_migration -t usergrouplayoutmapping_migration" +
                " -t rule_migration -t rule_event_migration -t rule_action_migration" +
                " -Fc -f \"" + outputFolder + "\\" + comment + ".domain\" " + DbName);
        }

        /// <summary>
        /// Finds the folder that holds pg_dump.exe. When PGPASSFILE is set, the folder containing
        /// that file is used; otherwise a fixed install path is returned.
        /// </summary>
        public static string getPostgreBinDirectory()
        {
            string binDirectory = null;
            string fileName = Environment.GetEnvironmentVariable("PGPASSFILE");
            if (fileName == null)
            {
                binDirectory = "C:\\Program Files\\Fensafen\\SSM Server\\SystemManager\\PostgreSQL\\bin";
            }
            else
            {
                // A relative PGPASSFILE value is resolved against the current directory by
                // Directory.GetParent.
                binDirectory = Directory.GetParent(fileName).ToString();
            }
            return binDirectory;
        }
    }
}
