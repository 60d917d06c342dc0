/*
 * Interval that runs at one time of day on listed days of the month, and on the month's last day
 * when EndOfMonth is set. Its text looks like Monthly/Days=1,15/EndOfMonth=False/Time=06:00:00,
 * with an optional Offset key that only the dictionary constructor reads. GetNextRunTime collects
 * candidate dates in the current month plus one in the next month and passes them, with now, to
 * GetSheduleNearestTime. ToLocalTime returns a converted copy; AdaptToDTO adjusts Time in place.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    [DataContract]
    public class MonthlyScheduleInterval : ScheduleInterval
    {
        public const string TypeName = "Monthly";
        public const string SelectedDaysName = "Days";
        public const string IsEndOfMonthName = "EndOfMonth";
        public const string TimeName = "Time";
        public const string OffsetName = "Offset";

        [DataMember]
        public int[] SelectedDays
        {
            get;
            set;
        }

        [DataMember]
        public bool IsEndOfMonth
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

        [DataMember]
        public TimeSpan? Offset
        {
            get;
            set;
        }

        public MonthlyScheduleInterval()
            : base(new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// Takes no offset, so objects built here, including ToLocalTime's result, have a null
        /// Offset.
        /// </summary>
        public MonthlyScheduleInterval(int[] selectedDays, bool isEndOfMonth, TimeSpan time)
            : this(new Dictionary<string, string>() 
            { 
                { SelectedDaysName, string.Join(",", selectedDays) }, 
                { IsEndOfMonthName, isEndOfMonth.ToString() }, 
                { TimeName, time.ToString() }, 
            })
        {
        }

        public MonthlyScheduleInterval(Dictionary<string, string> parameters)
            : base(parameters)
        {
            SelectedDays = Parameters[SelectedDaysName].Split(',')
                .Select(s => int.Parse(s)).ToArray();
            IsEndOfMonth = bool.Parse(Parameters[IsEndOfMonthName]);
            Time = TimeSpan.Parse(Parameters[TimeName]);
            // Offset is the only optional key; a missing Days, EndOfMonth or Time key fails the
            // lookup.
            Offset = Parameters.ContainsKey(OffsetName) ? (TimeSpan?)TimeSpan.Parse(Parameters[OffsetName]) : null;
        }

        /// <summary>
        /// With an Offset, the run time on now's date and now itself go through ToUserTime, the
        /// search runs on those shifted values, and the result goes back through ToUtc. Without
        /// one, the search uses now and Time directly.
        /// </summary>
        public override DateTime GetNextRunTime(DateTime now, DateTime currentRunTime)
        {
            if (Offset.HasValue)
            {
                var runTimeWithOffset = ToUserTime(GetSheduleRunTime(now, Time), Offset.Value);                
                var nowWithOffset = ToUserTime(now, Offset.Value);
                var nextRunTime = GetNextRunTime(nowWithOffset, runTimeWithOffset.TimeOfDay, this);
                return ToUtc(nextRunTime, Offset.Value);
            }
            else
            {
                return GetNextRunTime(now, Time, this);
            }
        }

        /// <summary>
        /// Only Time goes through AdaptDTO; SelectedDays and Offset are kept as they are.
        /// </summary>
        public override ScheduleInterval AdaptToDTO()
        {
            Time = AdaptDTO(Time);
            return this;
        }

        private static DateTime GetNextRunTime(DateTime now, TimeSpan Time, MonthlyScheduleInterval interval)
        {
            var selectedDays = interval.SelectedDays
                .OrderBy(o => o).ToArray();

            // Moving now by (day - now.Day) rolls past the month end for days the month lacks. On
            // Feb 10 of a non-leap year, day 31 lands on Mar 3.
            var nextRunsWithinCurrentMonth = selectedDays
                .Select(s => interval.GetSheduleRunTime(
                    now.AddDays(s - now.Day), 
                    Time, 
                    DateTimeKind.Unspecified)).ToList();

            // Example: on Feb 10 with days 5 and 31, the Mar 3 candidate is dropped, and with
            // IsEndOfMonth Feb 28 is added. The last day is added only when at least one selected
            // day overflowed.
            var nextRunsWithinOtherMonth = nextRunsWithinCurrentMonth.Where(w => w.Month != now.Month).ToList();
            if (nextRunsWithinOtherMonth.Count > 0)
            {
                nextRunsWithinCurrentMonth = nextRunsWithinCurrentMonth.Where(w => w.Month == now.Month).ToList();
                if (interval.IsEndOfMonth)
                {
                    nextRunsWithinCurrentMonth.Add(
                        interval.GetSheduleRunTime(
                        new DateTime(now.Year, now.Month, 1)
                        .AddMonths(1)
                        .AddDays(-1), Time, DateTimeKind.Unspecified));
                }
            }

            // SelectedDays must not be empty, since First throws on an empty array.
            var firstDayInNextMonth = selectedDays.First();

            var firstDayOfNextMonth = new DateTime(now.Year, now.Month, 1).AddMonths(1);
            // Example: with day 31 in March, April has 30 days, so the candidate is April 30 with
            // IsEndOfMonth, or May 31 without it.
            if (firstDayInNextMonth <= DateTime.DaysInMonth(firstDayOfNextMonth.Year, firstDayOfNextMonth.Month))
            {
                firstDayOfNextMonth = new DateTime(firstDayOfNextMonth.Year, firstDayOfNextMonth.Month, firstDayInNextMonth);
            }
            else 
            {
                if (interval.IsEndOfMonth)
                {
                    firstDayOfNextMonth = new DateTime(firstDayOfNextMonth.Year, firstDayOfNextMonth.Month, DateTime.DaysInMonth(firstDayOfNextMonth.Year, firstDayOfNextMonth.Month));
                }
                else
                {                    
                    firstDayOfNextMonth = firstDayOfNextMonth.AddMonths(1);
                    firstDayOfNextMonth = new DateTime(firstDayOfNextMonth.Year, firstDayOfNextMonth.Month, firstDayInNextMonth);
                }
            }

            nextRunsWithinCurrentMonth.Add(interval.GetSheduleRunTime(firstDayOfNextMonth, Time, DateTimeKind.Unspecified));

            return interval.GetSheduleNearestTime(now, nextRunsWithinCurrentMonth);
        }

        /// <summary>
        /// Offset is not written, so a text round trip loses it.
        /// </summary>
        public override string ToString()
        {
            return TypeName + "/" + SelectedDaysName + "=" + string.Join(",", SelectedDays)
                + "/"+ IsEndOfMonthName + "=" + IsEndOfMonth.ToString()
                + "/" + TimeName + "=" + Time;
        }

        /// <summary>
        /// Takes Time on today's date as UTC and converts it to local time of day. It then compares
        /// the local and universal dates of that local time to shift the days. At UTC+2, 23:00
        /// becomes 01:00, the offset is -1 and day 15 becomes 16; no wrap is applied, so 31 becomes
        /// 32.
        /// </summary>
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

            // Difference in calendar days between the local and universal dates: -1, 0 or 1.
            int dayOffset = CalcDayOffset(timeWithCurrentDateLocal, utcWithTimeEqualsLocal);

            return new MonthlyScheduleInterval(SelectedDays.Select(w => GetDay(w, dayOffset, false)).ToArray()
                 , IsEndOfMonth, localTime);
        }

        /// <summary>
        /// Whole calendar days from the local date to the UTC date.
        /// </summary>
        public static int CalcDayOffset(DateTime localTime, DateTime utcTime)
        {
            return (utcTime.Date - localTime.Date).Days;
        }
        /// <summary>
        /// Adds the offset toward UTC and subtracts it the other way.
        /// </summary>
        public static int GetDay(int day, int offset, bool toUtc)
        {
            return toUtc ? day + offset : day - offset;
        }
    }
}
