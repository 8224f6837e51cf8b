/*
 * Reads camera settings from the MS_MASTER.mdb Access database and writes them as comma-separated
 * lines to CameraList.txt in the same folder. Main opens the database through Access, which fills
 * a shared list of MEDIA_CHANNEL objects by reading the Camera, ScheduleRecord, Device and
 * StorageServer tables in that order. Each later table is joined onto cameras that the Camera read
 * has already created, so the readers must run after GetCameraTable and after Open. StorageServer
 * only sets the instance-wide overwrite flag, which is written into every output line.
 */
using System;
using System.IO;
using System.Data.OleDb;
using System.Collections.Generic;

namespace AccessDB
{
    /// <summary>
    /// Values index MEDIA_CHANNEL.duration, so each member is also an array slot, and
    /// MEDIA_SCHEDULE_TYPE_SIZE (6) sets the array length.
    /// </summary>
    internal enum MEDIA_SCHEDULE_TYPE
    {
        MEDIA_SCHEDULE_TYPE_MOTION                  = 0, // 모션(이벤트 프로토콜 비디오 로스 포함) 
        MEDIA_SCHEDULE_TYPE_SENSOR                  = 1, // 센서(이벤트 프로토콜)
        MEDIA_SCHEDULE_TYPE_VLOSS                   = 2, // Vloss (이벤트 프로토콜)
        MEDIA_SCHEDULE_TYPE_VA                      = 3, // VA(이벤트 프로토콜)
        MEDIA_SCHEDULE_TYPE_AUDIO                   = 4, // 오디오 (이벤트 프로토콜)
        MEDIA_SCHEDULE_TYPE_CONTINUOUS              = 5, // 연속 녹화 (이벤트 프로토콜)
        MEDIA_SCHEDULE_TYPE_SIZE
    }

    /// <summary>
    /// One bit per drive letter, starting at bit 0 for A, so a drive set can be stored as a single
    /// int bitmask.
    /// </summary>
    public enum DRIVE_INDEX : int
    {
        NONE = 0,
        A = 0x00000001,
        B = 0x00000002,
        C = 0x00000004,
        D = 0x00000008,
        E = 0x00000010,
        F = 0x00000020,
        G = 0x00000040,
        H = 0x00000080,
        I = 0x00000100,
        J = 0x00000200,
        K = 0x00000400,
        L = 0x00000800,
        M = 0x00001000,
        N = 0x00002000,
        O = 0x00004000,
        P = 0x00008000,
        Q = 0x00010000,
        R = 0x00020000,
        S = 0x00040000,
        T = 0x00080000,
        U = 0x00100000,
        V = 0x00200000,
        W = 0x00400000,
        X = 0x00800000,
        Y = 0x01000000,
        Z = 0x02000000
    }

    /// <summary>
    /// Recording time kept before and after one schedule type's event.
    /// </summary>
    public struct MEDIA_RECORD_DURATION
    {
        public UInt32 eventID;
        public Int32 preDuration;   // in second   
        public Int32 postDuration;  // in second    
    }

    /// <summary>
    /// Holds one OleDb connection and the overwrite flag read from StorageServer; each table reader
    /// returns false when the connection is not open or when the query throws.
    /// </summary>
    internal class Access
    {
        /// <summary>
        /// Lists the drive bits in letter order, so position i in this array stands for the letter
        /// 'A' + i when decoding a bitmask.
        /// </summary>
        public DRIVE_INDEX[] DRIVE_ALL;
        private OleDbConnection _conn;
        private bool _isOpen;
        /// <summary>
        /// Starts true and keeps that value unless GetDriveTable reads a StorageServer row.
        /// </summary>
        private bool _boverwrite;

