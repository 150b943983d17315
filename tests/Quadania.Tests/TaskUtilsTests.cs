using System;
using Quadania.Client.Manager;
using Quadania.Common;
using Quadania.Common.DataContract;
using Xunit;

namespace Quadania.Tests
{
    /// <summary>When TaskUtils schedules each kind of schedule the server sends, and when a task is due.</summary>
    public class TaskUtilsTests
    {
        // A Wednesday; the tasks start at 08:30, which has passed by then.
        private static readonly DateTime Now = new DateTime(2026, 12, 9, 12, 0, 0);

        private static TaskData Scheduled(SchemaType schema, int daysOfWeek = 0, int daysOfMonth = 0, DateTime? start = null)
        {
            var task = new TaskData
            {
                SchemaTypeValue = schema, DaysOfWeek = daysOfWeek, DaysOfMonth = daysOfMonth,
                SchemaStartDate = start ?? new DateTime(2026, 1, 1, 8, 30, 0), SchemaEndDate = new DateTime(2027, 6, 1)
            };
            // The schedule is computed from the fixed Now, so the expected dates never depend on
            // the clock.
            task.SetNextRun(Now);
            return task;
        }

        [Fact]
        public void RecurringSchedulesRunOnTheNextAcceptedDayAtTheStartTime()
        {
            // 08:30 has already passed on the 9th, so the next run is the 10th. An 18:00 start has
            // not passed, so that run stays on the 9th.
            Assert.Equal(new DateTime(2026, 12, 10, 8, 30, 0), Scheduled(SchemaType.EveryDay).NextRun);
            Assert.Equal(new DateTime(2026, 12, 9, 18, 0, 0), Scheduled(SchemaType.EveryDay, start: new DateTime(2026, 1, 1, 18, 0, 0)).NextRun);
            // The start date is Saturday the 12th, so the first work day on or after it is Monday
            // the 14th.
            Assert.Equal(new DateTime(2026, 12, 14, 8, 30, 0), Scheduled(SchemaType.EveryWorkDay, start: new DateTime(2026, 12, 12, 8, 30, 0)).NextRun);
            // Bit 0 of the week mask is Sunday, bit 1 Monday; bit n-1 of the month mask is day n.
            Assert.Equal(new DateTime(2026, 12, 14, 8, 30, 0), Scheduled(SchemaType.SpecificDaysEveryWeek, daysOfWeek: 2).NextRun);
            // Mask 1 means day 1. December's 1st has passed, so the next run is January 1st.
            Assert.Equal(new DateTime(2027, 1, 1, 8, 30, 0), Scheduled(SchemaType.SpecificDaysEveryMonth, daysOfMonth: 1).NextRun);
            // An empty week mask matches no day, so the task never runs.
            Assert.Equal(Globals.MaxDate, Scheduled(SchemaType.SpecificDaysEveryWeek).NextRun);
            // Day 31 alone skips the shorter months; past the end date there is no run.
            Assert.Equal(new DateTime(2027, 3, 31, 8, 30, 0), Scheduled(SchemaType.SpecificDaysEveryMonth, daysOfMonth: 1 << 30, start: new DateTime(2027, 2, 1, 8, 30, 0)).NextRun);
            // The next 31st after a June 1st start is in July, past the end date.
            Assert.Equal(Globals.MaxDate, Scheduled(SchemaType.SpecificDaysEveryMonth, daysOfMonth: 1 << 30, start: new DateTime(2027, 6, 1, 8, 30, 0)).NextRun);
        }

