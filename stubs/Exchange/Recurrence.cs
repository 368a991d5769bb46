// Stand-in for the recurrence patterns of the Exchange Web Services library (not served), with the
// expansion of a series into its occurrence starts that the Exchange server does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class Recurrence
    {
        protected Recurrence(DateTime startDate) { StartDate = startDate; }

        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? NumberOfOccurrences { get; set; }
        public bool HasEnd { get { return EndDate.HasValue || NumberOfOccurrences.HasValue; } }
        public void NeverEnds() { EndDate = null; NumberOfOccurrences = null; }

        public abstract class IntervalPattern : Recurrence
        {
            protected IntervalPattern(DateTime startDate, int interval) : base(startDate) { Interval = interval; }
            public int Interval { get; set; }
        }

        public class DailyPattern : IntervalPattern
        {
            public DailyPattern(DateTime startDate, int interval) : base(startDate, interval) { }
        }

        public class WeeklyPattern : IntervalPattern
        {
            public WeeklyPattern(DateTime startDate, int interval, params DayOfTheWeek[] daysOfTheWeek) : base(startDate, interval)
            {
                DaysOfTheWeek = (daysOfTheWeek ?? new DayOfTheWeek[0]).ToList();
            }
            public List<DayOfTheWeek> DaysOfTheWeek { get; private set; }
        }

        public class MonthlyPattern : IntervalPattern
        {
            public MonthlyPattern(DateTime startDate, int interval, int dayOfMonth) : base(startDate, interval) { DayOfMonth = dayOfMonth; }
            public int DayOfMonth { get; set; }
        }

        public class RelativeMonthlyPattern : IntervalPattern
        {
            public RelativeMonthlyPattern(DateTime startDate, int interval, DayOfTheWeek dayOfTheWeek, DayOfTheWeekIndex dayOfTheWeekIndex) : base(startDate, interval)
            {
                DayOfTheWeek = dayOfTheWeek;
                DayOfTheWeekIndex = dayOfTheWeekIndex;
            }
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
        }

        public class YearlyPattern : Recurrence
        {
            public YearlyPattern(DateTime startDate, Month month, int dayOfMonth) : base(startDate) { Month = month; DayOfMonth = dayOfMonth; }
            public Month Month { get; set; }
            public int DayOfMonth { get; set; }
        }

        public class RelativeYearlyPattern : Recurrence
        {
            public RelativeYearlyPattern(DateTime startDate, Month month, DayOfTheWeek dayOfTheWeek, DayOfTheWeekIndex dayOfTheWeekIndex) : base(startDate)
            {
                Month = month;
                DayOfTheWeek = dayOfTheWeek;
                DayOfTheWeekIndex = dayOfTheWeekIndex;
            }
            public Month Month { get; set; }
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
        }

        internal RecurrenceRecord ToRecord()
        {
            RecurrenceRecord r = new RecurrenceRecord { Pattern = GetType().Name, StartDate = StartDate, EndDate = EndDate, NumberOfOccurrences = NumberOfOccurrences };
            if (this is IntervalPattern) r.Interval = ((IntervalPattern)this).Interval;
            if (this is WeeklyPattern) r.DaysOfTheWeek = ((WeeklyPattern)this).DaysOfTheWeek;
            if (this is MonthlyPattern) r.DayOfMonth = ((MonthlyPattern)this).DayOfMonth;
            if (this is RelativeMonthlyPattern) { r.DayOfTheWeek = ((RelativeMonthlyPattern)this).DayOfTheWeek; r.DayOfTheWeekIndex = ((RelativeMonthlyPattern)this).DayOfTheWeekIndex; }
            if (this is YearlyPattern) { r.Month = ((YearlyPattern)this).Month; r.DayOfMonth = ((YearlyPattern)this).DayOfMonth; }
            if (this is RelativeYearlyPattern) { r.Month = ((RelativeYearlyPattern)this).Month; r.DayOfTheWeek = ((RelativeYearlyPattern)this).DayOfTheWeek; r.DayOfTheWeekIndex = ((RelativeYearlyPattern)this).DayOfTheWeekIndex; }
            return r;
        }

        internal static Recurrence FromRecord(RecurrenceRecord r)
        {
            Recurrence p;
            switch (r.Pattern)
            {
                case "DailyPattern": p = new DailyPattern(r.StartDate, r.Interval); break;
                case "WeeklyPattern": p = new WeeklyPattern(r.StartDate, r.Interval, (r.DaysOfTheWeek ?? new List<DayOfTheWeek>()).ToArray()); break;
                case "MonthlyPattern": p = new MonthlyPattern(r.StartDate, r.Interval, r.DayOfMonth); break;
                case "RelativeMonthlyPattern": p = new RelativeMonthlyPattern(r.StartDate, r.Interval, r.DayOfTheWeek, r.DayOfTheWeekIndex); break;
                case "YearlyPattern": p = new YearlyPattern(r.StartDate, r.Month, r.DayOfMonth); break;
                default: p = new RelativeYearlyPattern(r.StartDate, r.Month, r.DayOfTheWeek, r.DayOfTheWeekIndex); break;
            }
            p.EndDate = r.EndDate;
            p.NumberOfOccurrences = r.NumberOfOccurrences;
            return p;
        }

        static bool IsDay(DateTime day, DayOfTheWeek d)
        {
            if (d == DayOfTheWeek.Day) return true;
            bool weekend = day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;
            if (d == DayOfTheWeek.Weekday) return !weekend;
            if (d == DayOfTheWeek.WeekendDay) return weekend;
            return (int)day.DayOfWeek == (int)d;
        }

        // The day is the index-th (or last) of the month's days that match d.
        static bool IsNth(DateTime day, DayOfTheWeek d, DayOfTheWeekIndex index)
        {
            List<int> days = Enumerable.Range(1, DateTime.DaysInMonth(day.Year, day.Month)).Where(n => IsDay(new DateTime(day.Year, day.Month, n), d)).ToList();
            return day.Day == (index == DayOfTheWeekIndex.Last ? days.Last() : days[(int)index]);
        }

        /// <summary>The starts of a series from its first day, the time of day of the master, up to before the given end.</summary>
        internal static IEnumerable<DateTime> Starts(RecurrenceRecord r, DateTime masterStart, DateTime until)
        {
            int count = 0;
            DateTime first = r.StartDate.Date;
            for (DateTime day = first; day < until.Date.AddDays(1); day = day.AddDays(1))
            {
                if (r.EndDate.HasValue && day > r.EndDate.Value.Date) yield break;
                if (r.NumberOfOccurrences.HasValue && count >= r.NumberOfOccurrences.Value) yield break;
                int months = (day.Year - first.Year) * 12 + day.Month - first.Month;
                bool match;
                switch (r.Pattern)
                {
                    case "DailyPattern": match = (day - first).Days % Math.Max(r.Interval, 1) == 0; break;
                    case "WeeklyPattern":
                        int weeks = (day.AddDays(-(int)day.DayOfWeek) - first.AddDays(-(int)first.DayOfWeek)).Days / 7;
                        match = weeks % Math.Max(r.Interval, 1) == 0 && (r.DaysOfTheWeek == null || r.DaysOfTheWeek.Count == 0 ? day.DayOfWeek == first.DayOfWeek : r.DaysOfTheWeek.Any(d => IsDay(day, d)));
                        break;
                    // In this stub a month that lacks DayOfMonth, such as day 31 in a 30-day
                    // month, gets no occurrence and is not counted toward NumberOfOccurrences,
                    // whereas Exchange puts that occurrence on the month's last day.
                    case "MonthlyPattern": match = months % Math.Max(r.Interval, 1) == 0 && day.Day == r.DayOfMonth; break;
                    case "RelativeMonthlyPattern": match = months % Math.Max(r.Interval, 1) == 0 && IsDay(day, r.DayOfTheWeek) && IsNth(day, r.DayOfTheWeek, r.DayOfTheWeekIndex); break;
                    case "YearlyPattern": match = day.Month == (int)r.Month && day.Day == r.DayOfMonth; break;
                    default: match = day.Month == (int)r.Month && IsDay(day, r.DayOfTheWeek) && IsNth(day, r.DayOfTheWeek, r.DayOfTheWeekIndex); break;
                }
                if (!match) continue;
                count++;
                DateTime start = day + masterStart.TimeOfDay;
                if (start < until) yield return start;
            }
        }
    }
}