        public Access()
        {
            _conn = null;
            _isOpen = false;
            _boverwrite = true;
            DRIVE_ALL = new DRIVE_INDEX[] {
                DRIVE_INDEX.A,
                DRIVE_INDEX.B,
                DRIVE_INDEX.C,
                DRIVE_INDEX.D,
                DRIVE_INDEX.E,
                DRIVE_INDEX.F,
                DRIVE_INDEX.G,
                DRIVE_INDEX.H,
                DRIVE_INDEX.I,
                DRIVE_INDEX.J,
                DRIVE_INDEX.K,
                DRIVE_INDEX.L,
                DRIVE_INDEX.M,
                DRIVE_INDEX.N,
                DRIVE_INDEX.O,
                DRIVE_INDEX.P,
                DRIVE_INDEX.Q,
                DRIVE_INDEX.R,
                DRIVE_INDEX.S,
                DRIVE_INDEX.T,
                DRIVE_INDEX.U,
                DRIVE_INDEX.V,
                DRIVE_INDEX.W,
                DRIVE_INDEX.X,
                DRIVE_INDEX.Y,
                DRIVE_INDEX.Z
            };
        }
        /// <summary>
        /// Closes and disposes the connection when the object is collected, if Open created one.
        /// </summary>
        ~Access()
        {
            if (_conn != null)
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
            }
            _isOpen = false;
        }

        /// <summary>
        /// Opens the Jet database MS_MASTER.mdb found directly under strPath and returns whether
        /// the connection ended up open.
        /// </summary>
        public bool Open(String strPath)
        {
            try
            {
                // strPath is joined to the file name with no separator added, so it must already
                // end in a path separator or be empty.
                String strConnString = "Provider=Microsoft.JET.OLEDB.4.0;" +
                                                                                "Data Source=" + strPath + "MS_MASTER.mdb; " +
                                                                                "Jet OLEDB:Database Password=<DB_PASSWORD>;";
                _conn = new OleDbConnection(strConnString);
                if (_conn.State != System.Data.ConnectionState.Open)
                {
                    _conn.Open();
                }

                if (_conn.State != System.Data.ConnectionState.Open)
                {
                    _isOpen = false;
                }
                else
                {
                    _isOpen = true;
                }
            }
            catch (System.Exception)
            {
                // A failure leaves _isOpen at its earlier value, which is false unless a previous
                // Open succeeded.
                return _isOpen;
            }
            return _isOpen;
        }

        /// <summary>
        /// Returns false once the connection is closed, matching the _isOpen flag the table readers
        /// check.
        /// </summary>
        public bool Close()
        {
            if (_conn.State == System.Data.ConnectionState.Open)
            {
                _conn.Close();
            }

            if (_conn.State != System.Data.ConnectionState.Open)
            {
                _isOpen = false;
            }
            else
            {
                _isOpen = true;
            }
            return _isOpen;
        }