        [Fact]
        public void OneOffSchedulesRunOncePoliciesAreNeverDueAndUnknownSchemasAreRefused()
        {
            var asap = Scheduled(SchemaType.Now);
            // Now is due at once and has not run. Once LastRun is set, it is finished for good.
            Assert.Equal((Now, false), (asap.NextRun, asap.HasRun));
            asap.LastRun = Now;
            asap.SetNextRun(Now);
            Assert.Equal((Globals.MaxDate, true), (asap.NextRun, asap.HasRun));

            var at = new DateTime(2026, 12, 24, 18, 0, 0);
            Assert.Equal(at, Scheduled(SchemaType.SpecifiedDateAndTime, start: at).NextRun);
            var offset = Scheduled(SchemaType.SpecifiedDateAndTime, start: at);
            offset.StartTimeMaxOffset = 10;
            offset.SetNextRun(Now);
            // An offset of 10 moves the run to no more than 9 minutes after the set time.
            Assert.InRange(offset.NextRun, at, at.AddMinutes(9));

            foreach (var schema in new[] { SchemaType.ApplyBetweenSpecifiedInterval, SchemaType.ApplyBetweenSpecifiedIntervalEveryDay,
                SchemaType.RandomizeWithinSpecifiedInterval, SchemaType.RandomizeWithinSpecifiedTimeIntervalEveryDay })
                Assert.Equal(Globals.MaxDate, Scheduled(schema).NextRun);
            // SetNextRun rejects Once with a plain Exception rather than a specific type.
            Assert.Equal("Unknown schema type detected", Assert.Throws<Exception>(() => Scheduled(SchemaType.Once)).Message);

            // An end date already behind Now means no run, even with no start date set.
            var ended = new TaskData { SchemaTypeValue = SchemaType.EveryDay, SchemaEndDate = Now.AddDays(-1) };
            ended.SetNextRun(Now);
            Assert.Equal(Globals.MaxDate, ended.NextRun);
            // Instant makes the task due at the current clock time, even for a Policy schema that
            // otherwise never runs.
            var instant = new TaskData { Instant = true, SchemaTypeValue = SchemaType.Policy };
            instant.SetNextRun(Now);
            Assert.InRange(instant.NextRun, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void TasksAreDueWithinTheMarginAndRecurringOnesAreRescheduledAfterTheirRun()
        {
            // The margin is five minutes: 4 minutes late is due, while 6 minutes late is due only
            // when the second argument is true.
            var task = new TaskData { NextRun = Now.AddMinutes(-4) };
            Assert.True(task.CheckIfTimeToRun(Now, false));
            task.NextRun = Now.AddMinutes(-6);
            Assert.Equal((false, true), (task.CheckIfTimeToRun(Now, false), task.CheckIfTimeToRun(Now, true)));
            task.NextRun = Now.AddMinutes(1);
            Assert.False(task.CheckIfTimeToRun(Now, true));
            task.NextRun = Now;
            task.HasRun = true;
            Assert.False(task.CheckIfTimeToRun(Now, false));

            // Reschedule takes no time, so this task is built around DateTime.Now.
            var daily = new TaskData
            {
                SchemaTypeValue = SchemaType.EveryDay, FunctionType = (int)FunctionType.Inventory, SchemaStartDate = DateTime.Now.AddMinutes(-30),
                SchemaEndDate = DateTime.Now.AddDays(10), NextRun = DateTime.Now.AddMinutes(-30), LastRun = DateTime.Now.AddMinutes(-29), HasRun = true
            };
            // After a run the task moves to tomorrow at its start time and HasRun clears. A second
            // call changes nothing and returns false.
            Assert.True(daily.Reschedule());
            Assert.Equal((DateTime.Today.AddDays(1) + daily.SchemaStartDate.TimeOfDay, false), (daily.NextRun, daily.HasRun));
            Assert.False(daily.Reschedule());

            // A command task that last ran over five minutes ago is due at once, unless its schedule has ended.
            daily.FunctionType = (int)FunctionType.Command;
            daily.NextRun = Globals.MaxDate;
            Assert.True(daily.Reschedule());
            Assert.InRange(daily.NextRun, DateTime.Now.AddMinutes(-1), DateTime.Now);
            daily.SchemaEndDate = DateTime.Now.AddMinutes(-1);
            daily.NextRun = Globals.MaxDate;
            Assert.False(daily.Reschedule());
            // A one-off schedule is never moved by Reschedule.
            Assert.False(Scheduled(SchemaType.SpecifiedDateAndTime).Reschedule());
        }
    }
}
