// Stand-in for the maker's stock trigger definitions library: the Schedule trigger type, its
// binder (the settings the product's editor writes) and its enums, with the members that the
// runtime reads and writes. Plain data, no logic.
using System;
using System.Collections.Generic;
using BelveNex.Triggers.Stock.Binders.Schedule;

namespace BelveNex.Triggers.Stock
{
    public class ScheduleTrigger { }

    public enum WeekDay { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

    /// <summary>Which occurrence of a weekday in the month; counts from zero at First.</summary>
    public enum WeekIndex { First, Second, Third, Fourth, Last }

    /// <summary>
    /// How a Monthly schedule picks its day. The second set of names is the one a Monthly
    /// exclusion uses for the same days.
    /// </summary>
    public enum MonthMeasure
    {
        DayIndex, LastDayOfMonth, WorkdayIndex, LastWorkdayOfMonth, WeekDay,
        First = DayIndex, Last = LastDayOfMonth, Specific = DayIndex, Workday = WorkdayIndex
    }
}

namespace BelveNex.Triggers.Stock.Binders
{
    /// <summary>What every binder has: whether the trigger is enabled.</summary>
    public abstract class TriggerBinder : IBinder
    {
        public bool IsEnabled { get; set; } = true;
        public bool IgnoreExistingCondition { get; set; } = true;
    }

    public enum ScheduleMode { Second, Minute, Hourly, Daily, Weekly, Monthly, Specific, Holiday }

    /// <summary>What a late launch does to the next launch date.</summary>
    public enum ReschedulingTime { Skip, Execute, Disable }

    /// <summary>What a late launch does now.</summary>
    public enum ReschedulingAction { Skip, Execute, Disable }

    public class ScheduleBinder : TriggerBinder
    {
        public ScheduleMode Mode { get; set; }
        public int Interval { get; set; } = 1;
        public DateTimeOffset NextLaunchDate { get; set; }
        public DateTimeOffset LastLaunchDate { get; set; }
        public bool Possible { get; set; }
        public bool HasEndDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public ReschedulingTime ReschedulingTime { get; set; }
        public ReschedulingAction ReschedulingAction { get; set; }
        public List<ScheduleExclusion> Exclusions { get; set; } = new List<ScheduleExclusion>();

        // Weekly
        public List<DayOfWeek> Weekdays { get; set; } = new List<DayOfWeek>();

        // Monthly
        public MonthMeasure MonthMeasure { get; set; }
        public int DayIndex { get; set; } = 1;
        public int WorkDayIndex { get; set; } = 1;
        public WeekDay WeekDay { get; set; }
        public WeekIndex WeekIndex { get; set; }
        public List<int> Months { get; set; } = new List<int>();

        // Specific
        public List<DateTimeOffset> CustomSchedules { get; set; } = new List<DateTimeOffset>();

        // Holiday: the countries or categories of the holiday files
        public List<string> HolidayCategories { get; set; } = new List<string>();
    }
}

namespace BelveNex.Triggers.Stock.Binders.Schedule
{
    public enum ExclusionMode { Days, Monthly, Specific, Holidays }

    public enum MonthlyRecurrenceMode { EveryFirstDayOfEvery, EveryLastDayOfEvery, Specific, Workday, Weekday, Last }

    public enum MonthlyRecurringWeekdayOccurrence { First, Second, Third, Fourth }

    /// <summary>A period in which a schedule does not launch.</summary>
    public class ScheduleExclusion
    {
        public ExclusionMode Mode { get; set; }
        public TimeSpan StartTime { get; set; } = TimeSpan.Zero;
        public TimeSpan EndTime { get; set; } = new TimeSpan(23, 59, 59);

        // Days
        public List<DayOfWeek> Weekdays { get; set; } = new List<DayOfWeek>();

        // Monthly
        public MonthlyRecurrenceMode MonthlyRecurrence { get; set; }
        public int MonthlyRecurringDayIndex { get; set; } = 1;
        public int MonthlyRecurringWorkdayIndex { get; set; } = 1;
        public DayOfWeek MonthlyRecurringWeekday { get; set; }
        public MonthlyRecurringWeekdayOccurrence MonthlyRecurringWeekdayOccurrence { get; set; }
        public List<int> Months { get; set; } = new List<int>();

        // Specific
        public DateTimeOffset SpecificDate { get; set; }

        // Holidays
        public string HolidayCountry { get; set; }
    }
}
