using System;
using Quadania.Common;
using Quadania.Common.DataContract;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// Scheduling helpers that work out when a task next runs and whether it is due.
    /// </summary>
    public static class TaskUtils
    {
        /// <summary>
        /// Copies the schedule and command definition; NextRun and LastRun are not copied, and
        /// HasRun is reset.
        /// </summary>
        public static void Copy(this TaskData target, TaskData source)
        {
            target.Id = source.Id;
            target.SequenceNumber = source.SequenceNumber;
            target.Name = source.Name;
            target.Description = source.Description;
            target.Instant = source.Instant;
            target.SchemaStartDate = source.SchemaStartDate;
            target.SchemaEndDate = source.SchemaEndDate;
            target.SchemaTypeValue = source.SchemaTypeValue;
            target.StartTimeMaxOffset = source.StartTimeMaxOffset;
            target.DaysOfMonth = source.DaysOfMonth;
            target.DaysOfWeek = source.DaysOfWeek;
            target.FunctionType = source.FunctionType;
            target.FunctionName = source.FunctionName;
            target.FunctionDescription = source.FunctionDescription;
            target.ClientCommand = source.ClientCommand;
            target.ClientParameter = source.ClientParameter;
            target.HasRun = false;
        }


        public static void SetNextRun(this TaskData task)
        {
            SetNextRun(task, DateTime.Now);
        }

        /// <summary>
        /// NextRun becomes Globals.MaxDate whenever no run is found. A random delay of up to
        /// StartTimeMaxOffset minutes is added at the end.
        /// </summary>
        public static void SetNextRun(this TaskData task, DateTime now)
        {
            if (task.Instant)
            {
                // Uses the clock, not the given now.
                task.NextRun = DateTime.Now;
                return;
            }

            task.NextRun = Globals.MaxDate;

            if (now > task.SchemaEndDate)
                return;

            if (task.IsRecurring)
            {
                task.SetRecurringBaseDate(now);

                switch (task.SchemaTypeValue)
                {
                    // Every day leaves the base date from SetRecurringBaseDate unchanged.
                    case SchemaType.EveryDay:
                        break;
                    // DaysOfWeek bit 0 is Sunday; an empty mask would loop forever, so it yields
                    // MaxDate.
                    case SchemaType.Weeks:
                        if (task.DaysOfWeek == 0)
                        {
                            task.NextRun = Globals.MaxDate;
                            break;
                        }
                        while (!task.IsAcceptedDay(task.NextRun, task.DaysOfWeek, true))
                        {
                            task.NextRun = task.NextRun.AddDays(1);
                        }
                        break;
                    case SchemaType.Days:
                        while (!task.IsWorkday(task.NextRun))
                        {
                            task.NextRun = task.NextRun.AddDays(1);
                        }
                        break;
                    // DaysOfMonth bit n-1 is day n; an empty mask would never match, so it yields
                    // MaxDate. A mask with only day 31 skips shorter months.
                    case SchemaType.Months:
                        if (task.DaysOfMonth == 0)
                        {
                            task.NextRun = Globals.MaxDate;
                            break;
                        }
                        while (!task.IsAcceptedDay(task.NextRun, task.DaysOfMonth, false))
                        {
                            task.NextRun = task.NextRun.AddDays(1);
                        }
                        break;
                    default:
                        throw new Exception("Unknown schema type detected");
                }

                task.AddTimeOfDay();
            }
            else
            {
                switch (task.SchemaTypeValue)
                {
                    case SchemaType.VariableDays:
                    case SchemaType.Intervals:
                        break;
                    case SchemaType.AsSoonAsPossible:
                        // The first run is immediate and the window opens up; after any run the
                        // task is done.
                        if (task.LastRun == Globals.EmptyDate)
                        {
                            task.SchemaStartDate = now;
                            task.SchemaEndDate = Globals.MaxDate;
                            task.NextRun = now;
                            task.HasRun = false;
                        }
                        else
                        {
                            task.NextRun = Globals.MaxDate;
                            task.HasRun = true;
                        }
                        break;
                    case SchemaType.OneTimeOnly:
                        task.NextRun = task.SchemaStartDate;
                        break;
                    // Policies and update windows are applied by EnforcePolicies, never run as tasks.
                    case SchemaType.Policy:
                    case SchemaType.UpdateWindow:
                        break;
                    default:
                        throw new Exception("Unknown schema type detected");
                }
            }

            if (task.StartTimeMaxOffset > 0)
            {
                // The upper bound of Random.Next is exclusive, so an offset of 10 gives 0 to 9
                // minutes.
                var rnd = new Random();
                int minutes = rnd.Next(0, task.StartTimeMaxOffset);
                task.NextRun = task.NextRun.AddMinutes(minutes);
            }
        }

        /// <summary>
        /// Gives the date only; AddTimeOfDay adds the start time. If today's start time has passed,
        /// it starts tomorrow.
        /// </summary>
        private static void SetRecurringBaseDate(this TaskData task, DateTime now)
        {
            if (task.SchemaStartDate.Date > now.Date)
            {
                task.NextRun = task.SchemaStartDate.Date;
                return;
            }

            if (task.SchemaStartDate.TimeOfDay < now.TimeOfDay)
            {
                task.NextRun = now.Date.AddDays(1);
                return;
            }

            task.NextRun = now.Date;
        }

        private static bool IsWorkday(this TaskData task, DateTime date)
        {
            var weekDay = Convert.ToInt32(date.DayOfWeek);
            return weekDay != 0 && weekDay != 6;    // 0 = Sunday and 6 = Saturday
        }

        public static bool IsAcceptedDay(this TaskData task, DateTime date, int dayMask, bool useWeekdayNumber)
        {
            int dateValue;
            if (useWeekdayNumber)
            {
                // DayOfWeek Sunday=0, so dateValue runs 1..7; Monday gives mask 2.
                dateValue = Convert.ToInt32(date.DayOfWeek) + 1;
            }
            else
            {
                dateValue = Convert.ToInt32(date.Day);
            }
            // Subtraction binds tighter than shift: this is 1 << (dateValue - 1).
            var mask = 1 << dateValue - 1;
            return (dayMask & mask) != 0;
        }

        private static void AddTimeOfDay(this TaskData task)
        {
            if (task.NextRun != Globals.MaxDate)
            {
                task.NextRun = task.NextRun.Add(task.SchemaStartDate.TimeOfDay);
                // Dropping past SchemaEndDate means no further run.
                if (task.NextRun > task.SchemaEndDate)
                {
                    task.NextRun = Globals.MaxDate;
                }
            }
        }


        /// <summary>
        /// Returns true when NextRun changed. Only recurring tasks with a finished, missing or
        /// stale (over an hour late) run are moved.
        /// </summary>
        public static bool Reschedule(this TaskData task)
        {
            bool changed = false;
            DateTime oldNextRun = task.NextRun;
            if (task.IsRecurring)
            {
                if (task.NextRun == Globals.MaxDate || task.LastRun >= task.NextRun || (task.NextRun < DateTime.Now.AddHours(-1) && task.SchemaEndDate > DateTime.Now))
                {
                    if (task.FunctionType == (int)FunctionType.Command)
                    {
                        // A command task last run over five minutes ago is made due now instead of
                        // waiting for the next slot, unless its schedule has ended.
                        if (task.LastRun < DateTime.Now.AddMinutes(-5) && task.SchemaEndDate > DateTime.Now)
                        {
                            task.NextRun = DateTime.Now;
                        }
                        else
                        {
                            task.SetNextRun();
                        }
                    }
                    else
                    {
                        task.SetNextRun();
                    }

                    task.HasRun = false;
                }
            }

            if (oldNextRun != task.NextRun)
            {
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Due when not yet run and NextRun falls within the last 5 minutes (10 when extended) up
        /// to time; later than that, the slot is missed.
        /// </summary>
        public static bool CheckIfTimeToRun(this TaskData task, DateTime time, bool extendMargin)
        {
            bool res = false;
            double normalMarginMinutes = -5;
            if (extendMargin)
            {
                normalMarginMinutes = -10;      // extend margin if computer is in sleep mode where schtask for some reason isnt being checked at all
            }
            if (!task.HasRun && task.NextRun <= time && task.NextRun >= time.AddMinutes(normalMarginMinutes))
            {
                res = true;
            }
            return res;
        }
    }
}
