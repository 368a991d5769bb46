/*
 * Builds a bookingSystem over a fresh example folder and database, then checks what its
 * constructor loads, writes and starts, which booking elements it drops, and that it refuses a
 * database whose type setting is not SQL Server. A test that leaves the tasks running stops them
 * in finally, so they stop even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuaviZo.booking;
using QuaviZo.sources;
using Xunit;

namespace TVTBooking2.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceLoadsTheExampleAndWritesTheBookingFiles()
        {
            string dataDir, localDir;
            StandIns.NewExample(out dataDir, out localDir);
            bookingSystem service = new bookingSystem(dataDir, localDir, 0, "");
            try
            {
                Assert.True(service.success, service.error);
                Assert.Equal(3, service.BookingParams.TVTBookingElts[0].Batiments.Single().Rooms.Count);
                // One task state per loaded element; the log line checked below reports the same
                // count of 6.
                Assert.Equal(6, service.taskStates.Count);
                Assert.Equal(bookingSystem.CT_RUNNING, service.capteurTaskState);
                Assert.Equal(bookingSystem.CT_RUNNING, service.googleSynchroTaskState);
                System.Xml.XmlDocument ipx = new System.Xml.XmlDocument();
                ipx.Load(Path.Combine(dataDir, "prive", "dotnet", "TVTBooking", "IPX800", "config.xml"));
                Assert.Equal("domoticServerExchange", ipx.DocumentElement.Name);
                string booking = Path.Combine(dataDir, "misc", "booking");
                // The tasks write one file per room or element, so the test waits for all five of
                // them.
                Assert.True(StandIns.WaitFor(() => new[] { "1.xml", "2.xml", "3.xml", "100001.xml", "100002.xml" }.All(f => File.Exists(Path.Combine(booking, f)))));
                TVTBooking b = new TVTBooking().load(Path.Combine(booking, "3.xml"));
                Assert.Contains(b.TVTRoomInfos, ri => ri.name == "Hopper");
                Assert.Contains("booking initialized with 6 elements", File.ReadAllText(Path.Combine(localDir, "logBookings.txt")));
            }
            finally
            {
                service.stopTasks();
            }
        }

        [Fact]
        public void DisabledAndTlsElementsAreDropped()
        {
            string dataDir, localDir;
            // Two extra element rows with their own flag values; neither file name may appear in
            // the loaded list.
            StandIns.NewExample(out dataDir, out localDir,
                "INSERT INTO TVTRoomBookingElts([level],[mode],[flags],[Flags1],[filename]) VALUES (1, 6, 0, 16777216, 'disabled.xml')",
                "INSERT INTO TVTRoomBookingElts([level],[mode],[flags],[Flags1],[filename]) VALUES (1, 1, 8, 0, 'tls10.xml')");
            bookingSystem service = new bookingSystem(dataDir, localDir, 0, "");
            // Only the loaded list matters here, so the tasks are stopped straight away.
            service.stopTasks();
            // Sorted so that the comparison does not depend on the load order.
            Assert.Equal(new[] { "exchange.xml", "google.xml", "grr.xml", "headquarters.xml", "ical.xml", "requea.xml" }, service.BookingParams.TVTBookingElts.Select(e => e.filename).OrderBy(f => f));
        }

        [Fact]
        public void ADatabaseThatIsNotSqlServerIsRefused()
        {
            string dataDir, localDir;
            StandIns.NewExample(out dataDir, out localDir);
            string options = Path.Combine(localDir, "QuaviZoOptions.xml");
            // Changes the database type setting from 2 to 1 in the options file before the service
            // reads it.
            File.WriteAllText(options, File.ReadAllText(options).Replace("<typeBase>2<", "<typeBase>1<"));
            bookingSystem service = new bookingSystem(dataDir, localDir, 0, "");
            Assert.False(service.success);
            Assert.Equal("not a SQL Server Database!", service.error);
            // A null taskStates shows that the constructor stopped before creating any task, so
            // there is nothing to stop.
            Assert.Null(service.taskStates);
        }
    }
}
