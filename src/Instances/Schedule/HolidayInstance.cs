using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Schedule
{
    /// <summary>
    /// Fires on each holiday of the binder's holiday categories, at NextLaunchDate's time of day.
    /// The holidays come from the holiday files (Holidays.aho, Users.aho): a section per country
    /// or category, "[United States]", then a line per holiday, "2026-12-25 Christmas Day".
    /// Blank lines and lines starting with ';' are left out.
    /// </summary>
    public class HolidayInstance : ScheduleInstance
    {
        private IEnumerable<DateTimeOffset> _SortedHolidays;

        protected override void ScheduleInstance_Initialized(Object sender, InstanceInitializedEventArgs args)
        {
            base.ScheduleInstance_Initialized(sender, args);
            _SortedHolidays = LoadSortedHolidays(ScheduleBinder.HolidayCategories, HolidayFilePaths.ToArray(), NextLaunchDate);
        }

        protected override bool GetNextIncludedDate(ScheduleBinder scheduleBinder, DateTimeOffset fromDate, out DateTimeOffset nextIncludedDate)
        {
            // Before the start day, NextLaunchDate is returned unchanged.
            if (DateTimeOffset.Compare(fromDate.Date, NextLaunchDate.Date) < 0)
            {
                nextIncludedDate = NextLaunchDate;
                return true;
            }
            return GetNextIncludedDate(_SortedHolidays, NextLaunchDate, fromDate, out nextIncludedDate);
        }

        /// <summary>
        /// Reads the holidays of the given countries or categories from the holiday files, from
        /// the day of from on, sorted. A file that does not exist holds no holidays.
        /// </summary>
        public static IEnumerable<DateTimeOffset> LoadSortedHolidays(IEnumerable<string> countries, string[] holidayFilePaths, DateTimeOffset from)
        {
            SortedSet<DateTimeOffset> holidays = new SortedSet<DateTimeOffset>();
            foreach (string path in holidayFilePaths)
            {
                if (!File.Exists(path)) continue;
                bool inSection = false;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith(";")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        string section = line.Substring(1, line.Length - 2).Trim();
                        inSection = countries.Any(country => string.Equals(country, section, StringComparison.OrdinalIgnoreCase));
                    }
                    else if (inSection)
                    {
                        DateTime date;
                        if (!DateTime.TryParseExact(line.Split(new[] { ' ', '\t' }, 2)[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                            throw new FormatException(string.Format("{0}, line {1}: a holiday starts with its date as yyyy-MM-dd: {2}", path, i + 1, line));
                        if (date >= from.Date) holidays.Add(new DateTimeOffset(date));
                    }
                }
            }
            return holidays;
        }

        /// <summary>
        /// The first holiday on a day after the day of from, at the time of day of start. False,
        /// with MinValue, when no holiday is left.
        /// </summary>
        public static bool GetNextIncludedDate(IEnumerable<DateTimeOffset> holidays, DateTimeOffset start, DateTimeOffset from, out DateTimeOffset nextIncludedDate)
        {
            foreach (DateTimeOffset holiday in holidays)
            {
                if (holiday.Date > from.Date)
                {
                    nextIncludedDate = new DateTimeOffset(holiday.Date + start.TimeOfDay);
                    return true;
                }
            }
            nextIncludedDate = DateTimeOffset.MinValue;
            return false;
        }
    }
}
