/*
 * Drives the whole tool end to end. Each test rebuilds the Data and Services folders in the test
 * output folder, calls the tool's entry point with console output captured, and then checks the
 * schedule rows, the backup folder, the printed messages and the service file. The service is the
 * file Services/welvitecECOPlatform, and its text is read as its status, so writing "Running" or
 * "StopPending" sets the state the run will find. Prepare runs first in every test so that each
 * run starts from the same files.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using Xunit;

namespace ECOPatchEcodb.Tests
{
    /// <summary>
    /// Runs the tool through its own entry point on Data/ and Services/ beside the tests; the
    /// time zone is fixed at +05:30 by the test command.
    /// </summary>
    public class PatchRunTests
    {
        /// <summary>
        /// This is the same base folder that the service controller searches for Services, so the
        /// service file written here is the one the tool sees.
        /// </summary>
        static readonly string Folder = AppContext.BaseDirectory;
        static readonly string DbPath = Path.Combine(Folder, "Data", "ecodb.sqlite");
        static readonly string BackupPath = Path.Combine(Folder, "Data", "Backup");
        static readonly string ServicePath = Path.Combine(Folder, "Services", "welvitecECOPlatform");

        static void Prepare(bool withDatabase, bool withService)
        {
            // Deleting both folders removes the previous test's database, backups and service
            // file. Creating BackupPath also recreates Data. Services is created even when no
            // service file is written, so the service list is empty rather than missing.
            foreach (var folder in new[] { "Data", "Services" })
                if (Directory.Exists(Path.Combine(Folder, folder))) Directory.Delete(Path.Combine(Folder, folder), true);
            Directory.CreateDirectory(BackupPath);
            Directory.CreateDirectory(Path.GetDirectoryName(ServicePath));
            if (withService) File.WriteAllText(ServicePath, "Running");
            if (!withDatabase) return;
            // The database exists only when it is created here, by running the whole ecodb.sql
            // script as one command; MissingDatabaseWritesNothing relies on its absence.
            using (var conn = new SQLiteConnection("data source=" + DbPath))
            {
                conn.Open();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = File.ReadAllText(Path.Combine(Folder, "ecodb.sql"));
                    command.ExecuteNonQuery();
                }
            }
        }

        static string RunTool()
        {
            // Output goes into a buffer, and the console is put back in finally, so a run that
            // throws still restores it.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Invoke wraps any exception from the tool in TargetInvocationException, which is
                // the exception the failure test expects.
                Assembly.Load("ECOPatchEcodb").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        static List<string> Rows()
        {
            var rows = new List<string>();
            using (var conn = new SQLiteConnection("data source=" + DbPath))
            {
                conn.Open();
                using (var command = conn.CreateCommand())
                {
                    // Rows come back in Id order so they can be compared position by position with
                    // PatchedRows.
                    command.CommandText = "SELECT ScheduleTime FROM tTaskSchedules ORDER BY Id";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) rows.Add(reader.GetString(0));
                }
            }
            return rows;
        }

        /// <summary>
        /// These are the ScheduleTime values expected after a successful patch, in Id order.
        /// </summary>
        static readonly string[] PatchedRows =
        {
            "Daily/Times=02:30:00,14:30:00",
            "Weekly/Days=Monday,Friday/Time=03:30:00",
            "Daily/Times=06:00:00",
            "Weekly/Days=Sunday/Time=12:00:00",
            "Monthly/Days=1,15/EndOfMonth=True/Time=03:00:00",
        };

        [Fact]
        public void PatchRunBacksUpStopsPatchesAndRestartsTheService()
        {
            Prepare(true, true);

            var output = RunTool();

            Assert.Equal(PatchedRows, Rows());
            // Exactly one backup file with this name pattern is expected in Data/Backup.
            Assert.Single(Directory.GetFiles(BackupPath, "ecodb_beforeFixSchedulerIntervals_*.sqlite"));
            Assert.Contains("Windows service 'welvitecECOPlatform' stoped.", output);
            Assert.Contains("patched scheduler intervals [2]", output);
            Assert.Equal("Running", File.ReadAllText(ServicePath));
        }

        [Fact]
        public void ServiceIsRestartedAfterAFailureAndRowsAreKeptWhileItDoesNotStop()
        {
            // An extra row with the Hourly type makes the run throw, and after the failure the
            // service file must still read Running.
            Prepare(true, true);
            using (var conn = new SQLiteConnection("data source=" + DbPath))
            {
                conn.Open();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = "INSERT INTO tTaskSchedules (ScheduleTime) VALUES (@scheduleTime)";
                    command.Parameters.AddWithValue("@scheduleTime", "Hourly/Times=01:00:00");
                    command.ExecuteNonQuery();
                }
            }
            Assert.Throws<TargetInvocationException>(() => RunTool());
            Assert.Equal("Running", File.ReadAllText(ServicePath));

            Prepare(true, true);
            // A service left in StopPending must be reported as not stopped. The rows read before
            // the run must come back unchanged.
            File.WriteAllText(ServicePath, "StopPending");
            var rows = Rows();
            var output = RunTool();
            Assert.Contains("was not stopped", output);
            Assert.Equal(rows, Rows());
        }

        [Fact]
        public void MissingServiceIsReportedAndTheRowsStillPatched()
        {
            // No service file is written, so the Services folder is empty, yet the rows are still
            // expected to be patched.
            Prepare(true, false);

            var output = RunTool();

            Assert.Contains("Windows service cannot be found 'welvitecECOPlatform'", output);
            Assert.Equal(PatchedRows, Rows());
        }

        [Fact]
        public void MissingDatabaseWritesNothing()
        {
            Prepare(false, true);

            var output = RunTool();

            // With no database, the run must make no backup, must leave no file at DbPath and must
            // print nothing about the service.
            Assert.Contains("doesn't exist", output);
            Assert.Empty(Directory.GetFiles(BackupPath));
            Assert.False(File.Exists(DbPath));
            Assert.DoesNotContain("Windows service", output);
        }
    }
}
