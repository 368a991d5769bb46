/*
 * Drives the booking service against a calendar store through the Google Calendar and Drive client
 * types, checking that room events move from the calendar into the per-room booking XML files and
 * back again. The constructor resets the store, builds the example configuration, starts
 * bookingSystem and waits for the room's _full file, so every test starts from a room that has
 * already been fetched; Dispose stops the service's background tasks. Events and Insert reach the
 * calendar directly to set up or inspect state, Fetch runs one room refresh with optional panel
 * commands, and Booking reads the files that result. Most tests therefore alternate a direct
 * calendar change, a Fetch and a check on the files or the calendar.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;
using QuaviZo.booking;
using QuaviZo.sources;
using Xunit;

namespace TVTBooking2.Tests
{
    /// <summary>The Google element (mode 0) of README's example, on the Google stand-in.</summary>
    public class GoogleTests : IDisposable
    {
        readonly bookingSystem service;
        readonly string dataDir, localDir, booking;
        readonly TVTBookingElt t;
        readonly Batiment bat;
        readonly Room orchard;
        /// <summary>
        /// Calendar client built with a default initializer; the tests use it to read and write the
        /// "orchard" calendar directly, without going through the service.
        /// </summary>
        readonly CalendarService calendars = new CalendarService(new BaseClientService.Initializer());

        public GoogleTests()
        {
            // Runs before the example is built, so the service starts from the store's reset
            // content and not from events left behind by other tests.
            StandIns.ResetStore("google");
            StandIns.NewExample(out dataDir, out localDir);
            // Construction failures surface through success and error, and the assertion shows
            // error as its message.
            service = new bookingSystem(dataDir, localDir, 0, "");
            Assert.True(service.success, service.error);
            booking = Path.Combine(dataDir, "misc", "booking");
            // Single throws unless exactly one booking element has mode 0, so the example must
            // keep exactly one such element.
            t = service.BookingParams.TVTBookingElts.Single(e => e.mode == 0);
            bat = t.Batiments[0];
            // Single again requires the first building to hold exactly one room.
            orchard = bat.Rooms.Single();
            // The first fetch runs in the background after construction; waiting for <room
            // id>_full.xml ensures it has written its files before any test reads or changes them.
            Assert.True(StandIns.WaitFor(() => File.Exists(Path.Combine(booking, orchard.id + "_full.xml"))));
        }

        public void Dispose() { service.stopTasks(); }

        /// <summary>
        /// Loads misc/booking/&lt;room id&gt;&lt;suffix&gt;.xml. An empty suffix gives the room's
        /// short file and "_full" the file covering the whole fetch window.
        /// </summary>
        TVTBooking Booking(string suffix = "") { return new TVTBooking().load(Path.Combine(booking, orchard.id + suffix + ".xml")); }

        /// <summary>
        /// SingleEvents = true returns recurring events as separate instances, which lets a test
        /// pick out one day's occurrence of a repeating event; the window runs from from to from +
        /// days.
        /// </summary>
        List<Event> Events(DateTime from, int days)
        {
            EventsResource.ListRequest list = calendars.Events.List("orchard");
            list.TimeMin = from;
            list.TimeMax = from.AddDays(days);
            list.SingleEvents = true;
            return list.Execute().Items.ToList();
        }

        /// <summary>
        /// Writes straight into the calendar, bypassing the service, and returns the created event
        /// so the test can use its Id later.
        /// </summary>
        Event Insert(string summary, EventDateTime start, EventDateTime end)
        {
            return calendars.Events.Insert(new Event { Summary = summary, Start = start, End = end }, "orchard").Execute();
        }

        /// <summary>
        /// One synchronous refresh of the room. The jobs become the command list given to the
        /// service, and that list is empty when Fetch is called with no arguments.
        /// </summary>
        void Fetch(params GeneralParams[] jobs) { service.chercheEvenementsRoom(t, bat, orchard, true, 0, jobs.ToList(), false); }

        [Fact]
        public void RoomCalendarReachesItsFilesInTheWindowAndIsWatched()
        {
            // State after the constructor's fetch: the room's first event is the noon occurrence
            // for today.
            TVTRoomEvent lunch = Booking().TVTRoomEvents.First();
            Assert.Equal("Lunch and learn", lunch.name);
            Assert.Equal(DateTime.Today.AddHours(12), lunch.startTime);
            Assert.Equal("Grace Hopper", lunch.author);
            Assert.Equal(7, Booking("_full").TVTRoomEvents.Count);
            // The watch registered by the service is the only JSON file in the store's watches
            // folder; it must target this calendar and the configured notification address.
            Channel watch = JsonConvert.DeserializeObject<Channel>(File.ReadAllText(Directory.GetFiles(Path.Combine(StandIns.Data, "google", "watches")).Single()));
            Assert.Equal("orchard", watch.ResourceId);
            Assert.Equal("http://127.0.0.1:8090/nvs/TVTSite/default.aspx", watch.Address);

            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // All-day event that sets Date strings instead of DateTime; it must still reach the
            // room's short file.
            Insert("Holiday", new EventDateTime { Date = today }, new EventDateTime { Date = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") });
            // Ten days out, which lies beyond the fetch window, so it must not appear even in the
            // full file.
            Insert("Far away", new EventDateTime { DateTime = DateTime.Today.AddDays(10) }, new EventDateTime { DateTime = DateTime.Today.AddDays(10).AddHours(1) });
            // Deletes only tomorrow's instance of the recurring event, found through the expanded
            // listing, so the refetch must drop that single occurrence.
            calendars.Events.Delete("orchard", Events(DateTime.Today.AddDays(1), 1).Single(e => e.Summary == "Lunch and learn").Id).Execute();
            // A refetch without commands picks up all three calendar changes at once.
            Fetch();
            Assert.Contains(Booking().TVTRoomEvents, e => e.name == "Holiday");
            Assert.DoesNotContain(Booking("_full").TVTRoomEvents, e => e.name == "Far away");
            Assert.DoesNotContain(Booking("_full").TVTRoomEvents, e => e.name == "Lunch and learn" && e.startTime.Date == DateTime.Today.AddDays(1));
        }

        [Fact]
        public void PanelCommandsChangeTheGoogleEvents()
        {
            // The trailing space lets day + "15:00" form the "dd/MM/yyyy HH:mm" text that the
            // commands carry.
            string day = DateTime.Today.AddDays(1).ToString("dd/MM/yyyy ");
            // Panel job layout: command1 is the room id, command3 the command code, and command4
            // to command6 its arguments.
            Func<string, string, string, string, GeneralParams> job = (code, c4, c5, c6) =>
                new GeneralParams { command1 = orchard.id.ToString(), command2 = "Orchard", command3 = code, command4 = c4, command5 = c5, command6 = c6 };
            // Code 5 creates an event from start and end texts; the part of command6 before ¤
            // becomes the Summary.
            Fetch(job("5", day + "15:00", day + "16:00", "Review¤Grace"));
            Event review = Events(DateTime.Today.AddDays(1), 1).Single(e => e.Summary == "Review");
            // Code 2 with "15" extends the event by 15 minutes, so an end at 16:00 tomorrow
            // becomes 16:15.
            Fetch(job("2", review.Id, "15", ""));
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(16).AddMinutes(15), calendars.Events.Get("orchard", review.Id).Execute().End.DateTime);
            // Code 3 ends the event by setting its end equal to its start.
            Fetch(job("3", review.Id, "", ""));
            Event ended = calendars.Events.Get("orchard", review.Id).Execute();
            Assert.Equal(ended.Start.DateTime, ended.End.DateTime);
            // Code 4 deletes the event from the calendar.
            Fetch(job("4", review.Id, "", ""));
            Assert.DoesNotContain(Events(DateTime.Today.AddDays(1), 1), e => e.Id == review.Id);

            // Code 1 with "20" books the room from now. The event covering the current time must
            // end on a quarter hour, so minute % 15 is 0.
            Fetch(job("1", "20", "", ""));
            Event lastMinute = Events(DateTime.Today, 1).Single(e => e.Start.DateTime <= DateTime.Now && e.End.DateTime > DateTime.Now);
            Assert.Equal(0, lastMinute.End.DateTime.Value.Minute % 15);
        }

        [Fact]
        public void WriteBackCreatesUpdatesAndDeletes()
        {
            // Starts two days out at 09:00, inside the fetch window.
            DateTime start = DateTime.Today.AddDays(2).AddHours(9);
            TVTRoomEventBDD rev = new TVTRoomEventBDD
            {
                title = "Sprint", description = "plan", StartDate = start, EndDate = start.AddHours(1), recurrence = "FREQ=WEEKLY;BYDAY=MO"
            };
            // With no eventId set, creeEvent creates the event and returns its calendar id; the
            // recurrence text reaches the calendar's Recurrence list with an "RRULE:" prefix.
            string id = service.creeEvent(t, bat, orchard, rev).Result;
            Event created = calendars.Events.Get("orchard", id).Execute();
            Assert.Equal("Sprint", created.Summary);
            Assert.Equal(new[] { "RRULE:FREQ=WEEKLY;BYDAY=MO" }, created.Recurrence);

            // Setting eventId makes the same call update that event instead of creating another
            // one.
            rev.eventId = id;
            rev.title = "Sprint review";
            service.creeEvent(t, bat, orchard, rev).Wait();
            Assert.Equal("Sprint review", calendars.Events.Get("orchard", id).Execute().Summary);

            string debug = "";
            // After the synchronous delete, Get throws GoogleApiException because the event no
            // longer exists.
            service.deleteEvent(t, bat, orchard, id, ref debug);
            Assert.Throws<Google.GoogleApiException>(() => calendars.Events.Get("orchard", id).Execute());
            // This event is created outside the service and must still be removed by the async
            // delete.
            Event other = Insert("Other", new EventDateTime { DateTime = start }, new EventDateTime { DateTime = start.AddHours(1) });
            service.deleteEventASync(t, bat, orchard, other.Id).Wait();
            Assert.Throws<Google.GoogleApiException>(() => calendars.Events.Get("orchard", other.Id).Execute());
        }

        [Fact]
        public void RecurringMastersAndStatistics()
        {
            // Reads the week with recurring series kept as single masters into orchard.tvtr, so
            // the daily event appears carrying its rule text.
            service.chercheEvenementsRoomAvecRecurrence(t, orchard, DateTime.Today, DateTime.Today.AddDays(7));
            Assert.Contains(orchard.tvtr, e => e.name == "Lunch and learn" && e.recurrence.Contains("FREQ=DAILY"));
            // Keeps the list reference so Assert.Same can prove that regardeSiDoitFaireStats does
            // not replace the room's list.
            List<TVTRoomEvent> shown = orchard.tvtr;
            service.regardeSiDoitFaireStats(t, bat);
            Assert.Same(shown, orchard.tvtr);
            // Fetches one past day into tvtr; yesterday's noon occurrence shows that days before
            // today are read.
            service.chercheStatsG(t, bat, orchard, DateTime.Today.AddDays(-1), 1);
            Assert.Contains(orchard.tvtr, e => e.startTime == DateTime.Today.AddDays(-1).AddHours(12));
        }

        [Fact]
        public void PushNoticesMarkTheRoomOrQueueTheFolder()
        {
            // Folder where notice XML files are dropped; the service deletes each file once it has
            // handled it, so an empty folder means processed.
            string notices = Path.Combine(localDir, "prive", "dotnet", "TVTBooking", "googleNotifs");
            DateTime expiry = DateTime.Today.AddDays(3);
            // command1 is "<calendar id>/events". An unknown id must be consumed without changing
            // the room's watch expiry.
            new GeneralParams { command1 = "unknown/events", var1 = 1, command2 = expiry.ToString("yyyy-MM-dd HH:mm:ss") }.write(Path.Combine(notices, "notif_0.xml"));
            Assert.True(StandIns.WaitFor(() => Directory.GetFiles(notices).Length == 0));
            Assert.NotEqual(expiry, orchard.googleWatchEventDate);

            new GeneralParams { command1 = "orchard/events", var1 = 1, command2 = expiry.ToString("yyyy-MM-dd HH:mm:ss") }.write(Path.Combine(notices, "notif_1.xml"));
            // A Drive files notice: the folder id in the URL, folder1, is queued for
            // synchronisation.
            new GeneralParams { command1 = "https://www.googleapis.com/drive/v2/files/folder1?alt=json", var1 = 1 }.write(Path.Combine(notices, "notif_2.xml"));
            Assert.True(StandIns.WaitFor(() => orchard.googleWatchEventDate == expiry));
            // The id may land in either of two queues, so both are checked, and the second queue
            // can be null.
            Assert.True(StandIns.WaitFor(() => service.googleSynchroTaskDirectoryIDs.Contains("folder1")
                || (service.googleSynchroTaskDirectoryID2s != null && service.googleSynchroTaskDirectoryID2s.Contains("folder1"))));
            // The expiry is also stored in the room's Param1 at index 4 of its argument fields, in
            // the same format it arrived in.
            Assert.True(StandIns.WaitFor(() => argument.get(service.myTVTHelper.TVT.tvtEVW.findRoom(1, orchard.id).Param1, 4) == expiry.ToString("yyyy-MM-dd HH:mm:ss")));
        }

        [Fact]
        public void DriveFolderIsCopiedIntoVideosWithItsMediaItems()
        {
            // The local web server answers the download URLs from Data/web.
            WebStandIn.WebServer web = StandIns.Web();
            Directory.CreateDirectory(Path.Combine(StandIns.Data, "web"));
            File.WriteAllText(Path.Combine(StandIns.Data, "web", "clip.mp4"), "video");
            // Fixed modification date that the copy must take as its last write time.
            DateTime modified = new DateTime(2026, 3, 4, 5, 6, 7);
            Directory.CreateDirectory(Path.Combine(StandIns.Data, "google", "drive"));
            // Each JSON file in the drive folder describes one Drive file whose parent is folder1.
            File.WriteAllText(Path.Combine(StandIns.Data, "google", "drive", "clip.json"), JsonConvert.SerializeObject(new Google.Apis.Drive.v2.Data.File
            {
                Id = "clip", Title = "clip.mp4", MimeType = "video/mp4", ModifiedDate = modified,
                DownloadUrl = "http://127.0.0.1:" + web.Port + "/clip.mp4", Parents = new[] { new Google.Apis.Drive.v2.Data.ParentReference { Id = "folder1" } }
            }));
            // a title that is not a valid file name is stored under ID<n> with its title
            File.WriteAllText(Path.Combine(StandIns.Data, "google", "drive", "plan.json"), JsonConvert.SerializeObject(new Google.Apis.Drive.v2.Data.File
            {
                Id = "plan", Title = "Plan été.pdf", MimeType = "application/pdf", ModifiedDate = modified,
                DownloadUrl = "http://127.0.0.1:" + web.Port + "/clip.mp4", Parents = new[] { new Google.Apis.Drive.v2.Data.ParentReference { Id = "folder1" } }
            }));
            // Creates the "lobby" media folder whose compteur the sync job refers to.
            MediaItems root = service.myTVTHelper.TVT.tvtEVW.createMediaItems(0, 0, 1, 1, "Lobby", "lobby", 0, 0, "");
            string sync = Path.Combine(localDir, "prive", "dotnet", "TVTBooking", "googleSync", "sync_1.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(sync));
            // Sync job: var1 is the media folder compteur, command1 its name, command2 a token and
            // command3 the Drive folder id.
            File.WriteAllText(sync, "<TELREVEXAwesomiumParams><var1>" + root.compteur + "</var1><command1>Lobby</command1><command2>1//example-refresh-token</command2><command3>folder1</command3></TELREVEXAwesomiumParams>");
            // Set after the sync file is written, so the sync task's next pass finds the job.
            service.googleSynchroTaskMustUpdate = 1;
            // Copies go under videos/<media folder name>.
            string copy = Path.Combine(dataDir, "videos", "lobby", "clip.mp4");
            // the copy takes the Drive date once it is written
            Assert.True(StandIns.WaitFor(() => File.Exists(copy) && new FileInfo(copy).LastWriteTime == modified, 30));
            Assert.Equal("video", File.ReadAllText(copy));
            // The copied file is also registered as a media item under the lobby folder.
            Assert.Contains(service.myTVTHelper.TVT.tvtEVW.getMediaItemFromLevelSQL(1, root.compteur, null, "", false, ""), m => m.name == "clip.mp4");
            Assert.True(StandIns.WaitFor(() => service.myTVTHelper.TVT.tvtEVW.getMediaItemFromLevelSQL(1, root.compteur, null, "", false, "")
                .Any(m => m.title == "Plan été.pdf" && m.name == "ID" + m.compteur + ".pdf")));
        }
    }
}
