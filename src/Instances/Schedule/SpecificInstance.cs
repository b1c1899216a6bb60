using System;
using System.Collections.Generic;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Runtime;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Schedule
{
    public class SpecificInstance : ScheduleInstance
    {
        private SortedSet<DateTimeOffset> _SortedDays;

        /// <summary>
        /// Processes the list of specified dates
        /// </summary>
        /// <param name="sender">The object that fired the event, typically the state machine</param>
        /// <param name="args">An InstanceInitializedEventArgs that contains the event data</param>
        protected override void ScheduleInstance_Initialized(Object sender, InstanceInitializedEventArgs args)
        {
            base.ScheduleInstance_Initialized(sender, args);

            //copy the DateTimeOffset dates from the schedulebinder to a local SortedSet
            _SortedDays = new SortedSet<DateTimeOffset>();
            foreach (DateTimeOffset offset in ScheduleBinder.CustomSchedules) _SortedDays.Add(offset);
        }

        protected override bool GetNextIncludedDate(ScheduleBinder scheduleBinder, DateTimeOffset fromDate, out DateTimeOffset nextIncludedDate)
        {
            nextIncludedDate = DateTimeOffset.MinValue;
            DateTimeOffset fromDateDate = fromDate.Date;
            DateTimeOffset nextLaunchDate = NextLaunchDate;
            // Before the start day, the stored NextLaunchDate is returned instead of a listed
            // date.
            if (DateTimeOffset.Compare(fromDateDate, nextLaunchDate.Date) < 0)

            {
                nextIncludedDate = nextLaunchDate;
                return true;
            }
            else
            {
                foreach (DateTimeOffset offset in _SortedDays)
                {
                    // Only a date strictly after fromDate counts, so a date that has just fired is
                    // not returned again. When none are left, the method returns false with
                    // MinValue.
                    if (offset > fromDate)
                    {
                        nextIncludedDate = offset;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
