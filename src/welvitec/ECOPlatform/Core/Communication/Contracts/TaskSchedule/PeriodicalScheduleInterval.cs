/*
 * Interval that repeats every Interval from a daily start point shifted by Offset. It computes in
 * local time and returns UTC. Its text looks like Periodical/Offset=01:00:00/Interval=04:00:00,
 * which ToString writes back in the same order and the dictionary constructor parses.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    [DataContract]
    public class PeriodicalScheduleInterval : ScheduleInterval
    {
        public const string TypeName = "Periodical";
        public const string OffsetName = "Offset";
        public const string IntervalName = "Interval";

        [DataMember]
        public TimeSpan Offset
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan Interval
        {
            get;
            set;
        }

        public PeriodicalScheduleInterval()
            : base(new Dictionary<string, string>())
        {
        }

        public PeriodicalScheduleInterval(TimeSpan offset, TimeSpan interval)
            : this(new Dictionary<string, string>() 
            { 
                { OffsetName, offset.ToString() }, 
                { IntervalName, interval.ToString() } 
            })
        {
        }

        public PeriodicalScheduleInterval(Dictionary<string, string> parameters)
            : base(parameters)
        {
            // Both keys are required. A zero Interval makes the division below throw
            // DivideByZeroException once local time is at or past the start point.
            Offset = TimeSpan.Parse(Parameters[OffsetName]);
            Interval = TimeSpan.Parse(Parameters[IntervalName]);
        }

        public override DateTime GetNextRunTime(DateTime now, DateTime currentRunTime)
        {
            // ToLocalTime treats a now of Kind Unspecified as UTC and leaves a Local one
            // unchanged.
            var nowLocal = now.ToLocalTime();
            long IntervalTicks = Interval.Ticks;
            long shiftedNowTicks = GetSheduleRunTime(nowLocal, TimeSpan.Zero).Ticks + Offset.Ticks;
            // Example: offset 1h, interval 4h, local time 06:30 gives 1 cycle past 01:00 plus 1,
            // so the next run is 09:00 local; before 01:00 the next run is 01:00 itself.
            long cycleCount = nowLocal.Ticks - shiftedNowTicks < 0 ? 0 : (nowLocal.Ticks - shiftedNowTicks) / IntervalTicks + 1;

            // The sum is tagged Local, so ToUniversalTime shifts it by the machine's current
            // offset.
            return new DateTime(shiftedNowTicks + IntervalTicks * cycleCount, DateTimeKind.Local).ToUniversalTime();
        }

        public override string ToString()
        {
            return TypeName + "/" + OffsetName + "=" + Offset + "/" + IntervalName + "=" + Interval;
        }
    }
}
