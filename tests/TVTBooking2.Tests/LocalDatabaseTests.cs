/*
 * Exercises BraraLinLocalDatabase directly against SQL Server. Each test gets a new database from
 * StandIns.NewLocalDatabase, calls its add, update, read and delete methods, and checks the tables
 * with raw SQL. Scalar, WithConnection and Count each open their own connection from
 * myConnectionString, and the methods that take a SqlConnection are called inside WithConnection.
 * Failures are expected to land in db.error instead of being thrown, so many tests end by
 * asserting that error is null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using QuaviZo.sources;
using Xunit;

namespace TVTBooking2.Tests
{
    public class LocalDatabaseTests
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so every test gets its own database.
        /// </summary>
        readonly BraraLinLocalDatabase db = StandIns.NewLocalDatabase();

        object Scalar(string sql)
        {
            using (SqlConnection c = new SqlConnection(db.myConnectionString))
            {
                c.Open();
                // ExecuteScalar returns the first column of the first row, or null when there are
                // no rows.
                return new SqlCommand(sql, c).ExecuteScalar();
            }
        }

        void WithConnection(Action<SqlConnection> action)
        {
            using (SqlConnection c = new SqlConnection(db.myConnectionString))
            {
                c.Open();
                action(c);
            }
        }

        int Count(string table) { return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM " + table)); }

        [Fact]
        public void SchemaIsCreatedOnceAndKeepsRows()
        {
            capteur c = new capteur { batID = 1, IEEE = "A" };
            // Stores one row before the schema update runs again, so the update must leave
            // existing rows in place.
            db.capteurAddSQL(c);
            db.updateDatabaseDefinition();
            Assert.Equal(1, Count("capteurs"));
            Assert.Null(db.error);
        }

        [Fact]
        public void LogsAreDeletedByUserByIdAndAll()
        {
            WithConnection(c =>
            {
                db.logsInsertSQL(c, new logs { idUser = 1, type = 1, dt = DateTime.Now });
                int id = db.logsInsertSQL(c, new logs { idUser = 2, type = 6, dt = DateTime.Now });
                db.logsInsertSQL(c, new logs { idUser = 2, type = 1, dt = DateTime.Now });
                // With three rows, the call with 5 deletes nothing, the call with 6 removes row
                // id, logsDeleteAllSQL removes user 1's row, and the call with 0, 0, 2 empties the
                // table.
                db.logsDeleteSQL(c, id, 5, 1);
                Assert.Equal(3, Count("logs"));
                db.logsDeleteSQL(c, id, 6, 1);
                Assert.Equal(2, Count("logs"));
                db.logsDeleteAllSQL(c, 1);
                Assert.Equal(1, Count("logs"));
                db.logsDeleteSQL(c, 0, 0, 2);
                Assert.Equal(0, Count("logs"));
            });
        }

        [Fact]
        public void PurgeKeepsRecentRowsOnly()
        {
            WithConnection(c =>
            {
                // The cleanup cutoff falls between 89 and 91 days for logs and between 300 and 366
                // days for logsStats, so one row of each survives.
                db.logsInsertSQL(c, new logs { dt = DateTime.Now.AddDays(-91) });
                db.logsInsertSQL(c, new logs { dt = DateTime.Now.AddDays(-89) });
                db.logsStatsInsertSQL(c, new logsStats { dt = DateTime.Now.AddDays(-366) });
                db.logsStatsInsertSQL(c, new logsStats { dt = DateTime.Now.AddDays(-300) });
            });
            db.logsCleanSQL();
            Assert.Equal(1, Count("logs"));
            Assert.Equal(1, Count("logsStats"));
            Assert.Null(db.error);
        }

        [Fact]
        public void StatsAreInsertedReadInDateOrderAndDeleted()
        {
            db.logsStatsInsertSQL(new logsStats { idUser = 4, dt = new DateTime(2024, 2, 1), compteur2 = 7, Param2 = "b" });
            db.logsStatsInsertSQL(new logsStats { idUser = 4, dt = new DateTime(2024, 1, 1), compteur1 = 3, Param1 = "a" });
            db.logsStatsInsertSQL(new logsStats { idUser = 5, dt = new DateTime(2024, 1, 1), Param1 = null });
            // User 4's stats come back with the earlier dt first, even though they were inserted
            // in the other order.
            List<logsStats> list = db.getlogsStatsSQL(4, 0);
            Assert.Equal(new[] { 3, 0 }, list.Select(s => s.compteur1));
            Assert.Equal(new DateTime(2024, 2, 1), list[1].dt);
            Assert.Equal("b", list[1].Param2);
            // A third argument of 1 deletes one row by id; a third argument of 2 later clears the
            // whole table.
            db.logsStatsDeleteSQL(list[0].id, 0, 1);
            Assert.Single(db.getlogsStatsSQL(4, 0));
            WithConnection(c => db.logsStatsDeleteAllSQL(c, 4));
            Assert.Empty(db.getlogsStatsSQL(4, 0));
            db.logsStatsDeleteSQL(0, 0, 2);
            Assert.Equal(0, Count("logsStats"));
            Assert.Null(db.error);
        }

        [Fact]
        public void CcfListsAreAddedUpdatedFilteredAndDeleted()
        {
            CCFUniteNotable old = new CCFUniteNotable { Name = "old", dt = DateTime.Now.AddDays(-10), unite = "u", Objet = "o", Color = 3 };
            CCFUniteNotable recent = new CCFUniteNotable { Name = "recent", dt = DateTime.Now, unite = null };
            db.CCFUniteNotableAddSQL(old);
            db.CCFUniteNotableAddSQL(recent);
            // Rows with an empty or null Name are not stored, so only two rows are listed.
            db.CCFUniteNotableAddSQL(new CCFUniteNotable { Name = "" });
            db.CCFUniteNotableAddSQL(new CCFUniteNotable { Name = null });
            // Rows are listed newest first. Filter 2 keeps only the recent row and drops the one
            // ten days old.
            Assert.Equal(new[] { "recent", "old" }, db.getCCFUniteNotablesSQL(0, 0).Select(u => u.Name));
            Assert.Equal(new[] { "recent" }, db.getCCFUniteNotablesSQL(0, 2).Select(u => u.Name));
            old.Objet = "changed";
            old.unite = null;
            // The update writes Objet and accepts a null unite while keeping Color.
            db.CCFUniteNotableUpdateSQL(old);
            // A nonzero first argument reads the row with that compteur.
            CCFUniteNotable read = db.getCCFUniteNotablesSQL(old.compteur, 0).Single();
            Assert.Equal("changed", read.Objet);
            Assert.Equal(3, read.Color);
            db.CCFUniteNotableDeleteSQL(old.compteur);
            Assert.Single(db.getCCFUniteNotablesSQL(0, 0));
            db.CCFUniteNotableDeleteAllSQL();
            Assert.Empty(db.getCCFUniteNotablesSQL(0, 0));

            // List 2 lives in its own table, so adding to it leaves the first list empty.
            db.CCFUniteNotable2AddSQL(new CCFUniteNotable { Name = "two", dt = DateTime.Now });
            Assert.Equal("two", db.getCCFUniteNotables2SQL(0, 0).Single().Name);
            Assert.Empty(db.getCCFUniteNotablesSQL(0, 0));

            CCFUniteNotable second = new CCFUniteNotable { Name = "second", order = 2, dt = DateTime.Now };
            db.CCFUniteNotable3AddSQL(second);
            db.CCFUniteNotable3AddSQL(new CCFUniteNotable { Name = "first", order = 1, dt = DateTime.Now });
            // List 3 is sorted by order, so setting second's order to 0 moves it to the front.
            Assert.Equal(new[] { "first", "second" }, db.getCCFUniteNotables3SQL(0).Select(u => u.Name));
            second.order = 0;
            db.CCFUniteNotable3UpdateSQL(second);
            Assert.Equal("second", db.getCCFUniteNotables3SQL(0)[0].Name);

            db.CCFUniteNotable4AddSQL(new CCFUniteNotable { Name = "four", dt = DateTime.Now });
            db.CCFUniteNotable4DeleteAllSQL();
            Assert.Empty(db.getCCFUniteNotables4SQL(0));
            Assert.Null(db.error);
        }

        [Fact]
        public void CcfStampStartsIn1900AndMovesOnWhenSet()
        {
            // With no row the stamp reads as a fixed default date; two sets still leave a single
            // CCF row.
            Assert.Equal(new DateTime(1900, 1, 1), db.CCFgetModifiedTimeSQL());
            db.CCFsetModifiedTimeSQL();
            db.CCFsetModifiedTimeSQL();
            Assert.True((DateTime.Now - db.CCFgetModifiedTimeSQL()).TotalMinutes < 1);
            Assert.Equal(1, Count("CCF"));
        }

        [Fact]
        public void GcmSitesAndTheirUsers()
        {
            GCMSite site = new GCMSite { Name = "Nord", telephone = "01" };
            db.GCMSiteAddSQL(site);
            db.GCMSiteAddSQL(new GCMSite { Name = "Sud" });
            // Adding a site fills its unset text fields with empty strings on the object itself.
            Assert.Equal("", site.Centre1);
            site.horaire = "8-18";
            db.GCMSiteUpdateSQL(site);
            Assert.Equal("8-18", db.getGCMSitesSQL(site.compteur).Single().horaire);
            Assert.Equal(new[] { "Nord", "Sud" }, db.getGCMSitesSQL(0).Select(s => s.Name));

            GCMSiteUser link = new GCMSiteUser { idSite = site.compteur, idUser = 9 };
            db.GCMSiteUserAddSQL(link);
            // getGCMSites1SQL finds the sites linked to a user id; once the link moves to user 10,
            // user 9 has none.
            Assert.Equal("Nord", db.getGCMSites1SQL(9).Single().Name);
            link.idUser = 10;
            db.GCMSiteUserUpdateSQL(link);
            Assert.Empty(db.getGCMSites1SQL(9));
            Assert.Single(db.getGCMSiteUsersSQL(site.compteur, 0));
            db.GCMSiteUserDeleteSQL(link.compteur);
            Assert.Empty(db.getGCMSiteUsersSQL(site.compteur, 0));

            db.GCMSiteDeleteSQL(site.compteur);
            Assert.Single(db.getGCMSitesSQL(0));
            db.GCMSiteDeleteAllSQL();
            Assert.Empty(db.getGCMSitesSQL(0));
            Assert.Null(db.error);
        }

        [Fact]
        public void SensorsAreAddedUpdatedAndDeleted()
        {
            capteur c = new capteur { batID = 3, IEEE = "00-11", name = "b" };
            int id = db.capteurAddSQL(c);
            db.capteurAddSQL(new capteur { batID = 3, name = "a" });
            db.capteurAddSQL(new capteur { batID = 4, name = "c" });
            // A sensor with only batID is refused: the call returns 0 and building 3 keeps its two
            // sensors.
            Assert.Equal(0, db.capteurAddSQL(new capteur { batID = 3 }));
            // Mode 0 lists a building's sensors sorted by name; mode 1 reads one sensor by id.
            Assert.Equal(new[] { "a", "b" }, db.getCapteursSQL(3, 0).Select(x => x.name));
            c.roomID = 12;
            c.Param2 = "p";
            db.capteurUpdateSQL(c);
            capteur read = db.getCapteursSQL(id, 1).Single();
            Assert.Equal(12, read.roomID);
            Assert.Equal("p", read.Param2);
            WithConnection(conn => db.capteurDeleteSQL(conn, id));
            Assert.Single(db.getCapteursSQL(3, 0));
            WithConnection(conn => db.capteurDeleteAllSQL(conn, 3));
            Assert.Empty(db.getCapteursSQL(3, 0));
            Assert.Single(db.getCapteursSQL(4, 0));
        }

        [Fact]
        public void SensorCommandsWriteTheirColumns()
        {
            int id = db.capteurAddSQL(new capteur { batID = 1, IEEE = "x" });
            DateTime dt = new DateTime(2025, 3, 4, 5, 6, 7);
            // Codes 1 to 4 write ctype, bat, occupancy with its date, and Param1. batDate ends at
            // the hour-later date that code 3 passed, and code 5 changes none of the checked
            // columns.
            db.gereCapteurCommande(id, 1, 7, dt, "");
            db.gereCapteurCommande(id, 2, 80, dt, "");
            db.gereCapteurCommande(id, 3, 1, dt.AddHours(1), "");
            db.gereCapteurCommande(id, 4, 0, dt, "alarm");
            db.gereCapteurCommande(id, 5, 99, dt, "ignored");
            capteur c = db.getCapteursSQL(id, 1).Single();
            Assert.Equal(7, c.ctype);
            Assert.Equal(80, c.bat);
            Assert.Equal(1, c.occupancy);
            Assert.Equal(dt.AddHours(1), c.occupancyDate);
            Assert.Equal(dt.AddHours(1), c.batDate);
            Assert.Equal("alarm", c.Param1);
        }

        [Fact]
        public void Ipx800BoardsAreAddedUpdatedAndDeleted()
        {
            IPX800 x = new IPX800 { batimentId = 2, name = "board", description = "d", Flags1 = 1 };
            int id = db.IPX800AddSQL(x);
            // On failure the id is not positive and error holds the reason.
            Assert.True(id > 0, db.error);
            x.description = "changed";
            x.Param3 = "p3";
            db.IPX800UpdateSQL(x);
            IPX800 read = db.getIPX800SQL(2, 0).Single();
            Assert.Equal("changed", read.description);
            Assert.Equal("p3", read.Param3);
            Assert.Equal(1, read.Flags1);
            WithConnection(c => db.IPX800DeleteSQL(c, id));
            Assert.Empty(db.getIPX800SQL(2, 0));
            db.IPX800AddSQL(new IPX800 { batimentId = 2 });
            WithConnection(c => db.IPX800DeleteAllSQL(c, 2));
            Assert.Empty(db.getIPX800SQL(2, 0));
        }

        [Fact]
        public void ScheduledJobWithoutDatesGetsTheDefaultRange()
        {
            ScheduledJobs job = new ScheduledJobs { name = "nightly", type = 2, Param1 = null };
            // The second argument is stored as company_ID, and a job without dates gets fixed
            // default begin and end dates.
            db.ScheduledJobsAddSQL(job, 7);
            Assert.True(job.compteur > 0, db.error);
            Assert.Equal(new DateTime(2040, 1, 1), Convert.ToDateTime(Scalar("SELECT endDate FROM scheduledJobs")));
            Assert.Equal(new DateTime(2000, 1, 1), Convert.ToDateTime(Scalar("SELECT beginDate FROM scheduledJobs")));
            Assert.Equal(7, Convert.ToInt32(Scalar("SELECT company_ID FROM scheduledJobs")));
        }

        [Fact]
        public void LanguagesAreSeededThenUpdatedAll()
        {
            // A new database is seeded with one French language row.
            TVTLangue fr = db.getTVTLangueSQL().Single();
            Assert.Equal("Français", fr.name);
            Assert.Equal("FR", fr.extension);
            Assert.Single(db.getTVTLangueSQL());

            HeadTVTLangue head = new HeadTVTLangue();
            head.ldi.Add(new TVTLangue { name = "English", extension = "EN", filename = "en.png", order = 1 });
            // ldi rows without an id are added and the call returns true; updating an existing row
            // returns false; rows in ldiD are deleted.
            Assert.True(db.TVTLangueUpdateAllSQL(head));
            fr.order = 2;
            head = new HeadTVTLangue();
            head.ldi.Add(fr);
            Assert.False(db.TVTLangueUpdateAllSQL(head));
            Assert.Equal(new[] { "English", "Français" }, db.getTVTLangueSQL().Select(l => l.name));
            head = new HeadTVTLangue();
            head.ldiD.Add(fr);
            db.TVTLangueUpdateAllSQL(head);
            Assert.Equal("English", db.getTVTLangueSQL().Single().name);
            Assert.Null(db.error);
        }

        [Fact]
        public void UserGroupsAreReadWithTheirRights()
        {
            // Right columns map to Rights by their number, so Right1 becomes Rights[1].
            Scalar("INSERT INTO usersgroups([name],[description],[log],[Right1],[Right2]) VALUES ('admins','all','1','1','0')");
            TVTUserGroup g = db.getTVTUserGroupListSQL().Single();
            Assert.Equal("admins", g.Name);
            Assert.True(g.Rights[1]);
            Assert.False(g.Rights[2]);
        }

        static Schedule NewSchedule(string name, int level)
        {
            return new Schedule { SName = name, SDay = new DateTime(2025, 1, 2), SDValid = new DateTime(2025, 12, 31), SLevel = level };
        }

        [Fact]
        public void SchedulesAreCreatedUpdatedAndDeletedWithTheirElements()
        {
            Schedule s = NewSchedule("week", 1);
            // With CompteurS at 0 the call creates the schedule and sets its id, and later calls
            // update it. Each call logs type 1 for user 5, which gives two log rows.
            db.updateScheduleOuCreeSQL(ref s, 5);
            Assert.True(s.CompteurS > 0, db.error);
            s.SName = "week 2";
            db.updateScheduleOuCreeSQL(ref s, 5);
            db.updateScheduleLastModifiedSQL(s.CompteurS, new DateTime(2025, 6, 1));
            Assert.Equal("week 2", Scalar("SELECT SName FROM Schedules"));
            Assert.Equal(new DateTime(2025, 6, 1), Convert.ToDateTime(Scalar("SELECT lastModifiedDate FROM Schedules")));
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM logs WHERE type=1 AND idUser=5")));

            WithConnection(c =>
            {
                SElement keep = new SElement { ScheduleID = s.CompteurS };
                SElement drop = new SElement { ScheduleID = s.CompteurS };
                db.creeSElementSQL(ref c, ref keep);
                db.creeSElementSQL(ref c, ref drop);
                SEItem item = new SEItem { SEID = drop.CompteurSE, MediaItemID = 3 };
                db.creeSEItemSQL(ref c, ref item);
                // readScheduleSQL maps the reader's current row, so Read must be called first.
                SqlDataReader r = new SqlCommand("SELECT * FROM Schedules", c).ExecuteReader();
                r.Read();
                Assert.Equal("week 2", db.readScheduleSQL(r).SName);
                r.Close();
                // Removes the schedule and its items and writes one type-6 log; the element whose
                // id is passed as keep stays.
                db.detruitScheduleSQL(ref c, s.CompteurS, 5, keep.CompteurSE);
            });
            Assert.Equal(0, Count("Schedules"));
            Assert.Equal(1, Count("ScheduleElements"));
            Assert.Equal(0, Count("ScheduleElementItems"));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM logs WHERE type=6")));
        }

        [Fact]
        public void ElementsAreCopiedExportedAndImportedWithTheirLinks()
        {
            Schedule source = NewSchedule("source", 1), dest = NewSchedule("dest", 1);
            db.updateScheduleOuCreeSQL(ref source, 0);
            db.updateScheduleOuCreeSQL(ref dest, 0);
            WithConnection(c =>
            {
                SElement e = new SElement { ScheduleID = source.CompteurS, scheduleLevel = 1 };
                db.creeSElementSQL(ref c, ref e);
                SEItem i = new SEItem { SEID = e.CompteurSE, MediaItemID = 40, scheduleLevel = 1 };
                db.creeSEItemSQL(ref c, ref i);
            });
            // Copies source's elements into dest with scheduleLevel 9 and writes one type-12 log.
            db.copyScheduleElementsSQL(source.CompteurS, dest.CompteurS, 3, 0, 9);
            exportDatabaseParameters copy = new exportDatabaseParameters();
            db.exportScheduleElementsSQL(copy, dest.CompteurS);
            Assert.Equal(9, copy.selements.Single().scheduleLevel);
            Assert.Equal(40, copy.seitems.Single().MediaItemID);
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM logs WHERE type=12")));

            // Import remaps ids: the levels get new compteurs, child's level points to head's new
            // id, and the imported schedule and its elements use child's new id.
            exportDatabaseParameters export = new exportDatabaseParameters { destScheduleLevel = 100 };
            export.scheduleLevels.Add(new ScheduleLevels { compteur = 1, level = 0, name = "head" });
            export.scheduleLevels.Add(new ScheduleLevels { compteur = 2, level = 1, name = "child" });
            export.schedules.Add(NewSchedule("imported", 2));
            export.schedules[0].CompteurS = 77;
            db.exportScheduleElementsSQL(export, source.CompteurS);
            // Points the element at the imported schedule's old id so the import can relink it to
            // the new one.
            export.selements[0].ScheduleID = 77;
            // Maps media compteur 40 to tempId 41, which the imported item's MediaItemID must
            // take.
            export.mediaItems.Add(new MediaItems { compteur = 40, tempId = 41, name = "clip" });
            db.importerDatabasePartieSQL(export, 1);
            Assert.Null(db.error);

            // The import writes the new ids back into the export objects.
            int headId = export.scheduleLevels[0].compteur, childId = export.scheduleLevels[1].compteur;
            Assert.Equal(headId, Convert.ToInt32(Scalar("SELECT level FROM ScheduleLevels WHERE name='child'")));
            Assert.Equal(childId, Convert.ToInt32(Scalar("SELECT SLevel FROM Schedules WHERE SName='imported'")));
            int newSchedule = export.schedules[0].CompteurS;
            Assert.Equal(childId, Convert.ToInt32(Scalar("SELECT scheduleLevel FROM ScheduleElements WHERE ScheduleID=" + newSchedule)));
            Assert.Equal(41, Convert.ToInt32(Scalar("SELECT MediaItemID FROM ScheduleElementItems WHERE SEID=" + export.selements[0].CompteurSE)));
        }

        [Fact]
        public void FailureLandsInErrorAndIsNotThrown()
        {
            // A second instance on the same database; once the table is dropped, its read returns
            // an empty list and names the table in error.
            BraraLinLocalDatabase broken = new BraraLinLocalDatabase(new masterTELREVEXClass(), db.myConnectionString, db.myConnectionString);
            WithConnection(c => new SqlCommand("DROP TABLE GCMSites", c).ExecuteNonQuery());
            Assert.Empty(broken.getGCMSitesSQL(0));
            Assert.Contains("GCMSites", broken.error);
        }
    }
}
