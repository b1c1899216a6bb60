using System;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Schedule
{
    public class SecondInstance : ScheduleInstance
    {
        protected override bool GetNextIncludedDate(BelveNex.Triggers.Stock.Binders.ScheduleBinder scheduleBinder, DateTimeOffset fromDate, out DateTimeOffset nextIncludedDate)
        {
            DateTime fromDateDate = fromDate.Date;
            DateTimeOffset nextLaunchDate = NextLaunchDate;
            // On or before the start day, NextLaunchDate is returned unchanged.
            if (DateTime.Compare(fromDateDate, nextLaunchDate.Date) >= 0)

            {
                int Interval = ScheduleBinder.Interval;

                // Fix for BRG-A-13-130: Delay in executing the schedules occurs intermittently
                if (Interval >= 86400) //Handle it the old way if longer than 24 hours to avoid issue with DST
                {
                    nextIncludedDate = fromDate.DateTime.AddSeconds(Interval);
                }
                else
                {
                    // Shorter intervals are added in UTC and then converted back, so a clock
                    // change neither shortens nor stretches the gap.
                    DateTimeOffset utcField = fromDate.ToUniversalTime();
                    utcField = utcField.AddSeconds(Interval);
                    nextIncludedDate = utcField.ToLocalTime();
                }
            }
            else
                nextIncludedDate = NextLaunchDate;
            return true;
        }
    }
}
