/*
 * Builds booking snapshots for a room, either by merging events from saved per-calendar XML files
 * or by fetching appointments through Exchange, then hands them to gereSaveEvents and, in mode 1,
 * returns them serialized. Both builders follow the same steps: a window starting at today's
 * midnight, an optional second booking with a longer window in mode 0, the building's room infos,
 * and a cut-off on event start times. Room fields such as tvtr, nbreJour and lastModified are
 * state that these methods write and that the helpers they call then read. Alongside are helpers
 * that decide when a room is due for polling, cache Exchange attachments on disk under an MD5 of
 * their id, and add or replace appointment attachments.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Chilkat;
using System.Text;
using System.Security.Cryptography;
using QuaviZo.sources;
using QuaviZo.Helper;

namespace QuaviZo.booking
{
    internal partial class bookingSystem
    {
        /// <summary>
        /// Hashes the ASCII bytes of name with MD5 and returns them as lowercase hex, two
        /// characters per byte, so a result is always 32 characters; a byte 0x0A contributes "0a".
        /// Characters outside ASCII are encoded as '?' before hashing, so names that differ only
        /// there hash alike. Any exception, including one from a null name, yields an empty string.
        /// </summary>
        public string computeMD5(string name)
        {
            try
            {
                string rslt = "";
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] data = System.Text.Encoding.ASCII.GetBytes(name);
                byte[] hash = md5.ComputeHash(data);

                foreach (byte b in hash)
                {
                    // "x2" pads to two digits, so byte values below 16 keep their leading zero and
                    // every byte takes exactly two characters.
                    rslt += b.ToString("x2");
                }

                return rslt;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Caches an Exchange attachment on disk and returns its TVTCloud path. The file name is
        /// the MD5 of the attachment Id plus the extension of its Name, so the same attachment
        /// always maps to the same file whatever its display name. Returns "" when fileAttachment
        /// is null. Once the paths are built, resFile is returned even if a later step throws,
        /// because the exception is only logged.
        /// </summary>
        public string downloadFileExchange(FileAttachment fileAttachment)
        {
            string localfile = "";
            string resFile = "";
            try
            {
                if (fileAttachment != null)
                {
                    string name1 = fileAttachment.Name;
                    string name2 = computeMD5(fileAttachment.Id);
                    // The local path and the returned resource path use the same hashed name and
                    // extension, so the returned path names the file written here.
                    localfile = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\files\\" + name2 + Path.GetExtension(name1);
                    resFile = "TVTCloud:Medias/misc/booking/files/" + name2 + Path.GetExtension(name1);
                    AjouteDebug("downloadFileExchange must download " + localfile + " to " + resFile);

                    bool goodDate = true;
                    DateTime fileDate = fileAttachment.LastModifiedTime;
                    bool filesDate = true;
                    // A download is skipped only when the cached file exists and its last write
                    // time equals the attachment's LastModifiedTime exactly; any other difference,
                    // older or newer, triggers a fresh download.
                    if (File.Exists(localfile))
                    {
                        FileInfo fi = new FileInfo(localfile);
                        if (fi.LastWriteTime == fileDate)
                        {
                            goodDate = false;
                            AjouteDebug("downloadFileMain same date, do not download");
                        }
                    }

                    if (goodDate)
                    {
                        // Creates the folders of the target path before Load writes the file into
                        // it.
                        myTVTHelper.creeTousDirectory(localfile);
                        fileAttachment.Load(localfile);

                        if (File.Exists(localfile))
                        {
                            FileInfo fi = new FileInfo(localfile);
                            // Stamping the local file with the attachment's modification time is
                            // what lets the date check above match on the next call; otherwise the
                            // file would carry its download time and be fetched again every time.
                            fi.LastWriteTime = fileDate;
                        }

                    }
                }
            }
            catch (Exception exp)
            {
                AjouteDebug("downloadFileExchange Exception: " + exp.Message);
            }
            return resFile;
        }

        /// <summary>
        /// Builds a room's booking from several saved calendars instead of querying a server. The
        /// ids come from calendarName after its first four characters, as a comma-separated list;
        /// each id's &lt;id&gt;_full.xml is loaded and its events merged, with duplicates found by
        /// start time and name. Returns the serialized booking only in mode 1, otherwise "", which
        /// is also the result after any exception.
        /// </summary>
        public string chercheEvenementsRoomMultiple(TVTBookingElt t, Batiment bat, Room r, bool force, int mode, List<GeneralParams> gpl, bool modeStats)
        {
            string resultat = "";

            int nbreEvents = 0;
            try
            {
                
                TVTBooking tvtb = new TVTBooking();
                // compute startDate/enddate in base Time
                TVTBooking tvbpf = null;
                DateTime dt = DateTime.Now;
                // The window starts at today's midnight and spans nbreJours days, never fewer than
                // two: nbreJours 0 or 1 gives two days, 5 gives five.
                tvtb.startDate = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                int numDays = t.nbreJours;
                if (numDays < 2) numDays = 2;
                tvtb.endDate = tvtb.startDate.AddDays(numDays);
                // The second booking tvbpf exists only in mode 0 with a non-zero nbreJours1. It
                // starts with the same window and is extended when nbreJours1 exceeds numDays:
                // numDays 2 and nbreJours1 7 give today to today plus seven days.
                if (mode == 0 && t.nbreJours1 != 0)
                {
                    tvbpf = new TVTBooking();
                    tvbpf.startDate = tvtb.startDate;
                    tvbpf.endDate = tvtb.endDate;
                    if (t.nbreJours1 != 0)
                    {
                        if (t.nbreJours1 > numDays) tvbpf.endDate = tvtb.startDate.AddDays(t.nbreJours1);
                    }
                }
                else tvbpf = null;
                // The room keeps the raw day counts, but nbreJour is clamped to at least 2 like
                // numDays, because it later sets the cut-off for events placed in tvtb.
                r.nbreJour = t.nbreJours;
                r.nbreJour1 = t.nbreJours1;
                r.nbreJour2 = t.nbreJours2;
                if (r.nbreJour < 2) r.nbreJour = 2;

                // The room's event list is rebuilt on every call, so its events come only from the
                // files loaded below.
                r.tvtr = new List<TVTRoomEvent>();
                r.bp = null;
                
                AjouteDebug("chercheEvenementsRoomMultiple:" + tvtb.startDate.ToShortDateString() + " " + tvtb.startDate.ToShortTimeString() + " to " + tvtb.endDate.ToShortDateString() + " " + tvtb.endDate.ToShortTimeString());
            
               // With more than one room in the building, every room's info goes into the booking;
               // otherwise only this room's. The same TVTRoomInfo object is added to both
               // bookings.
               if (bat.Rooms.Count>1)
               {
                    for (int i = 0; i < bat.Rooms.Count; i++)
                    {
                        TVTRoomInfo tvri = bat.Rooms[i].copieRI(0);
                        tvtb.TVTRoomInfos.Add(tvri);
                        if (tvbpf != null) tvbpf.TVTRoomInfos.Add(tvri);
                    }
                }

                else
                {
                    TVTRoomInfo tvri = r.copieRI(0);
                    tvtb.TVTRoomInfos.Add(tvri);
                    if (tvbpf != null) tvbpf.TVTRoomInfos.Add(tvri);
                }

                // Substring throws when calendarName has fewer than four characters; the outer
                // catch then logs it and the method returns "".
                string idl = r.calendarName.Substring(4);
                AjouteDebug("chercheEvenementsRoomMultiple idl=" + idl);
                List<string> sl = idl.Split(',').ToList();
                if (sl.Count > 0)
                {
                    for (int ii = 0; ii < sl.Count; ii++)
                    {
                        int iid = 0;
                        try
                        {
                            // Entries that are not integers, or that parse to 0, are skipped
                            // silently: "12, x,34" yields ids 12 and 34, since int.Parse accepts
                            // surrounding spaces but not letters.
                            iid = int.Parse(sl[ii]);
                        }
                        catch { }

                        if (iid != 0)
                        {
                            string xfile1 = iid.ToString() + "_full.xml";
                            string fullPath2 = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + xfile1;
                            AjouteDebug("chercheEvenementsRoomMultiple charge " + fullPath2);
                            TVTBooking tvbb = new TVTBooking();
                            if (File.Exists(fullPath2))
                            {
                                tvbb = tvbb.load(fullPath2);
                                if (tvbb != null)
                                {
                                    if (tvbb.TVTRoomEvents != null && tvbb.TVTRoomEvents.Count > 0)
                                    {
                                        for (int i1 = 0; i1 < tvbb.TVTRoomEvents.Count; i1++)
                                        {
                                            TVTRoomEvent tvtr1 = tvbb.TVTRoomEvents[i1].copie();
                                            bool add = true;
                                            if (r.tvtr.Count > 0)
                                            {
                                                for (int i2 = 0; i2 < r.tvtr.Count; i2++)
                                                {
                                                    if (r.tvtr[i2].startTime == tvtr1.startTime && r.tvtr[i2].name == tvtr1.name)
                                                    {
                                                        add = false;
                                                        // An event already present from an earlier linked
                                                        // calendar with the same start time and name is
                                                        // merged rather than duplicated: it is set to linked
                                                        // 0, this event's id is appended after a '¤', and
                                                        // its "8,1" marker, leading or after a '¤', becomes
                                                        // "8,0". Only the first match is changed.
                                                        r.tvtr[i2].linked = 0; // now it's an asset !
                                                        r.tvtr[i2].idEvent += "¤" + tvtr1.idEvent;
                                                        // Prefixing "¤" lets one Contains and one Replace
                                                        // match the marker both at the start of extented and
                                                        // after any separator, and Substring(1) drops the
                                                        // added prefix again: "8,1¤x" becomes "¤8,1¤x", then
                                                        // "¤8,0¤x", then "8,0¤x".
                                                        if (("¤" + r.tvtr[i2].extented).Contains("¤8,")) {
                                                            r.tvtr[i2].extented = ("¤" + r.tvtr[i2].extented).Replace("¤8,1", "¤8,0").Substring(1);
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                            if (add)
                                            {
                                                // Events seen once so far take this room's id, are
                                                // flagged linked 1, and get the "8,1" marker; an
                                                // existing "8,0" (leading or after a '¤') is switched
                                                // to "8,1", otherwise the marker is appended, with no
                                                // '¤' in front when extented was empty.
                                                tvtr1.id = r.id;
                                                tvtr1.linked = 1;
                                                // Contains looks for "¤8," followed by anything, so
                                                // a value such as "8,5" counts as present: the
                                                // Replace leaves it unchanged and no "8,1" is
                                                // appended.
                                                if (("¤" + tvtr1.extented).Contains("¤8,")) {
                                                    tvtr1.extented = ("¤" + tvtr1.extented).Replace("¤8,0", "¤8,1").Substring(1);
                                                }
                                                else {
                                                    if (tvtr1.extented == "") tvtr1.extented = "8,1";
                                                    else tvtr1.extented += "¤8,1";
                                                }
                                                r.tvtr.Add(tvtr1);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        AjouteDebug("chercheEvenementsRoomMultiple no event in " + fullPath2);
                                    }

                                    // The room's lastModified keeps the newest lastModified among
                                    // the loaded files; below it is copied to the bookings when it
                                    // is later than theirs.
                                    if (r.lastModified < tvbb.lastModified) r.lastModified = tvbb.lastModified;
                                }
                                else
                                {
                                    AjouteDebug("chercheEvenementsRoomMultiple cannot load1 " + fullPath2);
                                }
                            }
                            else
                            {
                                AjouteDebug("chercheEvenementsRoomMultiple cannot load " + fullPath2);
                            }
                        }
                    }
                }

                // lastModified is passed on only when at least one event was merged; with no
                // events the bookings keep their own value.
                if (r.tvtr.Count > 0)
                {
                    if (tvtb.lastModified < r.lastModified)
                    {
                        tvtb.lastModified = r.lastModified;
                        if (tvbpf != null)
                        {
                            tvbpf.lastModified = r.lastModified;
                        }
                    }
                    // The cut-off is today's midnight plus r.nbreJour days; with nbreJour 2,
                    // events starting the day after tomorrow or later are left out of tvtb. tvbpf
                    // receives every merged event regardless of the cut-off.
                    dt = DateTime.Now;
                    dt = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                    dt = dt.AddDays(r.nbreJour);
                    for (int i = 0; i < r.tvtr.Count; i++)
                    {
                        if (r.tvtr[i].startTime < dt) tvtb.TVTRoomEvents.Add(r.tvtr[i]);
                        if (tvbpf != null) tvbpf.TVTRoomEvents.Add(r.tvtr[i]);
                    }
                }
                // gereSaveEvents is called even when nothing was merged, so an empty booking is
                // passed on too; its return value is not used here.
                gereSaveEvents(t,r, tvtb, tvbpf, force, mode);
                nbreEvents=tvtb.TVTRoomEvents.Count;

                // Only mode 1 copies logo, flags and calendarNum from t and serializes; in other
                // modes the result stays "".
                if (mode == 1)
                {
                    tvtb.logo = t.logo;
                    tvtb.flags = t.flags;
                    tvtb.calendarNum = t.calendarNum;

                    resultat = tvtb.SerializeObjectToString(tvtb);
                }
            }
            catch (Exception exception)
            {
                AjouteDebug("chercheEvenementsRoomMultiple Exception: " + exception.Message);
            }
            AjouteDebug("chercheEvenementsRoomMultiple nombre d'events:"+ nbreEvents.ToString());
            if(BookingParams.modeDebug)AjouteDebug("");
            return resultat;
        }


        /// <summary>
        /// Fetches a room's events through Exchange for one configuration and passes them to
        /// gereSaveEvents. When bits 15 and 16 of Flags1 are both set, the work goes to
        /// chercheEvenementsRoomEG instead. URL, user, password and day counts are put on the room
        /// before getAppointmentsForRoom runs, and a failed fetch marks the room in error and
        /// records it instead of saving. Returns the serialized booking only in mode 1 after a
        /// successful fetch outside statistics mode; otherwise "".
        /// </summary>
        public string chercheEvenementsRoomE(TVTBookingElt t, Batiment bat, Room r, bool force, int mode, List<GeneralParams> gpl, bool modeStats, DateTime dtSpecial, int nbJourSpecial)
        {
            string resultat = "";

            int nbreEvents = 0;
            try
            {
                AjouteDebug("chercheEvenements Exchange for config0:" + t.filename + " for batiment:" + bat.name + " for room:" + r.name);
                if (getBitFromValue(t.Flags1, 15) && getBitFromValue(t.Flags1, 16))
                {
                    return chercheEvenementsRoomEG(t, bat, r, force, mode, gpl, modeStats);
                }
                // When bit 4 of Flags1 is clear, the method returns "" if all four password fields
                // are empty strings or all four are null; a mix of empty and null passes both
                // checks.
                bool europe = getBitFromValue(t.Flags1, 4);
                if (europe == false)
                {
                    if (t.password == "" && t.cryptedPassword == "" && r.password == "" && r.cryptedPassword == "") return "";
                    if (t.password == null && t.cryptedPassword == null && r.password == null && r.cryptedPassword == null) return "";
                }
                if (r.calendarName == "doNot") return "";

                bool bookingPolicy = getBitFromValue(t.flags, 4);
                AjouteDebug("chercheEvenements Exchange for config:" + t.filename + " for batiment:" + bat.name + " for room:" + r.name);

                TVTBooking tvtb = new TVTBooking();
                // compute startDate/enddate in base Time
                TVTBooking tvbpf = null;
                DateTime dt = DateTime.Now;
                tvtb.startDate = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                int numDays = t.nbreJours;
                if (numDays < 2) numDays = 2;
                tvtb.endDate = tvtb.startDate.AddDays(numDays);
                // IPX800 values go into the booking only when a URL is set, each passed through
                // encryptStringAndroid.
                if (bat.IPX800URL != "")
                {
                    tvtb.IPX800URL = encryptStringAndroid(bat.IPX800URL);
                    tvtb.IPX800User = encryptStringAndroid(bat.IPX800User);
                    tvtb.IPX800Password = encryptStringAndroid(bat.IPX800Password);
                }

                if (mode == 0 && t.nbreJours1 != 0)
                {
                    tvbpf = new TVTBooking();
                    tvbpf.startDate = tvtb.startDate;
                    tvbpf.endDate = tvtb.endDate;
                    if (t.nbreJours1 != 0) { 
                        if(t.nbreJours1 > numDays) tvbpf.endDate = tvtb.startDate.AddDays(t.nbreJours1);
                    }
                }
                else tvbpf = null;
                bool parfsMonCul = false;

                // A non-empty exchange2007URL takes precedence and switches the room to
                // exchange2007Mode; otherwise exchange2010URL is used. exchange2007Mode is only
                // ever set to true here, never back to false.
                if (t.exchange2007URL != null && t.exchange2007URL != "")
                {
                    r.url = t.exchange2007URL;
                    r.exchange2007Mode = true;
                }
                else
                {
                    r.url = t.exchange2010URL;
                }
                // Room-level user and password win over the configuration; only empty ones are
                // filled from t. The two password fields are inherited together, and only when
                // both are empty on the room.
                if (r.user == "")
                {
                    r.user = t.user;
                }
                if (r.password == "" && r.cryptedPassword == "")
                {
                    r.password = t.password;
                    r.cryptedPassword = t.cryptedPassword;
                }
                r.nbreJour  = t.nbreJours;
                r.nbreJour1 = t.nbreJours1;
                r.nbreJour2 = t.nbreJours2;
                if (r.nbreJour < 2) r.nbreJour = 2;
                // parfsMonCul on the room is set to true when parfs or parfsNot is true, and is
                // left unchanged otherwise.
                if (r.parfs || r.parfsNot)
                {
                    parfsMonCul = true;
                }
                if (parfsMonCul)
                {
                    r.parfsMonCul = true;
                }
                r.bookinPolicy = bookingPolicy;

                // r.tvtr is emptied before getAppointmentsForRoom, and the steps below read
                // whatever it holds after that call to fill the bookings.
                r.tvtr = new List<TVTRoomEvent>();
                r.bp = null;
                AjouteDebug("chercheEvenements Exchange for config name" + r.name + " id=" + r.id.ToString() + " startDate=" + tvtb.startDate.ToShortDateString() + " " + tvtb.startDate.ToShortTimeString() + " to " + tvtb.endDate.ToShortDateString() + " " + tvtb.endDate.ToShortTimeString());
                string debugMess1 = "";
                string debugMess2 = "";
                // A true result is handled as failure. The fixed start of 1900-01-01 is passed as
                // is, and modeStats, dtSpecial and nbJourSpecial are forwarded unchanged.
                bool error = getAppointmentsForRoom(t, r, bat, gpl, new DateTime(1900,1, 1), modeStats, ref debugMess1, ref debugMess2, dtSpecial, nbJourSpecial);
                if (error)
                {
                    r.error = true;
                    r.lastError = DateTime.Now;
                    r.closeConnection();
                    myTVTHelper.TVT.tvtEVW.RoomUpdateErrorSQL(r.id, r.lastError);
                    TVTBookingErrors.ajouteErreur(t.idBElt, bat.id, r.id, r.name, debugMess2, 0, t.filename, bat.name);
                    AjouteDebug("debugMess =" + debugMess1);
                }
                else
                {
                    r.error = false;
                }
                // rlu and the room infos are filled even after a failed fetch, although such
                // bookings are never saved below.
                tvtb.rlu = t.rlu;
                if (tvbpf != null)
                {
                    tvbpf.rlu = t.rlu;
                }
                if (bat.Rooms.Count > 1)
                {
                    for (int i = 0; i < bat.Rooms.Count; i++)
                    {
                        TVTRoomInfo tvri = bat.Rooms[i].copieRI(0);
                        tvtb.TVTRoomInfos.Add(tvri);
                        if (tvbpf != null) tvbpf.TVTRoomInfos.Add(tvri);
                    }
                }

                else
                {
                    TVTRoomInfo tvri = r.copieRI(0);
                    tvtb.TVTRoomInfos.Add(tvri);
                    if (tvbpf != null) tvbpf.TVTRoomInfos.Add(tvri);
                }

                // Statistics mode never saves or serializes; like the error path, which is logged,
                // it returns "".
                if (error == false && modeStats == false)
                {
                    if (r.tvtr.Count > 0)
                    {
                        // gereConfirmations runs on the room's events before they are copied into
                        // the bookings, and only when there are events.
                        gereConfirmations(r);
                        if (tvtb.lastModified < r.lastModified)
                        {
                            tvtb.lastModified = r.lastModified;
                            if (tvbpf != null)
                            {
                                tvbpf.lastModified = r.lastModified;
                            }
                        }
                        // As in chercheEvenementsRoomMultiple, tvtb gets only events starting
                        // before today plus nbreJour days, while tvbpf gets all of them.
                        dt = DateTime.Now;
                        dt = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                        dt = dt.AddDays(r.nbreJour);
                        for (int i = 0; i < r.tvtr.Count; i++)
                        {
                            if (r.tvtr[i].startTime < dt) tvtb.TVTRoomEvents.Add(r.tvtr[i]);
                            if (tvbpf != null) tvbpf.TVTRoomEvents.Add(r.tvtr[i]);
                        }
                    }
                    // r.count rises by one for each call where gereSaveEvents returns true and is
                    // raised to 1 if still 0, so after the first successful fetch it is at least
                    // 1.
                    if (gereSaveEvents(t, r,tvtb, tvbpf, force, mode))
                    {
                        r.count++;
                    }
                    if (r.count == 0) r.count++;
                    nbreEvents = tvtb.TVTRoomEvents.Count;

                    if (mode == 1)
                    {
                        tvtb.logo = t.logo;
                        tvtb.flags = t.flags;
                        tvtb.calendarNum = t.calendarNum;

                        resultat=tvtb.SerializeObjectToString(tvtb);
                    }
                }
                else
                {
                    AjouteDebug(r.name + " chercheEvenements error! nbre d'events=" + r.tvtr.Count.ToString());
                }
            }
            catch (Exception exception)
            {
                AjouteDebug("chercheEvenements Exception: " + exception.Message);
            }
            if(BookingParams.modeDebug)AjouteDebug("");
            return resultat;
        }



        /// <summary>
        /// Fetches a room's appointments for statistics over nbJours days from startDate, and hands
        /// the work to chercheStatsEG when bits 15 and 16 of Flags1 are both set. With
        /// office365Token 0, t must carry a password or crypted password. resultat is never
        /// reassigned, so the method returns "" on every path; what remains are the effects of
        /// getAppointmentsForRoom on the room.
        /// </summary>
        public string chercheStatsE(TVTBookingElt t, Batiment bat, Room r, DateTime startDate, int nbJours)
        {
            string resultat = "";

            int nbreEvents = 0;
            try
            {
                if (getBitFromValue(t.Flags1, 15) && getBitFromValue(t.Flags1, 16))
                {
                    return chercheStatsEG(t, bat, r, startDate, nbJours);
                }
                if (t.office365Token == 0)
                {
                    if (t.password == "" && t.cryptedPassword == "") return "";
                    if (t.password == null && t.cryptedPassword == null) return "";
                }
                AjouteDebug("chercheStats Exchange for config:" + t.filename + " for batiment:" + bat.name + " for room:" + r.name);
                List<string> lists = new List<string>();
                r.tvtr = new List<TVTRoomEvent>();
                r.bp = null;

                if (t.exchange2007URL != null && t.exchange2007URL != "")
                {
                    r.url = t.exchange2007URL;
                    r.exchange2007Mode = true;
                }
                else
                {
                    r.url = t.exchange2010URL;
                }
                if (r.user == "")
                {
                    r.user = t.user;
                }
                if (r.password == "" && r.cryptedPassword == "")
                {
                    r.password = t.password;
                    r.cryptedPassword = t.cryptedPassword;
                }
                // The room's three day counts are saved, set to nbJours, 0 and 0 for the fetch,
                // and restored afterwards. If getAppointmentsForRoom throws, control reaches the
                // catch before the restore and the room keeps nbJours, 0 and 0.
                int nbj2 = r.nbreJour2;
                int nbj1 = r.nbreJour1;
                int nbj0 = r.nbreJour;
                r.nbreJour = nbJours;
                r.nbreJour1 = 0;
                r.nbreJour2 = 0;

                string debugMess1 = "";
                string debugMess2 = "";
                // gpl is null and modeStats is true here; DateTime.Now and 0 go in the dtSpecial
                // and nbJourSpecial positions.
                getAppointmentsForRoom(t, r, bat, null, startDate, true, ref debugMess1, ref debugMess2,DateTime.Now,0);
                r.nbreJour2 = nbj2;
                r.nbreJour1 = nbj1;
                r.nbreJour = nbj0;
              }
            catch (Exception exception)
            {
                AjouteDebug("chercheEvenements Exception: " + exception.Message);
            }
            if(BookingParams.modeDebug)AjouteDebug("");
            return resultat;
        }
        /// <summary>
        /// Decides whether a room's Exchange calendar is due for polling and sets r.change to 1
        /// when it is. The threshold in minutes since lastEWSDate is 1 without notifications, 5
        /// when notifications are on but stateNotify is false, and 60 while lastChangeNotify is
        /// under 32 minutes old. From 32 minutes on it is 0, and the room's connection is closed.
        /// "doNot" rooms are never due, and bits 15 and 16 of Flags1 both set hand over to
        /// verifieNotificationsEG.
        /// </summary>
        public bool verifieNotificationsE(TVTBookingElt t, Batiment bat, Room r)
        {
            int minutes = 1;
            DateTime actual = DateTime.Now;
            if (r.calendarName == "doNot")
            {
                return false;
            }
            else
            {
                if (getBitFromValue(t.Flags1, 15) && getBitFromValue(t.Flags1, 16))
                {
                    return verifieNotificationsEG(t, bat, r);
                }
                else
                {
                    if (r.notifications)
                    {
                        if (!r.stateNotify)
                        {
                            minutes = 5;
                        }
                        else
                        {
                            TimeSpan ts = actual.Subtract(r.lastChangeNotify);
                            if (ts.TotalMinutes >= 32.0)
                            {
                                r.closeConnection();
                                minutes = 0;
                                AjouteDebug("verifieNotificationsE for room " + r.name + " lastChangeNotify too old! " + r.lastChangeNotify.ToShortDateString() + " " + r.lastChangeNotify.ToShortTimeString());
                            }
                            else
                            {
                                minutes = 60;
                            }
                        }
                    }
                    TimeSpan ts1 = actual.Subtract(r.lastEWSDate);
                    // With threshold 60 and lastEWSDate 45 minutes ago, 45 < 60, so no poll. With
                    // threshold 0 any elapsed time of zero or more triggers one, while a
                    // lastEWSDate in the future gives a negative span and still returns false.
                    if (ts1.TotalMinutes >= minutes)
                    {
                        AjouteDebug("verifieNotificationsE for room " + r.name + " ts.TotalMinutes=" + ((int)ts1.TotalMinutes).ToString() + " minutes=" + minutes.ToString());
                        r.change = 1;
                        return true;
                    }
                    else return false;
                }
            }
        }
        /// <summary>
        /// Adds a file attachment to an appointment from a ';'-separated string. Two fields
        /// "name;file" add the file under that name. Three fields "old;name;file" first remove the
        /// first attachment among the first three whose Name equals old, then add name and file; if
        /// the removal throws, that is logged and the add still runs. Four or more fields add
        /// fields two and three without any removal. A string without ';' is ignored, and all
        /// exceptions are only logged.
        /// </summary>
        public void addAttachment(Appointment app, string attachment)
        {
            try
            {
                AjouteDebug("appointment attachment=" + attachment);
                if (!attachment.Contains(';')) return;
                List<string> l = attachment.Split(';').ToList();
                if (l != null && l.Count == 2)
                {
                    AjouteDebug("appointment attachment " + l[0] + " " + l[1]);
                    app.Attachments.AddFileAttachment(l[0], l[1]);
                }
                else
                {
                    try
                    {
                        if (l != null && l.Count == 3)
                        {
                            if (app.HasAttachments)
                            {
                                AttachmentCollection ac = app.Attachments;
                                if (ac != null)
                                {
                                    // Only the first three attachments are searched; a match at
                                    // index 3 or later stays, and the new file is added next to
                                    // it.
                                    for (int i = 0; i < ac.Count && i < 3; i++)
                                    {
                                        AjouteDebug("addAttachment compare " + ac[i].Name + " avec " + l[0]);
                                        if (ac[i].Name == l[0])
                                        {
                                            // Breaking right after RemoveAt stops the loop from
                                            // reading shifted indexes, and at most one attachment
                                            // is replaced per call.
                                            app.Attachments.RemoveAt(i);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        AjouteDebug("appointment attachment1: " + exp.Message);
                    }
                    AjouteDebug("appointment attachment " + l[1] + " " + l[2]);
                    app.Attachments.AddFileAttachment(l[1], l[2]);
                }
            }
            catch (Exception exp)
            {
                AjouteDebug("addAttachment Exception: " + exp.Message);
            }
        }
        /// <summary>
        /// Applies up to three attachment strings in the order 1, 2, 3 through addAttachment,
        /// skipping empty ones, and only logs when all three are empty. A null argument is not
        /// equal to "", so it is passed on; addAttachment then throws on it and only logs the
        /// exception.
        /// </summary>
        public void addAttachments(Appointment app, string attachment1 = "", string attachment2 = "", string attachment3 = "")
        {
            if(attachment1 == "" && attachment2 == "" && attachment3 == "")
            {
                AjouteDebug("addAttachment no attachment");
                return;
            }

            if (attachment1 != "")
            {
                addAttachment(app, attachment1);
            }
            if (attachment2 != "")
            {
                addAttachment(app, attachment2);
            }
            if (attachment3 != "")
            {
                addAttachment(app, attachment3);
            }

        }
    }
}
