/*
 * Runs a time-based trigger: it keeps the next launch date, fires the trigger when polling reaches
 * it, and handles launches that were missed. Subclasses supply the recurrence through
 * GetNextIncludedDate. GetNextLaunchDate skips each candidate that falls inside one of the
 * binder's exclusion schedules (weekdays, monthly rules, a specific date or holidays), each
 * limited to a time window. Every assignment to NextLaunchDate is copied to the ScheduleBinder and
 * raises a trigger update. GetFutureLaunchDates lists coming dates by briefly replacing the end
 * date and preloading holidays in thread-static fields, then restoring both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BelveNex.Triggers;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Binders.Schedule;
using BelveNex.Triggers.Stock.Runtime.Instances.Schedule;
using BelveNex.Utilities;

namespace BelveNex.Triggers.Stock.Runtime.Instances {
    public abstract class ScheduleInstance : TriggerInstance {
        /// <summary>
        /// Whole-second next launch date, or MinValue when no further launch exists; normally
        /// written through the NextLaunchDate property.
        /// </summary>
        private DateTimeOffset _NextLaunchDate;
        /// <summary>
        /// Upper bound used by GetNextLaunchDate; MinValue means no bound was set, and a five-year
        /// horizon is used instead.
        /// </summary>
        private DateTimeOffset _EndDate;

        // Set only while GetFutureLaunchDates runs, and only for its own thread.
        [ThreadStatic] private static IEnumerable<DateTimeOffset> _Holidays;
        /// <summary>
        /// Country that the preloaded _Holidays list belongs to; the list is reused only for an
        /// exclusion with this same country.
        /// </summary>
        [ThreadStatic] private static string _HolidaysCountry;

        private List<string> m_Debug = new List<string>();

        /// <summary>
        /// Poll and Initialized handlers are attached here and removed again in Dispose.
        /// </summary>
        public ScheduleInstance() {
            base.Initialized += ScheduleInstance_Initialized;
            base.Poll += ScheduleInstance_Poll;
        }

        /// <summary>
        /// Keeps the offset and all fields down to the second. For example, 10:15:30.742 becomes
        /// 10:15:30.000, so Poll's equality test against a second-precision clock can match.
        /// </summary>
        protected static DateTimeOffset DiscardMillis(DateTimeOffset offset) {
            return new DateTimeOffset(offset.Year, offset.Month, offset.Day, offset.Hour, offset.Minute, offset.Second, 0, offset.Offset);
        }

        /// <summary>
        /// Both strings must match hh:mm:ss exactly, for example "08:30:00"; anything else makes
        /// ParseExact throw a FormatException.
        /// </summary>
        public static bool IsInTimeframe(string startTimeStr, string endTimeStr, DateTimeOffset pointInTime) {
            TimeSpan startTime = TimeSpan.ParseExact(startTimeStr, @"hh\:mm\:ss", null);
            TimeSpan endTime = TimeSpan.ParseExact(endTimeStr, @"hh\:mm\:ss", null);

            return IsInTimeframe(startTime, endTime, pointInTime);
        }

        /// <summary>
        /// Both bounds are inclusive and are placed on the calendar day of pointInTime.
        /// </summary>
        public static bool IsInTimeframe(TimeSpan startTime, TimeSpan endTime, DateTimeOffset pointInTime) {
            // Plain window within one day, for example 08:00–17:00: true only between the two
            // times.
            if (startTime <= endTime) {
                DateTimeOffset startPeriod = (DateTimeOffset)(pointInTime.Date + startTime);
                DateTimeOffset endPeriod = (DateTimeOffset)(pointInTime.Date + endTime);

                if (startPeriod <= pointInTime && pointInTime <= endPeriod) return true;
            }
            else {
                DateTimeOffset startPeriod = (DateTimeOffset)(pointInTime.Date + startTime);
                DateTimeOffset endPeriod = (DateTimeOffset)(pointInTime.Date + endTime);

                // Window that wraps past midnight, for example 22:00–06:00. A point at 23:00 is
                // after both bounds, 03:00 is before both, and both are true. A point at 12:00
                // lies between them and is false.
                if ((pointInTime >= startPeriod && pointInTime >= endPeriod) || (pointInTime <= startPeriod && pointInTime <= endPeriod)) {
                    return true;
                }
            }
            return false;
        }

        private bool IsInsideExcludeSchedule(DateTimeOffset date, ScheduleExclusion schedule) {
            return IsInsideExcludeSchedule(date, schedule, HolidayFilePaths.ToArray());
        }

        /// <summary>
        /// The weekday, specific-date and holiday modes check only the calendar day plus the time
        /// window, while the monthly mode uses the recurrence rules. Any mode that does not match
        /// returns false.
        /// </summary>
        public static bool IsInsideExcludeSchedule(DateTimeOffset date, ScheduleExclusion schedule, params string[] holidayFilePaths) {
            if (schedule.Mode == ExclusionMode.Days) {
                DayOfWeek dayOfWeek = date.DayOfWeek;
                foreach (DayOfWeek day in schedule.Weekdays) if (day == dayOfWeek) return IsInTimeframe(schedule.StartTime, schedule.EndTime, date);
            }
            else if (schedule.Mode == ExclusionMode.Monthly) {
                // The search starts one day before date, so that a monthly rule landing on date
                // itself is returned as the next included date.
                DateTimeOffset startDate = date.AddDays(-1);
                ScheduleBinder monthlyBinder = new ScheduleBinder() { Interval = 1, NextLaunchDate = startDate, DayIndex = schedule.MonthlyRecurringDayIndex, WorkDayIndex = schedule.MonthlyRecurringWorkdayIndex };
                // The "first day" mode is expressed as a first-day measure with day index 1.
                if (schedule.MonthlyRecurrence == MonthlyRecurrenceMode.EveryFirstDayOfEvery) { monthlyBinder.MonthMeasure = MonthMeasure.First; monthlyBinder.DayIndex = 1; }
                else if (schedule.MonthlyRecurrence == MonthlyRecurrenceMode.EveryLastDayOfEvery) monthlyBinder.MonthMeasure = MonthMeasure.Last;
                else if (schedule.MonthlyRecurrence == MonthlyRecurrenceMode.Specific) monthlyBinder.MonthMeasure = MonthMeasure.Specific;
                else if (schedule.MonthlyRecurrence == MonthlyRecurrenceMode.Workday) monthlyBinder.MonthMeasure = MonthMeasure.Workday;
                else {
                    // The remaining modes use a weekday measure. Monday and the first occurrence
                    // are defaults that the two mappings below replace.
                    monthlyBinder.MonthMeasure = MonthMeasure.WeekDay;
                    monthlyBinder.WeekDay = BelveNex.Triggers.Stock.WeekDay.Monday;
                    monthlyBinder.WeekIndex = BelveNex.Triggers.Stock.WeekIndex.First;

                    if (schedule.MonthlyRecurringWeekday == DayOfWeek.Monday) monthlyBinder.WeekDay = BelveNex.Triggers.Stock.WeekDay.Monday;
                    else if (schedule.MonthlyRecurringWeekday == DayOfWeek.Tuesday) monthlyBinder.WeekDay = BelveNex.Triggers.Stock.WeekDay.Tuesday;
                    else if (schedule.MonthlyRecurringWeekday == DayOfWeek.Wednesday) monthlyBinder.WeekDay = BelveNex.Triggers.Stock.WeekDay.Wednesday;
                    else if (schedule.MonthlyRecurringWeekday == DayOfWeek.Thursday) monthlyBinder.WeekDay = BelveNex.Triggers.Stock.WeekDay.Thursday;
                    else if (schedule.MonthlyRecurringWeekday == DayOfWeek.Friday) monthlyBinder.WeekDay = BelveNex.Triggers.Stock.WeekDay.Friday;
                    else if (schedule.MonthlyRecurringWeekday == DayOfWeek.Saturday) monthlyBinder.WeekDay = BelveNex.Triggers.Stock.WeekDay.Saturday;
                    else if (schedule.MonthlyRecurringWeekday == DayOfWeek.Sunday) monthlyBinder.WeekDay = BelveNex.Triggers.Stock.WeekDay.Sunday;

                    if (schedule.MonthlyRecurringWeekdayOccurrence == MonthlyRecurringWeekdayOccurrence.First) monthlyBinder.WeekIndex = BelveNex.Triggers.Stock.WeekIndex.First;
                    else if (schedule.MonthlyRecurringWeekdayOccurrence == MonthlyRecurringWeekdayOccurrence.Second) monthlyBinder.WeekIndex = BelveNex.Triggers.Stock.WeekIndex.Second;
                    else if (schedule.MonthlyRecurringWeekdayOccurrence == MonthlyRecurringWeekdayOccurrence.Third) monthlyBinder.WeekIndex = BelveNex.Triggers.Stock.WeekIndex.Third;
                    else if (schedule.MonthlyRecurringWeekdayOccurrence == MonthlyRecurringWeekdayOccurrence.Fourth) monthlyBinder.WeekIndex = BelveNex.Triggers.Stock.WeekIndex.Fourth;

                    // The Last recurrence mode keeps the mapped weekday but moves to its last
                    // occurrence in the month, overriding the index set above.
                    if (schedule.MonthlyRecurrence == MonthlyRecurrenceMode.Last) monthlyBinder.WeekIndex = BelveNex.Triggers.Stock.WeekIndex.Last;
                }

                // Only the months listed on the exclusion are allowed in the search.
                foreach (int month in schedule.Months) monthlyBinder.Months.Add(month);

                DateTimeOffset nextMonthlyDate;
                // An exclusion applies only when the first monthly date found after the day before
                // date is date itself. The time window is then checked.
                if (MonthlyInstance.SGetNextIncludedDate(monthlyBinder, startDate, out nextMonthlyDate)) if (nextMonthlyDate.Date == date.Date) return IsInTimeframe(schedule.StartTime, schedule.EndTime, date);
            }
            else if (schedule.Mode == ExclusionMode.Specific) {
                // A MinValue specific date means no day restriction, so only the time window
                // decides, and it does so on every day.
                if (schedule.SpecificDate == DateTimeOffset.MinValue) {
                    return IsInTimeframe(schedule.StartTime, schedule.EndTime, date);
                }
                else if (schedule.SpecificDate.Date == date.Date) return IsInTimeframe(schedule.StartTime, schedule.EndTime, date);
            }
            else if (schedule.Mode == ExclusionMode.Holidays) {
                // As in the monthly mode, the search starts a day early so that a holiday on date
                // itself counts as the next holiday.
                DateTimeOffset fromDate = date.AddDays(-1);

                // The list preloaded by GetFutureLaunchDates is used while it is set, for its
                // country. Otherwise the holidays are loaded from the files for this call alone.
                IEnumerable<DateTimeOffset> holidays = _Holidays;
                // A separate load happens for each call made outside a GetFutureLaunchDates run,
                // or for a country other than the preloaded one.
                if (_Holidays == null || _HolidaysCountry != schedule.HolidayCountry) holidays = HolidayInstance.LoadSortedHolidays(new[] { schedule.HolidayCountry }, holidayFilePaths, fromDate);

                DateTimeOffset nextIncludedHolidayDate;
                if (HolidayInstance.GetNextIncludedDate(holidays, fromDate, fromDate, out nextIncludedHolidayDate)) if (nextIncludedHolidayDate.Date == date.Date) {
                        return IsInTimeframe(schedule.StartTime, schedule.EndTime, date);
                    }
            }
            return false;
        }

        /// <summary>
        /// True as soon as any one of the binder's exclusions contains date; with no exclusions the
        /// result is false.
        /// </summary>
        private bool IsDateExcluded(DateTimeOffset date) {
            bool excluded = false;
            // MinValue stands for "no further date", which no exclusion can hold.
            if (date == DateTimeOffset.MinValue) return false;
            foreach (ScheduleExclusion schedule in ScheduleBinder.Exclusions) {
                if (IsInsideExcludeSchedule(date, schedule)) {
                    excluded = true;
                    break;
                }
            }
            return excluded;
        }

        /// <summary>
        /// Returns the first included, non-excluded date from the subclass recurrence, or MinValue
        /// when the search runs out or passes the end date or the binder's own end date.
        /// </summary>
        private DateTimeOffset GetNextLaunchDate(DateTimeOffset from) {
            bool noFurtherDate;
            DateTimeOffset nextDate = DateTimeOffset.MinValue;
            DateTimeOffset tempDate;
            DateTimeOffset endPeriod = _EndDate;

            // With no end date set, the search stops five years after from, so a recurrence whose
            // dates are all excluded cannot loop forever.
            if (_EndDate == DateTimeOffset.MinValue)
                endPeriod = from.AddMonths(60); // 5 years

            // noFurtherDate is true once no further date can be found or the limit is passed. The
            // loop goes on only while a date was found and that date is excluded.
            noFurtherDate = !GetNextIncludedDate(ScheduleBinder, from, out tempDate);
            // The first candidate is checked only for exclusion. The end limits apply to it only
            // in the final test below.
            bool isDateExcluded = IsDateExcluded(tempDate);
            while (!noFurtherDate && isDateExcluded) {
                // Each retry searches onward from the excluded candidate itself.
                noFurtherDate = !GetNextIncludedDate(ScheduleBinder, tempDate, out tempDate);
                if (!noFurtherDate) noFurtherDate = tempDate > endPeriod;
                isDateExcluded = IsDateExcluded(tempDate);
            }
            // A binder end date further limits the result; a date exactly equal to it is still
            // accepted.
            if (!noFurtherDate && (!ScheduleBinder.HasEndDate || tempDate <= ScheduleBinder.EndDate)) {
                nextDate = tempDate;
            }
            return nextDate;
        }

        /// <summary>
        /// Returns nextDate shifted for a daylight-saving change between the last launch and the
        /// stored next launch, using the first adjustment rule that ends after fromDate. In most
        /// cases nextDate is returned unchanged.
        /// </summary>
        private DateTimeOffset ChkDayLightSaving(DateTimeOffset fromDate, DateTimeOffset nextDate) {
            DateTimeOffset nextDateCorrected = nextDate;

            // SYS-1214 if last execution is in daylight and next launch date is not, the time zone is correct peridiocally and a new launch date is assigned
            // - in winter: daylight change
            bool lastLaunchDSavingTime = System.TimeZoneInfo.Local.IsDaylightSavingTime(ScheduleBinder.LastLaunchDate);
            bool nextLaunchDSavingTime = System.TimeZoneInfo.Local.IsDaylightSavingTime(NextLaunchDate);
            // Corrections apply only when exactly one of the last and next launches falls in
            // daylight time.
            if (lastLaunchDSavingTime ^ nextLaunchDSavingTime) {
                bool timeLaunchInvalid = System.TimeZoneInfo.Local.IsInvalidTime(nextDate.DateTime);
                bool timeFromAmbiguous = System.TimeZoneInfo.Local.IsAmbiguousTime(fromDate);
                bool timeNextAmbiguous = System.TimeZoneInfo.Local.IsAmbiguousTime(nextDate.DateTime);
                bool timeFromDSavingTime = System.TimeZoneInfo.Local.IsDaylightSavingTime(fromDate);
                if (timeNextAmbiguous || timeFromAmbiguous || timeLaunchInvalid) {
                    System.TimeZoneInfo.AdjustmentRule[] rules = System.TimeZoneInfo.Local.GetAdjustmentRules();
                    foreach (System.TimeZoneInfo.AdjustmentRule rule in rules) {
                        if (rule.DateEnd > fromDate.DateTime) {
                            if (timeLaunchInvalid) {
                                // A clock time that does not exist (inside the spring-forward gap)
                                // is moved forward by the rule's daylight delta, and the offset is
                                // moved by the same delta.
                                nextDateCorrected = new DateTimeOffset(nextDate.DateTime + rule.DaylightDelta, nextDate.Offset + rule.DaylightDelta);
                            }
                            // amb - ref
                            // amb - amb
                            else if (timeFromDSavingTime && timeNextAmbiguous) {
                                // An ambiguous next time while fromDate is in daylight time keeps
                                // its clock time but takes fromDate's offset.
                                nextDateCorrected = new DateTimeOffset(nextDate.DateTime, fromDate.Offset);
                            }
                            // amb - noamb
                            // noamb - amb
                            else if (timeFromDSavingTime && timeFromAmbiguous) {
                                // When fromDate itself is ambiguous and in daylight time,
                                // fromDate's clock time is used with nextDate's offset.
                                nextDateCorrected = new DateTimeOffset(fromDate.DateTime, nextDate.Offset);
                            }
                            break;
                        }
                    }
                }
            }
            return nextDateCorrected;
        }

        /// <summary>
        /// Steps through launch dates one at a time from sourceDate until one is not earlier than
        /// after. It returns MinValue if the dates run out first.
        /// </summary>
        private DateTimeOffset GetNextLaunchDateAfter(DateTimeOffset sourceDate, DateTimeOffset after) {
            DateTimeOffset nextLaunchDate = GetNextLaunchDate(sourceDate);
            while (nextLaunchDate < after && nextLaunchDate != DateTimeOffset.MinValue)
                nextLaunchDate = GetNextLaunchDate(nextLaunchDate);

            return nextLaunchDate;
        }

        public ArrayList GetFutureLaunchDates(System.DateTime startPeriod, System.DateTime endPeriod, System.DateTime maxTimeout) {
            return GetFutureLaunchDates(startPeriod, endPeriod, maxTimeout, -1);
        }

        /// <summary>
        /// Returns local DateTime values in an ArrayList. maxTimeout is compared with
        /// DateTime.UtcNow, so it must be a UTC time. A maxDates of -1 means no count limit.
        /// </summary>
        public ArrayList GetFutureLaunchDates(System.DateTime startPeriod, System.DateTime endPeriod, System.DateTime maxTimeout, int maxDates) {
            DateTimeOffset endDate = DateTimeOffset.MinValue;
            // The current end date is saved so that the finally block can restore it after the
            // listing.
            if (_EndDate.DateTime != System.DateTime.MinValue) {
                endDate = new DateTimeOffset(_EndDate.DateTime);
            }

            ArrayList result = new ArrayList();
            try {
                // Limits GetNextLaunchDate to the requested period while the listing runs.
                _EndDate = endPeriod;

                DateTimeOffset nextDate = startPeriod;
                var nextIncludedTime = DateTimeOffset.MinValue;
                var IsEndReached = false;
                var IsMaxTimeoutReached = false;

                // The stored next launch is listed first when it is still ahead of now and falls
                // inside the requested period.
                if (NextLaunchDate >= System.DateTime.UtcNow && NextLaunchDate >= nextDate && NextLaunchDate < endPeriod) {
                    result.Add(NextLaunchDate.LocalDateTime);
                }

                // Retrieves the Holidays
                _Holidays = null;
                // Holidays are preloaded only for the first holiday exclusion found. Other
                // countries are loaded per call in IsInsideExcludeSchedule.
                foreach (var schedule in ScheduleBinder.Exclusions) {
                    if (schedule.Mode == ExclusionMode.Holidays) {
                        _Holidays = HolidayInstance.LoadSortedHolidays(new[] { schedule.HolidayCountry }, HolidayFilePaths.ToArray(), startPeriod);
                        _HolidaysCountry = schedule.HolidayCountry;
                        break;
                    }
                }

                nextIncludedTime = NextLaunchDate;
                while (!IsEndReached && !IsMaxTimeoutReached) {
                    // Each pass resumes from the last date found and asks for the next one at or
                    // after it. A MinValue result, or a date at or past endPeriod, ends the loop.
                    nextIncludedTime = GetNextLaunchDateAfter(nextIncludedTime, nextDate);
                    if (nextIncludedTime != DateTimeOffset.MinValue && nextIncludedTime < endPeriod) result.Add(nextIncludedTime.LocalDateTime);
                    else IsEndReached = true;
                    nextDate = nextIncludedTime;
                    // The timeout is checked after each date found, so at least one search always
                    // runs.
                    if (System.DateTime.UtcNow > maxTimeout) IsMaxTimeoutReached = true;
                    if (maxDates > -1 && result.Count >= maxDates) {
                        IsEndReached = true;
                    }
                }
            }
            finally {
                // The preloaded holidays serve this listing only.
                _Holidays = null;
                // With no saved end date, _EndDate goes back to MinValue, which restores the
                // five-year horizon.
                if (endDate.DateTime != System.DateTime.MinValue) {
                    _EndDate = new DateTimeOffset(endDate.DateTime);
                }
                else {
                    _EndDate = DateTimeOffset.MinValue;
                }
            }
            return result;
        }


        /// <summary>
        /// Implemented by each schedule type: computes the next date of its recurrence from
        /// fromDate. It returns false when there is none, and nextIncludedDate is then not usable.
        /// </summary>
        protected abstract bool GetNextIncludedDate(ScheduleBinder scheduleBinder, DateTimeOffset fromDate, out DateTimeOffset nextIncludedDate);

        /// <summary>
        /// Filled once in ScheduleInstance_Initialized with the system and user holiday files from
        /// the configuration path.
        /// </summary>
        protected List<string> HolidayFilePaths { get; private set; }

        /// <summary>
        /// The binder must be a ScheduleBinder; otherwise the cast throws InvalidCastException.
        /// </summary>
        protected ScheduleBinder ScheduleBinder => (ScheduleBinder)Binder;

        protected DateTimeOffset NextLaunchDate {
            get => _NextLaunchDate;
            // Non-MinValue values are cut to whole seconds and marked as possible on the binder.
            // MinValue marks the schedule as having no further launch. Either way the binder's
            // copy is updated and a trigger update is raised.
            private set {
                if (value != DateTimeOffset.MinValue) {
                    _NextLaunchDate = DiscardMillis(value);
                    ScheduleBinder.Possible = true;
                    ScheduleBinder.NextLaunchDate = _NextLaunchDate;
                }
                else {
                    _NextLaunchDate = DateTimeOffset.MinValue;
                    ScheduleBinder.Possible = false;
                    ScheduleBinder.NextLaunchDate = DateTimeOffset.MinValue;
                }
                RaiseTriggerUpdate();
            }
        }

        /// <summary>
        /// Reads the next launch date straight into the field, so this first load keeps its
        /// milliseconds and raises no update.
        /// </summary>
        protected virtual void ScheduleInstance_Initialized(Object sender, InstanceInitializedEventArgs args) {
            HolidayFilePaths = new List<string>();
            HolidayFilePaths.Add(Path.Combine(RuntimeLibrary.ConfigurationPath, "Holidays.aho"));
            HolidayFilePaths.Add(Path.Combine(RuntimeLibrary.ConfigurationPath, "Users.aho"));

            _EndDate = System.DateTimeOffset.MinValue;

            _NextLaunchDate = ScheduleBinder.NextLaunchDate;
        }

        /// <summary>
        /// Fires the trigger when the current second equals the next launch date. It treats any
        /// later time as a missed launch and handles it through the binder's rescheduling settings.
        /// </summary>
        private void ScheduleInstance_Poll(Object sender, PollEventArgs args) {
            if (NextLaunchDate == DateTimeOffset.MinValue) return;

            DateTimeOffset currentDate = DiscardMillis(DateTimeOffset.Now);
            // The clock time of the next launch without an offset, so the local time zone can tell
            // whether that time falls in a daylight-saving gap.
            var dateNextLaunchDate = new DateTime(NextLaunchDate.Year, NextLaunchDate.Month, NextLaunchDate.Day, NextLaunchDate.Hour, NextLaunchDate.Minute, NextLaunchDate.Second, DateTimeKind.Unspecified);
            var timeNextInvalid = System.TimeZoneInfo.Local.IsInvalidTime(dateNextLaunchDate);
            DateTimeOffset nextLaunchDateCorrected;
            var rules = System.TimeZoneInfo.Local.GetAdjustmentRules();
            TimeSpan correctionTime = default(TimeSpan);
            foreach (var rule in rules) {
                if (rule.DateEnd > currentDate) {
                    correctionTime = rule.DaylightDelta;
                    break;
                }
            }
            // Same clock time with the offset raised by the daylight delta. For example, 02:30
            // +01:00 with a one-hour delta becomes 02:30 +02:00.
            nextLaunchDateCorrected = new DateTimeOffset(NextLaunchDate.Year, NextLaunchDate.Month, NextLaunchDate.Day, NextLaunchDate.Hour, NextLaunchDate.Minute, NextLaunchDate.Second, NextLaunchDate.Offset + correctionTime);

            // Exact second match: the next date is computed before firing, with TaskLate "0"
            // meaning on time, and the launch time is recorded.
            if (currentDate == NextLaunchDate) {
                NextLaunchDate = GetNextLaunchDate(NextLaunchDate);

                base.FireTrigger(new FiringParameters { { "TaskLate", "0" } });
                ScheduleBinder.LastLaunchDate = currentDate;
                RaiseTriggerUpdate();
            }
            else if (currentDate > NextLaunchDate || (timeNextInvalid && discardMin(currentDate) > discardMin(nextLaunchDateCorrected))) {
                if (ScheduleBinder.ReschedulingTime == ReschedulingTime.Skip) {
                    // Skip: the missed date is dropped and the first date not before now is used.
                    NextLaunchDate = GetNextLaunchDateAfter(NextLaunchDate, currentDate);
                }
                else if (ScheduleBinder.ReschedulingTime == ReschedulingTime.Execute) {
                    // Execute: the next date is counted on from the last real launch when one
                    // exists, otherwise from now.
                    if (ScheduleBinder.LastLaunchDate != DateTimeOffset.MinValue) NextLaunchDate = GetNextLaunchDateAfter(ScheduleBinder.LastLaunchDate, currentDate);
                    else NextLaunchDate = GetNextLaunchDate(currentDate);
                }
                else if (ScheduleBinder.ReschedulingTime == ReschedulingTime.Disable) {
                    NextLaunchDate = DateTimeOffset.MinValue;
                    ScheduleBinder.IsEnabled = false;
                }

                // The action runs independently of the rescheduling choice above: Execute fires
                // once with TaskLate "-1" to mark a late run, and Disable turns the binder off.
                if (ScheduleBinder.ReschedulingAction == ReschedulingAction.Execute) {
                    base.FireTrigger(new FiringParameters { { "TaskLate", "-1" } });
                    ScheduleBinder.LastLaunchDate = currentDate;
                }
                else if (ScheduleBinder.ReschedulingAction == ReschedulingAction.Disable) {
                    ScheduleBinder.ReschedulingAction = BelveNex.Triggers.Stock.Binders.ReschedulingAction.Disable;
                    ScheduleBinder.IsEnabled = false;
                }
                RaiseTriggerUpdate();
            }
        }

        /// <summary>
        /// Controla que no se cuenten los minutos en este check. 
        /// </summary>
        private DateTime discardMin(DateTime aDate) {
            // Result keeps the date and hour only, for example 14:37:12 becomes 14:00:00, with an
            // unspecified DateTime kind.
            return new DateTime(aDate.Year, aDate.Month, aDate.Day, aDate.Hour, 0, 0);
        }

        /// <summary>
        /// Controla que no se cuenten los minutos en este check. 
        /// </summary>
        private DateTimeOffset discardMin(DateTimeOffset aDate) {
            // Same hour truncation, keeping the original offset, so comparisons still use the same
            // instant base.
            return new DateTimeOffset(aDate.Year, aDate.Month, aDate.Day, aDate.Hour, 0, 0, aDate.Offset);
        }

        /// <summary>
        /// Detaching the handlers stops later Initialized or Poll events from reaching this
        /// disposed instance.
        /// </summary>
        public override void Dispose() {
            base.Dispose();
            base.Initialized -= ScheduleInstance_Initialized;
            base.Poll -= ScheduleInstance_Poll;
        }
    }
}
