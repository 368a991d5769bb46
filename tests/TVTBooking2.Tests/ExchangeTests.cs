/*
 * Runs the Exchange booking element of the example against a local Exchange Web Services store,
 * which the tests also read and seed through their own EWS client. Each test resets that store,
 * builds a fresh example and service, and waits for the first pass to write a room file. Fetch
 * then runs one pass for a room, optionally with panel jobs, and the tests check the calendar
 * items and the booking files. The assembly attribute turns off parallel runs for every test
 * class, so tests sharing the store and the StandIns folders never run at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Exchange.WebServices.Data;
using QuaviZo.booking;
using QuaviZo.sources;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TVTBooking2.Tests
{
    /// <summary>The Exchange element (mode 1) of README's example, on the Exchange stand-in.</summary>
    public class ExchangeTests : IDisposable
    {
        readonly bookingSystem service;
        readonly string dataDir, booking;
        readonly TVTBookingElt t;
        readonly Batiment bat;
        readonly Room everest, board;
        /// <summary>
        /// A client on the Everest mailbox, separate from the service's own connection, used to
        /// seed items and to check what the service wrote.
        /// </summary>
        readonly ExchangeService store = new ExchangeService(ExchangeVersion.Exchange2010_SP2) { Credentials = new System.Net.NetworkCredential("everest@example.org", "") };

        public ExchangeTests()
        {
            // The store is reset before the example is built, so items from an earlier test cannot
            // reach this test's first pass.
            StandIns.ResetStore("exchange");
            string localDir;
            StandIns.NewExample(out dataDir, out localDir);
            service = new bookingSystem(dataDir, localDir, 0, "");
            Assert.True(service.success, service.error);
            booking = Path.Combine(dataDir, "misc", "booking");
            t = service.BookingParams.TVTBookingElts.Single(e => e.mode == 1);
            bat = t.Batiments[0];
            everest = bat.Rooms.Single(r => r.name == "Everest");
            board = bat.Rooms.Single(r => r.name == "Board");
            Assert.True(StandIns.WaitFor(() => File.Exists(Path.Combine(booking, "6_full.xml"))));
        }

        public void Dispose() { service.stopTasks(); }

        TVTBooking Booking(Room r, string suffix = "") { return new TVTBooking().load(Path.Combine(booking, r.id + suffix + ".xml")); }

        /// <summary>
        /// A calendar view expands recurring items, so each occurrence in the window comes back as
        /// its own appointment, up to 100.
        /// </summary>
        List<Appointment> Items(DateTime from, int days)
        {
            return CalendarFolder.Bind(store, new FolderId(WellKnownFolderName.Calendar, "everest@example.org"))
                .FindAppointments(new CalendarView(from, from.AddDays(days), 100)).ToList();
        }

        Appointment Save(string subject, DateTime start, int minutes)
        {
            Appointment a = new Appointment(store) { Subject = subject, Start = start, End = start.AddMinutes(minutes) };
            a.Save(new FolderId(WellKnownFolderName.Calendar, "everest@example.org"), SendInvitationsMode.SendToNone);
            return a;
        }

        /// <summary>
        /// Runs one pass for a room, with any panel jobs handled in the same pass.
        /// </summary>
        void Fetch(Room r, params GeneralParams[] jobs)
        {
            service.chercheEvenementsRoom(t, bat, r, true, 0, jobs.ToList(), false);
        }

        [Fact]
        public void ConnectionImpersonatesMailRoomsAndFallsBackWithoutToken()
        {
            // Everest's connection impersonates its mailbox on the local EWS address, while
            // Board's connection impersonates no one.
            service.GetExchangeService(t, everest).Wait();
            Assert.Equal("everest@example.org", everest.myService.ImpersonatedUserId.Id);
            Assert.Equal(new Uri("https://127.0.0.1/EWS/Exchange.asmx"), everest.myService.Url);
            service.GetExchangeService(t, board).Wait();
            Assert.Null(board.myService.ImpersonatedUserId);

            // With tenant, token and service account applied through metArgument, a room given
            // only by a mail: calendar name is left without a service.
            t.Param1 = argument.make("tenant.example", "cached-token", "svc@example.org");
            t.metArgument();
            Room office = new Room { name = "Office", calendarName = "mail:everest@example.org" };
            service.GetExchangeService(t, office).Wait();
            Assert.Null(office.myService);
        }

        [Fact]
        public void RoomCalendarsReachTheirFilesWithPrivateItemsAndAttachments()
        {
            Assert.Contains(Booking(board).TVTRoomEvents, e => e.name == "Board meeting");
            Assert.Contains(Booking(bat.Rooms.Single(r => r.name == "Annex")).TVTRoomEvents, e => e.name == "Training");
            TVTRoomEvent standup = Booking(everest).TVTRoomEvents.First(e => e.name == "Daily standup");
            Assert.Equal("Ada Lovelace", standup.author);
            Assert.Equal("Alan Turing", standup.participants);
            // The full file expands the recurring standup into seven occurrences.
            Assert.Equal(7, Booking(everest, "_full").TVTRoomEvents.Count(e => e.name == "Daily standup"));

            // Marking the item private and attaching a file after saving needs the Update call.
            // The next pass must hide the subject and copy the attachment into misc/booking/files,
            // with a TVTCloud path pointing to it.
            Appointment secret = Save("Salary review", DateTime.Today.AddHours(16), 30);
            secret.Sensitivity = Sensitivity.Private;
            File.WriteAllText(Path.Combine(dataDir, "agenda.txt"), "agenda");
            secret.Attachments.AddFileAttachment("agenda.txt", Path.Combine(dataDir, "agenda.txt"));
            secret.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);
            Fetch(everest);
            TVTRoomEvent shown = Booking(everest).TVTRoomEvents.Single(e => e.startTime == DateTime.Today.AddHours(16));
            Assert.DoesNotContain("Salary", shown.name);
            Assert.StartsWith("TVTCloud:Medias/misc/booking/files/", shown.attachment1);
            Assert.Equal("agenda", File.ReadAllText(Path.Combine(dataDir, "misc", "booking", "files", Path.GetFileName(shown.attachment1))));

            // a building time zone alone does not make an unchanged file differ
            t.btimezoneStd = "Europe/Paris";
            Fetch(board);
            // The stamp is set back so that any rewrite would show; the pass below differs from
            // Fetch only in its second argument, false.
            File.SetLastWriteTime(Path.Combine(booking, board.id + ".xml"), new DateTime(2020, 1, 1));
            service.chercheEvenementsRoom(t, bat, board, false, 0, null, false);
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTime(Path.Combine(booking, board.id + ".xml")));
        }

        [Fact]
        public void PanelCommandsChangeTheExchangeItems()
        {
            string day = DateTime.Today.AddDays(1).ToString("dd/MM/yyyy ");
            Func<string, string, string, string, GeneralParams> job = (code, c4, c5, c6) =>
                new GeneralParams { command1 = everest.id.ToString(), command2 = "Everest", command3 = code, command4 = c4, command5 = c5, command6 = c6 };
            Fetch(everest, job("5", day + "10:00", day + "11:00", "Review¤Grace"));
            Appointment review = Items(DateTime.Today.AddDays(1), 1).Single(a => a.Subject == "Review");
            string id = review.Id.UniqueId;

            // Same codes as on the built-in calendar, keyed by Exchange item id: 2 adds 15 minutes
            // to the 11:00 end, and 6 moves it on to 11:30, which the full file then shows.
            Fetch(everest, job("2", id, "15", ""));
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(11).AddMinutes(15), Appointment.Bind(store, id, new PropertySet()).End);
            Fetch(everest, job("6", id, "10", "15"));
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(11).AddMinutes(30), Appointment.Bind(store, id, new PropertySet()).End);
            Assert.Contains(Booking(everest, "_full").TVTRoomEvents, e => e.idEvent == id && e.endTime == DateTime.Today.AddDays(1).AddHours(11).AddMinutes(30));

            Fetch(everest, job("7", id, "", ""));
            Assert.True(new TVTBookingConfirmations().load(Path.Combine(booking, everest.id + "_confirmed.xml")).Elts.Single(e => e.id == id).confirmed);

            // Code 1 books 20 minutes from now with the end on a quarter hour; code 3 then ends
            // it, with a minute of slack against the clock.
            Fetch(everest, job("1", "20", "Alan", ""));
            Appointment lastMinute = Items(DateTime.Today, 1).Single(a => a.Subject == "Last Minute Booking by Alan");
            Assert.Equal(0, lastMinute.End.Minute % 15);
            Fetch(everest, job("3", lastMinute.Id.UniqueId, "", ""));
            Assert.True(Appointment.Bind(store, lastMinute.Id, new PropertySet()).End <= DateTime.Now.AddMinutes(1));

            Fetch(everest, job("4", id, "", ""));
            Assert.DoesNotContain(Items(DateTime.Today.AddDays(1), 1), a => a.Subject == "Review");
        }

        [Fact]
        public void ConfirmationCodesAndAutoRelease()
        {
            // The meeting began 20 minutes ago, so it is running when the pass handles
            // confirmation and release.
            Appointment meeting = Save("Planning", DateTime.Now.AddMinutes(-20), 60);
            everest.codeConfirmation = true;
            Fetch(everest);
            // With codeConfirmation on, the pass writes exactly one extended property onto the
            // item. putArgument1 parses its value into confCode, which must match the code in the
            // booking file.
            TVTRoomEventBDD code = new TVTRoomEventBDD { Param1 = (string)Appointment.Bind(store, meeting.Id, new PropertySet()).ExtendedProperties.Single().Value };
            code.putArgument1();
            Assert.NotEqual("", code.confCode);
            Assert.Contains(Booking(everest).TVTRoomEvents, e => e.confCode == code.confCode);

            // An empty room: the example's motion sensor of Everest (a badge, bit 1) reports no presence for long enough.
            capteur motion = bat.capteurs.Single(c => c.roomID == everest.id);
            // The sensor reported just now but last saw presence 30 minutes ago. A time argument 5
            // minutes back gives false and one 20 minutes back gives true; current presence blocks
            // release and sets occupied, and a report three hours old blocks it too.
            motion.batDate = DateTime.Now;
            motion.occupancyDate = DateTime.Now.AddMinutes(-30);
            bool occupied = false;
            Assert.False(service.regardeSiDoitLibererSalle(everest, bat, DateTime.Now.AddMinutes(-5), ref occupied));
            Assert.True(service.regardeSiDoitLibererSalle(everest, bat, DateTime.Now.AddMinutes(-20), ref occupied));
            motion.occupancy = 1;
            Assert.False(service.regardeSiDoitLibererSalle(everest, bat, DateTime.Now.AddMinutes(-20), ref occupied));
            Assert.True(occupied);
            motion.occupancy = 0;
            motion.batDate = DateTime.Now.AddHours(-3);
            Assert.False(service.regardeSiDoitLibererSalle(everest, bat, DateTime.Now.AddMinutes(-20), ref occupied));

            // Released while running, and booked once on presence, also when the building's zone is not the server's.
            motion.batDate = DateTime.Now;
            // The zone is picked to differ from the server's: Tokyo, or New York when the server
            // already runs at UTC+9.
            t.btimezoneStd = TimeZoneInfo.Local.BaseUtcOffset == TimeSpan.FromHours(9) ? "America/New_York" : "Asia/Tokyo";
            Fetch(everest);
            Assert.True(Appointment.Bind(store, meeting.Id, new PropertySet()).End <= DateTime.Now.AddMinutes(1));

            // Once presence returns after the release, two rounds of check and fetch must add
            // exactly one sensor booking, not one per round.
            motion.occupancy = 1;
            service.regardeSiDoitLiberer(bat);
            Fetch(everest);
            service.regardeSiDoitLiberer(bat);
            Fetch(everest);
            t.btimezoneStd = "";
            Assert.Single(Items(DateTime.Today, 1), a => a.Subject == "Reserved by sensor" && a.Body.Text == "automatic reservation by BraraLin due to sensor activity");
        }

        [Fact]
        public void BookingCallsCreateReadAndDeleteWithRecurrences()
        {
            // The Monday of next week at 8:00, always 7 to 13 days ahead: on a Wednesday (3), (1 -
            // 3 + 7) % 7 is 5, plus 7 gives 12 days.
            DateTime monday = DateTime.Today.AddDays(((int)DayOfWeek.Monday - (int)DateTime.Today.DayOfWeek + 7) % 7 + 7).AddHours(8);
            TVTRoomEventBDD weekly = new TVTRoomEventBDD
            {
                title = "Weekly", description = "plan", StartDate = monday, EndDate = monday.AddHours(1),
                myRecurBooking = new recurBooking { recurrenceType = 1, weeklyEvery = 1, weeklyDays = 2, endMode = 0 }
            };
            string id = service.creeEvent(t, bat, everest, weekly).Result;
            Assert.NotEqual("", id);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The read runs under German culture to show startDate is still written as dd/MM/yyyy
            // HH:mm:ss; the culture is restored straight after.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            TVTRoomEventBDD read = service.getEvent(t, bat, everest, new TVTRoomEventBDD { eventId = id }, 1).Result;
            CultureInfo.CurrentCulture = culture;
            Assert.Equal(monday.Date, DateTime.ParseExact(read.myRecurBooking.startDate, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture).Date);
            Assert.Equal(2, read.myRecurBooking.weeklyDays);
            Assert.Equal("everest@example.org", read.authorEmail);
            // Saving the read event back keeps weeklyDays 2 as a single Monday on the recurring
            // master.
            service.creeEvent(t, bat, everest, read).Wait();
            Assert.Equal(DayOfTheWeek.Monday, ((Recurrence.WeeklyPattern)Appointment.BindToRecurringMaster(store, id, new PropertySet()).Recurrence).DaysOfTheWeek.Single());

            TVTRoomEventBDD monthly = new TVTRoomEventBDD
            {
                title = "Monthly", StartDate = monday.AddDays(1), EndDate = monday.AddDays(1).AddHours(1),
                myRecurBooking = new recurBooking { recurrenceType = 2, monthlyMode = 1, monthlyEveryMonth = 1, monthlyThe = 0, monthlyTheDay = 0 }
            };
            // monthlyMode 1 with monthlyThe 0 and monthlyTheDay 0 gives a relative pattern on the
            // first Sunday.
            Recurrence.RelativeMonthlyPattern first = (Recurrence.RelativeMonthlyPattern)Appointment.BindToRecurringMaster(store, service.creeEvent(t, bat, everest, monthly).Result, new PropertySet()).Recurrence;
            Assert.Equal(DayOfTheWeekIndex.First, first.DayOfTheWeekIndex);
            Assert.Equal(DayOfTheWeek.Sunday, first.DayOfTheWeek);

            t.btimezoneStd = "Europe/Paris";
            DateTime evening = monday.AddDays(2).AddHours(10);
            TVTRoomEventBDD single = new TVTRoomEventBDD { title = "One", StartDate = evening, EndDate = evening.AddHours(1) };
            string singleId = service.creeEvent(t, bat, everest, single).Result;
            TVTRoomEventBDD clash = new TVTRoomEventBDD { title = "Clash", StartDate = evening.AddMinutes(30), EndDate = evening.AddHours(2) };
            // A create that overlaps an existing item returns "" with a reason holding
            // conflitDetected and the other item's subject, and nothing is saved.
            Assert.Equal("", service.creeEvent(t, bat, everest, clash).Result);
            Assert.StartsWith("conflitDetected¤One", clash.reason);
            Assert.DoesNotContain(Items(monday.AddDays(2), 1), a => a.Subject == "Clash");

            string debug = "";
            service.deleteEvent(t, bat, everest, singleId, ref debug);
            Assert.DoesNotContain(Items(monday.AddDays(2), 1), a => a.Subject == "One");

            service.createMeeting(t, everest.id, "Offsite", "prep", "Ada", "ada@example.org", evening.AddDays(1), evening.AddDays(1).AddHours(2));
            Assert.Contains(Items(monday.AddDays(3), 1), a => a.Subject == "Offsite");
        }

        [Fact]
        public void PolicyMailStatsAndNotifications()
        {
            // The mailbox's calendar config file in the store sets the booking policy, and
            // names.json maps the policy group's DN to an address.
            File.WriteAllText(Path.Combine(StandIns.Data, "exchange", "mailboxes", "everest@example.org", "Calendar", "config_Calendar.cfg"),
                "{ \"BookInPolicyLegDN\": [ \"/o=Example/cn=Staff\" ], \"MaximumDurationInMinutes\": 120, \"BookingWindowInDays\": 30, \"ForwardRequestsToDelegates\": true, \"AutomateProcessing\": 2, \"AllBookInPolicy\": false }");
            File.WriteAllText(Path.Combine(StandIns.Data, "exchange", "names.json"), "{ \"/o=Example/cn=Staff\": \"staff@example.org\" }");
            service.GetExchangeService(t, everest).Wait();
            // ShowCalendarConfig reads the policy into the room's bp, resolving each group DN to
            // its address.
            service.ShowCalendarConfig(everest.myService, everest);
            Assert.Equal(new[] { "staff@example.org" }, everest.bp.groups);
            Assert.Equal(120, everest.bp.MaximumDurationInMinutes);

            service.mySendMailEWS("everest@example.org", dataDir, new List<string> { "ada@example.org" }, "Report", "<b>ok</b>", "", true, 0).Wait();
            Assert.Single(Directory.GetFiles(Path.Combine(StandIns.Data, "exchange", "mailboxes", "everest@example.org", "Outbox")));

            Appointment yesterday = Save("Yesterday", DateTime.Today.AddDays(-1).AddHours(10), 60);
            everest.codeConfirmation = true;
            // chercheStatsE reads yesterday's items into tvtr but, unlike Fetch with
            // codeConfirmation on, writes no extended property onto them.
            service.chercheStatsE(t, bat, everest, DateTime.Today.AddDays(-1), 1);
            Assert.Contains(everest.tvtr, e => e.name == "Yesterday");
            Assert.Empty(Appointment.Bind(store, yesterday.Id, new PropertySet()).ExtendedProperties);
        }
    }
}
