/*
 * Interval defined by one repeat length given as count;unit text, where the unit is n for minutes,
 * h for hours, d for days or ww for weeks. For example, 30;n means 30 minutes and 2;ww means 336
 * hours. The text goes into Parameters under Interval and is converted to a TimeSpan.
 * GetNextRunTime returns a run tied to the current run when it equals now, and otherwise steps
 * forward from the current run in whole intervals. ToString gives an empty string, so the text
 * lives only in Parameters.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    [DataContract]
    public class WelvitecAgentScheduleInterval : ScheduleInterval
    {
        public const string TypeName = "WelvitecAgentSchedule";
        public const string IntervalName = "Interval";

        public const string WelvitecAgentMinutesName = "n";
        public const string WelvitecAgentHoursName = "h";
        public const string WelvitecAgentDailyName = "d";
        public const string WelvitecAgentWeeklyName = "ww";

        [DataMember]
        public TimeSpan Interval
        {
            get;
            set;
        }
        /// <summary>
        /// Set only by the first branch of GetNextRunTime, to the value it returns.
        /// </summary>
        private DateTime _correctRunningDateTime;

        public WelvitecAgentScheduleInterval()
            : base(new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// Reads the text back from Parameters; null or empty text leaves Interval at zero.
        /// </summary>
        public WelvitecAgentScheduleInterval(string welvitecAgentInterval)
            : base(new Dictionary<string, string>() 
            { 
                { IntervalName, welvitecAgentInterval } 
            })
        {
            Interval = TimeSpan.Zero;
            string strInterval = Parameters[IntervalName];

            if (!string.IsNullOrEmpty(strInterval))
            {
                Interval = WelvitecAgentStringToIntreval(strInterval);
            }
        }

        public static TimeSpan WelvitecAgentStringToIntreval(string intervalText)
        {
            TimeSpan welvitecAgentInterval = TimeSpan.Zero;

            // Text without ';' gives zero. Only the first two pieces count, so 30;n;x still means
            // 30 minutes.
            if (intervalText.Contains(';'))
            {
                string[] sa = intervalText.Split(';');

                // The unit match is case-sensitive, and an unknown unit gives zero; a count that
                // fails TryParse becomes 0, so the interval is zero too.
                switch (sa[1])
                {
                    case (WelvitecAgentMinutesName):
                        int minutes = 0;
                        int.TryParse(sa[0], out minutes);
                        welvitecAgentInterval = new TimeSpan(0, minutes, 0);
                        break;

                    case (WelvitecAgentHoursName):
                        int hours = 0;
                        int.TryParse(sa[0], out hours);
                        welvitecAgentInterval = new TimeSpan(hours, 0, 0);
                        break;

                    case (WelvitecAgentDailyName):
                        int days = 0;
                        int.TryParse(sa[0], out days);
                        welvitecAgentInterval = new TimeSpan(days * 24, 0, 0);
                        break;

                    case (WelvitecAgentWeeklyName):
                        int week = 0;
                        int.TryParse(sa[0], out week);
                        welvitecAgentInterval = new TimeSpan(24 * 7 * week, 0, 0);
                        break;
                }
            }

            return welvitecAgentInterval;
        }

        public override DateTime GetNextRunTime(DateTime now, DateTime currentRunTime)
        {
            // The match must be exact to the tick.
            if (currentRunTime == now)
            {
                // Tagging the ticks Utc makes ToUniversalTime return them unchanged.
                long shiftedNowTicks = this.GetSheduleRunTime(currentRunTime, currentRunTime.TimeOfDay).Ticks;

                _correctRunningDateTime = new DateTime(shiftedNowTicks, DateTimeKind.Utc).ToUniversalTime();
                return _correctRunningDateTime;
            }
            else
            {
                long IntervalTicks = this.Interval.Ticks;
                // Ticks elapsed since the current run; when now is earlier this is negative, and
                // the current run itself is returned.
                long shiftedNowTicks = now.Ticks - currentRunTime.Ticks;
                // A zero Interval (text without a valid count;unit) has no run after the current one,
                // like a run-once schedule that is done.
                if (IntervalTicks == 0 && shiftedNowTicks >= 0) return DateTime.MaxValue;
                // Example: 30 minutes past with a 20-minute interval gives 2 cycles, i.e. 40 minutes
                // after.
                long cycleCount = shiftedNowTicks < 0 ? 0 : shiftedNowTicks / IntervalTicks + 1;
                // Example: exactly 40 minutes past with a 20-minute interval gives 40/20+1 = 3
                // cycles, so a run due on a boundary moves to the next one, 60 minutes after.
                DateTime nextRun = new DateTime(currentRunTime.Ticks + IntervalTicks * cycleCount, DateTimeKind.Utc).ToUniversalTime();

                return nextRun;
            }
        }
        public override string ToString()
        {
            // Parsing needs the raw count;unit text, which this does not produce.
            return string.Empty;
        }

        public override ScheduleInterval ToLocalTime()
        {
            // No time-zone conversion happens: the copy is rebuilt from the stored text, and null
            // Parameters give a zero interval.
            if (Parameters != null)
                return new WelvitecAgentScheduleInterval(Parameters[IntervalName]);
            else return new WelvitecAgentScheduleInterval(string.Empty);
            
        }
    }
}
