/*
 * Works out the next run date for a weekly schedule. If fromDate falls on a day before
 * NextLaunchDate's day, NextLaunchDate itself is returned. Otherwise the search steps one day at a
 * time from the day after fromDate until it reaches a weekday listed in the binder's Weekdays. If
 * that day lies in a later Monday-to-Sunday week than fromDate, Interval - 1 further weeks are
 * skipped. All day steps go through AddDays, so the clock time of fromDate is kept.
 */
using System;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Schedule
{
    public class WeeklyInstance : ScheduleInstance
    {
        protected override bool GetNextIncludedDate(BelveNex.Triggers.Stock.Binders.ScheduleBinder scheduleBinder, DateTimeOffset fromDate, out DateTimeOffset nextIncludedDate)
        {
            nextIncludedDate = DateTimeOffset.MinValue;

            DateTimeOffset fromDateDate = fromDate.Date;
            DateTimeOffset nextLaunchDate = NextLaunchDate;
            // Compares calendar days only, so a fromDate later on NextLaunchDate's own day already
            // searches onward.
            if (DateTimeOffset.Compare(fromDateDate, nextLaunchDate.Date) >= 0)

            {
                bool bFound = false;
                DateTimeOffset nextDate;
                // The search starts on the next day, so fromDate's own weekday is found again only
                // a week later.
                nextDate = AddDays(fromDate, 1);
                // With no weekday chosen there is no next date.
                while (!bFound && scheduleBinder.Weekdays.Count > 0)
                {
                    foreach (DayOfWeek checkDay in scheduleBinder.Weekdays)
                    {
                        if (checkDay == nextDate.DayOfWeek)
                        {
                            bFound = true;
                            break;
                        }
                    }
                    if (!bFound)
                        nextDate = AddDays(nextDate, 1);
                }

                if (!bFound)
                {
                    return false;
                }

                // Example: from a Friday with Weekdays {Monday} and Interval 2, the Monday three
                // days on is in a new week, so 7 days are added and the result is ten days after
                // fromDate.
                if (!DaysBelongToSameWeek(fromDate, nextDate))
                    nextDate = AddDays(nextDate, ((scheduleBinder.Interval - 1) * 7));
                nextIncludedDate = nextDate;
            }
            else
                nextIncludedDate = nextLaunchDate;
            return true;
        }
        /// <summary>
        /// Weeks run Monday to Sunday.
        /// </summary>
        private static bool DaysBelongToSameWeek(DateTimeOffset date1, DateTimeOffset date2)
        {
            DateTimeOffset earlierDate, laterDate;
            if (date1 < date2)
            {
                earlierDate = date1;
                laterDate = date2;
            }
            else
            {
                earlierDate = date2;
                laterDate = date1;
            }
            // The number of days subtracted is how far the earlier day is from the end of its
            // week. Example: from a Wednesday, a later date less than 5 days on (Sunday at the
            // latest, at the same clock time) counts as the same week, and the following Monday
            // does not.
            if (earlierDate.DayOfWeek == System.DayOfWeek.Monday && AddDays(laterDate, -7) < earlierDate)
                return true;
            else if (earlierDate.DayOfWeek == System.DayOfWeek.Tuesday && AddDays(laterDate, -6) < earlierDate)
                return true;
            else if (earlierDate.DayOfWeek == System.DayOfWeek.Wednesday && AddDays(laterDate, -5) < earlierDate)
                return true;
            else if (earlierDate.DayOfWeek == System.DayOfWeek.Thursday && AddDays(laterDate, -4) < earlierDate)
                return true;
            else if (earlierDate.DayOfWeek == System.DayOfWeek.Friday && AddDays(laterDate, -3) < earlierDate)
                return true;
            else if (earlierDate.DayOfWeek == System.DayOfWeek.Saturday && AddDays(laterDate, -2) < earlierDate)
                return true;
            else if (earlierDate.DayOfWeek == System.DayOfWeek.Sunday && AddDays(laterDate, -1) < earlierDate)
                return true;
            else return false;
        }

        /// <summary>
        /// Adds 24 hours per whole day, since days is cast to int. The round trip through universal
        /// time yields a local-kind DateTime, so the returned value carries the local zone's offset
        /// for the new date.
        /// </summary>
        private static DateTimeOffset AddDays(DateTimeOffset date, double days)
        {
            TimeSpan span = new TimeSpan((int)days * 24, 0, 0);
            DateTime localDate = date.DateTime.Add(span);
            return localDate.ToUniversalTime().ToLocalTime();
        }
    }
}
