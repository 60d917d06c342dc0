/*
 * Interval that runs at one time of day on chosen weekdays. Its text looks like
 * Weekly/Days=Monday,Friday/Time=09:00:00, with an optional Offset key. GetNextRunTime builds one
 * candidate per day in now's week, plus one a week later, and passes them to
 * GetSheduleNearestTime. WeeklyLocalScheduleInterval holds local days and time, and its AdaptToDTO
 * returns a new plain weekly interval with shifted days and time.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    [DataContract]
    [KnownType(typeof(WeeklyLocalScheduleInterval))]
    public class WeeklyScheduleInterval : ScheduleInterval
    {
        public const string TypeName = "Weekly";
        public const string SelectedDaysName = "Days";
        public const string TimeName = "Time";
        public const string OffsetName = "Offset";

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

        [DataMember]
        public TimeSpan? Offset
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
            // Enum.Parse accepts day names such as Monday, or their numbers, and throws on an
            // unknown name.
            SelectedDays = Parameters[SelectedDaysName].Split(',').Select(s => (DayOfWeek) Enum.Parse(typeof (DayOfWeek), s)).ToArray();
            Time = TimeSpan.Parse(Parameters[TimeName]);
            Offset = Parameters.ContainsKey(OffsetName) ? TimeSpan.Parse(Parameters[OffsetName]) : (TimeSpan?)null;
        }

        /// <summary>
        /// Same offset handling as the monthly interval: shift by ToUserTime, search, then shift
        /// back through ToUtc.
        /// </summary>
        public override DateTime GetNextRunTime(DateTime now, DateTime currentRunTime)
        {
            if (Offset != null)
            {
                var runTimeWithOffset = ToUserTime(GetSheduleRunTime(now, Time), Offset.Value);
                var nowWithOffset = ToUserTime(now, Offset.Value);
                var nextRunTimeByInterval = GetNextRunTime(nowWithOffset, runTimeWithOffset.TimeOfDay, this);
                return ToUtc(nextRunTimeByInterval, Offset.Value);
            }
            
            return GetNextRunTime(now, Time, this);
        }
        
        public override ScheduleInterval AdaptToDTO()
        {
            Time = AdaptDTO(Time);
            return this;
        }

        private static DateTime GetNextRunTime(DateTime now, TimeSpan Time, WeeklyScheduleInterval interval)
        {
            var days = interval.SelectedDays.OrderBy(o => o).ToArray();
            // Days are placed in now's Sunday-based week. With now on Thursday (4), Monday (1)
            // lands 3 days back and Friday (5) lands 1 day ahead.
            var dates = days.Select(s => interval.GetSheduleRunTime(now.AddDays((int) s - (int) now.DayOfWeek), Time, DateTimeKind.Unspecified)).ToList();
            // Adds the earliest selected weekday one week on, so at least one candidate lies in
            // the next week; in the example Monday lands 4 days ahead.
            dates.Add(interval.GetSheduleRunTime(now.AddDays((int)days.First() - (int)now.DayOfWeek + 7), Time, DateTimeKind.Unspecified));
            return interval.GetSheduleNearestTime(now, dates);
        }

        public override string ToString()
        {
            // Offset is not written, and a WeeklyLocal object also prints Weekly, because TypeName
            // is this class's constant.
            return TypeName + "/" + SelectedDaysName + "=" + string.Join(",", SelectedDays)
             + "/" + TimeName + "=" + Time;
        }

        /// <summary>
        /// Treats Time on today's date as UTC, converts it to local time of day, then derives the
        /// weekday shift from the local and UTC weekdays. At UTC+2, 23:00 becomes 01:00; local
        /// Tuesday against UTC Monday gives -1, so Monday becomes Tuesday.
        /// </summary>
        public override ScheduleInterval ToLocalTime()
        {
            var nowDate = DateTime.Now;
            var date = new DateTime(nowDate.Year, nowDate.Month, nowDate.Day);
            var tempTime = date.Add(Time).ToLocalTime().TimeOfDay;
            var localTime = DateTime.Now.Date.Add(tempTime);
            var utcTime = localTime.ToUniversalTime();
            
            var dayOffset = CalcDayOffset(localTime, utcTime);

            return new WeeklyScheduleInterval(SelectedDays.Select(w => GetDayOfWeek(w, dayOffset, false)).ToArray(),
                tempTime);
        }

        public static int CalcDayOffset(DateTime localTime, DateTime utcTime)
        {
            // Plain weekday difference, so local Sunday against UTC Saturday gives 6.
            // GetDayOfWeek's modulo makes that act like -1.
            return (int) utcTime.DayOfWeek - (int) localTime.DayOfWeek;
        }

        public static DayOfWeek GetDayOfWeek(DayOfWeek day, int offset, bool toUtc)
        {
            var value = toUtc ? (int)day + offset : (int)day - offset;
            // Wraps into 0..6: -1 becomes 6 (Saturday), and 7 becomes 0 (Sunday).
            value = ((value % 7) + 7) % 7;
            return (DayOfWeek) value;
        }
    }

    [DataContract]
    public class WeeklyLocalScheduleInterval : WeeklyScheduleInterval
    {

        public WeeklyLocalScheduleInterval()
        {
        }

        public WeeklyLocalScheduleInterval(DayOfWeek[] selectedDays, TimeSpan time) : base(selectedDays, time)
        {
        }
        

        public WeeklyLocalScheduleInterval(Dictionary<string, string> parameters) : base(parameters)
        {
        }

        /// <summary>
        /// Returns a new WeeklyScheduleInterval, not this type, and drops Offset. Days shift by the
        /// UTC-minus-local weekday difference, computed on today's date; if the UTC value falls on
        /// the previous weekday the offset is -1, so Monday becomes Sunday.
        /// </summary>
        public override ScheduleInterval AdaptToDTO()
        {
            var time = Time; //localtime
            var localTime = DateTime.Now.Date.Add(time); //localtime
            var utcTime = ToUniversalTimeWithoutDTO(localTime); //utctime, by the standard offset as AdaptUTC
            var dayOffset = CalcDayOffset(localTime, utcTime);

            return new WeeklyScheduleInterval(SelectedDays.Select(w => GetDayOfWeek(w, dayOffset, true)).ToArray(),
                AdaptUTC(time));
        }

    }
}