        /// <summary>
        /// Adds one MEDIA_CHANNEL per Camera row, reading fields by column position rather than by
        /// name, so the column order of the table must stay as expected.
        /// </summary>
        public bool GetCameraTable(List<MEDIA_CHANNEL> lstCamera)
        {
            OleDbCommand cmd;
            OleDbDataReader reader;
            MEDIA_CHANNEL cameraInfo;

            if (_isOpen == false || _conn == null)
            {
                return false;
            }

            try
            {
                cmd = _conn.CreateCommand();
                cmd.CommandText = "select * from Camera";
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    cameraInfo = new MEDIA_CHANNEL();
                    cameraInfo.id = reader.GetValue(41).ToString();
                    cameraInfo.oid = reader.GetValue(1).ToString();

                    // The stored uid is one less than column 0; GetDeviceTable later matches
                    // Device rows against this shifted value.
                    int index = (int)(reader.GetValue(0));
                    cameraInfo.uid = (index - 1).ToString();
                    cameraInfo.scheduleId = reader.GetValue(10).ToString();

                    // Column 39 is a DRIVE_INDEX bitmask; for example 0x0C has bits 0x04 and 0x08
                    // set, so the loop appends 'C' at i = 2 and 'D' at i = 3, giving "CD".
                    int drives = (int)(reader.GetValue(39));
                    if (drives != 0)
                    {
                        for (int i = 0; i < DRIVE_ALL.Length; i++)
                        {
                            if ((drives & (int)DRIVE_ALL[i]) == (int)DRIVE_ALL[i])
                            {
                                cameraInfo.disks = cameraInfo.disks + (char)('A' + i);
                            }
                        }
                    }
                    else
                    {
                        // A camera with no drives gets a single space so its output field is not
                        // empty.
                        cameraInfo.disks = " ";
                    }

                    cameraInfo.duration[0].preDuration = (int)(reader.GetValue(12));
                    cameraInfo.duration[0].postDuration = (int)(reader.GetValue(13));

                    cameraInfo.duration[1].preDuration = (int)(reader.GetValue(14));
                    cameraInfo.duration[1].postDuration = (int)(reader.GetValue(15));

                    // Only the pre time is read for this slot; its post time keeps the
                    // constructor's 0.
                    cameraInfo.duration[2].preDuration = (int)(reader.GetValue(16)); // MEDIA_SCHEDULE_TYPE_VLOSS

                    cameraInfo.duration[3].preDuration = (int)(reader.GetValue(17));
                    cameraInfo.duration[3].postDuration = (int)(reader.GetValue(18));

                    cameraInfo.duration[4].preDuration = (int)(reader.GetValue(50));
                    cameraInfo.duration[4].postDuration = (int)(reader.GetValue(51));

                    // Continuous recording has no pre or post time, so both values are forced to
                    // 0.
                    cameraInfo.duration[5].preDuration = 0; // MEDIA_SCHEDULE_TYPE_CONTINUOUS
                    cameraInfo.duration[5].postDuration = 0;

                    cameraInfo.retentionPeriod = (int)(reader.GetValue(48));
                    // A column value above zero turns the option on; zero or a negative value
                    // turns it off.
                    cameraInfo.useAudioRecord = ((int)(reader.GetValue(49)) > 0 ? true : false);
                    cameraInfo.useArbRecord = ((int)(reader.GetValue(55)) > 0 ? true : false);
                    cameraInfo.useContinuousOnlyForLow = false;
                    cameraInfo.useEncrypt = false;
                    cameraInfo.useFailOver = false;

                    lstCamera.Add(cameraInfo);
                }
                reader.Close();
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces each camera's scheduleId, which holds the Camera table's schedule key, with
        /// column 1 of the ScheduleRecord row whose column 0 equals that key; cameras with no
        /// matching row keep the key.
        /// </summary>
        public bool GetScheduleTable(List<MEDIA_CHANNEL> lstCamera)
        {
            OleDbCommand cmd;
            OleDbDataReader reader;

            if (_isOpen == false || _conn == null)
            {
                return false;
            }

            try
            {
                cmd = _conn.CreateCommand();
                cmd.CommandText = "select * from ScheduleRecord";
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    foreach (MEDIA_CHANNEL camera in lstCamera)
                    {
                        String key = reader.GetValue(0).ToString();
                        if (camera.scheduleId.CompareTo(key) == 0)
                        {
                            camera.scheduleId = reader.GetValue(1).ToString();
                        }
                    }
                }
                reader.Close();
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills ip and devicePort from Device rows, either by matching column 0 against the camera
        /// uid or by finding part of column 1 inside the camera oid.
        /// </summary>
        public bool GetDeviceTable(List<MEDIA_CHANNEL> lstCamera)
        {
            OleDbCommand cmd;
            OleDbDataReader reader;

            if (_isOpen == false || _conn == null)
            {
                return false;
            }

            try
            {
                cmd = _conn.CreateCommand();
                cmd.CommandText = "select * from Device";
                reader = cmd.ExecuteReader();

                // Carries the address across rows: a uid match stores its ip here, and later oid
                // matches reuse it, so row order in Device affects which address a camera gets.
                String ip = "";

                while (reader.Read())
                {
                    foreach (MEDIA_CHANNEL camera in lstCamera)
                    {
                        String key = reader.GetValue(0).ToString();
                        if (camera.uid.CompareTo(key) == 0)
                        {
                            camera.ip = reader.GetValue(8).ToString();
                            camera.devicePort = (int)(reader.GetValue(9));
                            ip = camera.ip;
                        }
                        else
                        {
                            // Takes the 12 characters of column 1 after its first two; a value
                            // shorter than 14 characters makes Substring throw, and the method
                            // returns false.
                            String key2 = reader.GetValue(1).ToString().Substring(2, 12);
                            if (camera.oid.Contains(key2))
                            {
                                camera.ip = ip;
                                camera.devicePort = (int)(reader.GetValue(9));
                            }
                        }
                    }
                }
                reader.Close();
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the overwrite flag from column 23 of StorageServer; with several rows the last one
        /// wins, and with none the flag stays true.
        /// </summary>
        public bool GetDriveTable()
        {
            OleDbCommand cmd;
            OleDbDataReader reader;

            if (_isOpen == false || _conn == null)
            {
                return false;
            }

            try
            {
                cmd = _conn.CreateCommand();
                cmd.CommandText = "select * from StorageServer";
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    _boverwrite = ((int)(reader.GetValue(23)) > 0 ? true : false);
                }
                reader.Close();
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expects the database folder as the command line, ending with a separator; exit code 1
        /// means the read failed and no output file is written.
        /// </summary>
        static void Main(String[] args)
        {
            String path = "";
            Access db;
            List<MEDIA_CHANNEL> lstCamera;

            // Arguments are joined back with single spaces, so a folder path with spaces split by
            // the shell is rebuilt.
            for (int i = 0; i < args.Length; i++)
            {
                path = path + args[i];
                if (i != args.Length - 1)
                {
                    path = path + " ";
                }
            }

            db = new Access();
            lstCamera = new List<MEDIA_CHANNEL>();
            // The && chain stops at the first reader that fails, which also keeps later joins from
            // running on an incomplete camera list.
            bool isRead = db.Open(path)
                && db.GetCameraTable(lstCamera)
                && db.GetScheduleTable(lstCamera)
                && db.GetDeviceTable(lstCamera)
                && db.GetDriveTable();
            db.Close();
            // Close runs before this check, so the connection is closed whether or not the read
            // succeeded.
            if (!isRead)
            {
                Console.WriteLine("Reading " + path + "MS_MASTER.mdb is failed");
                Environment.ExitCode = 1;
                return;
            }

            // Creates or overwrites CameraList.txt next to the database, writing one line per
            // camera in the order the Camera table returned them.
            using (StreamWriter sw = new StreamWriter(path + "CameraList.txt"))
            {
                foreach (MEDIA_CHANNEL camera in lstCamera)
                {
                    // Empty text is replaced by a single space so the written field is not empty.
                    if (camera.id.CompareTo("") == 0)
                    {
                        camera.id = " ";
                    }
                    if (camera.ip.CompareTo("") == 0)
                    {
                        camera.ip = " ";
                    }
                    if (camera.scheduleId.CompareTo("") == 0)
                    {
                        camera.scheduleId = " ";
                    }

                    // Builds 22 comma-separated fields; protocol is written as the constructor's 0
                    // because no reader sets it, and booleans are written as "True" or "False".
                    String str = camera.oid + "," +
                                      camera.ip + "," +
                                      camera.disks + "," +
                                      camera.protocol.ToString() + "," +
                                      camera.retentionPeriod.ToString() + "," +
                                      "6df74835-f5ed-42b9-bf89-9092111672c0" + "," +
                                      camera.uid + "," +
                                      camera.useArbRecord.ToString() + "," +
                                      camera.useAudioRecord.ToString() + "," +
                                      camera.duration[0].preDuration + "," +
                                      camera.duration[0].postDuration + "," +
                                      camera.duration[1].preDuration + "," +
                                      camera.duration[1].postDuration + "," +
                                      camera.duration[2].preDuration + "," +
                                      camera.duration[3].preDuration + "," +
                                      camera.duration[3].postDuration + "," +
                                      camera.duration[4].preDuration + "," +
                                      camera.duration[4].postDuration + "," +
                                      camera.duration[5].preDuration + "," +
                                      camera.duration[5].postDuration + "," +
                                      db._boverwrite.ToString() + "," +
                                      camera.devicePort.ToString();
                    sw.WriteLine(str);
                }
            }
        }
    }
}
