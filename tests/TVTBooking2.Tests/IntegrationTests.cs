/*
 * Runs the example configuration against several other booking sources and service features, one
 * test each: an ODBC database source, an iCal feed, a JSON booking source, the everyWhere
 * notification call, the RSS cache and the booking zip. The constructor resets the web and two
 * other stores, builds the example, starts bookingSystem and checks that it succeeded; Dispose
 * stops the background tasks. Element picks the configured booking element by mode and Booking
 * reads a room's XML file, so a test usually triggers one fetch and then reads the files it wrote.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaviZo.booking;
using QuaviZo.sources;
using Xunit;

namespace TVTBooking2.Tests
{
    /// <summary>GRR (MariaDB through ODBC), iCal, Requea, the everyWhere notice, the RSS cache and the booking zip of README's example.</summary>
    public class IntegrationTests : IDisposable
    {
        readonly bookingSystem service;
        readonly string dataDir, booking;

        public IntegrationTests()
        {
            foreach (string store in new[] { "web", "requea", "everywhere" }) StandIns.ResetStore(store);
            string localDir;
            StandIns.NewExample(out dataDir, out localDir);
            service = new bookingSystem(dataDir, localDir, 0, "");
            Assert.True(service.success, service.error);
            booking = Path.Combine(dataDir, "misc", "booking");
        }

        public void Dispose() { service.stopTasks(); }

        /// <summary>
        /// Single requires exactly one configured element per mode.
        /// </summary>
        TVTBookingElt Element(int mode) { return service.BookingParams.TVTBookingElts.Single(e => e.mode == mode); }

        /// <summary>
        /// An empty suffix gives the short file and "_full" the file for the whole window.
        /// </summary>
        TVTBooking Booking(Room r, string suffix = "") { return new TVTBooking().load(Path.Combine(booking, r.id + suffix + ".xml")); }

        [Fact]
        public void GrrBookingsOfTheRoomReachItsFiles()
        {
            TVTBookingElt t = Element(4);
            // t.url is used as the ODBC connection string as it stands.
            using (OdbcConnection grr = new OdbcConnection(t.url))
            {
                grr.Open();
                string grrSql = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", "grr.sql"));
                // Splits the script on ';' and runs each fragment that is multi-line, or non-empty
                // and not starting with "--", after dropping its lines that start with "--".
                foreach (string statement in grrSql.Split(';').Select(q => q.Trim()).Where(q => q != "" && !q.StartsWith("--") || q.Contains("\n")))
                    new OdbcCommand(string.Join("\n", statement.Split('\n').Where(l => !l.StartsWith("--"))), grr).ExecuteNonQuery();
                // Booking four days out at 10:00 UTC, stored as Unix timestamps; it is too late
                // for the short file but must appear in the full file.
                new OdbcCommand("INSERT INTO grr_entry (start_time, end_time, room_id, name, description, type, create_by) VALUES "
                    + "(UNIX_TIMESTAMP(UTC_DATE() + INTERVAL 4 DAY + INTERVAL 10 HOUR), UNIX_TIMESTAMP(UTC_DATE() + INTERVAL 4 DAY + INTERVAL 11 HOUR), 1, 'Later', '', 'A', 'Alan')", grr).ExecuteNonQuery();
            }
            Room reading = t.Batiments[0].Rooms.Single();
            service.chercheEvenementsRoom(t, t.Batiments[0], reading, true, 0, null, false);
            TVTRoomEvent study = Booking(reading).TVTRoomEvents.Single();
            Assert.Equal("Study group", study.name);
            Assert.Equal("Main library", study.location);
            // The seeded row starts at 10:00 UTC today and must read back converted to local time.
            Assert.Equal(new DateTime(DateTime.UtcNow.Date.AddHours(10).Ticks, DateTimeKind.Utc).ToLocalTime(), study.startTime);
            Assert.Contains(Booking(reading, "_full").TVTRoomEvents, e => e.name == "Later");
        }

        [Fact]
        public void ICalFeedOccurrencesReachTheRoomFiles()
        {
            TVTBookingElt t = Element(5);
            Room lab = t.Batiments[0].Rooms.Single();
            // The feed is read in the background, so the test waits until the full file can be
            // loaded.
            Assert.True(StandIns.WaitFor(() => Booking(lab, "_full") != null));
            // The short file holds the 08:00 occurrences for today and tomorrow only, while the
            // full file holds seven.
            Assert.Equal(new[] { DateTime.Today.AddHours(8), DateTime.Today.AddDays(1).AddHours(8) }, Booking(lab).TVTRoomEvents.Select(e => e.startTime));
            Assert.Equal(7, Booking(lab, "_full").TVTRoomEvents.Count);
            TVTRoomEvent seminar = Booking(lab).TVTRoomEvents[0];
            Assert.Equal("Lab seminar", seminar.name);
            Assert.Equal("Grace Hopper", seminar.author);
            Assert.Equal("Alan Turing", seminar.participants);
            string ics = Path.Combine(StandIns.Data, "web", "ical", "lab.ics"), day = DateTime.Today.AddDays(2).ToString("yyyyMMdd");
            // Appends an event with a TZID time two days out; after the refetch its start must
            // equal 16:00 Paris time converted to the local zone.
            File.WriteAllText(ics, File.ReadAllText(ics).Replace("END:VCALENDAR", "BEGIN:VEVENT\nUID:paris\nSUMMARY:Paris call\nDTSTART;TZID=Europe/Paris:" + day
                + "T160000\nDTEND;TZID=Europe/Paris:" + day + "T170000\nEND:VEVENT\nEND:VCALENDAR"));
            service.chercheEvenementsRoom(t, t.Batiments[0], lab, true, 0, null, false);
            Assert.Equal(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(DateTime.Today.AddDays(2).AddHours(16), DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris"), TimeZoneInfo.Local),
                Booking(lab, "_full").TVTRoomEvents.Single(e => e.name == "Paris call").startTime);
        }

        [Fact]
        public void RequeaBookingsInTheRangeAreSaved()
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // One booking today and one far in the future; only the one inside the range may reach
            // requea.xml.
            File.WriteAllText(Path.Combine(StandIns.Data, "requea", "bookings.json"),
                "[ { \"id\": \"now\", \"title\": \"Now\", \"start\": \"" + today + "T09:00:00\", \"end\": \"" + today + "T10:00:00\" },"
                + " { \"id\": \"late\", \"title\": \"Late\", \"start\": \"2099-01-01T09:00:00\", \"end\": \"2099-01-01T10:00:00\" } ]");
            TVTBookingElt t = Element(2);
            service.chercheEvenementsRoom(t, t.Batiments[0], t.Batiments[0].Rooms[0], true, 0, null, false);
            headRequeaObject saved = xmlFile.load<headRequeaObject>(Path.Combine(booking, "requea.xml"));
            Assert.Equal(new[] { "now" }, saved.items.Select(i => i.id));
        }

        [Fact]
        public void EveryWhereIsNotifiedOfTheRoomsUnlessRefused()
        {
            string calls = Path.Combine(StandIns.Data, "everywhere", "calls.txt");
            // The service notifies at startup, so the test waits for the line for the example's
            // rooms, then clears the file.
            Assert.True(StandIns.WaitFor(() => File.Exists(calls) && File.ReadAllLines(calls).Any(l => l.StartsWith("36,0,0,4,5,6"))));
            File.Delete(calls);
            // rooms notified at once are all recorded
            Task<bool>[] sends = Enumerable.Range(100, 20).Select(room => Task.Factory.StartNew(() => service.sendNotificationEveryWhere(36, 0, 0, "x" + room, ""), TaskCreationOptions.LongRunning)).ToArray();
            Assert.All(sends, s => Assert.True(s.Result));
            Assert.Equal(20, File.ReadAllLines(calls).Count(l => l.StartsWith("36,0,0,x")));
            // Replacing the company file with other credentials makes the service refuse the call:
            // it returns false and writes no line.
            File.WriteAllText(Path.Combine(StandIns.Data, "everywhere", "company.json"), "{ \"company\": \"acme\", \"password\": \"other\", \"companyID\": 7 }");
            Assert.False(service.sendNotificationEveryWhere(36, 0, 0, "5", ""));
            Assert.DoesNotContain("36,0,0,5,", File.ReadAllLines(calls));
        }

        [Fact]
        public void RssFeedIsCachedWithItsEnclosuresAndFields()
        {
            string web = Path.Combine(StandIns.Data, "web", "rss");
            Directory.CreateDirectory(web);
            string url = "http://127.0.0.1:" + StandIns.Web().Port + "/rss/";
            File.WriteAllText(Path.Combine(web, "photo.jpg"), "jpeg");
            // The item description holds escaped HTML with bold labels, and the cache must turn
            // each label into its own element, such as Place and Time.
            File.WriteAllText(Path.Combine(web, "news.xml"), "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>News</title><item><title>Opening</title>"
                + "<link>http://example.org/1</link><guid>1</guid><enclosure url=\"" + url + "photo.jpg\" type=\"image/jpeg\" />"
                + "<description>&lt;div&gt;&lt;b&gt;Place:&lt;/b&gt; Hall&lt;/div&gt;&lt;div&gt;&lt;b&gt;Time:&lt;/b&gt; Noon&lt;/div&gt;</description></item></channel></rss>");
            TVTRSS rss = new TVTRSS();
            rss.elts.Add(new TVTRSSElt { type = 0, typeFlux = 2, name = "news", url = url + "news.xml", user = "reader", password = "" });
            xmlFile.write(Path.Combine(dataDir, "misc", "rssDefinitionFile.xml"), rss);
            // Processes the RSS definition file just written and fills misc/cache/RSS/<feed name>.
            service.gereSharePoint();
            string cache = Path.Combine(dataDir, "misc", "cache", "RSS", "news");
            string recordset = File.ReadAllText(Path.Combine(cache, "recordset1.xml"));
            Assert.Contains("<Place>Hall</Place>", recordset);
            Assert.Contains("<Time>Noon</Time>", recordset);
            // The guid field is left out of the cached recordset.
            Assert.DoesNotContain("<guid>", recordset);
            // The enclosure is downloaded as a dcfile*.jpg file with its content unchanged.
            Assert.Equal("jpeg", File.ReadAllText(Directory.GetFiles(cache, "dcfile*.jpg").Single()));
        }

        [Fact]
        public void BookingFolderIsZipped()
        {
            // Waits for the first room file so the zip has something to hold.
            Assert.True(StandIns.WaitFor(() => File.Exists(Path.Combine(booking, "1.xml"))));
            service.zipFiles();
            Assert.True(File.Exists(Path.Combine(dataDir, "misc", "booking.zip")));
            // bfiles.txt must hold a positive number after zipping.
            Assert.True(long.Parse(File.ReadAllText(Path.Combine(dataDir, "misc", "bfiles.txt"))) > 0);
        }
    }
}
