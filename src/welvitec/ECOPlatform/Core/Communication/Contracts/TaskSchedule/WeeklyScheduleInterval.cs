using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    /// <summary>
    /// Runs on the chosen weekdays at one time of day.
    /// </summary>
    [DataContract]
    public class WeeklyScheduleInterval : ScheduleInterval
    {
        public const string TypeName = "Weekly";
        public const string SelectedDaysName = "Days";
        public const string TimeName = "Time";

        [DataMember]
        public DayOfWeek[] SelectedDays
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan Time
        {
            get;
            set;
        }

        public WeeklyScheduleInterval()
            : base(new Dictionary<string, string>())
        {
        }

        public WeeklyScheduleInterval(DayOfWeek[] selectedDays, TimeSpan time)
            : this(new Dictionary<string, string>()
            {
                { SelectedDaysName, string.Join(",", selectedDays) },
                { TimeName, time.ToString() },
            })
        {
        }

        public WeeklyScheduleInterval(Dictionary<string, string> parameters)
            : base(parameters)
        {
            SelectedDays = Parameters[SelectedDaysName].Split(',').Select(s => ScheduleInterval.ParseDayOfWeek(s)).ToArray();
            Time = TimeSpan.Parse(Parameters[TimeName]);
        }

        public override DateTime GetNextRunTime(DateTime now, DateTime currentRunTime)
        {
            // Candidates from this week and next so a run always exists even after the last
            // selected day.
            var currentWeekNextRuns = SelectedDays.Select(s => GetNextWeekRunTime(now, Time, s)).ToList();
            var nextWeekNextRuns = SelectedDays.Select(s => GetNextWeekRunTime(now.AddDays(7), Time, s)).ToList();
            currentWeekNextRuns.AddRange(nextWeekNextRuns);
            return GetSheduleNearestTime(now, currentWeekNextRuns);
        }

        public override ScheduleInterval ToLocalTime()
        {
            var now = DateTime.Now;

            DateTime nowWithoutTime = new DateTime(now.Year, now.Month, now.Day);

            var timeWithCurrentDate = nowWithoutTime.Add(Time);
            timeWithCurrentDate = timeWithCurrentDate.ToLocalTime();

            var localTime = timeWithCurrentDate.TimeOfDay;

            var nowLocal = DateTime.Now.Date;
            var timeWithCurrentDateLocal = nowLocal.Add(localTime);
            var utcWithTimeEqualsLocal = timeWithCurrentDateLocal.ToUniversalTime();

            var localDay = timeWithCurrentDateLocal.DayOfWeek;
            var utcDay = utcWithTimeEqualsLocal.DayOfWeek;
            // Weekday difference wraps across the week; -6 and 6 are folded back to +1 and -1
            // below.
            int dayOffset = (int)utcDay - (int)localDay;

            if (dayOffset < -1)
            {
                dayOffset = 1;
            }

            if (dayOffset > 1)
            {
                dayOffset = -1;
            }
            // Example: Saturday plus one gives 7 % 7, i.e. Sunday; minus one from Sunday gives -1,
            // which is no named DayOfWeek.
            return new WeeklyScheduleInterval(SelectedDays.Select(w => (DayOfWeek)(((int)w + dayOffset) % 7)).ToArray()
                    , localTime);
        }

        public override ScheduleInterval AdaptToDTO()
        {
            Time = AdaptDTO(Time);
            return this;
        }

        /// <summary>
        /// Example: Monday and Friday at 09:00 give "Weekly/Days=Monday,Friday/Time=09:00:00".
        /// </summary>
        public override string ToString()
        {
            return TypeName + "/" + SelectedDaysName + "=" + string.Join(",", SelectedDays)
             + "/" + TimeName + "=" + Time;
        }

    }
}
