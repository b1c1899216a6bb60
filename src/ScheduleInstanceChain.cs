using System;
using System.Collections;
using System.Runtime.InteropServices;

using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Runtime;

namespace BelveNex.Triggers.Stock.Runtime
{
    /// <summary>
    /// Trigger Runtime
    /// </summary>
    [Guid("89FFA195-EA96-482B-A465-D11C48047D0A")] 
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [TriggerRuntime(typeof(ScheduleTrigger), RuntimeInstance = typeof(ScheduleInstance), PollIntervalMs = 250, Host = default(HostProcess))]
    public class ScheduleInstanceChain : TriggerInstanceChain, ILaunchDateReporter
    {
        /// <summary>
        /// Creates a instances based on the Schedule Mode property of the ScheduleTrigger
        /// </summary>
        protected override TriggerInstance CreateInstance(BelveNex.Triggers.IBinder binder)
        {
            // Binders with an unknown mode get no instance.
            ScheduleBinder scheduleBinder = (ScheduleBinder)binder;
            switch (scheduleBinder.Mode)
            {
                case ScheduleMode.Daily:
                    return new Instances.Schedule.DailyInstance();
                case ScheduleMode.Holiday:
                    return new Instances.Schedule.HolidayInstance();
                case ScheduleMode.Hourly:
                    return new Instances.Schedule.HourlyInstance();
                case ScheduleMode.Minute:
                    return new Instances.Schedule.MinuteInstance();
                case ScheduleMode.Monthly:
                    return new Instances.Schedule.MonthlyInstance();
                case ScheduleMode.Second:
                    return new Instances.Schedule.SecondInstance();
                case ScheduleMode.Specific:
                    return new Instances.Schedule.SpecificInstance();
                case ScheduleMode.Weekly:
                    return new Instances.Schedule.WeeklyInstance();
                default:
                    return null;
            }
        }
        /// <summary>
        /// Return a ArrayList of DateTimes which represent a predicted series of dates this trigger should have been started.  
        /// 
        /// maxTimeout will restrict the search for these dates to the MaxTimeout (time span) from now.  So if StartPeriod is
        /// set to 30 days from now and MaxTimeout is set to 2 seconds (TimeSpan(0,0,0,2)) then you are likely to only get the date
        /// you are looking for and nothing beyond that date because you are likely to timeout during computation.
        ///  
        /// If there is ever a reason that the dates can't be calculated NULL is returned.  
        /// </summary>
        public ArrayList GetFutureLaunchDates(string triggerId, DateTime StartPeriod, DateTime EndPeriod, DateTime MaxTimeout)
        {
            // Null when the trigger is not found or not a schedule.
            ScheduleInstance instance = this.GetInstance(triggerId) as ScheduleInstance; 

            if (instance == null)
                return null;
            return instance.GetFutureLaunchDates(StartPeriod, EndPeriod, MaxTimeout);
        }
        /// <summary>
        /// Get all the future launch dates for this Schedule Trigger.  
        /// 
        /// The arraylist returned is the array is represented by the triggerId and 
        /// an array of future launch dates.  The array is like this: [Id1, [FutureLaunches], Id2, FutureLaunches] ...
        /// Id[x] is always a string and FutureLaunches[x] is always an array of DateTimes.  Some schedules wont have any future launch 
        /// dates so there will be an empty array [].
        /// 
        /// maxTimeout will restrict the search for these dates to the MaxTimeout (time span) from now.  So if StartPeriod is
        /// set to 30 days from now and MaxTimeout is set to 2 seconds (TimeSpan(0,0,0,2)) then you are likely to only get the date
        /// you are looking for and nothing beyond that date because you are likely to timeout during computation.
        ///  
        /// If there is ever a reason that the dates can't be calculated NULL is returned.  
        /// </summary>
        public ArrayList GetAllFutureLaunchDates(DateTime StartPeriod, DateTime EndPeriod, DateTime MaxTimeout, bool includeDisabled)
        {
            ArrayList masterList = new ArrayList();
            this.ForEachInstance(delegate(TriggerInstance instance)
            {
                ScheduleInstance theInstance = (ScheduleInstance)instance;
                ArrayList futureLaunches = theInstance.GetFutureLaunchDates(StartPeriod, EndPeriod, MaxTimeout);
                // Instances whose dates cannot be worked out are left out, so each Id is always
                // followed by its list.
                if (futureLaunches != null)
                {
                    masterList.Add(instance.Id);
                    masterList.Add(futureLaunches);
                }
            }, includeDisabled);
            return masterList;
        }
    }
}
