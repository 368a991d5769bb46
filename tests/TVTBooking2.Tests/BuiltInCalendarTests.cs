/*
 * Tests the built-in calendar on a fresh copy of the example data plus extra rows, with a live
 * bookingSystem that polls and writes files in the background. The constructor seeds rooms and
 * events through SQL, starts the service and waits for its first floor file. The helpers either
 * read booking files and database rows back, or hand jobs straight to the service's command
 * handler without going through its job folder. xUnit builds a new instance for each test, so each
 * test gets its own data folder and service, and Dispose stops that service's tasks.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using QuaviZo.booking;
using QuaviZo.sources;
using Xunit;

namespace TVTBooking2.Tests
{
    /// <summary>The built-in calendar (mode 6) of README's example, run by the service itself.</summary>
    public class BuiltInCalendarTests : IDisposable
    {
        readonly bookingSystem service;
        readonly string dataDir, booking;
        readonly TVTBookingElt t;
        readonly Batiment bat;

        public BuiltInCalendarTests()
        {
            string localDir;
            DateTime today = DateTime.Today;
            // The extra rows cover the cases the tests need: an aggregate room listing ids 1 and
            // 2, a room with Flags1 64, a room on site 99, and a building tied to booking element
            // 99 with one room. Weekly is stored as a row a week back plus one recurrence row for
            // tomorrow at 14:00; that row's eventId 2 assumes Weekly gets counter 2 as the second
            // event inserted.
            StandIns.NewExample(out dataDir, out localDir,
                "INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[floorID],[floorIDs],[nbreJour],[Param1]) VALUES (1, 1, 'Both', 'Both rooms', 'Ids=1,2', 0, 2, '', 2, '')",
                "INSERT INTO rooms([site],[level],[name],[calendarName],[Flags1],[Param1]) VALUES (1, 1, 'Closed', 'Closed', 64, '')",
                "INSERT INTO rooms([site],[level],[name],[calendarName],[Flags1],[Param1]) VALUES (99, 1, 'Nowhere', 'Nowhere', 0, '')",
                "INSERT INTO Batiments([bookingElt],[name],[Param1]) VALUES (99, 'Annex', '')",
                "INSERT INTO rooms([site],[level],[name],[calendarName],[Flags1],[Param1]) VALUES ((SELECT MAX(id) FROM Batiments), 1, 'Annex room', 'Annex room', 0, '')",
                Event(1, "Standup", today.AddHours(9), today.AddHours(10), 0),
                Event(1, "Weekly", today.AddDays(-7).AddHours(14), today.AddDays(-7).AddHours(15), 1),
                "INSERT INTO TVTRoomBraraLinEventsRecur([eventId],[roomId],[StartDate],[EndDate]) VALUES (2, 1, '" + Sql(today.AddDays(1).AddHours(14)) + "', '" + Sql(today.AddDays(1).AddHours(15)) + "')");
            service = new bookingSystem(dataDir, localDir, 0, "");
            Assert.True(service.success, service.error);
            booking = Path.Combine(dataDir, "misc", "booking");
            t = service.BookingParams.TVTBookingElts[0];
            bat = t.Batiments[0];
            // The service's first pass runs in the background, so the constructor waits for this
            // floor file before any test reads results.
            Assert.True(StandIns.WaitFor(() => System.IO.File.Exists(Path.Combine(booking, "100002.xml"))));
        }

        public void Dispose() { service.stopTasks(); }

        static string Sql(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss"); }

        /// <summary>
        /// Each row goes to building 1, floor 1, with an empty eventId; the date literals are in
        /// local time, as DateTime.Today gives it.
        /// </summary>
        static string Event(int room, string title, DateTime start, DateTime end, int recurrenceType)
        {
            return "INSERT INTO TVTRoomBraraLinEvents([batId],[solId],[roomId],[eventId],[StartDate],[EndDate],[title],[author],[authorMail],[recurrenceType],[confCode]) VALUES (1, 1, "
                + room + ", '', '" + Sql(start) + "', '" + Sql(end) + "', '" + title + "', 'Ada', 'ada@example.org', " + recurrenceType + ", '')";
        }

        Room Room(int id) { return bat.Rooms.Single(r => r.id == id); }

        TVTBooking File(string name) { return new TVTBooking().load(Path.Combine(booking, name)); }

        /// <summary>
        /// Reads a room's rows back through the service's own database helper, passing mode 6 and
        /// yesterday as the date argument.
        /// </summary>
        List<TVTRoomBraraLinEventBDD> EventsOf(int room)
        {
            return service.myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsSQL(room, "", 6, DateTime.Today.AddDays(-1), 5);
        }

        /// <summary>
        /// command1 is the room id, command2 the room name, command3 the command code, and command4
        /// to command6 that code's arguments, as the tests below use them.
        /// </summary>
        static GeneralParams Job(int room, string name, int code, string c4 = "", string c5 = "", string c6 = "")
        {
            return new GeneralParams { command1 = room.ToString(), command2 = name, command3 = code.ToString(), command4 = c4, command5 = c5, command6 = c6 };
        }

        /// <summary>
        /// Only the first job's command1 picks the room: 1 gives room 1 and any other id gives room
        /// 2. So a job naming room 3 is still handed to room 2's run and must be refused there.
        /// </summary>
        void Run(params GeneralParams[] jobs)
        {
            service.traiteBraraLinCalendarEvents(t, bat, Room(int.Parse(jobs[0].command1) == 1 ? 1 : 2), jobs.ToList());
        }

        [Fact]
        public void BookingFileHoldsTheRoomsEventsAndOccurrences()
        {
            // The file is written in the background, so the test waits until it holds exactly two
            // events: today's standup and tomorrow's stored occurrence; the Weekly row from a week
            // ago is not among them.
            Assert.True(StandIns.WaitFor(() => File("1.xml") != null && File("1.xml").TVTRoomEvents.Count == 2));
            List<TVTRoomEvent> events = File("1.xml").TVTRoomEvents;
            Assert.Equal(DateTime.Today.AddHours(9), events[0].startTime);
            // The occurrence is marked recurrenceType 2 and carries 2, the eventId of its
            // recurrence row, as recurringEventId.
            TVTRoomEvent occurrence = events.Single(e => e.recurrenceType == 2);
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(14), occurrence.startTime);
            Assert.Equal("2", occurrence.recurringEventId);
            Assert.Equal("Lovelace", occurrence.room_name);
        }

        [Fact]
        public void PanelCommandsChangeTheCalendarFilesAndNotices()
        {
            string when = DateTime.Today.AddDays(1).ToString("dd/MM/yyyy ");
            // This job goes through the job folder, so the service picks it up on its own. Code 5
            // creates a booking from the start in command4 and the end in command5, and splits
            // command6 at ¤ into the title and the name of whoever reserved it.
            new GeneralParams { command1 = "2", command2 = "Turing", command3 = "5", command4 = when + "10:00", command5 = when + "11:00", command6 = "Review¤Grace" }
                .write(Path.Combine(dataDir, "prive", "dotnet", "TVTBooking", "jobsV2", "config_2_create.xml"));
            Assert.True(StandIns.WaitFor(() => EventsOf(2).Count == 1));
            TVTRoomBraraLinEventBDD created = EventsOf(2)[0];
            Assert.Equal("Review", created.title);
            Assert.Equal("reserved by Grace", created.description);
            Assert.True(StandIns.WaitFor(() => File("2.xml").TVTRoomEvents.Count == 1));
            // Besides the row and the booking file, a create also leaves a notice file for room 2
            // under wsNew/jobs.
            Assert.True(StandIns.WaitFor(() => System.IO.File.Exists(Path.Combine(dataDir, "wsNew", "jobs", "job_2.txt"))));

            string id = created.compteur.ToString();
            // Code 2 adds its minutes to the end: 11:00 plus 15 gives 11:15; code 6 then moves the
            // end on from 11:15 to 11:30, and the booking file follows.
            Run(Job(2, "Turing", 2, id, "15"));
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(11).AddMinutes(15), EventsOf(2)[0].EndDate);
            Run(Job(2, "Turing", 6, id, "10", "15"));
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(11).AddMinutes(30), EventsOf(2)[0].EndDate);
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(11).AddMinutes(30), File("2.xml").TVTRoomEvents[0].endTime);

            Run(Job(2, "Turing", 7, id));
            Assert.True(new TVTBookingConfirmations().load(Path.Combine(booking, "2_confirmed.xml")).Elts.Single(e => e.id == id).confirmed);

            // Code 1 books the room from now for the minutes in command4, titled after command5.
            // Because the end must fall on a quarter hour, the length is checked as a range from
            // 20 to 34 minutes instead of exactly 20.
            Run(Job(2, "Turing", 1, "20", "Alan"));
            TVTRoomBraraLinEventBDD lastMinute = EventsOf(2).Single(e => e.title == "Last Minute Booking by Alan");
            Assert.Equal(0, lastMinute.EndDate.Minute % 15);
            Assert.InRange((lastMinute.EndDate - lastMinute.StartDate).TotalMinutes, 20, 34);

            // Code 3 ends a running booking early, setting its end no later than now.
            Run(Job(2, "Turing", 3, lastMinute.compteur.ToString()));
            Assert.True(EventsOf(2).Single(e => e.compteur == lastMinute.compteur).EndDate <= DateTime.Now);

            // Code 4 deletes the standup (counter 1) from room 1. Both its row and its
            // booking-file entry go, and a mail job whose command3 is the event's author mail is
            // left in the scanner's job folder.
            Run(Job(1, "Lovelace", 4, "1"));
            Assert.DoesNotContain(EventsOf(1), e => e.compteur == 1);
            Assert.DoesNotContain(File("1.xml").TVTRoomEvents, e => e.idEvent == "1");
            string mail = Directory.GetFiles(Path.Combine(dataDir, "prive", "dotNET", "QuaviZoScanner", "jobs"), "mail_*.xml").Single();
            Assert.Equal("ada@example.org", new GeneralParams().load(mail).command3);
        }

        [Fact]
        public void JobsForAnotherRoomDoneOrBadAreNotRun()
        {
            string when = DateTime.Today.AddDays(1).ToString("dd/MM/yyyy ");
            GeneralParams done = Job(2, "Turing", 5, when + "08:00", when + "09:00", "Done");
            done.var10 = 1;
            // Each job differs from a valid create in exactly one way: wrong room id, wrong room
            // name, var10 set to 1 as already done, or a start that is not a date. None of them
            // may add a row.
            Run(Job(3, "Turing", 5, when + "08:00", when + "09:00", "Other id"),
                Job(2, "Hopper", 5, when + "08:00", when + "09:00", "Other name"),
                done,
                Job(2, "Turing", 5, "tomorrow", when + "09:00", "Bad date"));
            Assert.Empty(EventsOf(2));
        }

        [Fact]
        public void CreateJobTakesItsDatesInTheBuildingsZone()
        {
            t.btimezoneStd = "America/New_York";
            DateTime start = DateTime.Today.AddDays(1).AddHours(10);
            Run(Job(2, "Turing", 5, start.ToString("dd/MM/yyyy HH:mm"), start.AddHours(1).ToString("dd/MM/yyyy HH:mm"), "Call"));
            TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
            // The job's wall time counts as New York time and is stored as server local time: with
            // New York at UTC-5 and the server at UTC+1, 10:00 becomes 16:00.
            Assert.Equal(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(start, DateTimeKind.Unspecified), zone, TimeZoneInfo.Local), EventsOf(2).Single().StartDate);
        }

        [Fact]
        public void FloorFilesListTheFloorsRoomsAndEveryPlan()
        {
            TVTBooking ground = File("100001.xml");
            Assert.Equal(new[] { "Lovelace", "Turing" }, ground.TVTRoomInfos.Select(ri => ri.name).OrderBy(n => n));
            Assert.Contains(ground.TVTRoomEvents, e => e.room_name == "Lovelace");
            Assert.Equal(2, File("100002.xml").floors.Count);
            Assert.Contains(File("100002.xml").TVTRoomInfos, ri => ri.name == "Hopper");
        }

        [Fact]
        public void AggregateRoomMergesTheListedRoomsUnlessBackingOff()
        {
            Room both = bat.Rooms.Single(r => r.name == "Both");
            foreach (int id in new[] { 1, 2 })
            {
                // Each listed room gets a _full file with a meeting of its own plus a Shared
                // meeting at 14:00 that appears in both.
                TVTBooking full = new TVTBooking { startDate = DateTime.Today, endDate = DateTime.Today.AddDays(2) };
                full.TVTRoomEvents.Add(new TVTRoomEvent { idEvent = "e" + id, name = "Meeting " + id, startTime = DateTime.Today.AddHours(8 + id), endTime = DateTime.Today.AddHours(9 + id) });
                // The same meeting in both rooms is merged into one, marked 8,0.
                full.TVTRoomEvents.Add(new TVTRoomEvent { idEvent = "s" + id, name = "Shared", startTime = DateTime.Today.AddHours(14), endTime = DateTime.Today.AddHours(15) });
                full.write(Path.Combine(booking, id + "_full.xml"));
            }
            string aggregate = Path.Combine(booking, both.id + ".xml");
            System.IO.File.Delete(aggregate);
            // A room 1 error stamped just now makes the pass back off and leave the aggregate
            // unwritten; one stamped 16 minutes ago no longer holds it back.
            Room(1).lastError = DateTime.Now;
            service.chercheEvenementsRoom(t, bat, Room(1), true, 0, null, false);
            Assert.False(System.IO.File.Exists(aggregate));

            Room(1).lastError = DateTime.Now.AddMinutes(-16);
            service.chercheEvenementsRoom(t, bat, Room(1), true, 0, null, false);
            // The aggregate keeps e1 and e2 and turns s1 and s2 into one event whose id joins both
            // with ¤.
            Assert.Equal(new[] { "e1", "e2", "s1¤s2" }, File(both.id + ".xml").TVTRoomEvents.Select(e => e.idEvent).OrderBy(e => e));
            Assert.Equal("8,0", File(both.id + ".xml").TVTRoomEvents.Single(e => e.name == "Shared").extented);
        }

        [Fact]
        public void AddRoomAnswersWhyItCannot()
        {
            // findRoom answers with an AddRoom command whose var1 holds an error code and whose
            // command1 gives the reason the room could not be added.
            Func<int, GeneralParams> add = id => service.findRoom(new GeneralParams { command1 = id.ToString() }, false);
            GeneralParams unknown = add(1000);
            Assert.Equal((int)CommandList.AddRoom, unknown.com);
            Assert.Equal((int)CommandErrorList.Internal_Error, unknown.var1);
            Assert.Equal("cannot find room id=1000", unknown.command1);
            // The rooms after Closed were inserted right after it, so closed+1 is the room on site
            // 99, which has no building, and closed+2 is the room of the building tied to booking
            // element 99.
            int closed = bat.Rooms.Single(r => r.name == "Closed").id;
            Assert.Equal("room is disabled", add(closed).command1);
            Assert.StartsWith("cannot find batiment", add(closed + 1).command1);
            Assert.StartsWith("cannot find booking configuration", add(closed + 2).command1);
        }
    }
}
