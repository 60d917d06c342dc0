/*
 * Base for the schedule kinds: each subclass computes its next run time from settings kept in a
 * string dictionary passed to the constructor. The shared helpers build a time of day on a given
 * date, pick the earliest upcoming candidate, shift between a user offset and UTC, and correct for
 * daylight saving. The known-type list lets the data contract serializer carry any listed subclass
 * where this base type is declared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    [DataContract]
    [KnownType(typeof(MonthlyScheduleInterval))]
    [KnownType(typeof(WeeklyScheduleInterval))]
    [KnownType(typeof(WeeklyLocalScheduleInterval))]
    [KnownType(typeof(DailyScheduleInterval))]
    [KnownType(typeof(PeriodicalScheduleInterval))]
    [KnownType(typeof(RunOnceScheduleInterval))]
    [KnownType(typeof(WelvitecAgentScheduleInterval))]
    [KnownType(typeof(NoneScheduleInterval))]
    public abstract class ScheduleInterval
    {
        /// <summary>
        /// Held by reference as passed in and not serialized.
        /// </summary>
        private readonly Dictionary<string, string> _parameters;

        public abstract DateTime GetNextRunTime(DateTime now, DateTime currentRunTime);

        protected ScheduleInterval(Dictionary<string, string> parameters)
        {
            _parameters = parameters;
        }

        protected Dictionary<string, string> Parameters
        {
            get
            {
                return _parameters;
            }
        }

        /// <summary>
        /// Keeps only the calendar day of date, as midnight UTC, then adds time: a date at 17:45
        /// with time 08:30 gives 08:30 on the same day, and a time of 26:00 gives 02:00 on the next
        /// day.
        /// </summary>
        protected virtual DateTime GetSheduleRunTime(DateTime date, TimeSpan time)
        {
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, DateTimeKind.Utc).Add(time);
        }

        protected virtual DateTime GetSheduleRunTime(DateTime date, TimeSpan time, DateTimeKind dateTimeKind)
        {
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, dateTimeKind).Add(time);
        }

        /// <summary>
        /// Returns DateTime.MinValue when no candidate is at or after now, which includes an empty
        /// sequence.
        /// </summary>
        protected DateTime GetSheduleNearestTime(DateTime now, IEnumerable<DateTime> shedules)
        {
            return shedules.OrderBy(o => o).FirstOrDefault(f => f >= now);
        }

        protected DateTime ToUtc(DateTime dateTime, TimeSpan offset)
        {
            // Uses only the hours, minutes and seconds parts of offset; days are not reversed.
            return dateTime.Add(new TimeSpan(offset.Hours * -1, offset.Minutes * -1, offset.Seconds * -1));
        }
        /// <summary>
        /// Unlike ToUtc, adds the full offset, days included.
        /// </summary>
        protected DateTime ToUserTime(DateTime dateTime, TimeSpan offset)
        {
            return dateTime.Add(offset);
        }

        /// <summary>
        /// The base versions of this method and AdaptToDTO return the same instance unchanged.
        /// </summary>
        public virtual ScheduleInterval ToLocalTime()
        {
            return this;
        }

        public virtual ScheduleInterval AdaptToDTO()
        {
            return this;
        }

        /// <summary>
        /// Subtracts the zone's standard offset, ignoring daylight saving, and marks the result as
        /// UTC whatever the input kind: at UTC+1, 12:00 becomes 11:00 in every season.
        /// </summary>
        public static DateTime ToUniversalTimeWithoutDTO(DateTime dateTime)
        {
            var universalTime = dateTime.AddHours(TimeZoneInfo.Local.BaseUtcOffset.TotalHours * -1);
            return new DateTime(universalTime.Ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Removes the daylight saving shift in force when called: with base +1 and current +2,
        /// 09:00 becomes 08:00. Outside daylight saving the value is unchanged, and unlike AdaptUTC
        /// a negative result is not wrapped.
        /// </summary>
        protected static TimeSpan AdaptDTO(TimeSpan timeSpan)
        {
            var tzOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now); //DST offset
            var baseUtcOffset = TimeZoneInfo.Local.BaseUtcOffset;
            var diff = tzOffset - baseUtcOffset;
            var result = timeSpan.Subtract(diff);  //adapt DTO
            return result;
        }

        protected static TimeSpan AdaptUTC(TimeSpan timeSpan)
        {
            var baseUtcOffset = TimeZoneInfo.Local.BaseUtcOffset;
            var result = timeSpan.Subtract(baseUtcOffset);  //adapt UTC
            // A negative result wraps into the day before: 01:00 at UTC+2 gives 23:00. Whole days
            // are dropped, so an over-24h result keeps only its hour, minute and second parts.
            if (result < TimeSpan.Zero) result = result.Add(TimeSpan.FromDays(1));
            return new TimeSpan(result.Hours, result.Minutes, result.Seconds);
        }

    }
}
