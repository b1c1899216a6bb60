/*
 * Tests the schedule trigger chain in two ways. Listing future launch dates checks each mode's
 * date rules against fixed future dates. Polling the chain with dates close to now checks firing,
 * late launches and rescheduling. Holiday data comes from HolidayFile, written either into host
 * files or into a temporary file for direct calls to ScheduleInstance.IsInsideExcludeSchedule. The
 * chain updates the binder's NextLaunchDate, LastLaunchDate, Possible and IsEnabled in place, so
 * tests read them back after polling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Binders.Schedule;
using BelveNex.Triggers.Stock.Runtime.Instances;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// Sections name holiday categories, and each line holds a date and a name. The comment and
        /// blank lines carry no dates, and the Other section's date must not count toward Test.
        /// </summary>
        private const string HolidayFile = "[Test]\n2030-01-06 One\n2030-04-01 Two\n; a comment\n\n2030-12-24 Three\n[Other]\n2030-02-02 Elsewhere\n";

        /// <summary>
        /// Parses a local time and takes the local offset, so expected dates stay in the machine's
        /// zone.
        /// </summary>
        private static DateTimeOffset At(string local) => new DateTimeOffset(DateTime.Parse(local));

        /// <summary>
        /// Drops the fraction of a second, so 12:00:00.750 becomes 12:00:00 and times derived from
        /// it carry whole seconds.
        /// </summary>
        private static DateTimeOffset Now() { DateTimeOffset now = DateTimeOffset.Now; return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)); }

        private static List<string> ListDates(ScheduleBinder binder, int count)
        {
            // Users.aho adds a second Test-section holiday, so a Holiday schedule can be seen
            // merging both files.
            using (var host = new ChainHost<ScheduleInstanceChain>("Holidays.aho", HolidayFile, "Users.aho", "[Test]\n2030-03-03 Mine\n"))
            {
                host.Add(binder);
                // Lists dates up to the end of the following year for trigger "1", the name the
                // test uses for the binder added without one. The DateTime values come back in an
                // ArrayList; only the first count are kept, formatted to the minute.
                ArrayList dates = ((ILaunchDateReporter)host.Chain).GetFutureLaunchDates("1", new DateTime(2030, 1, 1), new DateTime(2031, 12, 31), DateTime.UtcNow.AddSeconds(10));
                return dates.Cast<DateTime>().Take(count).Select(d => d.ToString("yyyy-MM-dd HH:mm")).ToList();
            }
        }

        [Fact]
        public void SecondScheduleFiresOnTimeThroughTheChain()
        {
            using (var host = new ChainHost<ScheduleInstanceChain>())
            {
                var binder = new ScheduleBinder { Mode = ScheduleMode.Second, Interval = 1, NextLaunchDate = Now().AddSeconds(1) };
                host.Add(binder);
                // At least two firings show the schedule re-arms itself after each launch. Each
                // has TaskLate "0", unlike the "-1" of a late execution below.
                Assert.True(host.PollUntil(() => host.Firings.Count >= 2, 4));
                Assert.All(host.Firings, f => Assert.Equal("0", f["TaskLate"]));
                Assert.True(binder.NextLaunchDate > binder.LastLaunchDate);
            }
        }

        [Fact]
        public void LaunchDatesAreListedForEveryTriggerOfTheChain()
        {
            using (var host = new ChainHost<ScheduleInstanceChain>())
            {
                host.Add(new ScheduleBinder { Mode = ScheduleMode.Weekly, Weekdays = { DayOfWeek.Monday, DayOfWeek.Thursday }, NextLaunchDate = At("2030-01-07 09:00") }, "weekly");
                host.Add(new ScheduleBinder { Mode = ScheduleMode.Specific, CustomSchedules = { At("2029-01-01 10:00") }, NextLaunchDate = At("2029-01-01 10:00") }, "past");
                // The result is flat: each trigger's name followed by an ArrayList of its dates,
                // so two triggers give four entries. The weekly trigger starts on a Monday and
                // yields that Monday, the Thursday and the next Monday inside the range. The
                // one-off date lies before the range, so its list is empty but still present.
                ArrayList all = host.Chain.GetAllFutureLaunchDates(new DateTime(2030, 1, 1), new DateTime(2030, 1, 15), DateTime.UtcNow.AddSeconds(10), true);
                Assert.Equal(4, all.Count);
                Assert.Equal("weekly", all[0]);
                Assert.Equal(new[] { new DateTime(2030, 1, 7, 9, 0, 0), new DateTime(2030, 1, 10, 9, 0, 0), new DateTime(2030, 1, 14, 9, 0, 0) }, ((ArrayList)all[1]).Cast<DateTime>());
                Assert.Equal("past", all[2]);
                Assert.Empty((ArrayList)all[3]);
                // Listing is only a query: a disabled chain stays disabled.
                host.Chain.IsEnabled = false;
                Assert.Equal(3, host.Chain.GetFutureLaunchDates("weekly", new DateTime(2030, 1, 1), new DateTime(2030, 1, 15), DateTime.UtcNow.AddSeconds(10)).Count);
                Assert.False(host.Chain.IsEnabled);
                // An unknown trigger name gives null rather than an empty list.
                Assert.Null(host.Chain.GetFutureLaunchDates("unknown", new DateTime(2030, 1, 1), new DateTime(2030, 1, 15), DateTime.UtcNow.AddSeconds(10)));
            }
        }

        /// <summary>
        /// Each case gives a description, a binder and the first four dates that ListDates is
        /// expected to return.
        /// </summary>
        public static IEnumerable<object[]> ModeRules()
        {
            yield return new object[] { "every 90 minutes", new ScheduleBinder { Mode = ScheduleMode.Minute, Interval = 90, NextLaunchDate = At("2030-01-01 09:00") }, "2030-01-01 09:00,2030-01-01 10:30,2030-01-01 12:00,2030-01-01 13:30" };
            // Hours carry across midnight: 22:00 plus 5 hours is 03:00 the next day.
            yield return new object[] { "every 5 hours", new ScheduleBinder { Mode = ScheduleMode.Hourly, Interval = 5, NextLaunchDate = At("2030-01-01 22:00") }, "2030-01-01 22:00,2030-01-02 03:00,2030-01-02 08:00,2030-01-02 13:00" };
            // Days carry across the month end: three days after the 30th of January is the 2nd of
            // February.
            yield return new object[] { "every 3 days", new ScheduleBinder { Mode = ScheduleMode.Daily, Interval = 3, NextLaunchDate = At("2030-01-30 09:00") }, "2030-01-30 09:00,2030-02-02 09:00,2030-02-05 09:00,2030-02-08 09:00" };
            // With interval 2, every other week is skipped. Monday and Thursday of the starting
            // week are listed, nothing from the week after, then Monday and Thursday again.
            yield return new object[] { "Monday and Thursday every 2 weeks", new ScheduleBinder { Mode = ScheduleMode.Weekly, Interval = 2, Weekdays = { DayOfWeek.Monday, DayOfWeek.Thursday }, NextLaunchDate = At("2030-01-07 09:00") }, "2030-01-07 09:00,2030-01-10 09:00,2030-01-21 09:00,2030-01-24 09:00" };
            // Without weekdays only the start date is listed, so fewer than four dates come back.
            yield return new object[] { "weekly with no weekday: its start alone", new ScheduleBinder { Mode = ScheduleMode.Weekly, NextLaunchDate = At("2030-01-07 09:00") }, "2030-01-07 09:00" };
            // Months without a 31st, such as February and April, are skipped rather than moved to
            // their last day.
            yield return new object[] { "day 31, months that have one", new ScheduleBinder { Mode = ScheduleMode.Monthly, MonthMeasure = BelveNex.Triggers.Stock.MonthMeasure.DayIndex, DayIndex = 31, NextLaunchDate = At("2030-01-31 09:00") }, "2030-01-31 09:00,2030-03-31 09:00,2030-05-31 09:00,2030-07-31 09:00" };
            // February gives its 28th, since that year is not a leap year.
            yield return new object[] { "last day", new ScheduleBinder { Mode = ScheduleMode.Monthly, MonthMeasure = BelveNex.Triggers.Stock.MonthMeasure.LastDayOfMonth, NextLaunchDate = At("2030-01-31 09:00") }, "2030-01-31 09:00,2030-02-28 09:00,2030-03-31 09:00,2030-04-30 09:00" };
            // Workdays run Monday to Friday. February starts on a Friday, so its third workday is
            // the following Tuesday, the 5th.
            yield return new object[] { "third workday", new ScheduleBinder { Mode = ScheduleMode.Monthly, MonthMeasure = BelveNex.Triggers.Stock.MonthMeasure.WorkdayIndex, WorkDayIndex = 3, NextLaunchDate = At("2030-01-03 09:00") }, "2030-01-03 09:00,2030-02-05 09:00,2030-03-05 09:00,2030-04-03 09:00" };
            // Every other month from January. In March the 31st is a Sunday, so the last workday
            // moves back to Friday the 29th.
            yield return new object[] { "last workday every 2 months", new ScheduleBinder { Mode = ScheduleMode.Monthly, Interval = 2, MonthMeasure = BelveNex.Triggers.Stock.MonthMeasure.LastWorkdayOfMonth, NextLaunchDate = At("2030-01-31 09:00") }, "2030-01-31 09:00,2030-03-29 09:00,2030-05-31 09:00,2030-07-31 09:00" };
            yield return new object[] { "second Tuesday", new ScheduleBinder { Mode = ScheduleMode.Monthly, MonthMeasure = BelveNex.Triggers.Stock.MonthMeasure.WeekDay, WeekIndex = BelveNex.Triggers.Stock.WeekIndex.Second, WeekDay = BelveNex.Triggers.Stock.WeekDay.Tuesday, NextLaunchDate = At("2030-01-08 09:00") }, "2030-01-08 09:00,2030-02-12 09:00,2030-03-12 09:00,2030-04-09 09:00" };
            yield return new object[] { "last Friday", new ScheduleBinder { Mode = ScheduleMode.Monthly, MonthMeasure = BelveNex.Triggers.Stock.MonthMeasure.WeekDay, WeekIndex = BelveNex.Triggers.Stock.WeekIndex.Last, WeekDay = BelveNex.Triggers.Stock.WeekDay.Friday, NextLaunchDate = At("2030-01-25 09:00") }, "2030-01-25 09:00,2030-02-22 09:00,2030-03-29 09:00,2030-04-26 09:00" };
            // Months limits the day to February and August, so the list wraps into the next year.
            yield return new object[] { "day 10 of February and August", new ScheduleBinder { Mode = ScheduleMode.Monthly, DayIndex = 10, Months = { 2, 8 }, NextLaunchDate = At("2030-02-10 09:00") }, "2030-02-10 09:00,2030-08-10 09:00,2031-02-10 09:00,2031-08-10 09:00" };
            // Slip: every third month was measured from the moved NextLaunchDate.
            yield return new object[] { "day 15 every 3 months", new ScheduleBinder { Mode = ScheduleMode.Monthly, Interval = 3, DayIndex = 15, NextLaunchDate = At("2030-01-15 09:00") }, "2030-01-15 09:00,2030-04-15 09:00,2030-07-15 09:00,2030-10-15 09:00" };
            // CustomSchedules are listed in time order, not in the order given.
            yield return new object[] { "specific dates, sorted", new ScheduleBinder { Mode = ScheduleMode.Specific, CustomSchedules = { At("2030-01-05 10:00"), At("2030-03-01 08:00"), At("2030-02-01 10:00") }, NextLaunchDate = At("2030-01-05 10:00") }, "2030-01-05 10:00,2030-02-01 10:00,2030-03-01 08:00" };
            // The lower-case category matches the Test sections, and the Users.aho date falls in
            // between those of Holidays.aho. The Other date is left out, and each launch keeps the
            // 07:30 time of NextLaunchDate.
            yield return new object[] { "holidays of both files", new ScheduleBinder { Mode = ScheduleMode.Holiday, HolidayCategories = { "test" }, NextLaunchDate = At("2030-01-06 07:30") }, "2030-01-06 07:30,2030-03-03 07:30,2030-04-01 07:30,2030-12-24 07:30" };
        }

        [Theory]
        [MemberData(nameof(ModeRules))]
        public void EachModeListsItsDates(string rule, ScheduleBinder binder, string expected)
        {
            Assert.True(rule.Length > 0);
            Assert.Equal(expected.Split(','), ListDates(binder, 4));
        }

        public static IEnumerable<object[]> Exclusions()
        {
            // Sets every monthly field, so each recurrence mode is checked against the same
            // settings: day 15, third workday, second Tuesday.
            ScheduleExclusion Monthly(MonthlyRecurrenceMode mode) => new ScheduleExclusion { Mode = ExclusionMode.Monthly, MonthlyRecurrence = mode, MonthlyRecurringDayIndex = 15, MonthlyRecurringWorkdayIndex = 3, MonthlyRecurringWeekday = DayOfWeek.Tuesday, MonthlyRecurringWeekdayOccurrence = MonthlyRecurringWeekdayOccurrence.Second };
            var saturdayMorning = new ScheduleExclusion { Mode = ExclusionMode.Days, Weekdays = { DayOfWeek.Saturday }, StartTime = new TimeSpan(8, 0, 0), EndTime = new TimeSpan(12, 0, 0) };
            // The 5th is a Saturday, so 10:00 falls inside the morning window. 13:00 is past the
            // window, and the 6th is a Sunday.
            yield return new object[] { saturdayMorning, "2030-01-05 10:00", true };
            yield return new object[] { saturdayMorning, "2030-01-05 13:00", false };
            yield return new object[] { saturdayMorning, "2030-01-06 10:00", false };
            // A window from 22:00 to 02:00 crosses midnight, and 23:30 on the Saturday still falls
            // inside it.
            yield return new object[] { new ScheduleExclusion { Mode = ExclusionMode.Days, Weekdays = { DayOfWeek.Saturday }, StartTime = new TimeSpan(22, 0, 0), EndTime = new TimeSpan(2, 0, 0) }, "2030-01-05 23:30", true };
            yield return new object[] { Monthly(MonthlyRecurrenceMode.EveryFirstDayOfEvery), "2030-02-01 10:00", true };
            yield return new object[] { Monthly(MonthlyRecurrenceMode.EveryFirstDayOfEvery), "2030-02-15 10:00", false };
            yield return new object[] { Monthly(MonthlyRecurrenceMode.EveryLastDayOfEvery), "2030-02-28 10:00", true };
            yield return new object[] { Monthly(MonthlyRecurrenceMode.EveryLastDayOfEvery), "2030-02-01 10:00", false };
            yield return new object[] { Monthly(MonthlyRecurrenceMode.Specific), "2030-02-15 10:00", true };
            yield return new object[] { Monthly(MonthlyRecurrenceMode.Workday), "2030-02-05 10:00", true };
            yield return new object[] { Monthly(MonthlyRecurrenceMode.Weekday), "2030-02-12 10:00", true };
            // Last takes the last occurrence of the weekday. February's Tuesdays are the 5th,
            // 12th, 19th and 26th, so only the 26th is excluded.
            yield return new object[] { Monthly(MonthlyRecurrenceMode.Last), "2030-02-26 10:00", true };
            yield return new object[] { Monthly(MonthlyRecurrenceMode.Last), "2030-02-12 10:00", false };
            // Adding a month limits the exclusion to that month. The earlier Specific case, with
            // no month, held in February.
            var marchOnly = Monthly(MonthlyRecurrenceMode.Specific);
            marchOnly.Months.Add(3);
            yield return new object[] { marchOnly, "2030-02-15 10:00", false };
            yield return new object[] { marchOnly, "2030-03-15 10:00", true };
            // A date at midnight excludes the whole day, so 10:00 on it is inside and the next day
            // is not.
            yield return new object[] { new ScheduleExclusion { Mode = ExclusionMode.Specific, SpecificDate = At("2030-02-15 00:00") }, "2030-02-15 10:00", true };
            yield return new object[] { new ScheduleExclusion { Mode = ExclusionMode.Specific, SpecificDate = At("2030-02-15 00:00") }, "2030-02-16 10:00", false };
            // With no date set, only the time window applies, so 10:00 on any day is excluded.
            yield return new object[] { new ScheduleExclusion { Mode = ExclusionMode.Specific, StartTime = new TimeSpan(9, 0, 0), EndTime = new TimeSpan(11, 0, 0) }, "2030-07-07 10:00", true };
            yield return new object[] { new ScheduleExclusion { Mode = ExclusionMode.Holidays, HolidayCountry = "Test" }, "2030-04-01 10:00", true };
            // Only the Test section counts, so the Other section's date is not a holiday here.
            yield return new object[] { new ScheduleExclusion { Mode = ExclusionMode.Holidays, HolidayCountry = "Test" }, "2030-02-02 10:00", false };
        }

        [Theory]
        [MemberData(nameof(Exclusions))]
        public void EachExclusionHoldsItsDays(ScheduleExclusion exclusion, string date, bool excluded)
        {
            Assert.Equal(excluded, IsExcluded(At(date), exclusion));
        }

        private static bool IsExcluded(DateTimeOffset date, ScheduleExclusion exclusion)
        {
            // The holiday file is passed as a path, so HolidayFile is written to a temporary file,
            // which finally deletes even if the check throws.
            string file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(file, HolidayFile);
            try { return ScheduleInstance.IsInsideExcludeSchedule(date, exclusion, file); }
            finally { System.IO.File.Delete(file); }
        }

        [Fact]
        public void ExcludedLaunchesAreSkipped()
        {
            // Daily from the last day of March. The first of April is a Test holiday and the third
            // is a Wednesday, so both are skipped and the list continues with the second and the
            // fourth.
            var binder = new ScheduleBinder { Mode = ScheduleMode.Daily, NextLaunchDate = At("2030-03-31 09:00"), Exclusions = { new ScheduleExclusion { Mode = ExclusionMode.Holidays, HolidayCountry = "Test" }, new ScheduleExclusion { Mode = ExclusionMode.Days, Weekdays = { DayOfWeek.Wednesday } } } };
            Assert.Equal(new[] { "2030-03-31 09:00", "2030-04-02 09:00", "2030-04-04 09:00" }, ListDates(binder, 3));
        }

        [Theory]
        [InlineData(ReschedulingTime.Skip, ReschedulingAction.Skip, true)]
        [InlineData(ReschedulingTime.Execute, ReschedulingAction.Execute, true)]
        [InlineData(ReschedulingTime.Execute, ReschedulingAction.Execute, false)]
        [InlineData(ReschedulingTime.Disable, ReschedulingAction.Disable, true)]
        public void LateLaunchFollowsReschedulingSettings(ReschedulingTime time, ReschedulingAction action, bool launchedBefore)
        {
            using (var host = new ChainHost<ScheduleInstanceChain>())
            {
                // The pending launch is 150 minutes overdue. The earlier launch, when there is
                // one, was 215 minutes ago.
                DateTimeOffset now = Now(), next = now.AddMinutes(-150), last = launchedBefore ? now.AddMinutes(-215) : DateTimeOffset.MinValue;
                var binder = new ScheduleBinder { Mode = ScheduleMode.Hourly, NextLaunchDate = next, LastLaunchDate = last, ReschedulingTime = time, ReschedulingAction = action };
                host.Add(binder);
                host.Chain.DoPoll();

                // Skip steps from the missed launch in whole hours to the first time after now:
                // minus 150 minutes plus 3 hours is now plus 30 minutes. Execute after an earlier
                // launch counts from that launch instead: minus 215 minutes plus 4 hours is now
                // plus 25 minutes. Without an earlier launch, the next launch is an hour after the
                // late execution now. Disable leaves no next launch.
                if (time == ReschedulingTime.Skip) Assert.Equal(next.AddHours(3), binder.NextLaunchDate);
                else if (time == ReschedulingTime.Execute && launchedBefore) Assert.Equal(last.AddHours(4), binder.NextLaunchDate);
                else if (time == ReschedulingTime.Execute) Assert.InRange(binder.NextLaunchDate, now.AddHours(1), now.AddHours(1).AddSeconds(5));
                else Assert.Equal(DateTimeOffset.MinValue, binder.NextLaunchDate);
                // Possible turns false only for Disable.
                Assert.Equal(time != ReschedulingTime.Disable, binder.Possible);

                // The rescheduling time decides the next date; the rescheduling action decides
                // what happens now. Execute fires once with TaskLate "-1", Skip fires nothing, and
                // Disable switches the binder off.
                Assert.Equal(action == ReschedulingAction.Execute ? new[] { "-1" } : new string[0], host.Firings.Select(f => (string)f["TaskLate"]));
                Assert.Equal(action != ReschedulingAction.Disable, binder.IsEnabled);
            }
        }

        [Fact]
        public void MonthlyIntervalCountsFromTheFirstLaunchWhilePolling()
        {
            using (var host = new ChainHost<ScheduleInstanceChain>())
            {
                DateTimeOffset first = Now().AddSeconds(1);
                var binder = new ScheduleBinder { Mode = ScheduleMode.Monthly, Interval = 3, DayIndex = first.Day, NextLaunchDate = first };
                host.Add(binder);
                Assert.True(host.PollUntil(() => host.Firings.Count == 1, 3));
                // Counts the months from the first launch to the next. From November to the
                // following February this gives 12 + 2 - 11 = 3.
                int months = (binder.NextLaunchDate.Year - first.Year) * 12 + binder.NextLaunchDate.Month - first.Month;
                // The next launch must lie a positive multiple of 3 months after the first, on the
                // same day; the date goes into the failure message.
                Assert.True(months > 0 && months % 3 == 0, binder.NextLaunchDate.ToString());
                Assert.Equal(first.Day, binder.NextLaunchDate.Day);
            }
        }

        [Fact]
        public void UsedUpScheduleWithExclusionsEndsWithoutError()
        {
            using (var host = new ChainHost<ScheduleInstanceChain>("Holidays.aho", HolidayFile))
            {
                DateTimeOffset past = Now().AddDays(-3);
                // The only custom date is three days old, and the exclusions include a Monthly one
                // left at its defaults.
                var binder = new ScheduleBinder { Mode = ScheduleMode.Specific, CustomSchedules = { past }, NextLaunchDate = past, Exclusions = { new ScheduleExclusion { Mode = ExclusionMode.Holidays, HolidayCountry = "Test" }, new ScheduleExclusion { Mode = ExclusionMode.Monthly } } };
                host.Add(binder);
                host.Chain.DoPoll();
                host.Chain.DoPoll();
                // After two polls the used-up schedule has no next launch, Possible is false and
                // nothing has fired.
                Assert.Equal(DateTimeOffset.MinValue, binder.NextLaunchDate);
                Assert.False(binder.Possible);
                Assert.Empty(host.Firings);
            }
        }

        [Fact]
        public void SpecificScheduleGoesOnFromALaunchBeforeItsStartDay()
        {
            using (var host = new ChainHost<ScheduleInstanceChain>())
            {
                DateTimeOffset now = Now();
                // The launch five days ago was missed. With Execute, the next date becomes the
                // custom date still ahead, five days from now.
                var binder = new ScheduleBinder { Mode = ScheduleMode.Specific, CustomSchedules = { now.AddDays(-10), now.AddDays(-5), now.AddDays(5) }, LastLaunchDate = now.AddDays(-10), NextLaunchDate = now.AddDays(-5), ReschedulingTime = ReschedulingTime.Execute };
                host.Add(binder);
                host.Chain.DoPoll();
                Assert.Equal(now.AddDays(5), binder.NextLaunchDate);
            }
        }

        [Fact]
        public void ListingLeavesNoHolidaysBehindForOtherExclusions()
        {
            var listed = new ScheduleBinder { Mode = ScheduleMode.Daily, NextLaunchDate = At("2030-01-01 09:00"), Exclusions = { new ScheduleExclusion { Mode = ExclusionMode.Holidays, HolidayCountry = "Other" } } };
            // Listing with the Other category gives the first two days, since Other's only date is
            // in February.
            Assert.Equal(new[] { "2030-01-01 09:00", "2030-01-02 09:00" }, ListDates(listed, 2));

            // A later check against Test, with its own file, still finds the first of April, so
            // the listing leaves nothing behind that changes it.
            Assert.True(IsExcluded(At("2030-04-01 10:00"), new ScheduleExclusion { Mode = ExclusionMode.Holidays, HolidayCountry = "Test" }));
        }
    }
}
