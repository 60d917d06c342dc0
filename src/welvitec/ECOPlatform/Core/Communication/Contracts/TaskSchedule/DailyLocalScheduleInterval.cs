/*
 * Daily interval that differs from DailyScheduleInterval only in how AdaptToDTO converts
 * SelectedTimes.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    [DataContract]
    public class DailyLocalScheduleInterval : DailyScheduleInterval
    {
        public DailyLocalScheduleInterval()
        {
        }

        public DailyLocalScheduleInterval(TimeSpan[] selectedTimes)
            : base(selectedTimes)
        {
        }

        public DailyLocalScheduleInterval(Dictionary<string, string> parameters)
            : base(parameters)
        {
        }
        /// <summary>
        /// Uses AdaptUTC instead of the base's AdaptDTO and returns this same object, so the result
        /// still tests as this type.
        /// </summary>
        public override ScheduleInterval AdaptToDTO()
        {
            SelectedTimes = SelectedTimes.Select(w => AdaptUTC(w)).ToArray();
            return this;
        }
    }
}
