/*
 * Schedules a single run at a fixed offset after the first time a run time is requested, and never
 * again after that. The typed constructor encodes its settings into the base class's string
 * dictionary, which the dictionary constructor parses back into the properties; the done flag is
 * not a data member.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule
{
    public enum RunOnceScheduleType
    {
        OnStart
    }

    [DataContract]
    public class RunOnceScheduleInterval : ScheduleInterval
    {
        public const string TypeName = "RunOnce";
        public const string RunOnceScheduleTypeName = "Event";
        public const string OffsetName = "Offset";

        [DataMember]
        public RunOnceScheduleType RunOnceScheduleType { get; set; }
        [DataMember]
        public TimeSpan Offset { get; set; }

        private bool _isDone = false;
        
        /// <summary>
        /// Parses nothing, so the type stays at its default OnStart and Offset stays at zero.
        /// </summary>
        public RunOnceScheduleInterval() 
            : base(new Dictionary<string, string>())
        {
        }

        public RunOnceScheduleInterval(RunOnceScheduleType runOnceScheduleType, TimeSpan offset)
            :this(new Dictionary<string, string>{
                { RunOnceScheduleTypeName, runOnceScheduleType.ToString() },
                { OffsetName, offset.ToString() }})
        {
        }

        /// <summary>
        /// Throws if either key is missing or its text does not parse; assigning false to IsDone
        /// leaves it unchanged, because the setter ignores false.
        /// </summary>
        public RunOnceScheduleInterval(Dictionary<string, string> parameters)
            : base(parameters)
        {
            RunOnceScheduleType = (RunOnceScheduleType) Enum.Parse(typeof(RunOnceScheduleType), Parameters[RunOnceScheduleTypeName]);
            Offset = TimeSpan.Parse(Parameters[OffsetName]);
            IsDone = false;
        }

        /// <summary>
        /// currentRunTime is not used: with a five-minute offset, the first call at 10:00 returns
        /// 10:05 and every later call returns DateTime.MaxValue.
        /// </summary>
        public override DateTime GetNextRunTime(DateTime now, DateTime currentRunTime)
        {
            switch (RunOnceScheduleType)
            {
                case RunOnceScheduleType.OnStart:
                    if (!IsDone)
                    {
                        IsDone = true;
                        return now + Offset;
                    }

                    return DateTime.MaxValue;
                default:
                    // Reached only for a value outside the declared enum members.
                    throw new Exception("[" + RunOnceScheduleType.ToString() + "] value is unknown Run Once Schedule Type");
            }
        }

        /// <summary>
        /// Gives text such as RunOnce/Event=OnStart/Offset=00:05:00.
        /// </summary>
        public override string ToString()
        {
            return TypeName + "/" +
                   RunOnceScheduleTypeName + "=" +
                   RunOnceScheduleType + "/" +
                   OffsetName + "=" +
                   Offset;
        }

        /// <summary>
        /// Once set to true, it cannot be cleared.
        /// </summary>
        public bool IsDone
        {
            get { return _isDone; }
            set { if (value) _isDone = true; }
        }
    }
}
