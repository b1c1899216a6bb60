using System;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Schedule
{
    public class MonthlyInstance : ScheduleInstance
    {
        private DateTimeOffset _FirstLaunchDate;

        /// <summary>
        /// This function gets the day of the month based on the parameters
        /// </summary>
        /// <param name="month">The month that we want to find the date for</param>
        /// <param name="year">The year that we want to find the date for</param>
        /// <param name="occurrence">The occurrence of the given weekday we are looking for</param>
        /// <param name="weekday">The weekday we want to find the day of</param>
        /// <returns>The day of the month, or 0 if there is no such day</returns>
        private static int GetWeekdayInMonth(int month, int year, BelveNex.Triggers.Stock.WeekIndex occurrence, DayOfWeek weekday)
        {
            // The first loop only has to look at days 1 to 7, because every weekday falls exactly
            // once in the first seven days of any month.
            int DayCount = 0;
            bool bFound = false;

            DayCount = 1;
            while (DayCount <= 7 && !bFound)
            {
                if (new DateTime(year, month, DayCount).DayOfWeek == weekday)
                    bFound = true;
                else
                    DayCount += 1;
            }

            if (bFound)
            {
                // For Last, the candidates are tried from the fifth occurrence downward, and the
                // first one that fits in the month is returned. Example: if the first Friday is
                // the 2nd of a 30-day month, day 30 is tried first (2 + 28), and it fits.
                if (occurrence == BelveNex.Triggers.Stock.WeekIndex.Last)
                {
                    bFound = false;
                    for (int i = 5; i > 0 && !bFound; i--)
                    {
                        if (((DayCount + ((i - 1) * 7)) <= DateTime.DaysInMonth(year, month)))
                        {
                            bFound = true;
                            return (DayCount + ((i - 1) * 7));
                        }
                    }
                }
                else
                {
                    // This assumes WeekIndex counts from zero starting at First. The nth
                    // occurrence is the first one plus (n-1) weeks, and 0 is returned when that
                    // runs past the month end, for example a fifth Monday that does not exist.
                    int i = (int)occurrence + 1;
                    int result = DayCount + ((i - 1) * 7);
                    if (result > DateTime.DaysInMonth(year, month))
                        return 0;
                    else
                        return result;
                }
            }
            // The 0 result means "no such day in this month". Callers treat only positive values
            // as a date they can schedule.
            return 0;
        }

        /// <summary>
        /// Tells us if a date is a workday or not
        /// </summary>
        /// <param name="date">The date to test on</param>
        /// <returns>True if the date is a workday</returns>
        private static bool IsWorkday(DateTimeOffset date)
        {
            // Only Saturday and Sunday count as non-workdays. Holidays play no part.
            return (date.DayOfWeek != DayOfWeek.Saturday) && (date.DayOfWeek != DayOfWeek.Sunday);
        }

        /// <summary>
        /// Gets the last work day of the month
        /// </summary>
        /// <param name="month">The month to search in</param>
        /// <param name="year">The year to search in</param>
        /// <returns>The last day of the month as an int.  Will return 0 if not found</returns>
        private static int GetLastWorkDayOfMonth(int month, int year)
        {
            int DayCount = 0;
            // The search starts at day 26 because the last workday always falls within the last
            // three days of a month. Even a 28-day February ends on day 28, and the latest two
            // days before it are weekend at most, so 26 is never later than the answer.
            int i = 26;

            while (i <= DateTime.DaysInMonth(year, month))
            {
                DateTime testDate = new DateTime(year, month, i);
                if (IsWorkday(testDate))
                    DayCount = i;
                i++;
            }
            return DayCount;
        }

        /// <summary>
        /// Gets the workday number of the month
        /// </summary>
        /// <param name="month">The month to search in</param>
        /// <param name="year">The year to search in</param>
        /// <param name="workday">The workday number to search for.  So a "4" could mean "the fourth business day"</param>
        /// <returns>The day of the month you are looking for</returns>
        private static int GetWorkday(int month, int year, int workday)
        {
            // The loop walks forward and counts weekdays until the count reaches the requested
            // number. If the month runs out first, the result is 0. A workday value of 0 or less
            // never matches, so it also returns 0.
            bool bFound = false;
            int DayCount = 0;
            int DayWork = 0;

            DayCount = 1;
            while (!bFound && !(DayCount > DateTime.DaysInMonth(year, month)))
            {
                System.DateTime testDate = new System.DateTime(year, month, DayCount);
                if (IsWorkday(testDate))
                    DayWork += 1;

                if (DayWork == workday)
                    bFound = true;
                else
                    DayCount += 1;
            }

            if (!bFound)
                DayCount = 0; //wasn't found

            return DayCount;
        }

        /// <summary>
        /// Converts from the BelveNex.Triggers.Stock.WeekDay to a
        /// System.DayOfWeek
        /// </summary>
        /// <param name="weekDay">The WeekDay to convert from</param>
        /// <returns>The converted System.DayOfWeek</returns>
        private static System.DayOfWeek GetDayOfWeek(BelveNex.Triggers.Stock.WeekDay weekDay)
        {
            // Any WeekDay value that is not listed here falls back to Monday.
            System.DayOfWeek dowWeekDay = System.DayOfWeek.Monday;
            if (weekDay == BelveNex.Triggers.Stock.WeekDay.Monday)
                dowWeekDay = System.DayOfWeek.Monday;
            else if (weekDay == BelveNex.Triggers.Stock.WeekDay.Tuesday)
                dowWeekDay = System.DayOfWeek.Tuesday;
            else if (weekDay == BelveNex.Triggers.Stock.WeekDay.Wednesday)
                dowWeekDay = System.DayOfWeek.Wednesday;
            else if (weekDay == BelveNex.Triggers.Stock.WeekDay.Thursday)
                dowWeekDay = System.DayOfWeek.Thursday;
            else if (weekDay == BelveNex.Triggers.Stock.WeekDay.Friday)
                dowWeekDay = System.DayOfWeek.Friday;
            else if (weekDay == BelveNex.Triggers.Stock.WeekDay.Saturday)
                dowWeekDay = System.DayOfWeek.Saturday;
            else if (weekDay == BelveNex.Triggers.Stock.WeekDay.Sunday)
                dowWeekDay = System.DayOfWeek.Sunday;
            return dowWeekDay;
        }

        /// <summary>
        /// Finds the next date that a monthly task would run based upon the startDate
        /// and the Monthly settings selected
        /// </summary>
        /// <param name="scheduleBinder">The Monthly schedule binder to use</param>
        /// <param name="fromDate">the date to start searching from</param>
        /// <param name="nextIncludedDate">The date that is the next date that a monthly task would
        /// execute.  This may be DateTimeOffset.MinValue if no such date can be found from the
        /// fromDate and the Monthly settings chosen.  This may occur for example on the 31st of the
        /// month with the fromDate on the first of the month</param>
        /// <returns></returns>
        /// <param name="firstLaunchDate">The launch that every Interval-th month is counted from; MinValue counts from the binder's NextLaunchDate</param>
        public static bool SGetNextIncludedDate(BelveNex.Triggers.Stock.Binders.ScheduleBinder scheduleBinder, DateTimeOffset fromDate, out DateTimeOffset nextIncludedDate, DateTimeOffset firstLaunchDate = default(DateTimeOffset))
        {
            // The method returns false only when the chosen day does not exist in the month that
            // was found. If the 60-month search runs out, it still returns true, and
            // nextIncludedDate stays at MinValue.
            DateTimeOffset futureDate;
            bool bWasFound = true;
            bool bMonthFound = false;
            bool bInFuture = false;
            int newDays = 0;

            nextIncludedDate = DateTimeOffset.MinValue;

            //build futureDate, some date way in the future
            futureDate = fromDate.DateTime.AddMonths(60);

            //look for the next monthly occurrence based on the fromDate and
            //the Monthly settings (Schedule Dates)
            DateTimeOffset startDate = scheduleBinder.NextLaunchDate;

            // Only the date parts are compared. Up to and including the start day itself, the
            // stored NextLaunchDate is what gets returned.
            if (DateTimeOffset.Compare(fromDate.Date, startDate.Date) < 0)
            {
                //then the fromDate is before the startDate, so we're done, so
                //just make nextIncludedDate be the start date
                nextIncludedDate = startDate;
            }
            else
            {
                #region returned from one of those spacial methods
                //Get the number of days before the end of the month from the fromDate year, month
                int DayOfMonth;

                // The first pass checks only the month of fromDate, and only for a day strictly
                // later than fromDate.Day. The same day is treated as already used, so a run on
                // that day moves on to a later date.
                if (scheduleBinder.MonthMeasure == BelveNex.Triggers.Stock.MonthMeasure.DayIndex)
                {
                    //see if the fromDate.Day is < the DayIndex in the current month
                    if (scheduleBinder.DayIndex > fromDate.Day)
                    {
                        //okay, then we know that we will run on the DayIndex date in this month
                        bInFuture = true;
                        newDays = scheduleBinder.DayIndex;
                    }
                }
                else if (scheduleBinder.MonthMeasure == BelveNex.Triggers.Stock.MonthMeasure.LastDayOfMonth)
                {
                    DayOfMonth = DateTime.DaysInMonth(fromDate.Year, fromDate.Month);
                    if (fromDate.Day < DayOfMonth)
                    {
                        bInFuture = true;
                        newDays = DayOfMonth;
                    }
                }
                else if (scheduleBinder.MonthMeasure == BelveNex.Triggers.Stock.MonthMeasure.WorkdayIndex)
                {
                    //get the day number of the given workday in the month
                    newDays = GetWorkday(fromDate.Month, fromDate.Year, scheduleBinder.WorkDayIndex);
                    if (newDays > fromDate.Day)
                        bInFuture = true;
                }
                else if (scheduleBinder.MonthMeasure == BelveNex.Triggers.Stock.MonthMeasure.LastWorkdayOfMonth)
                {
                    //ok, this is going to be tricky
                    //get the day number of the last workday in the month
                    DayOfMonth = GetLastWorkDayOfMonth(fromDate.Month, fromDate.Year);
                    if (fromDate.Day < DayOfMonth)
                    {
                        bInFuture = true;
                        newDays = DayOfMonth;
                    }
                }
                else
                {
                    //well, must be one of those spacial days
                    newDays = GetWeekdayInMonth(fromDate.Month, fromDate.Year, scheduleBinder.WeekIndex, GetDayOfWeek(scheduleBinder.WeekDay));
                    if (newDays > fromDate.Day)
                        bInFuture = true;
                }
                #endregion

                #region not found, normally this is because the scheduleBinder.DayIndex < fromDate
                // Nothing is left in the current month, or it is not a month to run in (not in
                // Months, or not an Interval-th month from the first launch), so the search moves
                // on to the next Interval-th month. Example: Interval 3 from 15 January gives
                // April, July, October. AddMonths clamps the day, so from Jan 31 it lands on
                // Feb 28 or 29, which keeps the time of day.
                if (firstLaunchDate == DateTimeOffset.MinValue)
                    firstLaunchDate = startDate;
                int monthsFromFirst = (fromDate.Year - firstLaunchDate.Year) * 12 + fromDate.Month - firstLaunchDate.Month;
                if (!bInFuture || monthsFromFirst % scheduleBinder.Interval != 0 || (scheduleBinder.Months.Count > 0 && !scheduleBinder.Months.Contains(fromDate.Month)))
                {
                    //then we know that we will have to run on the date spec'd in the given number
                    //of months, so set the fromDate up to there and fall through to next logic
                    fromDate = fromDate.DateTime.AddMonths(scheduleBinder.Interval - monthsFromFirst % scheduleBinder.Interval);

                }
                #endregion

                // At this point the flag is reset, because the search loop below checks month
                // membership again from the start.
                bInFuture = false;
                bool bFoundIncludedMonth = false;

                //now on to the actual looking loop
                while (bWasFound && !bInFuture && !bMonthFound)
                {
                    bFoundIncludedMonth = false;

                    //see if we have to run in this month
                    //first, if there are no month specified to run in, then we are good to go
                    if (scheduleBinder.Months.Count == 0)
                    {
                        bFoundIncludedMonth = true;
                    }
                    else
                    {
                        //there must be some months specified to run in
                        foreach (int iMonth in scheduleBinder.Months)
                        {
                            if (iMonth == fromDate.Month)
                            {
                                bFoundIncludedMonth = true;
                                break;
                            }
                        }
                    }

                    if (bFoundIncludedMonth)
                    {
                        // In this loop any day in an allowed month is accepted, because fromDate
                        // has already been moved past the current month's candidate. DayIndex 31
                        // skips months that have 30 days or fewer.
                        if (scheduleBinder.MonthMeasure == BelveNex.Triggers.Stock.MonthMeasure.DayIndex)
                        {
                            //see if the DayIndex exists in the current month
                            if (scheduleBinder.DayIndex <= DateTime.DaysInMonth(fromDate.Year, fromDate.Month))
                            {
                                //okay, then we know that we will run on the DayIndex date in this month
                                bInFuture = true;
                                newDays = scheduleBinder.DayIndex;
                            }
                        }
                        else if (scheduleBinder.MonthMeasure == BelveNex.Triggers.Stock.MonthMeasure.LastDayOfMonth)
                        {
                            DayOfMonth = DateTime.DaysInMonth(fromDate.Year, fromDate.Month);
                            bInFuture = true;
                            newDays = DayOfMonth;
                        }
                        else if (scheduleBinder.MonthMeasure == BelveNex.Triggers.Stock.MonthMeasure.WorkdayIndex)
                        {
                            //get the day number of the given workday in the month
                            newDays = GetWorkday(fromDate.Month, fromDate.Year, scheduleBinder.WorkDayIndex);
                            // A result of 0 means that month has too few workdays, so the loop
                            // moves on to the next month.
                            if (newDays > 0)
                                bInFuture = true;
                        }
                        else if (scheduleBinder.MonthMeasure == BelveNex.Triggers.Stock.MonthMeasure.LastWorkdayOfMonth)
                        {
                            //ok, this is going to be tricky
                            //get the day number of the last workday in the month
                            DayOfMonth = GetLastWorkDayOfMonth(fromDate.Month, fromDate.Year);
                            bInFuture = true;
                            newDays = DayOfMonth;
                        }
                        else
                        {
                            //well, must be one of those spacial days
                            newDays = GetWeekdayInMonth(fromDate.Month, fromDate.Year, scheduleBinder.WeekIndex, GetDayOfWeek(scheduleBinder.WeekDay));
                            if (newDays > 0)
                                bInFuture = true;
                        }
                    }

                    if (!bInFuture)
                    {
                        //okay, not in this month, so add the interval's months and start over
                        fromDate = fromDate.DateTime.AddMonths(scheduleBinder.Interval);
                        // Setting the month-found flag here only stops the loop. bInFuture stays
                        // false, so no date is built.
                        if (fromDate > futureDate)
                        {
                            //then we've checked way too many months, so let's get out of here
                            bMonthFound = true;
                        }
                    }
                }

                //so now we have found the month and day to run in, so now we have to check the time
                if (bWasFound && bInFuture)
                {
                    // This check is kept in front of the DateTime constructor, which would throw
                    // for a day past the month end. The time of day comes from fromDate, while its
                    // offset is dropped, so the result uses the local offset.
                    if (newDays > DateTime.DaysInMonth(fromDate.Year, fromDate.Month))
                        bWasFound = false;
                    else
                        nextIncludedDate = new DateTimeOffset(new DateTime(fromDate.Year, fromDate.Month, newDays, fromDate.Hour, fromDate.Minute, fromDate.Second));
                }
            }
            return bWasFound;
        }

        /// <summary>
        /// Gets the number of months between the two dates
        /// </summary>
        /// <param name="from">The "from" date</param>
        /// <param name="to">The "to" date</param>
        /// <returns>An integer that is the number of long months between the dates</returns>
        public static int GetMonthsBetween(DateTime from, DateTime to)
        {
            // Arguments in reverse order are swapped, so the result is never negative.
            if (from > to) return GetMonthsBetween(to, from);

            //Since we need the difference in terms of a number of Months, the due date is irrelevant for that calculation
            var monthDiff = Math.Abs((to.Year * 12) + (to.Month - 1) - ((from.Year * 12) + (from.Month - 1)));

            //We then have to check if from date has already passed the due date to find the same month in order to get the difference/counter
            if (from.AddMonths(monthDiff) > to || to.Day < from.Day)
            {
                return monthDiff - 1;
            }

            return monthDiff;
        }

        /// <summary>
        /// Keeps the first launch, which the binder's NextLaunchDate leaves behind at each launch
        /// </summary>
        protected override void ScheduleInstance_Initialized(Object sender, BelveNex.Triggers.Runtime.InstanceInitializedEventArgs args)
        {
            base.ScheduleInstance_Initialized(sender, args);
            _FirstLaunchDate = ScheduleBinder.NextLaunchDate;
        }

        protected override bool GetNextIncludedDate(BelveNex.Triggers.Stock.Binders.ScheduleBinder scheduleBinder, DateTimeOffset fromDate, out DateTimeOffset nextIncludedDate)
        {
            return SGetNextIncludedDate(scheduleBinder, fromDate, out nextIncludedDate, _FirstLaunchDate);
        }
    }
}
