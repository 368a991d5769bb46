/*
 * Defines the XML-serialized data the booking side exchanges: booking parameters with their
 * elements, buildings and rooms, booking files of events and room info, and several small job,
 * feed and error files. xmlFile does all reading and writing through XmlSerializer, and the load
 * and write members of the classes forward to it. Several records pack extra settings into one
 * Param1 string through argument. metArgument and putArgument1 unpack that string into fields, and
 * faitArgument packs the fields back, so both sides must use the same slot numbers.
 * TVTBookingErrors keeps a process-wide, lock-guarded list holding the last error of each room.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    /// <summary>Reads and writes the XML files (booking files, job files) that the program exchanges.</summary>
    public static class xmlFile
    {
        /// <summary>
        /// Any failure returns null, such as a missing file, bad XML or a root element of another
        /// type. Callers must therefore check for null rather than catch an exception.
        /// </summary>
        public static T load<T>(string filename) where T : class
        {
            try
            {
                using (StreamReader r = new StreamReader(filename))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(r);
            }
            catch
            {
                return null;
            }
        }

        public static void write(string filename, object o)
        {
            // The target folder is created first, with backslashes turned into the platform
            // separator, so writing into a new folder works; any other error propagates to the
            // caller.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filename.Replace('\\', Path.DirectorySeparatorChar))));
            using (StreamWriter w = new StreamWriter(filename))
                new XmlSerializer(o.GetType()).Serialize(w, o);
        }

        public static string toString(object o)
        {
            using (StringWriter w = new StringWriter())
            {
                // compare relies on this producing identical text for objects whose serialized
                // fields are equal.
                new XmlSerializer(o.GetType()).Serialize(w, o);
                return w.ToString();
            }
        }
    }

    /// <summary>The packed extra settings of a record: "n,value¤n,value".</summary>
    public static class argument
    {
        /// <summary>
        /// Scans the '¤'-separated parts for one whose text before its first comma equals n: with
        /// "1,abc¤2,x,y", n 2 gives "x,y" and n 3 gives "". A null param counts as empty, parts
        /// with no comma or an empty index are skipped, and the first of duplicate indexes wins.
        /// </summary>
        public static string get(string param, int n)
        {
            foreach (string part in (param ?? "").Split('¤'))
            {
                int comma = part.IndexOf(',');
                // Only the first comma splits, so a value may contain commas but never '¤', which
                // would cut it in two.
                if (comma > 0 && part.Substring(0, comma) == n.ToString()) return part.Substring(comma + 1);
            }
            return "";
        }

        public static string make(params string[] values)
        {
            string s = "";
            // Numbers the values from 1 in order, matching get: make("a", "", "c") gives
            // "1,a¤2,¤3,c", and get on slot 2 of that returns "". With no values the result is an
            // empty string.
            for (int i = 0; i < values.Length; i++) s += (i == 0 ? "" : "¤") + (i + 1) + "," + values[i];
            return s;
        }
    }

    public enum creationSolutionMode { cleodeV75 = 0, braralin = 6 }
    public enum flag1DefType { F_CALENDARNOAVERTINOTIF = 9 }
    public enum flag1RoomDefType { F_ROOMHIDDEN = 6 }
    public enum changeMode { DOITRESET = 1 }
    public enum captType { PIR = 0, LUM = 1, ZMOVE = 10, ZLUM = 11 }
    public enum capteurDefType { ONOFF = 1 }
    public enum cleodeCom { BATCOMOCCUPANCY = 2, BATCOMONOFF = 3, BATCOMALARM = 4, UBEEUPDATE = 97, IPX800UPDATE = 98 }
    public enum mailType { ALARME = 1 }
    public enum CommandList { AddRoom = 1 }
    public enum CommandErrorList { Internal_Error = 1 }

    /// <summary>
    /// putParams must run after this is loaded so that the fields unpacked from each Param1 agree
    /// with it.
    /// </summary>
    public class TVTBookingParam
    {
        public List<TVTBookingElt> TVTBookingElts = new List<TVTBookingElt>();
        public int maxEvents;
        public bool modeDebug, modeSpecialPost;

        /// <summary>Unpacks the settings that each element, building and room keeps in its Param1.</summary>
        public void putParams()
        {
            // Walks the elements, then their buildings, then each building's rooms. Every unpacked
            // field is overwritten, with "" for any slot that Param1 lacks.
            foreach (TVTBookingElt t in TVTBookingElts)
            {
                t.metArgument();
                foreach (Batiment bat in t.Batiments)
                {
                    bat.metArgument();
                    foreach (Room r in bat.Rooms) r.metArgument();
                }
            }
        }
    }

    public class roomListUser
    {
        public string rl;
        public bool done;
        public List<string> rooms = new List<string>();
    }

    public class TVTBookingElt
    {
        public int idBElt, mode, flags, Flags1, nbreJours, nbreJours1, nbreJours2, office365Token, calendarNum;
        public string filename = "", Param1 = "", logo = "", url = "", user = "", password = "", cryptedPassword = "";
        public string btimezone = "", btimezoneStd = "", btimezoneIANA = "", exchange2007URL = "", exchange2010URL = "";
        public string office365TenantId = "", Param6 = "", tokenIssuer = "";
        public List<roomListUser> rlu = new List<roomListUser>();
        public List<Batiment> Batiments = new List<Batiment>();
        public List<int> avertirID;
        /// <summary>
        /// XmlIgnore keeps this runtime link out of the saved file, so it is unset right after
        /// loading.
        /// </summary>
        [XmlIgnore] public TVTBooking b;

        /// <summary>Reads the Office 365 settings packed in Param1 (1 tenant, 2 token, 3 login hint).</summary>
        public void metArgument()
        {
            // Slot 2 is stored in the field Param6.
            office365TenantId = argument.get(Param1, 1);
            Param6 = argument.get(Param1, 2);
            tokenIssuer = argument.get(Param1, 3);
        }
    }

    public class Batiment
    {
        public int id, bookingElt, cleodeFlags, cleodeLiberation, cleodeReservation, cleodeEventDuration1, capteurLumDays, capteurLumStart, capteurLumEnd, domoticServerID;
        public int capteur, capteurLum;
        public string name = "", IPX800URL = "", IPX800User = "", IPX800Password = "", cleodeEventSubject = "", Param1 = "";
        public bool mustCleode;
        public DateTime lastModifiedConfig;
        public List<Room> Rooms = new List<Room>();
        public List<Floor> Floors = new List<Floor>();
        public List<IPX800> IPX800s = new List<IPX800>();
        public List<capteur> capteurs = new List<capteur>();

        /// <summary>Param1 keeps the subject of sensor-made bookings (1) and the alarm mail addresses, ';'-separated (2).</summary>
        public void metArgument()
        {
            // Only slot 1 is unpacked here; slot 2 is left inside Param1.
            cleodeEventSubject = argument.get(Param1, 1);
        }
    }

    public class floorRef
    {
        public int id;
    }

    public class traceReport
    {
        public string report = "";
    }

    public class addEventClass
    {
        public int duree;
        public string ID;
    }

    public class roomBookinPolicy
    {
        public List<string> groups = new List<string>();
        public int MaximumDurationInMinutes, BookingWindowInDays, AutomateProcessing;
        public bool ForwardRequestsToDelegates, AllBookInPolicy;
    }

    public class Room
    {
        public int id, site, idBElt, Flags1, floorID, change, nbreJour, nbreJour1, nbreJour2, idCapteur, idCapteurLum, count, googleWatchEvent, capacity;
        public string name = "", signageName = "", calendarName = "", calendarId = "", url = "", user = "", password = "", cryptedPassword = "";
        public string nomBelt = "", nomBat = "", debugMessage = "", Param1 = "";
        public bool occupied, batteryTooOldMessage, exchange2007Mode, parfs, parfsNot, parfsMonCul, bookinPolicy, codeConfirmation;
        public bool error, notifications, stateNotify, googleWatchSignal;
        public DateTime lastError, lastEWSDate, lastSaved, lastModified, lastChange, lastChangeNotify, googleWatchEventDate, googleWatchSignalDate;
        public List<floorRef> floorIDrf = new List<floorRef>();
        public List<TVTRoomEvent> tvtr = new List<TVTRoomEvent>();
        public roomBookinPolicy bp;
        public addEventClass addEv, addEv1;
        public Microsoft.Exchange.WebServices.Data.ExchangeService myService;
        public traceReport traceListener;

        public TVTRoomInfo copieRI(int mode)
        {
            // Copies only the five display fields; configId and both floor plans stay at their
            // defaults.
            return new TVTRoomInfo { id = id, name = name, signageName = signageName, capacity = capacity, floorID = floorID };
        }

        /// <summary>Param1 keeps the room's own calendar URL, user and password (1, 2, 3) and its Google watch expiry (4).</summary>
        public void metArgument()
        {
            url = argument.get(Param1, 1);
            user = argument.get(Param1, 2);
            password = argument.get(Param1, 3);
            // The date is parsed with the invariant culture so that it reads back the text
            // faitArgument writes. A missing or unreadable slot 4 falls back to 1 January 1900.
            if (!DateTime.TryParse(argument.get(Param1, 4), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out googleWatchEventDate))
                googleWatchEventDate = new DateTime(1900, 1, 1);
        }

        public void faitArgument()
        {
            // Rebuilds Param1 from scratch in the slot order metArgument reads. Any slot beyond 4
            // in the old Param1 is lost, and the date keeps only whole seconds.
            Param1 = argument.make(url, user, password, googleWatchEventDate.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>Drops the room's Exchange connection; the next fetch builds a new one.</summary>
        public void closeConnection()
        {
            myService = null;
        }
    }

    public class Floor
    {
        public int id;
        public string name = "", planName = "", planName2 = "", planMask = "";
        public DateTime lastSaved, lastModified;

        public TELREVEXFloor copie()
        {
            // lastSaved and lastModified are not carried over.
            return new TELREVEXFloor { id = id, name = name, planName = planName, planName2 = planName2, planMask = planMask };
        }
    }

    public class TELREVEXFloor
    {
        public int id;
        public string name = "", planName = "", planName2 = "", planMask = "";
    }

    public class TVTRoomInfo
    {
        public int id, configId, capacity, floorID;
        public string name = "", signageName = "", floorPlan = "", floorPlan2 = "";
    }

    public class TVTRoomEvent
    {
        public int id, linked, recurrenceType;
        public string idEvent = "", name = "", description = "", room_name = "", signage_name = "", start_time = "", end_time = "";
        public DateTime startTime, endTime;
        public string author = "", realAuthor = "", authorMail = "", participants = "", categories = "", location = "", alterName = "";
        public string attachment1 = "", attachment2 = "", attachment3 = "", attName1 = "", attName2 = "", attName3 = "";
        public string colorID = "", recurrence = "", exception = "", recurringEventId = "", placeN = "", placeT = "", status = "";
        public string synchro = "", confCode = "", extented = "";
        public bool confirmed;

        public TVTRoomEvent copie()
        {
            // A shallow copy is enough because every field is a string, number, bool or DateTime,
            // so changing the copy's fields leaves the original unchanged.
            return (TVTRoomEvent)MemberwiseClone();
        }
    }

    public class TVTBooking
    {
        public DateTime startDate, endDate, lastModified;
        public string logo = "", IPX800URL = "", IPX800User = "", IPX800Password = "", timeZone2 = "", timeZoneID = "", timeZoneIANA = "";
        public int flags, calendarNum;
        public List<roomListUser> rlu = new List<roomListUser>();
        public List<TVTRoomInfo> TVTRoomInfos = new List<TVTRoomInfo>();
        public List<TVTRoomEvent> TVTRoomEvents = new List<TVTRoomEvent>();
        public List<TELREVEXFloor> floors = new List<TELREVEXFloor>();

        /// <summary>
        /// Ignores this and returns a newly loaded booking, or null on any read failure.
        /// </summary>
        public TVTBooking load(string filename) { return xmlFile.load<TVTBooking>(filename); }
        public void write(string filename) { xmlFile.write(filename, this); }
        public string SerializeObjectToString(TVTBooking b) { return xmlFile.toString(b); }

        /// <summary>True when both hold the same rooms, floors and events; error names the first difference.</summary>
        public bool compare(TVTBooking other, ref string error)
        {
            if (other == null) { error = "no booking"; return false; }
            // The shallow clones are changed, not the originals. Only scalar fields are assigned
            // below, while the lists stay shared.
            TVTBooking a = (TVTBooking)MemberwiseClone(), b = (TVTBooking)other.MemberwiseClone();
            // Copying these four fields from other makes lastModified and the time zones ignored.
            // Every other serialized field, such as the dates, logo, flags and rlu, still takes
            // part.
            a.lastModified = b.lastModified;
            a.timeZone2 = b.timeZone2;
            a.timeZoneID = b.timeZoneID;
            a.timeZoneIANA = b.timeZoneIANA;
            // Equality is judged on the full XML text, so the same events in another order count
            // as different.
            if (xmlFile.toString(a) == xmlFile.toString(b)) return true;
            // When the event counts differ, the message gives both, e.g. "events count 3/5";
            // otherwise it only says "content". error is left untouched when true is returned.
            error = TVTRoomEvents.Count != other.TVTRoomEvents.Count ? "events count " + TVTRoomEvents.Count + "/" + other.TVTRoomEvents.Count : "content";
            return false;
        }
    }

    public class recurBooking
    {
        public string startDate = "", endDate = "";
        public int recurrenceType, dailyEveryMode, weeklyEvery, weeklyDays, monthlyMode, monthlyEveryMonth, monthlyDay, monthlyThe, monthlyTheDay;
        public int yearlyEvery, yearlyMonth, yearlyMode, yearlyDay, yearlyWeekDay, endMode, endAfter;
    }

    public class TVTRoomEventBDD
    {
        public int roomId, linked, limitedUpdate, recurrenceType;
        public string eventId = "", title = "", description = "", author = "", authorEmail = "", status = "", synchro = "", reason = "";
        public string confCode = "", recurringEventId = "", roomName = "", categories = "", location = "", recurrence = "", exception = "", colorID = "", participants = "";
        public string attachment1 = "", attachment2 = "", attachment3 = "", attName1 = "", attName2 = "", attName3 = "", Param1 = "";
        public DateTime StartDate, EndDate, CreatedDate, lastModifiedDate;
        public recurBooking myRecurBooking;

        /// <summary>Param1 packs the confirmation code, status and synchro (1, 2, 3).</summary>
        public void faitArgument()
        {
            // The slot order must match putArgument1; null fields are packed as empty values.
            Param1 = argument.make(confCode, status, synchro);
        }

        public void putArgument1()
        {
            // Each call overwrites all three fields, with "" for any slot that Param1 lacks.
            confCode = argument.get(Param1, 1);
            status = argument.get(Param1, 2);
            synchro = argument.get(Param1, 3);
        }
    }

    public class TVTRoomBraraLinEventBDD
    {
        public int compteur, batId, solId, roomId, recurrenceType, recurringEventId, linked;
        public string eventId = "", title = "", author = "", lastModifiedBy = "", authorMail = "", description = "", location = "";
        public string participants = "", categories = "", confCode = "", status = "", synchro = "", colorID = "", alterName = "";
        public string recurrence = "", exception = "", placeN = "", placeT = "", attachment1 = "", attachment2 = "", attachment3 = "";
        public DateTime StartDate, EndDate, lastModified;

        public TVTRoomBraraLinEventBDD copie()
        {
            // All fields are strings, numbers or DateTime values, so this shallow copy is
            // independent of the original.
            return (TVTRoomBraraLinEventBDD)MemberwiseClone();
        }
    }

    public class TVTRoomBraraLinEventRecurBDD
    {
        public int compteur, eventId;
        public DateTime StartDate, EndDate;
    }

    public class GeneralParams
    {
        public int com, var1, var2, var3, var7, var10;
        public string command1 = "", command2 = "", command3 = "", command4 = "", command5 = "", command6 = "";

        /// <summary>
        /// Returns a new object, or null when the file cannot be read; this instance is not
        /// changed.
        /// </summary>
        public GeneralParams load(string filename) { return xmlFile.load<GeneralParams>(filename); }
        public void write(string filename) { xmlFile.write(filename, this); }
    }

    public class TELREVEXAwesomiumParams
    {
        public int var1;
        public string command1 = "", command2 = "", command3 = "";

        public TELREVEXAwesomiumParams load(string filename) { return xmlFile.load<TELREVEXAwesomiumParams>(filename); }
    }

    public class TELREVEXBookingAllGoogleSyncElt
    {
        public int id, googleWatchEvent;
        public string filename = "", name = "", token = "", directoryId = "";
        public bool done;
    }

    public class TELREVEXBookingAllGoogleSync
    {
        public List<TELREVEXBookingAllGoogleSyncElt> Elts = new List<TELREVEXBookingAllGoogleSyncElt>();

        public TELREVEXBookingAllGoogleSync load(string filename) { return xmlFile.load<TELREVEXBookingAllGoogleSync>(filename); }
    }

    public class nsDataExchangeIPX
    {
        public int ipxBatId, ipxId, I1, I2, O1, O2;
    }

    public class nsDataExchange
    {
        public List<nsDataExchangeIPX> ipxs = new List<nsDataExchangeIPX>();
    }

    public class domoticServerExchangeBat
    {
        public int batId;
        public int zigbeeCapteur, zigbeeCapteurLum;
        public List<IPX800> ipx800s = new List<IPX800>();
    }

    public class domoticServerExchange
    {
        public List<domoticServerExchangeBat> domBats = new List<domoticServerExchangeBat>();
    }

    public class TVTBookingConfirmationElt
    {
        public string id = "";
        public bool confirmed;
    }

    public class TVTBookingConfirmations
    {
        public List<TVTBookingConfirmationElt> Elts = new List<TVTBookingConfirmationElt>();

        public TVTBookingConfirmations load(string filename) { return xmlFile.load<TVTBookingConfirmations>(filename); }
        public void write(string filename) { xmlFile.write(filename, this); }
    }

    public class grrEvent
    {
        public int id;
        public DateTime startTime, endTime, timestamp;
        public string name = "", description = "", type = "", create_by = "", area_name = "", room_name = "";
    }

    public class requeaObject
    {
        public string id, title, start, end, author, description, room;
    }

    public class headRequeaObject
    {
        public List<requeaObject> items = new List<requeaObject>();

        /// <summary>
        /// Serializes the o passed in, not this object.
        /// </summary>
        public void SerializeObject(object o, string filename) { xmlFile.write(filename, o); }
    }

    public class TVTRSSElt
    {
        public int type, typeFlux;
        public string url = "", user = "", password = "", name = "";
    }

    public class TVTRSS
    {
        public List<TVTRSSElt> elts = new List<TVTRSSElt>();

        public TVTRSS load(string filename) { return xmlFile.load<TVTRSS>(filename); }
    }

    public class TVTDispositionElt
    {
        public string dispo = "", dispoText = "";
    }

    public class TVTDisposition
    {
        public List<TVTDispositionElt> Dispositions = new List<TVTDispositionElt>();

        public TVTDisposition load(string filename) { return xmlFile.load<TVTDisposition>(filename); }
    }

    public class TVTBookingError
    {
        public int idBElt, batId, roomId, mode;
        public string roomName = "", error = "", filename = "", batName = "";
        public DateTime dt;
    }

    /// <summary>The last fetch error of each room, for the service's error list.</summary>
    public class TVTBookingErrors
    {
        /// <summary>
        /// Static, so one list is shared by the whole process; ajouteErreur locks on it while
        /// changing it.
        /// </summary>
        public static List<TVTBookingError> Elts = new List<TVTBookingError>();

        public static void ajouteErreur(int idBElt, int batId, int roomId, string roomName, string error, int mode, string filename, string batName)
        {
            lock (Elts)
            {
                // Removing by roomId first keeps at most one entry per room, the latest, whatever
                // its element or building. dt is in local time.
                Elts.RemoveAll(e => e.roomId == roomId);
                Elts.Add(new TVTBookingError { idBElt = idBElt, batId = batId, roomId = roomId, roomName = roomName, error = error, mode = mode, filename = filename, batName = batName, dt = DateTime.Now });
            }
        }
    }

    public class TVTBookingSynchro
    {
    }

    public class TVTUser
    {
        public int compteur;
        public string name = "";
    }
}
