/*
 * Patches the scheduler rows of the SQLite database under Data next to the executable. It copies
 * the database to a timestamped file under Data\Backup, stops the Windows service named by the
 * constant, reads every row of tTaskSchedules, and rebuilds each ScheduleTime text into an
 * interval object by reflection over the types derived from ScheduleInterval. Rows naming a local
 * daily interval, or a weekly one whose text starts with "WeeklyLocal", are written back as the
 * text of the adapted object, and all other rows stay as read. A finally block requests the
 * service start after the patch even when reading throws, and connection pools are cleared on
 * every exit.
 */
using welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace ECOPatchEcodb
{
    class Program
    {
        /// <summary>
        /// Holds one tTaskSchedules row: the Id used as the UPDATE key and the stored schedule
        /// text.
        /// </summary>
        class SchedulerDescriptor
        {
            public long Id
            {
                get;
                set;
            }

            public string ScheduleTime
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Both paths are relative; Main joins them to the executable's base directory, not the
        /// working directory.
        /// </summary>
        static string DBPath = Path.Combine("Data", "ecodb.sqlite");
        static string Backup = Path.Combine("Data", "Backup");
        /// <summary>
        /// The same name is used for the stop before patching and the start afterwards.
        /// </summary>
        const string welvitecECOPlatformServiceName = "welvitecECOPlatform";

        static void Main(string[] args)
        {
            try
            {
                // Ticks make the backup name unique per run, since File.Copy without overwrite
                // throws on an existing file. The Backup folder must already exist, because
                // File.Copy does not create it.
                var backupPath = string.Format("ecodb_beforeFixSchedulerIntervals_{0}.sqlite", DateTime.Now.Ticks);
                var originalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DBPath);
                var backupToPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Backup, backupPath);
                // A missing database only prints a message: no backup is made and the service is
                // not touched.
                if (File.Exists(originalPath))
                {
                    Console.WriteLine(string.Format("Backup current ecod db to [{0}]", backupToPath));
                    // The copy is taken before the service is asked to stop.
                    File.Copy(originalPath, backupToPath);

                    Console.WriteLine(string.Format("Starting: path ecodb [{0}]", originalPath));

                    try
                    {
                        // Passing true asks for a stop; the same helper with false starts the service
                        // again. False also comes for a missing or already stopped service, so only a
                        // service left in another state keeps the rows from being rewritten.
                        if (!StartStopService(welvitecECOPlatformServiceName, true)
                            && ServiceController.GetServices(Environment.MachineName).Any(w => w.ServiceName == welvitecECOPlatformServiceName && w.Status != ServiceControllerStatus.Stopped))
                        {
                            Console.WriteLine(string.Format("Windows service '{0}' was not stopped, ecodb [{1}] left unpatched", welvitecECOPlatformServiceName, originalPath));
                            // This return still goes through the finally below, which asks for a
                            // start; a service that is not Stopped is left as it is there.
                            return;
                        }
                        // Journal Mode=Off keeps no rollback journal, and each UPDATE runs on its
                        // own connection outside any transaction, so rows saved before a failure
                        // stay changed; the backup copy is the only way back.
                        var connStr = string.Format("data source={0};Journal Mode=Off; Pooling=True; Max Pool Size=100; Temp Store=Memory;", originalPath);
                        // All rows are read into memory, and the reading connection is closed
                        // before any UPDATE runs.
                        var descriptors = ReadSchedulerDescriptors(connStr);
                        int patchedCount = 0;
                        foreach (var descriptor in descriptors)
                        {
                            // A parse exception is not caught inside FixProblem, so it leaves this
                            // loop, skips the remaining rows and the final message, and passes
                            // through both finally blocks out of Main.
                            patchedCount += FixProblem(connStr, descriptor);
                        }
                        Console.WriteLine(string.Format("Completed: patch ecodb [{0}], patched scheduler intervals [{1}]", originalPath, patchedCount));
                    }
                    finally
                    {
                        // Also reached when reading or parsing throws, so the service is not left
                        // stopped.
                        StartStopService(welvitecECOPlatformServiceName, false);
                    }
                }
                else
                {
                    Console.WriteLine(string.Format("ecodb [{0}] doesn't exist", originalPath));
                }
            }
            finally
            {
                // Runs on every path out of Main and closes pooled SQLite connections, so they do
                // not hold the database file after the tool ends.
                SQLiteConnection.ClearAllPools();
            }
        }

        /// <summary>
        /// Reads every row of tTaskSchedules. Id must come back as a 64-bit integer and
        /// ScheduleTime as text; a NULL or any other stored type makes the cast throw, and the
        /// whole read fails. An empty table gives an empty array, and nothing is patched.
        /// </summary>
        private static SchedulerDescriptor[] ReadSchedulerDescriptors(string connectionString)
        {
            var descriptors = new List<SchedulerDescriptor>();
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                using (var command = conn.CreateCommand())
                {
                    // Schedules
                    command.CommandText = "SELECT * FROM [tTaskSchedules]";

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var id = (long)reader["Id"];
                            var scheduleTimeText = (string)reader["ScheduleTime"];

                            var descriptor = new SchedulerDescriptor() { Id = id, ScheduleTime = scheduleTimeText };
                            descriptors.Add(descriptor);
                        }
                    }
                }
            }

            return descriptors.ToArray();
        }
        /// <summary>
        /// Writes one row's ScheduleTime by Id through parameters, so the text never becomes part
        /// of the SQL. An Id that matches no row updates nothing and raises no error.
        /// </summary>
        private static void SaveNewInterval(string connectionString, long id, string scheduleTime)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                using (var command = conn.CreateCommand())
                {
                    // Schedules
                    command.CommandText = "UPDATE tTaskSchedules set ScheduleTime=@scheduleTime where Id=@id";
                    command.Parameters.AddWithValue("@scheduleTime", scheduleTime);
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Returns 1 when a row qualifies for rewriting and its save succeeds, 0 otherwise.
        /// </summary>
        private static int FixProblem(string connectionString, SchedulerDescriptor descriptor)
        {
            var patchedCount = 0;
            // Parsing runs for every row, not only the rows that get rewritten.
            var settingItem = CreateScheduleInterval(descriptor.ScheduleTime);
            // A DailyLocal row keeps its type after AdaptToDTO, which converts its times in place,
            // while a plain Daily row comes back as DailyScheduleInterval and fails this test.
            // Example: DailyLocal/Times=08:00:00 is saved as Daily/Times= followed by the
            // converted time, because ToString prints the base type name.
            if (settingItem is DailyLocalScheduleInterval)
            {
                var dailyInterval = settingItem as DailyLocalScheduleInterval;
                var newDescriptor = dailyInterval.ToString();
                try
                {
                    Console.WriteLine("Starting: change [{0}] to [{1}]", descriptor.ScheduleTime, newDescriptor);
                    SaveNewInterval(connectionString, descriptor.Id, newDescriptor);
                    patchedCount++;
                    Console.WriteLine("Completed: succeesfuly");

                }
                catch (Exception exc)
                {
                    // A failed save is printed and counts as 0, and the loop moves on to the next
                    // row.
                    Console.WriteLine("Completed: failed [{0}]", exc.Message + " " + exc.StackTrace);
                }
            }
            else if (settingItem is WeeklyScheduleInterval && descriptor.ScheduleTime.StartsWith("WeeklyLocal"))
            {
                // WeeklyLocal's AdaptToDTO returns a new plain WeeklyScheduleInterval, and a plain
                // Weekly row also parses to one, so the StartsWith test on the stored text is what
                // separates them.
                var weeklyInterval = settingItem as WeeklyScheduleInterval;
                var newDescriptor = weeklyInterval.ToString();
                try
                {
                    Console.WriteLine("Starting: change [{0}] to [{1}]", descriptor.ScheduleTime, newDescriptor);
                    SaveNewInterval(connectionString, descriptor.Id, newDescriptor);
                    patchedCount++;
                    Console.WriteLine("Completed: succeesfuly");

                }
                catch (Exception exc)
                {
                    Console.WriteLine("Completed: failed [{0}]", exc.Message + " " + exc.StackTrace);
                }
            }

            return patchedCount;

        }
        /// <summary>
        /// Splits the text on '/': the first segment plus "ScheduleInterval" names the class, and
        /// the rest become constructor parameters. Example:
        /// WeeklyLocal/Days=Monday,Friday/Time=09:00:00 gives class WeeklyLocalScheduleInterval and
        /// the dictionary {Days: "Monday,Friday", Time: "09:00:00"}. An empty kind looks for the
        /// class "ScheduleInterval", which GetDerivedTypes never returns, so it throws.
        /// </summary>
        private static ScheduleInterval CreateScheduleInterval(string parameters)
        {
            var parts = parameters.Split('/');
            if (parts.Length == 0) throw new Exception("[" + parameters + "] schedule interval parameters are invalid");

            // The assembly scan is repeated on every call, which means once per row.
            var providerClasses = GetDerivedTypes(typeof(ScheduleInterval)).Where(t => t.IsClass);
            if (providerClasses == null || providerClasses.Count() == 0) throw new Exception("Nothing schedule interval classes found");

            // Names are matched exactly and case-sensitively against Type.Name.
            var scheduleIntervalClassName = parts[0] + "ScheduleInterval";

            var scheduleIntervalClass = providerClasses.FirstOrDefault(t => t.Name == scheduleIntervalClassName);
            if (scheduleIntervalClass == null) throw new Exception("Can't instantiate schedule interval by [" + parts[0] + "] type because [" + scheduleIntervalClassName + "] class not found");

            // Each segment after the first must contain '='. Without one, kv[1] throws; text after
            // a second '=' is dropped; and a repeated key makes ToDictionary throw.
            var keyValuesList = parts.Skip(1).Select(item =>
            {
                var kv = item.Split('=');
                return new KeyValuePair<string, string>(kv[0], kv[1]);

            }).ToDictionary(key => key.Key, value => value.Value);

            // Activator needs a public constructor that takes a Dictionary<string, string> and
            // throws MissingMethodException when the type has none.
            var instance = Activator.CreateInstance(
                scheduleIntervalClass, keyValuesList);
            if (instance == null) throw new Exception("Can't instantiate schedule interval of [" + scheduleIntervalClass.FullName + "] class");

            var scheduleInterval = instance as ScheduleInterval;
            if (scheduleInterval == null) throw new Exception("Instantiated config provider [" + scheduleIntervalClass.FullName + "] class isn't derived from [" + typeof(ScheduleInterval).FullName
                 + "] class");

            // FixProblem tests and prints the object returned here, so the type AdaptToDTO returns
            // decides which branch a row takes.
            scheduleInterval = scheduleInterval.AdaptToDTO();
            return scheduleInterval;
        }
        /// <summary>
        /// Looks only in the assembly that defines baseType. The base type itself is never
        /// included, because the walk starts at each type's BaseType. Matches are compared by
        /// FullName and kept only when their namespace starts with baseType's namespace.
        /// </summary>
        public static Type[] GetDerivedTypes(Type baseType)
        {
            var derivedTypes = new List<Type>();

            Type[] allTypes = baseType.Assembly.GetTypes();
            foreach (var item in allTypes)
            {
                bool isDerived = false;
                if (baseType.IsInterface)
                {
                    // GetInterface looks up the simple name, and the FullName comparison then
                    // rejects a same-named interface from another namespace.
                    Type interfaceType = item.GetInterface(baseType.Name);
                    isDerived = interfaceType != null && interfaceType.FullName == baseType.FullName;
                }
                else
                {
                    // The iterator compares currentType before moving up, so the whole chain is
                    // checked. For DailyLocalScheduleInterval the first step compares
                    // DailyScheduleInterval (no match), and the second compares ScheduleInterval
                    // (match).
                    for (var currentType = item.BaseType; !isDerived && currentType != null; isDerived = baseType.FullName == currentType.FullName, currentType = currentType.BaseType) { }
                }

                if (isDerived && item.Namespace.StartsWith(baseType.Namespace))
                    derivedTypes.Add(item);
            }

            return derivedTypes.ToArray();
        }

        /// <summary>
        /// Returns true only after it starts a Stopped service, or stops a Running or StopPending
        /// one, and the wait completes. Any exception, including WaitForStatus timing out after
        /// five minutes, is printed and gives false.
        /// </summary>
        public static bool StartStopService(string serviceName, bool stop)
        {
            bool result = false;

            try
            {
                ServiceController[] services = ServiceController.GetServices(Environment.MachineName);
                ServiceController service = services.FirstOrDefault(w => w.ServiceName == serviceName);

                if (service == null)
                {
                    Console.WriteLine("Windows service cannot be found '" + serviceName + "'");
                    return false;
                }

                Console.WriteLine(string.Format("Windows service has status [{0}]", service.Status));

                // Paused, pending-start and other states fall through untouched and give false.
                switch (service.Status)
                {
                    case ServiceControllerStatus.Stopped:
                        {
                            if (!stop)
                            {
                                Console.WriteLine("Windows service '" + serviceName + "' starting.");
                                service.Start();
                                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(5));
                                Console.WriteLine("Windows service '" + serviceName + "' running.");
                                result = true;
                            }
                        }
                        break;
                    case ServiceControllerStatus.StopPending:
                        {
                            if (stop)
                            {
                                // A service that is already stopping is waited on again; Refresh
                                // reloads the cached Status afterwards.
                                if (service.CanStop) service.Stop();
                                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(5));
                                service.Refresh();
                                result = true;
                            }
                        }
                        break;
                    case ServiceControllerStatus.Running:
                        {
                            if (stop)
                            {
                                Console.WriteLine("Windows service '" + serviceName + "' stopping.");
                                // When CanStop is false no stop is sent, and the wait ends early
                                // only if the service stops some other way.
                                if (service.CanStop) service.Stop();
                                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(5));
                                service.Refresh();
                                Console.WriteLine("Windows service '" + serviceName + "' stoped.");
                                result = true;
                            }
                            else
                            {
                                Console.WriteLine("Windows service '" + serviceName + "' already running.");
                            }
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("'" + serviceName + "' " + exc + " " + exc.StackTrace);
            }

            return result;
        }
    }
}
