/*
 * Drives a running bookingSystem, built over a fresh example database with one extra sensor row,
 * and checks what it does with files dropped into its watched folders, how sensor occupancy books
 * a room and when it extends the booking, how lighting jobs are written, and when a building
 * reload is asked for. xUnit builds a new instance for each test, so the constructor and Dispose
 * bracket every test with its own folders and database. The service's tasks run on their own, so
 * results are polled with StandIns.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QuaviZo.booking;
using QuaviZo.sources;
using Xunit;

namespace TVTBooking2.Tests
{
    /// <summary>The sensors, IPX800 board and lights of README's example building, run by the service's tasks.</summary>
    public class SensorTests : IDisposable
    {
        readonly bookingSystem service;
        readonly string dataDir, localDir;
        /// <summary>
        /// First building of the single element whose mode is 6; the tests change it in memory and
        /// hand it straight to the service's methods.
        /// </summary>
        readonly Batiment hq;

        public SensorTests()
        {
            // The extra row links a sensor to board 1, port 31, so the board test has a row it can
            // update.
            StandIns.NewExample(out dataDir, out localDir,
                "INSERT INTO capteurs([IEEE],[name],[batID],[roomID],[flags],[ctype],[ipx800ID],[ipx800Port],[Param1],[Param2],[Param3],[Param4],[Param5]) VALUES ('ipx-1-in-31', 'Hopper contact', 1, 3, 2, 21, 1, 31, '', '', '', '', '')");
            service = new bookingSystem(dataDir, localDir, 0, "");
            Assert.True(service.success, service.error);
            hq = service.BookingParams.TVTBookingElts.Single(e => e.mode == 6).Batiments[0];
        }

        /// <summary>
        /// Stops the background tasks so they do not keep working on this test's folders after it
        /// ends.
        /// </summary>
        public void Dispose() { service.stopTasks(); }

        /// <summary>
        /// Reads the sensors from the database rather than from hq.capteurs, so the test sees what
        /// the tasks stored; returns null when no row has that IEEE, which the first wait relies
        /// on.
        /// </summary>
        capteur Sensor(string ieee) { return service.myTVTHelper.TVT.tvtEVW.getCapteursSQL(1, 0).SingleOrDefault(c => c.IEEE == ieee); }

        string Drop(string folder, string name, string content)
        {
            string file = Path.Combine(localDir, "prive", "dotnet", "TVTBooking", folder, "files", name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        [Fact]
        public void CleodeRecordsAreStoredAndLowBatteriesMailed()
        {
            string now = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            // Four records, split by '!'. The assertions expect the second record, whose time is
            // not a date, to leave the first record's occupancy of 1 in place, the third to set
            // the battery to 20, and the fourth to add a sensor that is not in the seed.
            string file = Drop("Cleode", "F_1.txt", "1," + now + ",3,1,00-0D-6F-01!1,yesterday,3,0,00-0D-6F-01!1," + now + ",2,20,00-0D-6F-01!1," + now + ",3,0,00-0D-6F-09");
            // Waits on the last record's sensor, so the earlier records are in the database before
            // they are read.
            Assert.True(StandIns.WaitFor(() => !File.Exists(file) && Sensor("00-0D-6F-09") != null));
            capteur motion = Sensor("00-0D-6F-01");
            Assert.Equal(1, motion.occupancy);
            Assert.Equal(20, motion.bat);
            motion.metArgument();
            Assert.Equal(20, motion.alarmSentValue);
            // Single fails if the low battery produced no mail job or more than one.
            string mail = Directory.GetFiles(Path.Combine(dataDir, "prive", "dotNET", "QuaviZoScanner", "jobs"), "mail_*.xml").Single();
            GeneralParams job = new GeneralParams().load(mail);
            Assert.Equal("facilities@example.org", job.command3);
            Assert.Contains("battery=", job.command2);
        }

        [Fact]
        public void Ipx800InputsBecomeSensorStatesAndBoardValues()
        {
            // Board 1 of building 1, with inputs 1 and 2 on and output 1 at 4.
            string file = Drop("IPX800", "F_ID_1.xml", "<nsDataExchange><ipxs><nsDataExchangeIPX><ipxBatId>1</ipxBatId><ipxId>1</ipxId>"
                + "<I1>1</I1><I2>1</I2><O1>4</O1><O2>0</O2></nsDataExchangeIPX></ipxs></nsDataExchange>");
            Assert.True(StandIns.WaitFor(() => !File.Exists(file) && Sensor("ipx-1-in-31").occupancy == 1));
            // Input 1 is expected on a sensor whose IEEE names board 1 and input 1.
            Assert.Equal(1, Sensor("ipx-1-in-1").occupancy);
            IPX800 board = service.myTVTHelper.TVT.tvtEVW.getIPX800SQL(1, 0).Single();
            Assert.Equal(1, board.input1);
            Assert.Equal(1, board.input2);
            Assert.Equal(4, board.output1);
        }

        [Fact]
        public void OccupancyBooksFreeRoomsAndExtendsOnlyBeforeTheNextMeeting()
        {
            Room lovelace = hq.Rooms.Single(r => r.name == "Lovelace");
            hq.capteurs.Single(c => c.IEEE == "00-0D-6F-01").occupancy = 1;
            hq.capteurs.Single(c => c.IEEE == "00-0D-6F-01").batDate = DateTime.Now;
            // With occupancy 1 and a current date on that sensor, the check queues a 15-minute
            // booking on the free room, and the room then shows as occupied in the database.
            service.regardeSiDoitLiberer(hq);
            Assert.Equal(15, lovelace.addEv.duree);
            Assert.True(StandIns.WaitFor(() => service.myTVTHelper.TVT.tvtEVW.findRoom(1, lovelace.id).occupied));

            DateTime end = DateTime.Now.AddMinutes(2);
            // Builds the room's events: the automatic booking ending in 2 minutes, then a meeting
            // that starts at the given time.
            Func<DateTime, List<TVTRoomEvent>> events = next => new List<TVTRoomEvent>
            {
                new TVTRoomEvent { idEvent = "auto", description = "automatic reservation by BraraLin due to sensor activity", startTime = end.AddMinutes(-15), endTime = end },
                new TVTRoomEvent { idEvent = "next", startTime = next, endTime = next.AddHours(1) }
            };
            lovelace.tvtr = events(end.AddMinutes(3));
            // Clears any earlier result, so a null after the next check comes from that check
            // alone.
            lovelace.addEv1 = null;
            // The next meeting starts 3 minutes after the automatic booking ends, and no extension
            // is queued.
            service.regardeSiDoitLiberer(hq);
            Assert.Null(lovelace.addEv1);
            lovelace.tvtr = events(end.AddMinutes(10));
            // With a 10-minute gap, an extension of the "auto" booking is queued.
            service.regardeSiDoitLiberer(hq);
            Assert.Equal("auto", lovelace.addEv1.ID);
        }

        [Fact]
        public void LightsAreSwitchedThroughDomoticJobs()
        {
            string jobs = Path.Combine(dataDir, "wsNew", "jobs");
            Assert.True(StandIns.WaitFor(() => Directory.Exists(jobs) && Directory.GetFiles(jobs, "lum_1_*.xml").Length > 0));
            // Lighting hours over the whole day: the board's output 1, off so far, is switched on.
            hq.capteurLumStart = 0;
            hq.capteurLumEnd = 24 * 60;
            service.getBatimentDoitAllumeEteint(hq);
            // Contains is used, because the folder also holds the jobs that the task wrote on its
            // own.
            List<GeneralParams> sent = Directory.GetFiles(jobs, "lum_1_*.xml").Select(f => new GeneralParams().load(f)).ToList();
            int minutes = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            Assert.Contains(sent, g => g.var3 == 12 && g.command1 == "1,1,1");
            Assert.Contains(sent, g => g.var3 == 10 && g.command1 == "12" && g.command3.StartsWith("00-0D-6F-02"));

            hq.capteurLumStart = 22 * 60;
            hq.capteurLumEnd = 6 * 60;
            // The window crosses midnight, from 1320 to 360 minutes: at 23:00 (1380) it is on, at
            // 12:00 (720) it is off.
            Assert.Equal(minutes >= 22 * 60 || minutes <= 6 * 60, service.getBatimentDoitAllumeEteint1(hq));
            // Sets only today's bit, for example 1 << 1 = 2 on a Monday; the test then expects
            // false at any hour.
            hq.capteurLumDays = 1 << (int)DateTime.Now.DayOfWeek;
            Assert.False(service.getBatimentDoitAllumeEteint1(hq));
        }

        [Fact]
        public void ChangedBuildingSettingsAskForAReload()
        {
            Assert.False(service.regardeSiDoitRechargerBat(null, hq));
            using (var c = new System.Data.SqlClient.SqlConnection(service.myTVTHelper.TVT.tvtEVW.myConnectionString))
            {
                c.Open();
                // Moving lastModifiedConfig of building 1 to now makes the next check ask for a
                // reload.
                new System.Data.SqlClient.SqlCommand("UPDATE Batiments SET [lastModifiedConfig]='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' WHERE id=1", c).ExecuteNonQuery();
            }
            Assert.True(service.regardeSiDoitRechargerBat(null, hq));
        }
    }
}
