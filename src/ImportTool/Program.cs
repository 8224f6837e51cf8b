/*
 * Imports the files named on the command line into the installation, after checking that
 * ExportTask reports version 200. Each file gets its own Database from the task's port, name, user
 * and password. The file is restored into a newly created database, migrated, committed and closed
 * in finally. A failure prints its message and the loop moves on to the next file.
 */
using System;
using System.IO;
using ExportTool;

namespace ImportTool
{
    class Program
    {
        /// <summary>
        /// ImportTool.exe file...: imports files that ExportTool exported from SSM 1.60 into SSM 2.00.
        /// </summary>
        static int Main(string[] args)
        {
            ExportTask task = new ExportTask();
            if (task.SsmVersion != 200)
            {
                Console.WriteLine("SSM version is not 2.00.x. Check your version of SSM.");
                return 1;
            }

            int failed = 0;
            foreach (string file in args)
            {
                Database db = new Database(task.DbPort, task.DbName, task.DbUser, task.DbPassword);
                try
                {
                    db.create();
                    db.restoreBackupFile(file);
                    // Case is ignored, so "X.DOMAIN" takes the domain path; any other extension
                    // takes the other one.
                    if (Path.GetExtension(file).Equals(".domain", StringComparison.OrdinalIgnoreCase))
                    {
                        db.isRestoreDomainAvailable();
                        db.migrateDomain();
                    }
                    else
                    {
                        db.isRestoreAvailable();
                        db.migrate();
                    }
                    db.commit();
                    Console.WriteLine("{0} is imported.", file);
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0} is not imported : {1}", file, e.Message);
                    failed++;
                }
                finally
                {
                    db.close();
                }
            }
            // With no arguments the loop never runs and the exit code is 0.
            return failed == 0 ? 0 : 1;
        }
    }
}
