// Stand-in for the Google Calendar v3 client library (Google.Apis.Calendar.v3, not served): the
// members that the program calls. Calendars are folders of $STANDIN_DATA/google/calendars (each with
// calendar.json), events are JSON files in them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }

        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource();
            Events = new EventsResource();
        }

        public CalendarListResource CalendarList { get; private set; }
        public EventsResource Events { get; private set; }
        public override string Name { get { return "calendar"; } }
        public override string BaseUri { get { return "https://www.googleapis.com/calendar/v3/"; } }
        public override string BasePath { get { return "calendar/v3/"; } }
        public override IList<string> Features { get { return new string[0]; } }
    }

    public class CalendarListResource
    {
        public ListRequest List() { return new ListRequest(); }

        public class ListRequest
        {
            public Data.CalendarList Execute()
            {
                string root = Store.Folder("calendars");
                return new Data.CalendarList
                {
                    Items = Directory.GetDirectories(root).OrderBy(d => d)
                        .Select(d => Store.Read<CalendarListEntry>(Path.Combine(d, "calendar.json")) ?? new CalendarListEntry { Id = Path.GetFileName(d), Summary = Path.GetFileName(d) })
                        .ToList()
                };
            }
        }
    }

    public class EventsResource
    {
        static string EventFile(string calendarId, string eventId) { return Path.Combine(Store.Folder("calendars", calendarId), eventId + ".json"); }

        static DateTime StartOf(Event e) { return e.Start.DateTime ?? DateTime.Parse(e.Start.Date); }
        static DateTime EndOf(Event e) { return e.End.DateTime ?? DateTime.Parse(e.End.Date); }

        // An instance of a recurring event has the id <master>_<start as yyyyMMddTHHmmss>.
        static Event Instance(Event master, DateTime start)
        {
            Event i = Newtonsoft.Json.JsonConvert.DeserializeObject<Event>(Newtonsoft.Json.JsonConvert.SerializeObject(master));
            i.Id = master.Id + "_" + start.ToString("yyyyMMdd'T'HHmmss");
            i.RecurringEventId = master.Id;
            i.Recurrence = null;
            i.Start = new EventDateTime { DateTime = start, TimeZone = master.Start.TimeZone };
            i.End = new EventDateTime { DateTime = start + (EndOf(master) - StartOf(master)), TimeZone = master.End.TimeZone };
            return i;
        }

        static IEnumerable<DateTime> InstanceStarts(Event master, DateTime until)
        {
            string rule = master.Recurrence.FirstOrDefault(r => r.StartsWith("RRULE:"));
            if (rule == null) return new[] { StartOf(master) };
            return DDay.iCal.RecurrenceRule.Starts(StartOf(master), DDay.iCal.RecurrenceRule.Parse(rule.Substring(6)), until);
        }

        static Event Load(string calendarId, string eventId)
        {
            Event e = Store.Read<Event>(EventFile(calendarId, eventId));
            int cut = eventId.LastIndexOf('_');
            if (e == null && cut > 0)
            {
                Event master = Store.Read<Event>(EventFile(calendarId, eventId.Substring(0, cut)));
                if (master != null) e = Instance(master, DateTime.ParseExact(eventId.Substring(cut + 1), "yyyyMMdd'T'HHmmss", null, System.Globalization.DateTimeStyles.AssumeLocal));
            }
            if (e == null) throw new Google.GoogleApiException("calendar", "Not Found");
            return e;
        }

        /// <summary>
        /// Save sets Id, Updated and Status on the caller's body and returns that object, while the
        /// library leaves the request body as it is and returns a new Event parsed from the
        /// response.
        /// </summary>
        static Event Save(string calendarId, Event body, string eventId)
        {
            body.Id = eventId;
            body.Updated = DateTime.Now;
            if (body.Status == null) body.Status = "confirmed";
            Store.Write(EventFile(calendarId, eventId), body);
            return body;
        }

        public ListRequest List(string calendarId) { return new ListRequest(calendarId); }
        /// <summary>
        /// Any Id already set on the body is replaced by a new one, unlike the API, which accepts
        /// an event id chosen by the client.
        /// </summary>
        public Request<Event> Insert(Event body, string calendarId) { return new Request<Event>(() => Save(calendarId, body, Store.NewId())); }
        public Request<Event> Get(string calendarId, string eventId) { return new Request<Event>(() => Load(calendarId, eventId)); }
        /// <summary>
        /// Load runs here, when the request is built, so a missing event throws before Execute is
        /// called; the library makes no call until Execute.
        /// </summary>
        public Request<Event> Update(Event body, string calendarId, string eventId) { Load(calendarId, eventId); return new Request<Event>(() => Save(calendarId, body, eventId)); }

        /// <summary>Deleting an instance of a recurring event keeps it as cancelled, so that the series skips it.</summary>
        public Request<string> Delete(string calendarId, string eventId)
        {
            return new Request<string>(() =>
            {
                Event e = Load(calendarId, eventId);
                if (e.RecurringEventId != null) { e.Status = "cancelled"; Save(calendarId, e, eventId); }
                else File.Delete(EventFile(calendarId, eventId));
                return "";
            });
        }

        public Request<Channel> Watch(Channel body, string calendarId)
        {
            // The channel is only stored in the watches folder: no notification goes to
            // body.Address, and ResourceId is the calendar id, not an opaque id from Google.
            return new Request<Channel>(() =>
            {
                body.ResourceId = calendarId;
                body.Expiration = (long)(DateTime.UtcNow.AddDays(7) - new DateTime(1970, 1, 1)).TotalMilliseconds;
                Store.Write(Path.Combine(Store.Folder("watches"), body.Id + ".json"), body);
                return body;
            });
        }

        public class Request<T>
        {
            readonly Func<T> run;
            internal Request(Func<T> run) { this.run = run; }
            public T Execute() { return run(); }
        }

        public class ListRequest
        {
            readonly string calendarId;
            internal ListRequest(string calendarId) { this.calendarId = calendarId; }

            public enum OrderByEnum { StartTime, Updated }
            public DateTime? TimeMin { get; set; }
            public DateTime? TimeMax { get; set; }
            public bool? SingleEvents { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            public int? MaxResults { get; set; }

            public Events Execute()
            {
                DateTime min = TimeMin ?? DateTime.MinValue, max = TimeMax ?? DateTime.MaxValue;
                List<Event> all = Store.ReadAll<Event>(Store.Folder("calendars", calendarId)).ToList();
                List<Event> found = new List<Event>();
                foreach (Event e in all)
                {
                    if (e.Recurrence == null || e.Recurrence.Count == 0 || SingleEvents != true)
                    {
                        if (e.RecurringEventId != null && SingleEvents != true) continue;
                        bool recurring = e.Recurrence != null && e.Recurrence.Count > 0;
                        if (StartOf(e) < max && (recurring || EndOf(e) > min)) found.Add(e);
                        continue;
                    }
                    foreach (DateTime start in InstanceStarts(e, max))
                    {
                        Event i = Instance(e, start);
                        if (EndOf(i) > min && !all.Any(x => x.Id == i.Id)) found.Add(i);
                    }
                }
                found = found.Where(e => e.Status != "cancelled").ToList();
                // Sorting by start time happens whatever SingleEvents is, while the API rejects
                // orderBy startTime unless singleEvents is true.
                if (OrderBy == OrderByEnum.StartTime) found = found.OrderBy(StartOf).ToList();
                // Events past MaxResults are dropped and no page token is given, whereas the API
                // treats maxResults as a page size and returns nextPageToken for the rest.
                if (MaxResults.HasValue) found = found.Take(MaxResults.Value).ToList();
                return new Events { Items = found };
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
    }

    public class EventDateTime
    {
        public DateTime? DateTime { get; set; }
        public string Date { get; set; }
        public string TimeZone { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public string Status { get; set; }
        public string ColorId { get; set; }
        public IList<string> Recurrence { get; set; }
        public string RecurringEventId { get; set; }
        public DateTime? Updated { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
        public CreatorData Creator { get; set; }
        public IList<EventAttendee> Attendees { get; set; }
        public IList<EventAttachment> Attachments { get; set; }

        public class CreatorData
        {
            public string DisplayName { get; set; }
            public string Email { get; set; }
        }
    }

    public class EventAttendee
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }

    public class EventAttachment
    {
        public string FileId { get; set; }
        public string Title { get; set; }
        public string MimeType { get; set; }
        public string FileUrl { get; set; }
    }

    public class Channel
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Address { get; set; }
        public IDictionary<string, string> Params__ { get; set; }
        public string ResourceId { get; set; }
        public long? Expiration { get; set; }
    }
}
