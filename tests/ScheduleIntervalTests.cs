/*
 * Checks the schedule interval classes that the tool's private static
 * Program.CreateScheduleInterval builds from slash-separated text, reached here by reflection.
 * Expected times are worked out with the machine zone at +05:30, so a local 08:00 is 02:30 UTC,
 * and a UTC 20:00 is 01:30 local on the next day. GetNextRunTime takes the reference time first
 * and a second time that some types use as their starting point. A RunOnce instance keeps state
 * between calls, so its calls run in order on one object.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using welvitec.ECOPlatform.Core.Communication.Contracts.TaskSchedule;
using Xunit;

namespace ECOPatchEcodb.Tests
{
    /// <summary>
    /// The schedule classes as the tool builds them from their slash text; the time zone is fixed
    /// at +05:30 with no daylight saving by the test command.
    /// </summary>
    public class ScheduleIntervalTests
    {
        static ScheduleInterval Parse(string text)
        {
            var parser = Assembly.Load("ECOPatchEcodb").GetType("ECOPatchEcodb.Program")
                .GetMethod("CreateScheduleInterval", BindingFlags.NonPublic | BindingFlags.Static);
            // Invoke wraps any parse exception in TargetInvocationException.
            return (ScheduleInterval)parser.Invoke(null, new object[] { text });
        }

        static DateTime Utc(int month, int day, int hour, int minute = 0)
        {
            // All expected times fall in 2026, in which 13 December is a Sunday and 14 December a
            // Monday.
            return new DateTime(2026, month, day, hour, minute, 0, DateTimeKind.Utc);
        }

        [Fact]
        public void NextRunTimeOfEachType()
        {
            // From Sunday 10:00 UTC, the next Daily run is 20:00 the same day. DailyLocal 08:00 is
            // 02:30 UTC, which has already passed that day, so it runs on Monday. The Weekly
            // schedule gives Monday 09:00.
            var sunday = Utc(12, 13, 10);
            Assert.Equal(Utc(12, 13, 20), Parse("Daily/Times=08:00:00,20:00:00").GetNextRunTime(sunday, sunday));
            Assert.Equal(Utc(12, 14, 2, 30), Parse("DailyLocal/Times=08:00:00").GetNextRunTime(sunday, sunday));
            Assert.Equal(Utc(12, 14, 9), Parse("Weekly/Days=Monday,Friday/Time=09:00:00").GetNextRunTime(sunday, sunday));
            // With EndOfMonth=True, the expected run is 30 November, the last day of that month,
            // which comes before the 15 December candidate.
            Assert.Equal(Utc(11, 30, 3), Parse("Monthly/Days=15,31/EndOfMonth=True/Time=03:00:00").GetNextRunTime(Utc(11, 20, 0), sunday));
            Assert.Equal(Utc(12, 31, 22), Parse("Monthly/Days=1/EndOfMonth=False/Time=22:00:00/Offset=02:00:00").GetNextRunTime(sunday, sunday));
            // Both Periodical results lie on a grid of 19:30 UTC plus multiples of four hours, and
            // 19:30 UTC is 01:00 at +05:30. From 06:30 the next point is 07:30, and from 19:00 it
            // is 19:30.
            Assert.Equal(Utc(12, 13, 7, 30), Parse("Periodical/Offset=01:00:00/Interval=04:00:00").GetNextRunTime(Utc(12, 13, 6, 30), sunday));
            Assert.Equal(Utc(12, 13, 19, 30), Parse("Periodical/Offset=01:00:00/Interval=04:00:00").GetNextRunTime(Utc(12, 13, 19), sunday));
            // None never runs, and this shows as DateTime.MaxValue.
            Assert.Equal(DateTime.MaxValue, Parse("None").GetNextRunTime(sunday, sunday));

            // The same RunOnce instance gives 10:05 on the first call and MaxValue on the next.
            var runOnce = Parse("RunOnce/Event=OnStart/Offset=00:05:00");
            Assert.Equal(Utc(12, 13, 10, 5), runOnce.GetNextRunTime(sunday, sunday));
            Assert.Equal(DateTime.MaxValue, runOnce.GetNextRunTime(sunday, sunday));

            // With a 20-minute agent interval, the start time is returned as is. From 10:30, the
            // next point on the 20-minute grid from 10:00 is 10:40. Text without a unit gives no
            // run.
            var agent = new WelvitecAgentScheduleInterval("20;n");
            Assert.Equal(sunday, agent.GetNextRunTime(sunday, sunday));
            Assert.Equal(Utc(12, 13, 10, 40), agent.GetNextRunTime(Utc(12, 13, 10, 30), sunday));
            Assert.Equal(DateTime.MaxValue, new WelvitecAgentScheduleInterval("2").GetNextRunTime(Utc(12, 13, 10, 30), sunday));
        }

        [Theory]
        [InlineData("Daily/Times=08:00:00,20:00:00")]
        [InlineData("Weekly/Days=Monday,Friday/Time=09:00:00")]
        [InlineData("Monthly/Days=1,15/EndOfMonth=True/Time=03:00:00")]
        [InlineData("Periodical/Offset=01:00:00/Interval=04:00:00")]
        [InlineData("RunOnce/Event=OnStart/Offset=00:05:00")]
        [InlineData("None")]
        public void TextFormReadsBackToTheSameSchedule(string text)
        {
            // For these types, ToString returns exactly the text they were parsed from. The Local
            // types are left out because they come back in their UTC form.
            Assert.Equal(text, Parse(text).ToString());
        }

        [Fact]
        public void AgentIntervalTextIsCountAndUnit()
        {
            // n means minutes, h hours, d days and ww weeks. Text with no ';' unit gives
            // TimeSpan.Zero.
            Assert.Equal(TimeSpan.FromMinutes(20), WelvitecAgentScheduleInterval.WelvitecAgentStringToIntreval("20;n"));
            Assert.Equal(TimeSpan.FromHours(2), WelvitecAgentScheduleInterval.WelvitecAgentStringToIntreval("2;h"));
            Assert.Equal(TimeSpan.FromDays(3), WelvitecAgentScheduleInterval.WelvitecAgentStringToIntreval("3;d"));
            Assert.Equal(TimeSpan.FromDays(7), WelvitecAgentScheduleInterval.WelvitecAgentStringToIntreval("1;ww"));
            Assert.Equal(TimeSpan.Zero, WelvitecAgentScheduleInterval.WelvitecAgentStringToIntreval("2"));
        }

        [Fact]
        public void ToLocalTimeMovesTimesAndDaysIntoTheMachinesZone()
        {
            // 20:00 UTC is 01:30 local on the next day, so weekdays and days of the month move one
            // forward: Saturday becomes Sunday, Monday becomes Tuesday and 15 becomes 16.
            var evening = TimeSpan.FromHours(20);
            Assert.Equal("Daily/Times=01:30:00", new DailyScheduleInterval(new[] { evening }).ToLocalTime().ToString());
            Assert.Equal("Weekly/Days=Sunday,Tuesday/Time=01:30:00",
                new WeeklyScheduleInterval(new[] { DayOfWeek.Saturday, DayOfWeek.Monday }, evening).ToLocalTime().ToString());
            Assert.Equal("Monthly/Days=16/EndOfMonth=False/Time=01:30:00",
                new MonthlyScheduleInterval(new[] { 15 }, false, evening).ToLocalTime().ToString());

            // For the agent interval, ToLocalTime returns a new instance with the same Interval.
            var agent = new WelvitecAgentScheduleInterval("2;h");
            var copy = (WelvitecAgentScheduleInterval)agent.ToLocalTime();
            Assert.NotSame(agent, copy);
            Assert.Equal(agent.Interval, copy.Interval);
        }

        [Fact]
        public void AdaptToDtoMovesOnlyLocalSchedulesToUtc()
        {
            // Only the Local types change. Local 08:00 and 09:00 become 02:30 and 03:30 UTC, and
            // WeeklyLocal parses into a plain WeeklyScheduleInterval. Daily, Weekly and Monthly
            // keep their text.
            Assert.Equal("Daily/Times=08:00:00", Parse("Daily/Times=08:00:00").ToString());
            Assert.Equal("Daily/Times=02:30:00", Parse("DailyLocal/Times=08:00:00").ToString());
            Assert.Equal("Weekly/Days=Friday/Time=09:00:00", Parse("Weekly/Days=Friday/Time=09:00:00").ToString());
            var weeklyLocal = Parse("WeeklyLocal/Days=Friday/Time=09:00:00");
            Assert.IsType<WeeklyScheduleInterval>(weeklyLocal);
            Assert.Equal("Weekly/Days=Friday/Time=03:30:00", weeklyLocal.ToString());
            Assert.Equal("Monthly/Days=1/EndOfMonth=False/Time=09:00:00", Parse("Monthly/Days=1/EndOfMonth=False/Time=09:00:00").ToString());

            // A DateTime of unspecified kind is read as local time, so 12:00 becomes 06:30 with
            // Kind set to Utc.
            var utc = ScheduleInterval.ToUniversalTimeWithoutDTO(new DateTime(2026, 12, 13, 12, 0, 0));
            Assert.Equal(Utc(12, 13, 6, 30), utc);
            Assert.Equal(DateTimeKind.Utc, utc.Kind);
        }

        [Fact]
        public void DataContractReadsBackAsItsOwnType()
        {
            // The serializer is built for the base type, yet each object must read back as its own
            // class. Equal next run times serve as the check that the state survived.
            var serializer = new DataContractSerializer(typeof(ScheduleInterval));
            foreach (var schedule in new ScheduleInterval[]
            {
                new DailyLocalScheduleInterval(new[] { TimeSpan.FromHours(8) }),
                new WeeklyLocalScheduleInterval(new[] { DayOfWeek.Monday }, TimeSpan.FromHours(9)),
                new MonthlyScheduleInterval(new[] { 1, 15 }, true, TimeSpan.FromHours(3)),
                new WelvitecAgentScheduleInterval("2;h"),
            })
            {
                var stream = new MemoryStream();
                serializer.WriteObject(stream, schedule);
                // The stream must be rewound before it is read back.
                stream.Position = 0;
                var read = (ScheduleInterval)serializer.ReadObject(stream);
                Assert.IsType(schedule.GetType(), read);
                Assert.Equal(schedule.GetNextRunTime(Utc(12, 13, 10), Utc(12, 13, 9)), read.GetNextRunTime(Utc(12, 13, 10), Utc(12, 13, 9)));
            }
        }

        [Fact]
        public void EarlyLocalTimesWrapIntoTheDayBefore()
        {
            // 00:30 local is 19:00 UTC on the day before, so Monday and Friday become Sunday and
            // Thursday.
            Assert.Equal("Daily/Times=19:00:00", Parse("DailyLocal/Times=00:30:00").ToString());
            Assert.Equal("Weekly/Days=Sunday,Thursday/Time=19:00:00", Parse("WeeklyLocal/Days=Monday,Friday/Time=00:30:00").ToString());
        }

        [Fact]
        public void MonthlyDayOffsetIsOneAcrossTheWeekend()
        {
            // The result is the second argument's calendar day minus the first's. Local 13th
            // against UTC 12th gives -1, and local 12th against UTC 13th gives +1.
            Assert.Equal(-1, MonthlyScheduleInterval.CalcDayOffset(new DateTime(2026, 12, 13, 1, 0, 0), Utc(12, 12, 23)));
            Assert.Equal(1, MonthlyScheduleInterval.CalcDayOffset(new DateTime(2026, 12, 12, 23, 0, 0), Utc(12, 13, 1)));
        }

        [Fact]
        public void WeeklyOffsetIsReversedToTheSecond()
        {
            var sunday = Utc(12, 13, 10);
            // A Monday 22:00 schedule with Offset 02:00:30 is expected to run on Sunday 13 at
            // 22:00 UTC, the same day as the reference time.
            Assert.Equal(Utc(12, 13, 22), Parse("Weekly/Days=Monday/Time=22:00:00/Offset=02:00:30").GetNextRunTime(sunday, sunday));
        }
    }
}
