using System;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Schedule
{
    public class DailyInstance : ScheduleInstance
    {
        protected override bool GetNextIncludedDate(BelveNex.Triggers.Stock.Binders.ScheduleBinder scheduleBinder, DateTimeOffset fromDate, out DateTimeOffset nextIncludedDate)
        {
            DateTimeOffset nextLaunchDate = NextLaunchDate;
            // On or before the start day, NextLaunchDate is returned unchanged.
            if (DateTimeOffset.Compare(fromDate.Date, nextLaunchDate.Date) >= 0)
                // The days are added to the local wall-clock time, which keeps the time of day
                // across daylight-saving changes.
                nextIncludedDate = fromDate.DateTime.AddDays(scheduleBinder.Interval);
            else
                nextIncludedDate = nextLaunchDate;
            return true;
        }
    }
}
