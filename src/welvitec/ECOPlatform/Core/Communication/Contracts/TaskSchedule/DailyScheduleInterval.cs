/*
 * Interval that runs at each of several times of day. Its text looks like
 * Daily/Times=08:00:00,20:00:00. The TimeSpan[] constructor builds that text, and the dictionary
 * constructor parses it back, so both routes fill SelectedTimes. GetNextRunTime places every time
 * on three consecutive days and hands the candidates, with now, to the base's
 * GetSheduleNearestTime.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    [DataContract]
    [KnownType(typeof(DailyLocalScheduleInterval))]
    public class DailyScheduleInterval : ScheduleInterval
    {
        public const string TypeName = "Daily";
        public const string SelectedTimesName = "Times";

        [DataMember]
        public TimeSpan[] SelectedTimes
        {
            get;
            set;
        }

        /// <summary>
        /// SelectedTimes stays null until it is assigned.
        /// </summary>
        public DailyScheduleInterval()
            : base(new Dictionary<string, string>())
        {
        }

        public DailyScheduleInterval(TimeSpan[] selectedTimes)
            : this(new Dictionary<string, string>() 
            { 
                { SelectedTimesName, string.Join(",", selectedTimes) } 
            })
        {
        }

        public DailyScheduleInterval(Dictionary<string, string> parameters)
            : base(parameters)
        {
            // Each comma-separated piece must parse as a TimeSpan; an empty value splits into one
            // empty piece, so TimeSpan.Parse throws.
            SelectedTimes = Parameters[SelectedTimesName].Split(',')
                .Select(s => TimeSpan.Parse(s)).ToArray();
        }

        public override DateTime GetNextRunTime(DateTime now, DateTime currentRunTime)
        {
            // Candidates for today, tomorrow and the day after, in SelectedTimes order; two
            // selected times give six candidates.
            var currentDayIntervals = SelectedTimes.Select(s => GetSheduleRunTime(now, s)).ToList();
            var nextDayIntervals = SelectedTimes.Select(s => GetSheduleRunTime(now.AddDays(1), s)).ToList();
            var dayAfterNextIntervals = SelectedTimes.Select(s => GetSheduleRunTime(now.AddDays(2), s)).ToList();

            currentDayIntervals.AddRange(nextDayIntervals);
            currentDayIntervals.AddRange(dayAfterNextIntervals);

            return GetSheduleNearestTime(now, currentDayIntervals);
        }

        public override string ToString()
        {
            // Prints the same form the dictionary constructor parses, and a subclass prints this
            // type's name too.
            return TypeName + "/" + SelectedTimesName + "=" + string.Join(",", SelectedTimes);
        }

        /// <summary>
        /// Places each time on today's date with Kind Unspecified, which DateTime.ToLocalTime
        /// treats as UTC, and keeps only the time of day. At UTC+2, 23:00 becomes 01:00 with no
        /// change of day. The result is a new plain DailyScheduleInterval.
        /// </summary>
        public override ScheduleInterval ToLocalTime()
        {
            var now = DateTime.Now;

            DateTime nowWithoutTime = new DateTime(now.Year, now.Month, now.Day);

            var selectedTimeLocal = SelectedTimes.Select(s =>
            {
                var timeWithCurrentDate = nowWithoutTime.Add(s);
                timeWithCurrentDate = timeWithCurrentDate.ToLocalTime();
                return timeWithCurrentDate.TimeOfDay;
            }).ToArray();

            var daily = new DailyScheduleInterval(selectedTimeLocal);
            return daily;
        }

        /// <summary>
        /// Converts the times in place and returns this same object.
        /// </summary>
        public override ScheduleInterval AdaptToDTO()
        {
            SelectedTimes = SelectedTimes.Select(w => AdaptDTO(w)).ToArray();
            return this;
        }
    }
}
