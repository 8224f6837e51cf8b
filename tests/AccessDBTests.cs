/*
 * Runs AccessDB.exe under mono against a MS_MASTER.mdb built as a SQLite file, and checks the
 * CameraList.txt it writes. Each test gets its own temp folder. Tables use positional columns c0,
 * c1 and so on, and rows are inserted without column lists, so each object array is read by
 * position.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace SsmMigration.Tests
{
    public class AccessDBTests : IDisposable
    {
        private readonly string _folder;

        public AccessDBTests()
        {
            // Ends in a slash because file paths below are made by appending names to it, and the
            // same string is passed as the program's argument.
            _folder = Path.Combine(Path.GetTempPath(), "accessdb-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Recursive, so the database and list a test leaves behind go with the folder.
            Directory.Delete(_folder, true);
        }

        // Camera columns by position: 0 index, 1 oid, 10 schedule, 12-18 and 50-51 durations,
        // 39 drive mask, 41 id, 48 retention, 49 audio, 55 arb.
        private static object[] Camera(int index, string oid, string schedule, int drives)
        {
            // Every column starts at 0 so no INT column is null; a test that needs a null sets it
            // afterwards.
            object[] row = new object[56];
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = 0;
            }
            row[0] = index;
            row[1] = oid;
            row[10] = schedule;
            // Columns 12 to 18 get 1 to 7 (i - 11), and 50 and 51 get 8 and 9, giving the run
            // 1,2,...,9 in every expected line.
            for (int i = 12; i <= 18; i++)
            {
                row[i] = i - 11;
            }
            row[50] = 8;
            row[51] = 9;
            row[39] = drives;
            row[41] = "camera" + index;
            row[48] = 30;
            row[55] = 1;
            return row;
        }

        private void CreateMaster(object[][] cameras, object[][] devices, int overwrite)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + _folder + "MS_MASTER.mdb"))
            {
                conn.Open();
                string cameraColumns = "c0 INT";
                for (int i = 1; i < 56; i++)
                {
                    // Only columns 1, 10 and 41 (oid, schedule, id) are TEXT.
                    cameraColumns += (i == 1 || i == 10 || i == 41) ? ", c" + i + " TEXT" : ", c" + i + " INT";
                }
                Execute(conn, "create table Camera (" + cameraColumns + ")");
                Execute(conn, "create table ScheduleRecord (id TEXT, guid TEXT)");
                Execute(conn, "create table Device (c0 TEXT, c1 TEXT, c2 INT, c3 INT, c4 INT, c5 INT, c6 INT, c7 INT, c8 TEXT, c9 INT)");
                string storageColumns = "c0 INT";
                for (int i = 1; i < 24; i++)
                {
                    storageColumns += ", c" + i + " INT";
                }
                Execute(conn, "create table StorageServer (" + storageColumns + ")");
                foreach (object[] camera in cameras)
                {
                    Insert(conn, "Camera", camera);
                    // Each camera also gets a ScheduleRecord row keyed by its schedule value.
                    Insert(conn, "ScheduleRecord", new object[] { camera[10], "schedule-" + camera[10] });
                }
                foreach (object[] device in devices)
                {
                    Insert(conn, "Device", device);
                }
                object[] storage = new object[24];
                for (int i = 0; i < storage.Length; i++)
                {
                    storage[i] = 0;
                }
                // The last column holds the overwrite flag: 0 shows as False and 1 as True near
                // the end of each expected line.
                storage[23] = overwrite;
                Insert(conn, "StorageServer", storage);
            }
        }

        private static void Execute(SqliteConnection conn, string sql)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static void Insert(SqliteConnection conn, string table, object[] values)
        {
            using (SqliteCommand cmd = new SqliteCommand(conn))
            {
                string names = "";
                for (int i = 0; i < values.Length; i++)
                {
                    names += (i == 0 ? "@p" : ", @p") + i;
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                cmd.CommandText = "insert into " + table + " values (" + names + ")";
                cmd.ExecuteNonQuery();
            }
        }

        private int StartAccessDB()
        {
            // Item1 of SsmHost.Run is the value the tests compare with 0 and 1 as the exit code.
            return SsmHost.Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccessDB.exe") + "\" " + _folder).Item1;
        }

        private string[] RunAccessDB()
        {
            // Checked before reading, so a failed run fails here and not as a missing file.
            Assert.Equal(0, StartAccessDB());
            return File.ReadAllLines(_folder + "CameraList.txt");
        }

        [Fact]
        public void CameraListHasALinePerCameraWithDeviceDrivesAndOverwrite()
        {
            CreateMaster(
                new object[][] { Camera(1, "0A0B0C0D0E0F0001", "7", 0x5), Camera(2, "0A0B0C0D0E0F0002", "8", 0) },
                new object[][] { new object[] { "0", "000A0B0C0D0E0F", 0, 0, 0, 0, 0, 0, "10.0.0.5", 4520 } },
                0);

            string[] lines = RunAccessDB();

            Assert.Equal(new[]
            {
                "0A0B0C0D0E0F0001,10.0.0.5,AC,0,30,6df74835-f5ed-42b9-bf89-9092111672c0,0,True,False,1,2,3,4,5,6,7,8,9,0,0,False,4520",
                "0A0B0C0D0E0F0002,10.0.0.5, ,0,30,6df74835-f5ed-42b9-bf89-9092111672c0,1,True,False,1,2,3,4,5,6,7,8,9,0,0,False,4520"
            }, lines);
        }

        [Fact]
        public void CameraWithoutDeviceGetsBlankIp()
        {
            // Without Device rows the address field is a single space and the port is 0; mask 0x2
            // gives "B".
            CreateMaster(new object[][] { Camera(3, "0F0F0F0F0F0F0003", "9", 0x2) }, new object[0][], 1);

            string[] lines = RunAccessDB();

            Assert.Equal(new[] { "0F0F0F0F0F0F0003, ,B,0,30,6df74835-f5ed-42b9-bf89-9092111672c0,2,True,False,1,2,3,4,5,6,7,8,9,0,0,True,0" }, lines);
        }

        [Fact]
        public void MissingOrUnreadableMasterFailsAndWritesNoList()
        {
            // No MS_MASTER.mdb exists yet.
            Assert.Equal(1, StartAccessDB());
            Assert.False(File.Exists(_folder + "CameraList.txt"));

            object[] unreadable = Camera(2, "0A0B0C0D0E0F0002", "8", 0);
            // One null duration in the second camera fails the whole run, so no list is written
            // even for the readable first camera.
            unreadable[12] = DBNull.Value;
            CreateMaster(new object[][] { Camera(1, "0A0B0C0D0E0F0001", "7", 0), unreadable }, new object[0][], 0);

            Assert.Equal(1, StartAccessDB());
            Assert.False(File.Exists(_folder + "CameraList.txt"));
        }
    }
}
