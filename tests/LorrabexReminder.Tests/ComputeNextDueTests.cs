/*
 * Checks ReminderPopupManager.ComputeNextDue for each repeat kind: the next occurrence as date
 * plus time, or null once the repeat has ended. Expected values come from today's date or a year
 * five years ahead, so the tests pass whenever they run.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace LorrabexReminder.Tests
{
    /// <summary>The repeat rules a popup's Done and the reminder window's Save rest on.</summary>
    public class ComputeNextDueTests
    {
        /// <summary>
        /// Five years ahead keeps the fixed dates below in the future.
        /// </summary>
        private static readonly int FutureYear = DateTime.Today.Year + 5;

        [Fact]
        public void WeeklyMovesToTheNextSelectedWeekday()
        {
            var monday = new DateTime(FutureYear, 1, 1);
            while (monday.DayOfWeek != DayOfWeek.Monday) monday = monday.AddDays(1);
            var r = new Reminder { Repeat = RepeatType.Weekly, Date = monday, Time = new TimeSpan(7, 30, 0),
                                   SelectedWeekdays = DayOfWeekMask.Wednesday | DayOfWeekMask.Friday };

            // Starting Monday with Wednesday and Friday selected, the next is Wednesday, two days
            // on, at 07:30.
            Assert.Equal(monday.AddDays(2).AddHours(7.5), ReminderPopupManager.ComputeNextDue(r));
        }

        [Fact]
        public void MonthlyDay31SkipsMonthsWithoutIt()
        {
            var r = new Reminder { Repeat = RepeatType.Monthly, Date = new DateTime(FutureYear, 4, 1), SelectedMonthDays = new List<int> { 31 } };

            // Starting 1 April, day 31 does not exist in April's 30 days, so the next is 31 May.
            Assert.Equal(new DateTime(FutureYear, 5, 31), ReminderPopupManager.ComputeNextDue(r));
        }

        [Fact]
        public void WeekdaysStepOverTheWeekend()
        {
            var r = new Reminder { Repeat = RepeatType.Weekdays, Date = DateTime.Today.AddDays(-9) };
            // The start lies nine days back, and the expected result is tomorrow, moved to Monday
            // if it falls on a weekend. So the result lies after today rather than one step past
            // the stored date.
            var expected = DateTime.Today.AddDays(1);
            while (expected.DayOfWeek == DayOfWeek.Saturday || expected.DayOfWeek == DayOfWeek.Sunday) expected = expected.AddDays(1);

            Assert.Equal(expected, ReminderPopupManager.ComputeNextDue(r));
        }

        [Fact]
        public void CustomWeeksStepByTheirInterval()
        {
            var r = new Reminder { Repeat = RepeatType.Custom, CustomInterval = 2, CustomUnit = CustomUnit.Week, Date = DateTime.Today.AddDays(-10) };

            // Two-week steps from ten days ago: -10 + 14 = 4 days ahead.
            Assert.Equal(DateTime.Today.AddDays(4), ReminderPopupManager.ComputeNextDue(r));
        }

        [Fact]
        public void RepeatPastItsEndDateHasNoNextDue()
        {
            var r = new Reminder { Repeat = RepeatType.Daily, Date = DateTime.Today.AddDays(-5),
                                   RepeatEnd = RepeatEndType.OnDate, RepeatEndDate = DateTime.Today.AddDays(-1) };

            // A daily repeat that ended yesterday has no next occurrence, so the result is null.
            Assert.Null(ReminderPopupManager.ComputeNextDue(r));
        }

        [Fact]
        public void OneOffKeepsItsOwnMomentEvenWhenPast()
        {
            var r = new Reminder { Date = DateTime.Today.AddDays(-3), Time = new TimeSpan(9, 15, 0) };

            // A one-off is not stepped: 09:15 three days back stays as it is, 9.25 hours after
            // that midnight.
            Assert.Equal(DateTime.Today.AddDays(-3).AddHours(9.25), ReminderPopupManager.ComputeNextDue(r));
        }
    }
}
