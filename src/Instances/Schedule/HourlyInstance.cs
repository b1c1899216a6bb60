using System;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Schedule
{
    public class HourlyInstance : ScheduleInstance
    {
        protected override bool GetNextIncludedDate(BelveNex.Triggers.Stock.Binders.ScheduleBinder scheduleBinder, DateTimeOffset fromDate, out DateTimeOffset nextIncludedDate)
        {
            DateTimeOffset nextLaunchDate = NextLaunchDate;
            // On or before the start day, NextLaunchDate is returned unchanged.
            if (DateTimeOffset.Compare(fromDate.Date, nextLaunchDate.Date) >= 0)
                // The interval is added in UTC and then converted back, so a clock change neither
                // shortens nor stretches the gap.
                nextIncludedDate = fromDate.ToUniversalTime().AddHours(scheduleBinder.Interval).ToLocalTime();
            else
                nextIncludedDate = nextLaunchDate;
            return true;
        }
    }
}
