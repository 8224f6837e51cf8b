/*
 * Exports a system manager database and a recording server database file into an output folder,
 * which defaults to a folder on the desktop. The constructor reads the installed version from the
 * registry and then derives the database port, name, user and password from it, so the version
 * must be set before InitDbEnvironment runs. executeBackup and executeRsBackup are the export
 * entry points. Both take the shared run flag through LockRun and release it through UnlockRun, so
 * only one export runs at a time and a second caller gets a warning. Registry and file lookups
 * fall back to fixed defaults when a key or value is missing.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ExportTool
{
    class ExportTask
    {
        /// <summary>
        /// Guards every read and write of locked, so checking the flag and setting it happen as one
        /// step.
        /// </summary>
        readonly object runLock = new object();
        /// <summary>
        /// Run flag: 0 means no export is running, 1 means one holds the run.
        /// </summary>
        int locked;

        public int DbPort { get; private set; }
        public string DbName { get; private set; }
        public string DbUser { get; private set; }
        public string DbPassword { get; private set; }
        public string OutputFolder { get; set; }
        public string RsFolder { get; private set; }
        /// <summary>
        /// Major version times 100 plus minor version (for example 1.60 gives 160), or 0 if no
        /// version could be read.
        /// </summary>
        public long SsmVersion { get; private set; }

        public ExportTask()
        {
            // Defaults to Desktop\ssm_migration. It is public and settable, so callers may
            // redirect it before an export starts.
            locked = 0;

            OutputFolder = GetDesktopFolder() + @"\ssm_migration";
            try
            {
                // GetSsmVersion throws if none of its registry keys yields a number; 0 then sends
                // InitDbEnvironment to its fixed-default branch.
                SsmVersion = GetSsmVersion();
            } catch
            {
                SsmVersion = 0;
            }

            InitDbEnvironment();
        }

        private string GetDesktopFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        //thread executing functions
        internal void executeBackup()
        {
            // When LockRun fails, this branch is skipped and only the busy warning at the end is
            // shown.
            if(LockRun())
            {
                try
                {
                    if (!Directory.Exists(OutputFolder))
                        Directory.CreateDirectory(OutputFolder);

                    // Only version 160 is exported; for 200 or 0 the connection settings exist,
                    // but no backup is attempted.
                    if (SsmVersion==160)
                    {
                        Database db = new Database(DbPort, DbName, DbUser, DbPassword);
                        db.migrationDataBackup(OutputFolder);
                    } else
                    {
                        MessageBox.Show("SSM version is not 1.60.x. Check your version of SSM.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exporting database of System Manager is failed : \n" + ex.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    // Runs on success, on warning and on exception, so a failed export never
                    // leaves the run flag set.
                    UnlockRun();
                }
                return;
            }

            MessageBox.Show("Another migration function is running now. Do it later.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        internal void executeRsBackup()
        {
            if (LockRun())
            {
                // The output folder is created before the try, so the finally that unlocks does
                // not cover this step.
                if (!Directory.Exists(OutputFolder))
                    Directory.CreateDirectory(OutputFolder);
                try
                {
                    // Relies on GetRSPath, which always returns a path, either from the registry
                    // or the built-in install folder.
                    string imageFile = GetRSPath() + @"\System\MS_MASTER.mdb";
                    string destFile = OutputFolder + @"\MS_MASTER.mdb";
                    if (File.Exists(imageFile))
                    {
                        // Overwrites an earlier copy in the output folder, so the export can be
                        // repeated.
                        File.Copy(imageFile, destFile, true);
                        MessageBox.Show("Exporting internal database of Recording Server is completed\n", "Exporting internal database of Recording Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("Internal databse of Recording server does not exist.\nYou need to check whether SSM v1.6.x is installed properly.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // Returning from inside the try still runs the finally below, so the flag is
                    // released before leaving.
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("What the fuck");
                    MessageBox.Show("Exporting internal database of Recording Server is failed : \n" + ex.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                finally
                {
                    UnlockRun();
                }
            }

            MessageBox.Show("Another migration function is running now. Do it later.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Returns true and sets the flag when it was free, and false when another export holds it;
        /// the caller must call UnlockRun only after a true result.
        /// </summary>
        internal bool LockRun()
        {
            bool result = true;
            lock (runLock)
            {
                if (locked > 0)
                {
                    result = false;
                }
                else
                {
                    locked = 1;
                }
            }
            return result;
        }

        internal void UnlockRun()
        {
            lock (runLock)
            {
                // Clearing an already-free flag does nothing, so an extra UnlockRun is harmless.
                if (locked > 0)
                {
                    locked = 0;
                }
            }
        }


        /// <summary>
        /// Parses key=value lines and returns a Dictionary&lt;string, string&gt; typed as
        /// IDictionary, which GetDbPassword casts back. Blank lines, lines starting with ; # or ',
        /// and lines without '=' are skipped.
        /// </summary>
        public IDictionary ReadPropertiesFile(string fileName)
        {
            var propertyDictionary = new Dictionary<string, string>();
            foreach (var item in File.ReadAllLines(fileName))
            {
                if (!String.IsNullOrEmpty(item) &&
                    !item.StartsWith(";") &&
                    !item.StartsWith("#") &&
                    !item.StartsWith("'") &&
                    item.Contains('='))
                {
                    // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c".
                    int index = item.IndexOf('=');
                    string key = item.Substring(0, index).Trim();
                    string value = item.Substring(index + 1).Trim();

                    // Strips one pair of matching outer quotes: the line key = "abc" gives the
                    // value abc.
                    if ((value.StartsWith("\"") && value.EndsWith("\"")) ||
                        (value.StartsWith("'") && value.EndsWith("'")))
                    {
                        value = value.Substring(1, value.Length - 2);
                    }
                    // Dictionary.Add throws on a repeated key, so a file that defines a key twice
                    // makes the whole read fail.
                    propertyDictionary.Add(key, value);
                }
            }
            return propertyDictionary;
        }

        public long GetSsmVersion()
        {
            long ssmVersionMajor = 0;
            long ssmVersionMinor = 0;

            string SSM100 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{2A3D4159-C2D9-4213-9563-85F2AD9F7424}";
            string SSM160 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{2A3D4159-C2D9-4213-9563-85F2AD9F7424}";
            string SSM200 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{74CEFF30-80BC-4DF8-B5F6-EDF615F90355}";

            try
            {
                // On 64-bit Windows, the 1.60 key is read under Wow6432Node; otherwise the native
                // path is used.
                if (Environment.Is64BitOperatingSystem)
                {
                    // A missing key makes ReadRegistry return null, and ToString then throws,
                    // which moves the lookup to the 2.00 key in the catch.
                    ssmVersionMajor = long.Parse(ReadRegistry(SSM160, "VersionMajor").ToString());
                    ssmVersionMinor = long.Parse(ReadRegistry(SSM160, "VersionMinor").ToString());
                }
                else
                {
                    ssmVersionMajor = long.Parse(ReadRegistry(SSM100, "VersionMajor").ToString());
                    ssmVersionMinor = long.Parse(ReadRegistry(SSM100, "VersionMinor").ToString());
                }
            } catch
            {
                // If the 2.00 key is missing too, the exception leaves this method; the
                // constructor catches it and stores 0.
                ssmVersionMajor = long.Parse(ReadRegistry(SSM200, "VersionMajor").ToString());
                ssmVersionMinor = long.Parse(ReadRegistry(SSM200, "VersionMinor").ToString());
            }
            // Major 2 and minor 0 give 200; major 1 and minor 60 give 160.
            return ssmVersionMajor * 100 + ssmVersionMinor;
        }

        public string GetRSPath()
        {
            string WNRS_INSTALL = Environment.Is64BitOperatingSystem ?
                @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{3CC10D16-2943-4280-95F3-081052F2EC77}" :
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{3CC10D16-2943-4280-95F3-081052F2EC77}";
            string rsPath;
            try
            {
                // A missing key gives null, and a non-string value throws on the cast and becomes
                // null; both fall through to the fixed install folder.
                rsPath = (string)ReadRegistry(WNRS_INSTALL, "InstallLocation");
            }
            catch
            {
                rsPath = null;
            }
            return rsPath ?? @"C:\Program Files (x86)\Wisenet\Recording Server";
        }

        private object ReadRegistry(string subKey, string KeyName)
        {
            // Opens HKEY_LOCAL_MACHINE read-only and disposes the key on return. A missing subkey
            // yields null rather than an exception.
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(subKey))
            {
                if (rk == null) return null;
                // The value name is upper-cased before lookup; registry value names are not
                // case-sensitive.
                return rk.GetValue(KeyName.ToUpper());
            }
        }

        public void InitDbEnvironment()
        {

            // Each branch sets all four connection properties, so no property keeps a value from
            // an earlier call.
            if (SsmVersion == 200)
            {
                DbPort = 9876;
                DbName = "SSM_v2.00.0";
                DbUser = "ssm_user";
                DbPassword = GetDbPassword();
            } else if (SsmVersion == 160)
            {
                string PGRESQL9_1 = Environment.Is64BitOperatingSystem ?
                    @"SOFTWARE\Wow6432Node\PostgreSQL\Services\postgresql-9.1" :
                    @"SOFTWARE\PostgreSQL\Services\postgresql-9.1";

                try
                {
                    // A missing key or non-numeric port throws here and falls back to port 5432.
                    DbPort = int.Parse(ReadRegistry(PGRESQL9_1, "Port").ToString());
                }
                catch
                {
                    DbPort = 5432;
                }

                DbName = @"CMS_DB_BRANDNEW";
                DbUser = "postgres";
                DbPassword = GetDbPassword();
            } else
            {
                DbPort = 5432;
                DbName = @"CMS_DB_BRANDNEW";
                DbUser = "postgres";
                DbPassword = @"<LEGACY_DB_PASSWORD>";
            }
        }

        private string GetDbPassword()
        {
            string REG_APP_PATH = Environment.Is64BitOperatingSystem ?
                @"SOFTWARE\Wow6432Node\Quavilor\Velnelor\TSM-2100\Mgmt" :
                @"SOFTWARE\Quavilor\Velnelor\TSM-2100\Mgmt";

            string appPath;
            try
            {
                appPath = (string)ReadRegistry(REG_APP_PATH, "Path");
            } catch
            {
                appPath = null;
            }
            if (appPath == null)
                appPath = @"C:\Program Files\Quavilor\SSM\SystemManager";



            // Starts empty, so if the properties file cannot be read, both key checks below fail
            // and the built-in password is returned.
            var applicationProperties = new Dictionary<string, string>();
            try
            {
                applicationProperties = (Dictionary<string, string>)ReadPropertiesFile(appPath + @"\config\application.properties");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Properties of SM has a problem : Path[{0}] - {1}", appPath + @"\config\application.properties", ex.Message);
            }

            // The first non-empty key wins: spring.datasource.password, then DATABASE_PASSWORD.
            if (applicationProperties.ContainsKey("spring.datasource.password") && applicationProperties["spring.datasource.password"] != "")
            {
                return applicationProperties["spring.datasource.password"];
            }
            else if (applicationProperties.ContainsKey("DATABASE_PASSWORD") && applicationProperties["DATABASE_PASSWORD"] != "")
            {
                return applicationProperties["DATABASE_PASSWORD"];
            }
            else
            {
                return @"<SM_DB_PASSWORD>";
            }
        }
        /// <summary>
        /// Runs a command with no window and returns its exit code together with everything it
        /// wrote to standard output. Standard error is not captured.
        /// </summary>
        public static Tuple<int, string> runExternal(string cmd, string args)
        {
            using (var proc = new Process())
            {
                proc.StartInfo.FileName = cmd;
                proc.StartInfo.Arguments = args;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.StartInfo.CreateNoWindow = true;

                proc.Start();
                // Standard output is read to the end before WaitForExit. Otherwise a child that
                // fills the pipe buffer would block, and the wait would never return.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                int exitCode = proc.ExitCode;

                Console.WriteLine(output);

                return new Tuple<int, string>(exitCode, output);
            }
        }
    }
}
