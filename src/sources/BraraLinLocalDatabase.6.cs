/*
 * Maps rows of SQL Server tables to model objects and writes changes back. Every read goes through
 * readListSQL and every write through executeSQL. Each opens its own connection and takes
 * parameters as alternating name/value pairs, which addParameters adapts for SQL Server. Each row
 * is read by a method that uses the column readers S, I, B and D, so a NULL column never reaches a
 * model field. getBatimentSQL chains several reads into one building tree: the buildings, then for
 * each one its floors, rooms, IPX800 boards and sensors. Because failures are swallowed, callers
 * see an empty or partial list, null, or 0 rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace QuaviZo.sources
{
    /// <summary>
    /// Data access for the booking service: users, booking elements, buildings, floors and rooms,
    /// the built-in calendar's events and their occurrences, unique ids, media items and the
    /// sensor stamps. Reads use myConnectionStringRead and writes myConnectionString; a failure
    /// lands in error and the debug log, nothing is thrown.
    /// </summary>
    public partial class BraraLinLocalDatabase
    {
        static void addParameters(SqlCommand myCommand, object[] nameValues)
        {
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                object v = nameValues[i + 1];
                // SQL Server datetime cannot hold dates before 1753-01-01, so DateTime.MinValue
                // (an unset field) would make the command fail. Such dates are stored as
                // 1900-01-01, the same value D returns for NULL, so an unset date survives a save
                // and reload.
                if (v is DateTime && (DateTime)v < new DateTime(1753, 1, 1)) v = new DateTime(1900, 1, 1);
                // Bools are bound as 1 or 0, which lets SQL such as (@all=1 OR ...) test them
                // directly.
                if (v is bool) v = (bool)v ? 1 : 0;
                // A null value is bound as an empty string instead. The name cast throws if a name
                // slot is not a string, but this runs inside the callers' try, so the error is
                // logged like any other.
                myCommand.Parameters.AddWithValue((string)nameValues[i], v ?? "");
            }
        }

        /// <summary>
        /// Runs a query on the read connection string and turns each row into a T through read. The
        /// rows are added as they are read, so a failure halfway through (a missing column, a bad
        /// value in read) returns the rows read before it. The caller name only labels the debug
        /// line.
        /// </summary>
        List<T> readListSQL<T>(string caller, Func<SqlDataReader, T> read, string sql, params object[] nameValues)
        {
            List<T> list = new List<T>();
            try
            {
                using (SqlConnection myConnection = new SqlConnection(myConnectionStringRead))
                {
                    myConnection.Open();
                    SqlCommand myCommand = new SqlCommand(sql, myConnection);
                    addParameters(myCommand, nameValues);
                    using (SqlDataReader myReader = myCommand.ExecuteReader())
                        while (myReader.Read()) list.Add(read(myReader));
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TVT.AjouteDebug(caller + ": error=" + error);
            }
            return list;
        }

        /// <summary>Runs one write; after an INSERT it returns the new id, else 0.</summary>
        int executeSQL(string caller, string sql, params object[] nameValues)
        {
            try
            {
                // Writes use myConnectionString, not the read one.
                using (SqlConnection myConnection = new SqlConnection(myConnectionString))
                {
                    myConnection.Open();
                    SqlCommand myCommand = new SqlCommand(sql, myConnection);
                    addParameters(myCommand, nameValues);
                    myCommand.ExecuteNonQuery();
                    // Only SQL that begins with upper-case "INSERT" fetches an id. StartsWith is
                    // case-sensitive, so "insert ..." returns 0 even when it succeeds.
                    if (!sql.StartsWith("INSERT")) return 0;
                    // The identity query reuses the same command and still-open connection.
                    // @@Identity is per session, so on a new connection it would not see this
                    // insert.
                    myCommand.CommandText = "Select @@Identity";
                    // If the insert produced no identity, ExecuteScalar gives DBNull,
                    // Convert.ToInt32 throws, and the catch returns 0.
                    return Convert.ToInt32(myCommand.ExecuteScalar());
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TVT.AjouteDebug(caller + ": error=" + error);
                // 0 therefore means both "not an insert" and "failed". createMediaItems relies on
                // this to detect a failed insert.
                return 0;
            }
        }

        static string S(SqlDataReader r, string c) { object v = r[c]; return v is DBNull ? "" : (string)v; }
        static int I(SqlDataReader r, string c) { object v = r[c]; return v is DBNull ? 0 : Convert.ToInt32(v); }
        static bool B(SqlDataReader r, string c) { object v = r[c]; return !(v is DBNull) && Convert.ToBoolean(v); }
        /// <summary>
        /// NULL dates read as 1900-01-01, matching what addParameters stores for unset dates.
        /// </summary>
        static DateTime D(SqlDataReader r, string c) { object v = r[c]; return v is DBNull ? new DateTime(1900, 1, 1) : (DateTime)v; }

        // *********************************
        // users and booking elements
        // *********************************
        public List<TVTUser> getTVTUserList(int level, bool all)
        {
            // With all true, @all=1 makes the level test irrelevant and every user comes back.
            // Only compteur and name are filled on each TVTUser.
            return readListSQL("getTVTUserList", r => new TVTUser { compteur = I(r, "compteur"), name = S(r, "name") },
                "SELECT * FROM users WHERE (@all=1 OR level=@level) ORDER BY name;", "@all", all, "@level", level);
        }

        public List<TVTBookingElt> getTVTRoomBookingElts(int level, int mode)
        {
            // Each field is read by column name. A column missing from the table throws inside
            // readListSQL, which then returns an empty list.
            return readListSQL("getTVTRoomBookingElts", r => new TVTBookingElt
            {
                idBElt = I(r, "idBElt"), mode = I(r, "mode"), flags = I(r, "flags"), Flags1 = I(r, "Flags1"), filename = S(r, "filename"),
                nbreJours = I(r, "nbreJours"), nbreJours1 = I(r, "nbreJours1"), nbreJours2 = I(r, "nbreJours2"), url = S(r, "url"),
                user = S(r, "user"), password = S(r, "password"), cryptedPassword = S(r, "cryptedPassword"),
                exchange2007URL = S(r, "exchange2007URL"), exchange2010URL = S(r, "exchange2010URL"), btimezone = S(r, "btimezone"),
                btimezoneStd = S(r, "btimezoneStd"), btimezoneIANA = S(r, "btimezoneIANA"), logo = S(r, "logo"),
                calendarNum = I(r, "calendarNum"), office365Token = I(r, "office365Token"), Param1 = S(r, "Param1")
            }, "SELECT * FROM TVTRoomBookingElts WHERE level=@level ORDER BY idBElt;", "@level", level);
        }

        // *********************************
        // buildings, floors and rooms
        // *********************************
        Room readRoom(SqlDataReader r)
        {
            Room room = new Room
            {
                id = I(r, "id"), site = I(r, "site"), name = S(r, "name"), signageName = S(r, "signageName"), calendarName = S(r, "calendarName"),
                calendarId = S(r, "calendarId"), Flags1 = I(r, "Flags1"), floorID = I(r, "floorID"), nbreJour = I(r, "nbreJour"),
                nbreJour1 = I(r, "nbreJour1"), nbreJour2 = I(r, "nbreJour2"), idCapteur = I(r, "idCapteur"), idCapteurLum = I(r, "idCapteurLum"),
                capacity = I(r, "capacity"), exchange2007Mode = B(r, "exchange2007Mode"), bookinPolicy = B(r, "bookinPolicy"),
                codeConfirmation = B(r, "codeConfirmation"), parfs = B(r, "parfs"), parfsNot = B(r, "parfsNot"), parfsMonCul = B(r, "parfsMonCul"),
                occupied = B(r, "occupied"), lastError = D(r, "lastError"), lastModified = D(r, "lastModified"), Param1 = S(r, "Param1")
            };
            // floorIDs is a comma-separated list; empty entries are skipped, so "3,,7" gives refs
            // 3 and 7. A non-numeric entry makes int.Parse throw, and that ends the whole read in
            // readListSQL's catch.
            foreach (string f in S(r, "floorIDs").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                room.floorIDrf.Add(new floorRef { id = int.Parse(f) });
            room.metArgument();
            return room;
        }

        Batiment readBatiment(SqlDataReader r)
        {
            return new Batiment
            {
                id = I(r, "id"), bookingElt = I(r, "bookingElt"), name = S(r, "name"), IPX800URL = S(r, "IPX800URL"), IPX800User = S(r, "IPX800User"),
                IPX800Password = S(r, "IPX800Password"), cleodeFlags = I(r, "cleodeFlags"), cleodeLiberation = I(r, "cleodeLiberation"),
                cleodeReservation = I(r, "cleodeReservation"), cleodeEventDuration1 = I(r, "cleodeEventDuration1"), capteurLumDays = I(r, "capteurLumDays"),
                capteurLumStart = I(r, "capteurLumStart"), capteurLumEnd = I(r, "capteurLumEnd"), domoticServerID = I(r, "domoticServerID"),
                capteur = I(r, "capteur"), capteurLum = I(r, "capteurLum"), Param1 = S(r, "Param1"), lastModifiedConfig = D(r, "lastModifiedConfig")
            };
        }

        /// <summary>Mode 0: the buildings of booking element id; mode 2: building id. Each comes with its floors, rooms, IPX800 boards and sensors.</summary>
        public List<Batiment> getBatimentSQL(int id, int mode)
        {
            // Any mode other than 0 selects by building id, not only mode 2.
            List<Batiment> list = readListSQL("getBatimentSQL", readBatiment,
                mode == 0 ? "SELECT * FROM Batiments WHERE bookingElt=@id ORDER BY id;" : "SELECT * FROM Batiments WHERE id=@id;", "@id", id);
            // Each building costs two queries here (floors, rooms), each on its own connection,
            // plus whatever getIPX800SQL and getCapteursSQL run. Ten buildings mean at least 21
            // connections.
            foreach (Batiment bat in list)
            {
                bat.Floors = readListSQL("getBatimentSQL", r => new Floor
                {
                    id = I(r, "id"), name = S(r, "name"), planName = S(r, "planName"), planName2 = S(r, "planName2"), planMask = S(r, "planMask"),
                    lastModified = D(r, "lastModified")
                }, "SELECT * FROM floors WHERE batId=@id ORDER BY id;", "@id", bat.id);
                // Rooms belong to a building through their site column.
                bat.Rooms = readListSQL("getBatimentSQL", readRoom, "SELECT * FROM rooms WHERE site=@id ORDER BY id;", "@id", bat.id);
                bat.metArgument();
                bat.IPX800s = getIPX800SQL(bat.id, 0);
                // Flags1 bit 0 marks a board that drives the building's general lighting, on output Flags2.
                foreach (IPX800 x in bat.IPX800s)
                {
                    x.generalLumFL = (x.Flags1 & 1) != 0;
                    x.generalLumOutput = x.Flags2;
                }
                bat.capteurs = getCapteursSQL(bat.id, 0);
            }
            return list;
        }

        public Room findRoom(int level, int id)
        {
            // FirstOrDefault yields null both when no room matches id and level and when the query
            // fails.
            return readListSQL("findRoom", readRoom, "SELECT * FROM rooms WHERE id=@id AND level=@level;", "@id", id, "@level", level).FirstOrDefault();
        }

        public Batiment findBatiment(int id)
        {
            return readListSQL("findBatiment", readBatiment, "SELECT * FROM Batiments WHERE id=@id;", "@id", id).FirstOrDefault();
        }

        public void RoomUpdateSQL(Room r)
        {
            // Only Param1 is written back; other Room fields changed in memory are not saved here.
            executeSQL("RoomUpdateSQL", "UPDATE rooms SET [Param1]=@Param1 WHERE id=@id;", "@Param1", r.Param1, "@id", r.id);
        }

        public void RoomUpdateErrorSQL(int id, DateTime lastError)
        {
            // A lastError before 1753 is stored as 1900-01-01 by addParameters.
            executeSQL("RoomUpdateErrorSQL", "UPDATE rooms SET [lastError]=@dt WHERE id=@id;", "@dt", lastError, "@id", id);
        }

        public void RoomUpdateOccupiedSQL(int id, bool occupied)
        {
            // occupied is bound as 1 or 0 by addParameters.
            executeSQL("RoomUpdateOccupiedSQL", "UPDATE rooms SET [occupied]=@occupied WHERE id=@id;", "@occupied", occupied, "@id", id);
        }

        public void RoomUpdateLastModifiedEventSQL(int id)
        {
            executeSQL("RoomUpdateLastModifiedEventSQL", "UPDATE rooms SET [lastModified]=@dt WHERE id=@id;", "@dt", DateTime.Now, "@id", id);
        }

        public void BatimentUpdateLastModifiedEventSQL(int id)
        {
            executeSQL("BatimentUpdateLastModifiedEventSQL", "UPDATE Batiments SET [lastModified]=@dt WHERE id=@id;", "@dt", DateTime.Now, "@id", id);
        }

        public void BatimentUpdateUbeeLastModified(int id, int state)
        {
            executeSQL("BatimentUpdateUbeeLastModified", "UPDATE Batiments SET [ubeeState]=@state, [ubeeLastModified]=@dt WHERE id=@id;", "@state", state, "@dt", DateTime.Now, "@id", id);
        }

        public void updateLastModifFloorSQL(int id, int mode)
        {
            executeSQL("updateLastModifFloorSQL", "UPDATE floors SET [lastModified]=@dt WHERE id=@id;", "@dt", DateTime.Now, "@id", id);
        }

        public void IPX800UpdateLastModified(int id, int state)
        {
            // IPX800 rows are keyed by the compteur column, so id must be that value.
            executeSQL("IPX800UpdateLastModified", "UPDATE IPX800 SET [state]=@state, [stateLastModified]=@dt WHERE compteur=@id;", "@state", state, "@dt", DateTime.Now, "@id", id);
        }

        public void IPX800ValsLastModified(int id, int input1, int input2, int output1, int output2)
        {
            executeSQL("IPX800ValsLastModified", "UPDATE IPX800 SET [input1]=@i1, [input2]=@i2, [output1]=@o1, [output2]=@o2, [valsLastModified]=@dt WHERE compteur=@id;",
                "@i1", input1, "@i2", input2, "@o1", output1, "@o2", output2, "@dt", DateTime.Now, "@id", id);
        }

        // *********************************
        // built-in calendar events
        // *********************************
        static readonly string[] eventColumns = { "batId", "solId", "roomId", "eventId", "StartDate", "EndDate", "title", "author", "lastModifiedBy", "authorMail",
            "description", "location", "participants", "categories", "confCode", "status", "synchro", "colorID", "alterName", "recurrence", "exception",
            "placeN", "placeT", "attachment1", "attachment2", "attachment3", "recurrenceType", "recurringEventId", "linked", "lastModified" };

        static object[] eventValues(TVTRoomBraraLinEventBDD e)
        {
            object[] values = { e.batId, e.solId, e.roomId, e.eventId, e.StartDate, e.EndDate, e.title, e.author, e.lastModifiedBy, e.authorMail,
                e.description, e.location, e.participants, e.categories, e.confCode, e.status, e.synchro, e.colorID, e.alterName, e.recurrence, e.exception,
                e.placeN, e.placeT, e.attachment1, e.attachment2, e.attachment3, e.recurrenceType, e.recurringEventId, e.linked, DateTime.Now };
            return eventColumns.SelectMany((c, i) => new[] { "@" + c, values[i] }).ToArray();
        }

        static TVTRoomBraraLinEventBDD readEvent(SqlDataReader r)
        {
            return new TVTRoomBraraLinEventBDD
            {
                compteur = I(r, "compteur"), batId = I(r, "batId"), solId = I(r, "solId"), roomId = I(r, "roomId"), eventId = S(r, "eventId"),
                StartDate = D(r, "StartDate"), EndDate = D(r, "EndDate"), title = S(r, "title"), author = S(r, "author"), lastModifiedBy = S(r, "lastModifiedBy"),
                authorMail = S(r, "authorMail"), description = S(r, "description"), location = S(r, "location"), participants = S(r, "participants"),
                categories = S(r, "categories"), confCode = S(r, "confCode"), status = S(r, "status"), synchro = S(r, "synchro"), colorID = S(r, "colorID"),
                alterName = S(r, "alterName"), recurrence = S(r, "recurrence"), exception = S(r, "exception"), placeN = S(r, "placeN"), placeT = S(r, "placeT"),
                attachment1 = S(r, "attachment1"), attachment2 = S(r, "attachment2"), attachment3 = S(r, "attachment3"), recurrenceType = I(r, "recurrenceType"),
                recurringEventId = I(r, "recurringEventId"), linked = I(r, "linked"), lastModified = D(r, "lastModified")
            };
        }

        public int TVTRoomBraraLinEventAddSQL(TVTRoomBraraLinEventBDD e)
        {
            // Both lists come from eventColumns, giving "[batId],[solId],..." and
            // "@batId,@solId,...", so they always match the pairs from eventValues. The new
            // identity is stored on e.compteur, and it is 0 if the insert failed.
            e.compteur = executeSQL("TVTRoomBraraLinEventAddSQL", "INSERT INTO TVTRoomBraraLinEvents(" + string.Join(",", eventColumns.Select(c => "[" + c + "]"))
                + ") VALUES (" + string.Join(",", eventColumns.Select(c => "@" + c)) + ");", eventValues(e));
            return e.compteur;
        }

        public void TVTRoomBraraLinEventUpdateSQL(TVTRoomBraraLinEventBDD e)
        {
            // Every column in eventColumns is overwritten, lastModified with the current time. The
            // @compteur pair is appended after the others to select the row.
            executeSQL("TVTRoomBraraLinEventUpdateSQL", "UPDATE TVTRoomBraraLinEvents SET " + string.Join(",", eventColumns.Select(c => "[" + c + "]=@" + c))
                + " WHERE compteur=@compteur;", eventValues(e).Concat(new object[] { "@compteur", e.compteur }).ToArray());
        }

        /// <summary>Deletes the event and the occurrences of its series.</summary>
        public void TVTRoomBraraLinEventDeleteSQL(int id, string eventId, int mode)
        {
            // Occurrence rows store their parent's compteur in eventId, so both deletes use the
            // same id. They are two separate statements on separate connections.
            executeSQL("TVTRoomBraraLinEventDeleteSQL", "DELETE FROM TVTRoomBraraLinEventsRecur WHERE eventId=@id;", "@id", id);
            executeSQL("TVTRoomBraraLinEventDeleteSQL", "DELETE FROM TVTRoomBraraLinEvents WHERE compteur=@id;", "@id", id);
        }

        /// <summary>Mode 0: event id (null when there is none); mode 6: the single events of room id that overlap the days from dt.</summary>
        public List<TVTRoomBraraLinEventBDD> getTVTRoomBraraLinEventsSQL(int id, string eventId, int mode, DateTime dt, int days)
        {
            if (mode == 0)
            {
                List<TVTRoomBraraLinEventBDD> found = readListSQL("getTVTRoomBraraLinEventsSQL", readEvent, "SELECT * FROM TVTRoomBraraLinEvents WHERE compteur=@id;", "@id", id);
                // null, not an empty list, when nothing matched or the query failed.
                return found.Count == 0 ? null : found;
            }
            // Any mode other than 0 takes this path. recurrenceType=0 keeps single events only;
            // recurring ones are read as occurrences through getTVTRoomBraraLinEventsRecurSQL. The
            // overlap test is strict: with dt Monday 00:00 and days 1, an event from Monday 23:00
            // to Tuesday 01:00 is returned, but one ending exactly at Monday 00:00 is not.
            return readListSQL("getTVTRoomBraraLinEventsSQL", readEvent,
                "SELECT * FROM TVTRoomBraraLinEvents WHERE roomId=@id AND recurrenceType=0 AND EndDate>@start AND StartDate<@end ORDER BY StartDate;",
                "@id", id, "@start", dt, "@end", dt.AddDays(days));
        }

        /// <summary>The occurrences of recurring events of room id that overlap the days from dt.</summary>
        public List<TVTRoomBraraLinEventRecurBDD> getTVTRoomBraraLinEventsRecurSQL(int id, int mode, DateTime dt, int days)
        {
            // Uses the same strict overlap test as the single events. eventId here is the integer
            // compteur of the parent event in TVTRoomBraraLinEvents.
            return readListSQL("getTVTRoomBraraLinEventsRecurSQL", r => new TVTRoomBraraLinEventRecurBDD
            {
                compteur = I(r, "compteur"), eventId = I(r, "eventId"), StartDate = D(r, "StartDate"), EndDate = D(r, "EndDate")
            }, "SELECT * FROM TVTRoomBraraLinEventsRecur WHERE roomId=@id AND EndDate>@start AND StartDate<@end ORDER BY StartDate;",
                "@id", id, "@start", dt, "@end", dt.AddDays(days));
        }

        /// <summary>Mode 2: the booking records of event id eventId.</summary>
        public List<TVTRoomEventBDD> getTVTRoomEventsSQL(int id, string eventId, int mode)
        {
            // Rows are selected by eventId alone.
            return readListSQL("getTVTRoomEventsSQL", r => new TVTRoomEventBDD
            {
                roomId = I(r, "roomId"), eventId = S(r, "eventId"), title = S(r, "title"), StartDate = D(r, "StartDate"), EndDate = D(r, "EndDate"),
                author = S(r, "author"), description = S(r, "description")
            }, "SELECT * FROM TVTRoomEvents WHERE eventId=@eventId;", "@eventId", eventId);
        }

        /// <summary>A new id, unique over the whole database, recorded for the user.</summary>
        public int createUniqueIDSQL(int userId)
        {
            // The inserted row is only a source of identity values; the returned id is that
            // identity, or 0 on failure.
            return executeSQL("createUniqueIDSQL", "INSERT INTO uniqueIDs([userId],[dt]) VALUES (@user,@dt);", "@user", userId, "@dt", DateTime.Now);
        }

        // *********************************
        // media items
        // *********************************
        static MediaItems readMediaItem(SqlDataReader r)
        {
            return new MediaItems
            {
                compteur = I(r, "compteur"), level = I(r, "level"), dirType = I(r, "dirType"), type = I(r, "type"), name = S(r, "name"),
                title = S(r, "title"), realName = S(r, "realName"), lastModified = D(r, "lastModified")
            };
        }

        public MediaItems getMediaItemFromIdSQL(int company, int id)
        {
            // The company filter means an id belonging to another company gives null.
            return readListSQL("getMediaItemFromIdSQL", readMediaItem, "SELECT * FROM MediaItems WHERE compteur=@id AND company_ID=@company;", "@id", id, "@company", company).FirstOrDefault();
        }

        /// <summary>The items whose parent is level (0: the root).</summary>
        public List<MediaItems> getMediaItemFromLevelSQL(int company, int level, List<int> types, string name, bool recursive, string order)
        {
            // Returns only the direct children of level in that company, sorted by name.
            return readListSQL("getMediaItemFromLevelSQL", readMediaItem, "SELECT * FROM MediaItems WHERE level=@level AND company_ID=@company ORDER BY name;", "@level", level, "@company", company);
        }

        public MediaItems createMediaItems(int level, int type, int dirType, int company, string title, string name, int i1, int i2, string s)
        {
            // realName is written as empty; lastModified is set once here and saved with the same
            // value.
            MediaItems mi = new MediaItems { level = level, type = type, dirType = dirType, title = title, name = name, lastModified = DateTime.Now };
            mi.compteur = executeSQL("createMediaItems", "INSERT INTO MediaItems([company_ID],[level],[type],[dirType],[title],[name],[realName],[lastModified]) VALUES (@company,@level,@type,@dirType,@title,@name,@realName,@dt);",
                "@company", company, "@level", level, "@type", type, "@dirType", dirType, "@title", title, "@name", name, "@realName", "", "@dt", mi.lastModified);
            // An id of 0 from executeSQL means the insert failed, so null is returned.
            return mi.compteur == 0 ? null : mi;
        }

        public void updateModifsMediaItems(MediaItems mi, int id)
        {
            // The row is chosen by mi.compteur. lastModified is taken from mi, so the caller must
            // update it for the change to show.
            executeSQL("updateModifsMediaItems", "UPDATE MediaItems SET [title]=@title,[name]=@name,[realName]=@realName,[type]=@type,[dirType]=@dirType,[lastModified]=@dt WHERE compteur=@id;",
                "@title", mi.title, "@name", mi.name, "@realName", mi.realName, "@type", mi.type, "@dirType", mi.dirType, "@dt", mi.lastModified, "@id", mi.compteur);
        }

        /// <summary>Records that a media item changed, for the players of machine idMachine to fetch.</summary>
        public void finChangementPourMediaItem(int level, int mode, int idMachine, int itemId, int changeType, string param)
        {
            // Adds one change row per call; earlier rows for the same item are left as they are.
            executeSQL("finChangementPourMediaItem", "INSERT INTO MediaItemChanges([itemId],[idMachine],[changeType],[dt]) VALUES (@item,@machine,@change,@dt);",
                "@item", itemId, "@machine", idMachine, "@change", changeType, "@dt", DateTime.Now);
        }

        public void MediaItemsDelete(int id, int level, int mode, string path)
        {
            // Only the item's own row is removed.
            executeSQL("MediaItemsDelete", "DELETE FROM MediaItems WHERE compteur=@id;", "@id", id);
        }
    }
}
