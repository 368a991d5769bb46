// Stand-in for the DDay.iCal library (not served; the served Ical.Net does not restore for net48 here):
// the members that the program calls. It reads the VEVENTs of an iCalendar file or URL and expands
// their RRULE (FREQ, INTERVAL, COUNT, UNTIL, BYDAY) and EXDATE into occurrences.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace DDay.iCal
{
    public interface IRecurringComponent
    {
        string Summary { get; }
        string Description { get; }
    }

    public class Person
    {
        public string CommonName = "";
    }

    public class Event : IRecurringComponent
    {
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location, UID;
        public IList<Person> Attendees = new List<Person>();
        public Person Organizer;
        internal DateTime Start, End;
        internal Dictionary<string, string> Rule;
        internal List<DateTime> ExDates = new List<DateTime>();
    }

    public class iCalDateTime
    {
        public DateTime Local { get; internal set; }
    }

    public class Period
    {
        public iCalDateTime StartTime { get; internal set; }
        public iCalDateTime EndTime { get; internal set; }
    }

    public class Occurrence
    {
        public object Source { get; internal set; }
        public Period Period { get; internal set; }
    }

    public interface IICalendarCollection
    {
        IList<Occurrence> GetOccurrences(DateTime startTime, DateTime endTime);
    }

    public class iCalendar : IICalendarCollection
    {
        readonly List<Event> events = new List<Event>();

        public static IICalendarCollection LoadFromFile(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        public static IICalendarCollection LoadFromUri(Uri uri, string username, string password)
        {
            using (WebClient client = new WebClient())
            {
                if (!string.IsNullOrEmpty(username)) client.Credentials = new NetworkCredential(username, password);
                return Parse(client.DownloadString(uri));
            }
        }

        static iCalendar Parse(string text)
        {
            iCalendar calendar = new iCalendar();
            Event current = null;
            foreach (string line in text.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string[] head = line.Substring(0, colon).Split(';');
                string name = head[0].ToUpperInvariant(), value = line.Substring(colon + 1);
                string cn = head.Where(h => h.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)).Select(h => h.Substring(3).Trim('"')).FirstOrDefault() ?? "";
                string tzid = head.Where(h => h.StartsWith("TZID=", StringComparison.OrdinalIgnoreCase)).Select(h => h.Substring(5).Trim('"')).FirstOrDefault();
                if (name == "BEGIN" && value == "VEVENT") current = new Event();
                else if (current == null) continue;
                else if (name == "END" && value == "VEVENT") { if (current.End == DateTime.MinValue) current.End = current.Start; calendar.events.Add(current); current = null; }
                else if (name == "SUMMARY") current.Summary = Unescape(value);
                else if (name == "DESCRIPTION") current.Description = Unescape(value);
                else if (name == "LOCATION") current.Location = Unescape(value);
                else if (name == "UID") current.UID = value;
                else if (name == "DTSTART") current.Start = ParseDate(value, tzid);
                else if (name == "DTEND") current.End = ParseDate(value, tzid);
                else if (name == "ATTENDEE") current.Attendees.Add(new Person { CommonName = cn });
                else if (name == "ORGANIZER") current.Organizer = new Person { CommonName = cn };
                else if (name == "EXDATE") current.ExDates.AddRange(value.Split(',').Select(v => ParseDate(v, tzid)));
                else if (name == "RRULE") current.Rule = RecurrenceRule.Parse(value);
            }
            return calendar;
        }

        static string Unescape(string s)
        {
            return s.Replace("\\n", "\n").Replace("\\N", "\n").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");
        }

        // UTC times (ending in Z) and times of a TZID zone are turned into local time; others are taken as local already.
        internal static DateTime ParseDate(string s, string tzid = null)
        {
            string[] formats = { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd" };
            DateTime d = DateTime.ParseExact(s.TrimEnd('Z', 'z'), formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            if (s.EndsWith("Z", StringComparison.OrdinalIgnoreCase)) return DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime();
            return tzid != null ? TimeZoneInfo.ConvertTime(d, TimeZoneInfo.FindSystemTimeZoneById(tzid), TimeZoneInfo.Local) : d;
        }

        public IList<Occurrence> GetOccurrences(DateTime startTime, DateTime endTime)
        {
            List<Occurrence> result = new List<Occurrence>();
            foreach (Event e in events)
                foreach (DateTime start in Starts(e, endTime))
                    if (start >= startTime && start < endTime && !e.ExDates.Contains(start))
                        result.Add(new Occurrence
                        {
                            Source = e,
                            Period = new Period { StartTime = new iCalDateTime { Local = start }, EndTime = new iCalDateTime { Local = start + (e.End - e.Start) } }
                        });
            return result.OrderBy(o => o.Period.StartTime.Local).ToList();
        }

        static IEnumerable<DateTime> Starts(Event e, DateTime endTime)
        {
            // A DTSTART that is not on a BYDAY day still counts as an occurrence only where no
            // FREQ is given. Rules without FREQ are treated as single events.
            if (e.Rule == null || !e.Rule.ContainsKey("FREQ")) return new[] { e.Start };
            return RecurrenceRule.Starts(e.Start, e.Rule, endTime);
        }
    }

    /// <summary>Expands an RRULE (FREQ, INTERVAL, COUNT, UNTIL, BYDAY) from its first start up to endTime.</summary>
    public static class RecurrenceRule
    {
        public static Dictionary<string, string> Parse(string rule)
        {
            return rule.Split(';').Select(p => p.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0].ToUpperInvariant(), p => p[1]);
        }

        public static IEnumerable<DateTime> Starts(DateTime first, Dictionary<string, string> rule, DateTime endTime)
        {
            string value;
            int interval = rule.TryGetValue("INTERVAL", out value) ? int.Parse(value) : 1;
            int count = rule.TryGetValue("COUNT", out value) ? int.Parse(value) : int.MaxValue;
            DateTime until = rule.TryGetValue("UNTIL", out value) ? iCalendar.ParseDate(value) : DateTime.MaxValue;
            // Only FREQ, INTERVAL, COUNT, UNTIL and BYDAY are read. Unlike DDay.iCal, this stub
            // ignores parts such as BYMONTHDAY, BYMONTH, BYSETPOS and WKST.
            string[] days = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };
            List<DayOfWeek> byDay = rule.TryGetValue("BYDAY", out value)
                ? value.Split(',').Select(d => (DayOfWeek)Array.IndexOf(days, d.Substring(d.Length - 2))).ToList()
                : new List<DayOfWeek>();
            string freq = rule["FREQ"];
            int n = 0;
            for (int step = 0; n < count; step++)
            {
                DateTime periodStart;
                switch (freq)
                {
                    case "DAILY": periodStart = first.AddDays(step * interval); break;
                    case "WEEKLY": periodStart = first.AddDays(7 * step * interval); break;
                    case "MONTHLY": periodStart = first.AddMonths(step * interval); break;
                    // Unlike DDay.iCal, any frequency other than DAILY, WEEKLY or MONTHLY,
                    // including HOURLY and MINUTELY, is expanded here as yearly.
                    default: periodStart = first.AddYears(step * interval); break;
                }
                if (periodStart > until || periodStart >= endTime) yield break;
                // BYDAY is applied only to WEEKLY rules here. RFC 5545 also applies it to monthly
                // and yearly rules.
                if (freq == "WEEKLY" && byDay.Count > 0)
                {
                    // Weeks run from Sunday here, whereas RFC 5545 defaults WKST to Monday. This
                    // can change which weeks count when INTERVAL is greater than 1.
                    DateTime weekStart = periodStart.AddDays(-(int)periodStart.DayOfWeek);
                    for (int d = 0; d < 7 && n < count; d++)
                    {
                        DateTime day = weekStart.AddDays(d);
                        if (day < first || !byDay.Contains(day.DayOfWeek)) continue;
                        if (day > until) yield break;
                        n++;
                        yield return day;
                    }
                }
                else
                {
                    n++;
                    yield return periodStart;
                }
            }
        }
    }
}
