/*
 * Interval kind with no runs: GetNextRunTime returns DateTime.MaxValue whatever it is given, and
 * ToString prints the bare name with no parameters.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    [DataContract]
    public class NoneScheduleInterval : ScheduleInterval
    {
        public const string TypeName = "None";

        /// <summary>
        /// Passes null to the base, where the other kinds pass an empty dictionary.
        /// </summary>
        public NoneScheduleInterval()
            : base(null)
        {
        }

        public NoneScheduleInterval(Dictionary<string, string> parameters)
            : base(parameters)
        {
        }

        public override DateTime GetNextRunTime(DateTime now, DateTime currentRunTime)
        {
            return DateTime.MaxValue;
        }

        public override string ToString()
        {
            return TypeName;
        }
    }
}
