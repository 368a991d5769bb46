/*
 * Runs the per-building side of the booking service. The worker for one building,
 * chercheEvenementsBatiment, loads its events through chercheEvenementsBatimentHead and then polls
 * once a second; about once a minute it also refreshes stats and may reload the building from SQL.
 * regardeSiDoitLiberer compares each room's events with the current time in the building's zone to
 * decide whether a meeting is released, extended or auto-created, storing the result in the room's
 * change, addEv and addEv1 fields and its occupied flag. traiteCleodeOneFile parses one sensor
 * record, resolves or creates the sensor while holding a lock on the building, and raises or
 * clears reading alerts by mail. The save helpers write a room's event file and its _full
 * companion only when the content differs from the file on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QuaviZo.sources;
using QuaviZo.Helper;

namespace QuaviZo.booking
{
    partial class bookingSystem
    {
        //**********************************************************
        public void regardeSiDoitLiberer(Batiment bat)
        {
            // Evaluates every room of bat once. An event running now can lead to a release (change
            // set to DOITRESET), a 5-minute extension (addEv1) or simply keep the room occupied.
            // With no running event, a new event may be requested in addEv. The occupied flag is
            // then aligned with the outcome. ref1 is a fixed marker date: events whose start or
            // end equals it are skipped by the release and extension logic.
            DateTime ref1 = new DateTime(2000, 1, 1); 
            DateTime now = DateTime.Now;
            // r.tvtr holds times in the zone of the building's element, so now is taken in that
            // zone too; the sensor check gets the start back in server time.
            DateTime serverNow = now;
            // The building's booking element supplies the zone. With no element, or an empty
            // btimezoneStd, now stays in server time and the offset removed before the release
            // check is zero.
            TVTBookingElt be = BookingParams.TVTBookingElts.FirstOrDefault(e => e.idBElt == bat.bookingElt);
            if (be != null && be.btimezoneStd != "") now = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(be.btimezoneStd));
            // Buildings with no rooms are left untouched.
            if (bat.Rooms != null && bat.Rooms.Count > 0)
            {
                for (int i = 0; i < bat.Rooms.Count; i++)
                {
                    // Each room has its own try, so an exception is logged and the next room is
                    // still evaluated.
                    try
                    {
                        // Stays true only when no event with valid bounds contains now; it then
                        // selects the auto-reservation branch below.
                        bool doitGererReservation = true;

                        Room r = bat.Rooms[i];
                        // Desired occupancy, built up from the events and compared with r.occupied
                        // at the end.
                        bool mustOcuppied = false;
                        if (r.tvtr != null && r.tvtr.Count > 0)
                        {
                            // The loop relies on tvtr being ordered by startTime: it stops at the
                            // first event that starts after now, so later entries are never
                            // examined.
                            for (int j = 0; j < r.tvtr.Count; j++)
                            {
                                TVTRoomEvent re = r.tvtr[j];
                                // This is a half-open test. When now equals endTime the event no
                                // longer sets occupancy, but the closed test below still sends it
                                // to the release check.
                                if (re.startTime <= now && re.endTime > now) mustOcuppied = true;

                                if (re.startTime > now) break;

                                // Events whose start or end equals ref1 can still set mustOcuppied
                                // above, but never reach the release or extension logic.
                                if (re.endTime != ref1 && re.startTime != ref1)
                                {
                                    if (now >= re.startTime && now <= re.endTime)
                                    {
                                        doitGererReservation = false;
                                        bool autorise = false;
                                        // The start is shifted back by the zone offset (now -
                                        // serverNow) so the callee receives server time. Example:
                                        // with local now one hour ahead of server now, a 10:00
                                        // local start is passed as 09:00. The callee fills
                                        // autorise through ref.
                                        bool ok = regardeSiDoitLibererSalle(r, bat, re.startTime - (now - serverNow), ref autorise);
                                        // A true result releases the room: the reset marker is set
                                        // and occupancy is forced off, overriding the value set by
                                        // the half-open test.
                                        if (ok)
                                        {
                                            AjouteDebug("regardeSiDoitLiberer (bat): doit libérer room=" + r.name);
                                            r.change = (int)changeMode.DOITRESET;
                                            mustOcuppied = false;
                                        }
                                        else
                                        {
                                            // No release with autorise set keeps the room
                                            // occupied; with autorise false, mustOcuppied keeps
                                            // whatever the half-open test gave.
                                            if (autorise)
                                            {
                                                mustOcuppied = true;

                                                // Only events whose description is exactly this text
                                                // can be extended; events from any other source are
                                                // never lengthened here.
                                                if (re.description == "automatic reservation by BraraLin due to sensor activity")
                                                {
                                                    //on regarde s'il reste moins de 3mn
                                                    DateTime now2 = now;
                                                    // Example: endTime 10:30 and now 10:28 leave 2
                                                    // minutes, which is under the limit, so an extension
                                                    // to 10:35 is considered.
                                                    TimeSpan ts = re.endTime.Subtract(now2);
                                                    if (ts.TotalMinutes < 3)
                                                    {
                                                        bool ok2 = false;
                                                        int extend = 5;
                                                        // An extension is allowed when this is the room's
                                                        // last event, or when the next event starts after
                                                        // the extended end. It is recorded in addEv1 with
                                                        // the event id and a 5-minute duration.
                                                        if (j < r.tvtr.Count - 1)
                                                        {
                                                            // A next event starting at 10:40 leaves room for the
                                                            // extension to 10:35. A next event starting at
                                                            // 10:33, or one whose start equals ref1, blocks it.
                                                            now2 = re.endTime.AddMinutes(extend);
                                                            if (r.tvtr[j + 1].startTime != ref1 &&
                                                                r.tvtr[j + 1].startTime >= now2) ok2 = true;
                                                        }
                                                        else ok2 = true;
                                                        // The extension is only recorded on the room, and it
                                                        // sets the same DOITRESET marker that a release
                                                        // uses.
                                                        if (ok2)
                                                        {
                                                            AjouteDebug("on peut rallonger1");
                                                            string ms1 = "Room:" + r.name + ". Etend l'événement en cours de " + extend.ToString() + " mn.";
                                                            AjouteDebugCleode(bat.id, ms1);
                                                            r.change = (int)changeMode.DOITRESET;
                                                            r.addEv1 = new addEventClass();
                                                            r.addEv1.duree = extend;
                                                            r.addEv1.ID = re.idEvent;
                                                        }
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Reached when no valid event covers now. regardeSiDoitReserverSalle
                        // decides whether an event must be created; the fixed early date is passed
                        // as given.
                        if (doitGererReservation)
                        {
                            bool autorise = false;
                            bool ok = regardeSiDoitReserverSalle(r, bat, new DateTime(1900, 1, 1), ref autorise);
                            if (ok)
                            {
                                bool oksuite = true;
                                // For the one room whose id equals idDebug, the outcome is also
                                // written to the building's own log file.
                                if (r.id == idDebug)
                                {
                                    AjouteDebugCleode(bat.id, "regardeSiDoitLiberer (bat): doit réserver room=" + r.name);
                                }
                                AjouteDebug("regardeSiDoitLiberer (bat): doit réserver room=" + r.name);
                                // A configured duration under 2 minutes is replaced by 15 and
                                // stored back on bat, so later rooms and later passes see 15.
                                if (bat.cleodeEventDuration1 < 2) bat.cleodeEventDuration1 = 15;
                                int duracleod = bat.cleodeEventDuration1;
                                // Only the first event starting at or after now matters, because
                                // of the break below: the gap before it must be at least the
                                // configured duration. With 15 configured, an event 10 minutes
                                // away cancels creation and one 40 minutes away allows a 15-minute
                                // event. With no future event there is no limit.
                                if (r.tvtr != null && r.tvtr.Count > 0)
                                {
                                    for (int j = 0; j < r.tvtr.Count; j++)
                                    {
                                        TVTRoomEvent re = r.tvtr[j];
                                        if (re.startTime >= now)
                                        {
                                            TimeSpan ts = re.startTime.Subtract(now);
                                            if (ts.TotalMinutes < bat.cleodeEventDuration1)
                                            {
                                                oksuite = false;
                                                AjouteDebug("regardeSiDoitLiberer (bat): pas de place pour réserver");
                                                string mmm = "Room:" + r.name + ". Pas de plage disponible pour créer un événement de " +
                                                    bat.cleodeEventDuration1.ToString() + " mn.";
                                                AjouteDebugCleode(bat.id, mmm);
                                            }
                                            else
                                            {               
                                                AjouteDebug("regardeSiDoitLiberer (bat): oui place pour réserver");
                                                if ((int)ts.TotalMinutes < duracleod)
                                                {
                                                    duracleod = (int)ts.TotalMinutes;
                                                }
                                                string mmm = "Room:" + r.name + ". Plage disponible pour créer un événement de " +
                                                    duracleod.ToString() + " mn.";
                                                AjouteDebugCleode(bat.id, mmm);
                                            }
                                            break;
                                        }
                                    }
                                }
                                // The request is left in r.addEv with its duration, and the room
                                // counts as occupied from this pass on.
                                if (oksuite)
                                {
                                    AjouteDebug("!!!doitGererReservation must create event, duration=" + duracleod.ToString());
                                    AjouteDebugCleode(bat.id, "Room:" + r.name + " must create event, duration=" + duracleod.ToString());
                                    r.change = (int)changeMode.DOITRESET;
                                    r.addEv = new addEventClass();
                                    r.addEv.duree = duracleod;
                                    mustOcuppied = true;
                                }
                            }
                            else
                            {
                                // Only the room selected by idDebug logs the negative outcome to
                                // the building log.
                                if (r.id == idDebug)
                                {
                                    AjouteDebugCleode(bat.id, "regardeSiDoitLiberer (bat): false");
                                }
                            }
                        }


                        // SQL is touched only on a real transition, so repeated passes with the
                        // same outcome cause no writes. The room object is updated before the
                        // write.
                        if (r.occupied != mustOcuppied)
                        {
                            string mst = "libre";
                            if (mustOcuppied) mst = "occupée";
                            AjouteDebugLum("room " + r.name + " state changed to " + mst);
                            r.occupied = mustOcuppied;
                            myTVTHelper.TVT.tvtEVW.RoomUpdateOccupiedSQL(r.id, r.occupied);
                        }
                    }
                    catch(Exception ex) { AjouteDebug("regardeSiDoitLiberer Exception: " + ex.Message); }
                }
            }
        }


        /// <summary>
        /// Loads a building's events in one of two ways depending on t.mode. In the non-braralin
        /// branch it refreshes jobs and room events, rebuilds floor events, and sends one
        /// notification for the ids held in t.avertirID. In the braralin branch it regenerates the
        /// booking file of each visible room and then rebuilds every floor.
        /// </summary>
        public void chercheEvenementsBatimentHead(TVTBookingElt t, Batiment bat, int delay)
        {
            if (t.mode != (int)creationSolutionMode.braralin)
            {
                // When F_CALENDARNOAVERTINOTIF is set, avertirID is null. Otherwise it starts as
                // an empty list, and any ids it holds after the refresh calls are sent in a single
                // avertiNV call.
                bool sendAlreadyDone = getBitFromValue(t.Flags1, (int)flag1DefType.F_CALENDARNOAVERTINOTIF);
                if (sendAlreadyDone) t.avertirID = null;
                else t.avertirID = new List<int>();
                // The order matters: jobs first, then room events, then floors, which are rebuilt
                // from the refreshed rooms.
                getMeetingJobsV2(t);
                chercheEvenementsBatiment1(t, bat, delay, true);
                refaitEvenementsFloors(t, bat, false);
                // The flag is read again after the refresh, so the notification goes out only if
                // the flag is still clear at that point.
                sendAlreadyDone = getBitFromValue(t.Flags1, (int)flag1DefType.F_CALENDARNOAVERTINOTIF);
                if (sendAlreadyDone) { }
                else
                {
                    if (t.avertirID != null && t.avertirID.Count > 0) avertiNV(t.avertirID);
                }
            }
            else
            {
                AjouteDebug("chercheEvenementsBatimentHead for BraraLin solution " + t.filename);
                if (bat.Rooms != null && bat.Rooms.Count > 0)
                {
                    AjouteDebug("chercheEvenementsBatimentHead ici1");
                    for (int i = 0; i < bat.Rooms.Count; i++)
                    {
                        // Rooms flagged F_ROOMHIDDEN are only logged and skipped.
                        bool hidden = getBitFromValue(bat.Rooms[i].Flags1, (int)flag1RoomDefType.F_ROOMHIDDEN);
                        if (!hidden)
                        {
                            bat.Rooms[i].metArgument();
                            // lastError is reset to a fixed early date before each regeneration.
                            bat.Rooms[i].lastError = new DateTime(1900, 1, 1);
                            genereBookingFile(t, bat, bat.Rooms[i], true);
                        }
                        else
                        {
                            AjouteDebug("chercheEvenementsBatimentHead name=" + bat.Rooms[i].name + " disabled!!");
                        }
                    }
                    // Floors are rebuilt only after all rooms, and only when the building has
                    // rooms.
                    if (bat.Floors != null && bat.Floors.Count > 0)
                    {
                        AjouteDebug("chercheEvenementsBatimentHead ici2");
                        for (int j = 0; j < bat.Floors.Count; j++)
                        {
                            refaitEvenementsFloorBraraLin(t, bat, bat.Floors[j]);
                        }
                    }
                }
            }
        }
        //********************************************
        public void chercheEvenementsBatiment(int mi, int mj, int mdelay)
        {
            // Worker body for building j of booking element i. delay serves both as the start
            // stagger in seconds and as the slot in taskStates that controls this worker. The loop
            // runs while that slot stays CT_RUNNING, and the slot ends as CT_ENDED even after an
            // exception.
            int i = mi,
                j = mj,
                delay = mdelay;
            try
            {
                // The slot is marked running before the stagger sleep, so a worker shows as
                // running while it waits to start.
                taskStates[delay] = CT_RUNNING;
                AjouteDebug("chercheEvenementsBatiment " + i.ToString() + " " + j.ToString() + " " + delay.ToString());
                TVTBookingElt t = BookingParams.TVTBookingElts[i];
                t.metArgument();
                Batiment bat = t.Batiments[j];
                bat.metArgument(); 
                // Example: delay 3 makes this worker start its first load 3 seconds after being
                // launched.
                Thread.Sleep(delay * 1000);
                // mustCleode is recomputed from the sensors each time the building object is
                // loaded or reloaded.
                bat.mustCleode = chercheSiDoitTraiterCapteurs(bat);
                chercheEvenementsBatimentHead(t, bat, delay);
                int i2 = 0;
                // Another thread stops the worker by setting this slot to any other value. The
                // check happens once per pass, so stopping takes up to about one pass.
                while (taskStates[delay] == CT_RUNNING)
                {
                    i2++;
                    // i2 is incremented before the test, so the periodic block runs when i2
                    // reaches 61: roughly once every 61 passes, each lasting at least one second.
                    if (i2 > 60)
                    {
                        i2 = 0;
                        regardeSiDoitFaireStats(t, bat);
                        // On reload, the old rooms' connections are closed, and the new object
                        // from SQL replaces the old one in t.Batiments[j] before the head load is
                        // rerun. An empty or null SQL result keeps the current object.
                        if (regardeSiDoitRechargerBat(t, bat))
                        {
                            List<Batiment> lb = myTVTHelper.TVT.tvtEVW.getBatimentSQL(bat.id, 2);
                            if (lb != null && lb.Count > 0)
                            {
                                closeConnections(bat);
                                bat = lb[0];
                                t.Batiments[j] = bat;
                                AjouteDebug("chercheEvenementsBatiment must reload " + bat.name);
                                bat.metArgument();
                                bat.mustCleode = chercheSiDoitTraiterCapteurs(bat);
                                chercheEvenementsBatimentHead(t, bat, delay);
                            }
                        }
                    }
                    Thread.Sleep(1000);
                    // Called on every pass with the current building, which after a reload is the
                    // new object.
                    chercheEvenementsBatimentChange(t, bat, delay);
                }
                // Runs only when the loop ends normally; the catch path goes straight to CT_ENDED.
                closeConnections(bat);
                AjouteDebug("chercheEvenementsBatiment END " + i.ToString() + " " + j.ToString() + " " + delay.ToString());
            }
            catch (Exception ex)
            {
                AjouteDebug("chercheEvenementsBatiment Exception: " + ex.Message);
            }
            taskStates[delay] = CT_ENDED;
        }

        /// <summary>
        /// Closes each room's connection in list order. A single try covers the whole loop, so an
        /// exception from one room ends the loop and is logged.
        /// </summary>
        public void closeConnections(Batiment bat)
        {
            AjouteDebug("closeConnections");
            try
            {
                if (bat.Rooms != null && bat.Rooms.Count > 0)
                {
                    for (int j = 0; j < bat.Rooms.Count; j++)
                    {
                        bat.Rooms[j].closeConnection();
                    }
                }
            }
            catch (Exception ex) { AjouteDebug("closeConnections exception=" + ex.Message); }
            AjouteDebug("closeConnections fin");
        }
        //*********************************
        public int setValueFromBit(int val, int numByte, bool bit)
        {
            // Returns val with bit number numByte cleared and then set again when bit is true;
            // other bits are unchanged. Example: val 5, numByte 2, bit false gives 1; val 1,
            // numByte 2, bit true gives 5. numByte is a shift count, and C# uses only its low five
            // bits for an int, so 32 behaves like 0.
            int mask = 1;
            mask = mask << numByte;
            if ((val & mask) != 0)
            {
                val -= mask;
            }
            if (bit) val += mask;
            return val;
        }
        //*************
        public bool getBitFromValue(int val, int numByte)
        {
            // True when bit numByte of val is set. Example: val 6 gives true for numByte 1 and
            // false for numByte 0.
            int mask = 1;
            mask = mask << numByte;
            if ((val & mask) != 0) return true; else return false;
        }
        //******************************************
        public void gereConfirmations(Room r)
        {
            try
            {
                // Copies the confirmed flag from the room's _confirmed.xml file onto events with a
                // matching idEvent. Nothing happens when the room has no events, the file is
                // missing, or it loads as null or empty. With duplicate ids in the file the last
                // match wins, and unmatched events keep their value.
                string rid = r.id.ToString();
                if (r.tvtr == null || r.tvtr.Count == 0) return;
                string mfichier = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + rid + "_confirmed.xml";
                AjouteDebug("gereConfirmations filename=" + mfichier);
                if (!File.Exists(mfichier)) return;
                TVTBookingConfirmations tb = new TVTBookingConfirmations();
                tb = tb.load(mfichier);
                if (tb != null && tb.Elts != null && tb.Elts.Count > 0)
                {
                    for (int i = 0; i < r.tvtr.Count; i++)
                    {
                        TVTRoomEvent re = r.tvtr[i];
                        for (int j = 0; j < tb.Elts.Count; j++)
                        {
                            // Every file entry is checked against every event, so the cost is
                            // events times entries.
                            if (re.idEvent == tb.Elts[j].id)
                            {
                                re.confirmed = tb.Elts[j].confirmed;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { AjouteDebug("gereConfirmations Exception: " + ex.Message); }
        }

        /// <summary>
        /// Writes the room's events b to &lt;id&gt;.xml under misc\booking when force is set or the
        /// stored file differs, then hands the full set b1 to gereSaveEvents1. The returned bool is
        /// gereSaveEvents1's result, so it reports only whether the _full file was written.
        /// </summary>
        public bool gereSaveEvents(TVTBookingElt Be, Room r, TVTBooking b, TVTBooking b1, bool force, int mode)
        {
            string fil = r.id.ToString() + ".xml";
            try
            {
                // logo, flags and calendarNum are copied from Be first, so b carries them both
                // when compared and when written.
                b.logo = Be.logo;
                b.flags = Be.flags;
                b.calendarNum = Be.calendarNum;
                string fichier = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + fil;
                myTVTHelper.creeTousDirectory(fichier);
                bool mustPush = true;
                // Without force, a missing file or one that loads as null leaves mustPush true;
                // only a successful compare against the stored copy skips the write.
                if (!force)
                {
                    TVTBooking b2 = new TVTBooking();
                    if (!File.Exists(fichier))
                    {
                        if (BookingParams.modeDebug) AjouteDebug("No old calendar file (1)" + fichier);
                    }
                    else
                    {
                        b2 = b2.load(fichier);
                        if (b2 != null)
                        {
                            string error2 = "";
                            if (b2.compare(b, ref error2)) mustPush = false;
                            else AjouteDebug("pas les mêmes! " + error2);
                        }
                        else
                        {
                            if (BookingParams.modeDebug) AjouteDebug("No old calendar file " + fichier);
                        }
                    }
                }

                // Be.b is assigned whether or not the file is written.
                Be.b = b;
                if (mustPush)
                {
                    AjouteDebug("filename= " + fil + " Not same events for room=" + r.name + ". Events count=" + b.TVTRoomEvents.Count.ToString() + " tvt=" + r.tvtr.Count.ToString());

                    Be.metArgument();
                    AjouteDebug("name2=" + Be.filename + " param1=" + Be.Param1);
                    // The time zone fields are stamped only on the write path, after the
                    // comparison.
                    b.timeZone2 = Be.btimezone;
                    b.timeZoneID = Be.btimezoneStd;
                    b.timeZoneIANA = Be.btimezoneIANA;
                    b.write(fichier);
                    // Only in cleodeV75 mode does a write notify the room and update lastSaved.
                    if (mode == (int)creationSolutionMode.cleodeV75)
                    {
                        avertirRoom(Be, r.id);
                        r.lastSaved = DateTime.Now;
                    }
                }
                else
                {
                }
            }
            catch (Exception ex)
            {
                AjouteDebug("gereSaveEvents Exception: " + ex.Message);
            }
            // Runs even after an exception above, because the catch only logs.
            return gereSaveEvents1(Be, b1, fil, force);
        }

        public void getBookingDatasFromBraraLinDatabase(TVTBookingElt Be,TVTBooking b1)
        {
            try
            {
                // Returns at once when b1 is null or has no events; otherwise each event is looked
                // up by its idEvent.
                if (b1 == null || b1.TVTRoomEvents == null || b1.TVTRoomEvents.Count == 0) return;
                for (int i = 0; i < b1.TVTRoomEvents.Count; i++)
                {
                    TVTRoomEvent re = b1.TVTRoomEvents[i];
                    List<TVTRoomEventBDD> lre = myTVTHelper.TVT.tvtEVW.getTVTRoomEventsSQL(0, re.idEvent, 2);
                    if (lre != null && lre.Count > 0)
                    {

                    }
                }
            }
            catch (Exception ex) { AjouteDebug("getBookingDatasFromBraraLinDatabase Exception: " + ex.Message); }
        }
        /// <summary>
        /// Uses the same compare-then-write logic as gereSaveEvents for the full event set, in a
        /// file whose name adds _full before the extension: 12.xml becomes 12_full.xml. Returns
        /// true only when the file is written, and false for a null b1, an unchanged file or an
        /// exception.
        /// </summary>
        public bool gereSaveEvents1(TVTBookingElt Be, TVTBooking b1, string filename, bool force)
        {
            try
            {
                if (b1 == null) return false;
                string fil2 = Path.GetFileNameWithoutExtension(filename) + "_full" + Path.GetExtension(filename);
                b1.logo = Be.logo;
                b1.flags = Be.flags;
                b1.calendarNum = Be.calendarNum;
                string fichier = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + fil2;
                myTVTHelper.creeTousDirectory(fichier);
                bool mustPush = true;
                // Without force, a missing file or a null load keeps mustPush true; a differing
                // compare is not logged here.
                if (!force)
                {
                    TVTBooking b2 = new TVTBooking();
                    if (!File.Exists(fichier))
                    {
                        if (BookingParams.modeDebug) AjouteDebug("gereSaveEvents1 : No old calendar file for full events (1)" + fichier);
                    }
                    else
                    {
                        b2 = b2.load(fichier);
                        if (b2 != null)
                        {
                            string error2 = "";
                            if (b2.compare(b1, ref error2)) mustPush = false;
                        }
                        else
                        {
                            if (BookingParams.modeDebug) AjouteDebug("gereSaveEvents1: No old calendar file for full events " + fichier);
                        }
                    }
                }
                if (mustPush)
                {
                    AjouteDebug("gereSaveEvents1  :Not same full events. Save calendars events");
                    // The per-event database lookup runs only on the write path, before the time
                    // zone fields are stamped.
                    getBookingDatasFromBraraLinDatabase(Be, b1);

                    Be.metArgument();
                    AjouteDebug("name=" + Be.filename + " param1=" + Be.Param1);
                    b1.timeZone2 = Be.btimezone;
                    b1.timeZoneID = Be.btimezoneStd;
                    b1.timeZoneIANA = Be.btimezoneIANA;
                    b1.write(fichier);
                    return true;
                }

            }
            catch (Exception ex)
            {
                AjouteDebug("gereSaveFullEvents Exception: " + ex.Message);
            }
            return false;
        }

        //*****************************
        public void AjouteDebugCleode(int idBat,string mes)
        {
            // Appends mes to a per-building log named Logs_<idBat>.txt. Any failure to log is
            // ignored, so logging never interrupts the caller.
            try
            {
                string file = myTVTHelper.BraraLinOptionsDir + "\\prive\\dotnet\\TVTBooking\\Cleode\\Logs_" + idBat.ToString() + ".txt";
                myTVTHelper.mySingletonForTVT.log.WriteLine(file, mes);
            }catch
            {
            }
        }
        public void AjouteDebugSynchro(string mes)
        {
            try
            {
                // Same pattern for the shared synchronisation log; errors are swallowed.
                string file = myTVTHelper.BraraLinOptionsDir + "\\prive\\dotnet\\TVTBooking\\LogSynchro.txt";
                myTVTHelper.mySingletonForTVT.log.WriteLine(file, mes);
            }
            catch
            {
            }
        }
        //*********************************
        public void AjouteDebug(string name)
        {
            // AjouteDebug and AjouteDebug1 both forward their text unchanged to the helper's debug
            // log.
            myTVTHelper.AjouteDebug(name);
        }
        //*********************************
        public void AjouteDebug1(string mes)
        {
            myTVTHelper.AjouteDebug(mes);
        }
        public void startGoogleSynchroTask()
        {
            try
            {
                // Resets the state and the update counter, starts the synchro worker, then polls
                // every 100 ms until that worker moves googleSynchroTaskState off CT_NONE. The
                // caller therefore returns only after the worker has signalled that it runs.
                AjouteDebug("startgoogleSynchroTask starting");
                googleSynchroTaskState = CT_NONE;
                googleSynchroTaskMustUpdate = 0;
                googleSynchroTask = Task.Factory.StartNew(() => geregoogleSynchroTask());
                while (googleSynchroTaskState == CT_NONE)
                {
                    Thread.Sleep(100);
                }
                AjouteDebug("startgoogleSynchroTask started");
            }
            catch (Exception ex)
            {
                if (ex.Message != null)
                    AjouteDebug("startgoogleSynchroTask exception error:" + ex.Message);
            }
        }
        public void startCapteurTask()
        {
            try
            {
                // Uses the same start handshake with capteurTaskState. StartNew<Task<string>>
                // yields a task whose result is another task, so capteurTask completes when
                // gereCapteurTask returns its Task<string>, not when that inner task finishes.
                AjouteDebug("startCapteurTask starting");
                capteurTaskState = CT_NONE;
                capteurTask = Task.Factory.StartNew<Task<string>>(() => gereCapteurTask());
                while (capteurTaskState == CT_NONE)
                {
                    Thread.Sleep(100);
                }
                AjouteDebug("startCapteurTask started");
            }
            catch (Exception ex)
            {
                if (ex.Message != null)
                    AjouteDebug("startCapteurTask exception error:" + ex.Message);
            }
        }
        public capteur findCapteur(int batID, string IEEE)
        {
            // Searches every booking element for the building with id batID and returns the first
            // sensor whose IEEE equals the given string (an ordinal, case-sensitive ==). A
            // matching building without that sensor does not end the search. An exception inside
            // one element is swallowed and the next element is tried. Returns null when nothing
            // matches.
            if (BookingParams != null && BookingParams.TVTBookingElts != null && BookingParams.TVTBookingElts.Count > 0)
            {
                for (int i = 0; i < BookingParams.TVTBookingElts.Count; i++)
                {
                    TVTBookingElt t = BookingParams.TVTBookingElts[i];
                    try
                    {
                        if (t.Batiments != null && t.Batiments.Count > 0)
                        {
                            for (int j = 0; j < t.Batiments.Count; j++)
                            {
                                Batiment bat = t.Batiments[j];
                                if (bat.id == batID)
                                {

                                    if (bat.capteurs != null && bat.capteurs.Count > 0)
                                    {
                                        for (int k = 0; k < bat.capteurs.Count; k++)
                                        {
                                            // Every comparison is logged, so each sensor checked
                                            // adds one log line.
                                            AjouteDebug("findCapteur compare " + bat.capteurs[k].IEEE + " avec " + IEEE);
                                            if (bat.capteurs[k].IEEE == IEEE)
                                            {
                                                AjouteDebug("findCapteur trouvé!");
                                                return bat.capteurs[k];
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            AjouteDebug("findCapteur return null!");
            return null;
        }
        public capteur findCapteurIPX800(int batID, int ipxId, int numInput,int ctype)
        {
            // Same search, matching ipx800ID, ipx800Port and ctype together, without logging; null
            // when none match.
            if (BookingParams != null && BookingParams.TVTBookingElts != null && BookingParams.TVTBookingElts.Count > 0)
            {
                for (int i = 0; i < BookingParams.TVTBookingElts.Count; i++)
                {
                    TVTBookingElt t = BookingParams.TVTBookingElts[i];
                    try
                    {
                        if (t.Batiments != null && t.Batiments.Count > 0)
                        {
                            for (int j = 0; j < t.Batiments.Count; j++)
                            {
                                Batiment bat = t.Batiments[j];
                                if (bat.id == batID)
                                {

                                    if (bat.capteurs != null && bat.capteurs.Count > 0)
                                    {
                                        for (int k = 0; k < bat.capteurs.Count; k++)
                                        {
                                            if (bat.capteurs[k].ipx800ID == ipxId && bat.capteurs[k].ipx800Port==numInput
                                                    && bat.capteurs[k].ctype == ctype)
                                            {
                                                return bat.capteurs[k];
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            return null;
        }
        public List<capteur> findCapteurFromRoom(Batiment bat, Room r,int type)
        {
            // Returns null, not an empty list, when bat.capteurs is null or empty or no sensor has
            // this room and type, so callers must check for null. The order follows bat.capteurs.
            List<capteur> rep = null;
            try
            {
                if (bat.capteurs != null && bat.capteurs.Count > 0)
                {
                    for (int j = 0; j < bat.capteurs.Count; j++)
                    {
                        if (bat.capteurs[j].roomID == r.id)
                        {
                            if (bat.capteurs[j].ctype==type)
                            {
                                if (rep == null) rep = new List<capteur>();
                                rep.Add(bat.capteurs[j]);
                            }
                        }
                    }
                }
            }
            catch { }
            return rep;
        }
        public void updateCapteurFromRoom(Batiment bat, capteur c)
        {
            // Every stored sensor with c's id is replaced by c.copie(), but only when the stored
            // entry's ctype is PIR or ZMOVE; entries of other types with the same id are left
            // alone.
            try
            {
                if (bat.capteurs != null && bat.capteurs.Count > 0)
                {
                    for (int j = 0; j < bat.capteurs.Count; j++)
                    {
                        if (bat.capteurs[j].id == c.id && 
                            (bat.capteurs[j].ctype == (int)captType.PIR || bat.capteurs[j].ctype == (int)captType.ZMOVE)
                            )
                        {
                            bat.capteurs[j] = c.copie();
                        }
                    }
                }
            }
            catch { }
        }
        public Batiment findBatiment(int batID)
        {
            // Returns the first building with batID found across all booking elements, or null.
            if (BookingParams != null && BookingParams.TVTBookingElts != null && BookingParams.TVTBookingElts.Count > 0)
            {
                for (int i = 0; i < BookingParams.TVTBookingElts.Count; i++)
                {
                    TVTBookingElt t = BookingParams.TVTBookingElts[i];
                    try
                    {
                        if (t.Batiments != null && t.Batiments.Count > 0)
                        {
                            for (int j = 0; j < t.Batiments.Count; j++)
                            {
                                if (t.Batiments[j].id == batID) return t.Batiments[j];
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return null;
        }
        public void chargeCapteurs(Batiment bat)
        {
            // Reloads bat.capteurs from SQL and links sensors to rooms. A PIR or ZMOVE sensor with
            // a room and its ONOFF bit set becomes that room's idCapteur; a LUM or ZLUM sensor
            // becomes idCapteurLum without any flag check. When several sensors point to one room,
            // the last in the list wins. Existing links are not cleared first.
            bat.capteurs = myTVTHelper.TVT.tvtEVW.getCapteursSQL(bat.id, 0);
            if (bat.capteurs != null && bat.capteurs.Count > 0 && bat.Rooms != null && bat.Rooms.Count > 0)
            {
                for (int i = 0; i < bat.capteurs.Count; i++)
                {
                    capteur c = bat.capteurs[i];
                    if (c.roomID != 0 && (c.ctype == (int)captType.PIR || c.ctype == (int)captType.ZMOVE))
                    {
                        bool onoff = getBitFromValue(c.Flags, (int)capteurDefType.ONOFF);
                        if (onoff)
                        {
                            for (int j = 0; j < bat.Rooms.Count; j++)
                            {
                                Room r1 = bat.Rooms[j];
                                if (r1.id == c.roomID)
                                {
                                    r1.idCapteur = c.id;
                                    break;
                                }
                            }
                        }
                    }
                    // Light sensors with roomID 0 match no room unless a room itself has id 0.
                    if (c.ctype == (int)captType.LUM || c.ctype == (int)captType.ZLUM)
                    {
                        for (int j = 0; j < bat.Rooms.Count; j++)
                        {
                            Room r1 = bat.Rooms[j];
                            if (r1.id == c.roomID)
                            {
                                r1.idCapteurLum = c.id;
                                break;
                            }
                        }
                    }
                }
            }
        }
        public int getPCBattery(int num)
        {
            // Maps a reading to a percentage: 32 and above give 100, 20 and below give 0, and 21
            // to 31 use the table. Example: 26 gives 50 and 22 gives 10.
            if (num >= 32) return 100;
            if (num <= 20) return 0;
            switch(num)
            {
                case 31: return 95;
                case 30: return 90;
                case 29: return 80;
                case 28: return 70;
                case 27: return 60;
                case 26: return 50;
                case 25: return 40;
                case 24: return 30;
                case 23: return 20;
                case 22: return 10;
                case 21: return 5;
            }
            return 0;
        }
        //*************************************
        public void traiteCleodeOneFile(string com)
        {
            // Handles one comma-separated record of exactly five fields: building id, a fr-FR
            // timestamp in dd/MM/yyyy HH:mm:ss, command number, numeric parameter and string
            // parameter. Unparsable numbers become 0, while a bad timestamp throws and the outer
            // catch drops the whole record. The two update commands in the switch only update SQL;
            // every other command is applied to a sensor of the building under lock (bat).
            if (com == null || com == "") return;
            try
            {
                List<String> ls = (com.Split(',')).ToList();
                // A record with any other field count is ignored; a comma inside the string
                // parameter makes six fields, so such a record is dropped.
                if (ls.Count == 5)
                {
                    int batID = 0;
                    try
                    {
                        batID = Int32.Parse(ls[0]);
                    }
                    catch { }
                    var culture = new CultureInfo("fr-FR");
                    DateTime dt = DateTime.ParseExact(ls[1], "dd/MM/yyyy HH:mm:ss", culture);
                    int numCom = 0;
                    try
                    {
                        numCom = Int32.Parse(ls[2]);
                    }
                    catch { }
                    int numParam = 0;
                    try
                    {
                        numParam = Int32.Parse(ls[3]);
                    }
                    catch { }
                    string stringParam = ls[4];
                    AjouteDebug("traiteCleodeOneFile batID=" + batID.ToString() + " date=" + dt.ToString("yyyy-MM-dd HH:mm:ss", culture)
                        + " com=" + numCom.ToString() + " numParam=" + numParam.ToString() + " string=" + stringParam);
                    AjouteDebugCleode(batID, "traiteCleodeOneFile batID=" + batID.ToString() + " date=" + dt.ToString("yyyy-MM-dd HH:mm:ss", culture)
                        + " com=" + numCom.ToString() + " numParam=" + numParam.ToString() + " string=" + stringParam);
                    // ok ends up false only for the two update commands, which skip the sensor
                    // handling below.
                    bool ok = true;
                    switch (numCom)
                    {
                        case (int)cleodeCom.UBEEUPDATE:
                            ok = false;
                            // A batID of 0, including one that failed to parse, skips the update.
                            if (batID != 0)
                            {
                                myTVTHelper.TVT.tvtEVW.BatimentUpdateUbeeLastModified(batID, numParam);
                            }
                            break;
                        case (int)cleodeCom.IPX800UPDATE:
                            ok = false;
                            int ipxid = 0;
                            try
                            {
                                ipxid = Int32.Parse(stringParam);
                            }
                            catch { }
                            AjouteDebug("traiteCleodeOneFile case 98, ipxId=" + ipxid.ToString() + " stringParam=" + stringParam);
                            // For this command stringParam carries the id; a value of 0 or an
                            // unparsable one skips the update.
                            if (ipxid != 0)
                            {
                                AjouteDebugCleode(batID, "IPX800UpdateLastModified ipxId=" + ipxid.ToString()
                                    + " numParam=" + numParam.ToString());

                                myTVTHelper.TVT.tvtEVW.IPX800UpdateLastModified(ipxid, numParam);
                            }
                            break;
                    }
                    if (ok)
                    {
                        Batiment bat = findBatiment(batID);
                        if (bat == null)
                        {
                            AjouteDebug("traiteCleodeOneFile batiment NON trouve pour id=" + batID.ToString());
                            return;
                        }
                        // Locking the Batiment instance serializes this update with any other code
                        // that locks the same object; the early returns inside still release the
                        // lock.
                        lock (bat)
                        {

                            // Sensors are reloaded from SQL first, so findCapteur sees rows added
                            // since the last load.
                            chargeCapteurs(bat);
                            capteur c = null;

                            c = findCapteur(batID, stringParam);

                            if (c != null)
                            {
                                AjouteDebugCleode(bat.id, "traiteCleodeOneFile capteur trouve pour IEEE=" + stringParam + " id=" + c.id.ToString()
                                + " numCom=" + numCom.ToString() + " numParam=" + numParam.ToString());
                                AjouteDebug("traiteCleodeOneFile capteur trouve pour IEEE=" + stringParam + " id=" + c.id.ToString()
                                    + " numCom=" + numCom.ToString() + " numParam=" + numParam.ToString());
                            }
                            else
                            {
                                AjouteDebugCleode(bat.id, "traiteCleodeOneFile capteur NON trouve pour IEEE=" + stringParam);
                                AjouteDebug("traiteCleodeOneFile capteur NON trouve pour IEEE=" + stringParam);
                            }
                            // An unknown IEEE creates a new sensor row carrying batID and IEEE,
                            // and its id comes from the insert.
                            if (c == null)
                            {
                                c = new capteur();
                                c.batID = batID;
                                c.IEEE = stringParam;
                                c.id = myTVTHelper.TVT.tvtEVW.capteurAddSQL(c);
                                AjouteDebugCleode(bat.id, "traiteCleodeOneFile capteur créé avec id=" + c.id.ToString());
                                AjouteDebug("traiteCleodeOneFile capteur créé avec id=" + c.id.ToString());
                            }
                            // An id of 0, whether from the lookup or the insert, stops processing
                            // here.
                            if (c.id == 0)
                            {
                                AjouteDebugCleode(bat.id, "traiteCleodeOneFile id capteur=0 !!!!");
                                AjouteDebug("traiteCleodeOneFile id capteur=0 !!!!");
                                return;
                            }
                            Room r1 = null;
                            // The room is looked up only for sensors linked to a room; r1 is then
                            // used in the log text and the alert mail.
                            if (c.roomID != 0)
                            {
                                for (int j = 0; j < bat.Rooms.Count; j++)
                                {
                                    Room r2 = bat.Rooms[j];
                                    if (r2.id == c.roomID)
                                    {
                                        r1 = bat.Rooms[j];
                                        string mms = "";
                                        switch (numCom)
                                        {
                                            case (int)cleodeCom.BATCOMONOFF:
                                                // numParam 1 is logged as motion, and any other
                                                // value as inactivity.
                                                if (numParam == 1) mms = "Room:" + r2.name + ". Mouvement détecté";
                                                else mms = "Room:" + r2.name + ". Inactivité détectée";
                                                break;
                                        }
                                        if (mms != "") AjouteDebugCleode(batID, mms);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                AjouteDebug("traiteCleodeOneFile pas de capteur associé!");
                            }
                            if (numCom == (int)cleodeCom.BATCOMONOFF)
                            {
                                AjouteDebugCleode(bat.id, "avant gereCapteurCommande occupancy = " + numParam.ToString());
                            }
                            // Every command that reaches this point is passed to
                            // gereCapteurCommande with the record's timestamp, before the alert
                            // logic runs.
                            myTVTHelper.TVT.tvtEVW.gereCapteurCommande(c.id, numCom, numParam, dt, "");
                            // Alert rule: alarmSentValue 0 means no alert is recorded. A reading
                            // above both the recorded value and 27 clears the alert. A reading at
                            // or below 27 raises an alert when none is recorded, or raises a new
                            // one when it falls under 24 while the recorded value is above 24.
                            // Trace: 26 alerts and stores 26; 25 does nothing; 23 alerts and
                            // stores 23; 22 does nothing; 30 clears.
                            if (numCom == (int)cleodeCom.BATCOMOCCUPANCY)
                            {
                                // metArgument runs before alarmSentValue is read, and faitArgument
                                // runs after each change, before c.Param1 is sent with
                                // BATCOMALARM.
                                c.metArgument();
                                int bat_lightthreshold = 27;
                                int bat_lightthreshold2 = 24;
                                if (c.alarmSentValue != 0)
                                {
                                    if (numParam > c.alarmSentValue && numParam > bat_lightthreshold)
                                    {
                                        // After clearing, the reading is above 27, so the alert
                                        // block below cannot run in the same call.
                                        c.alarmSentValue = 0;
                                        c.alarmSentDate = new DateTime(1900, 1, 1);
                                        c.faitArgument();
                                        myTVTHelper.TVT.tvtEVW.gereCapteurCommande(c.id, (int)cleodeCom.BATCOMALARM, 0, dt, c.Param1);
                                    }
                                }
                                if (numParam <= bat_lightthreshold)
                                {
                                    bool ok2 = false;
                                    if (c.alarmSentValue != 0)
                                    {
                                        if (numParam < bat_lightthreshold2)
                                        {
                                            if (c.alarmSentValue > bat_lightthreshold2)
                                            {
                                                ok2 = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ok2 = true;
                                    }
                                    if (ok2)
                                    {
                                        // The stored value is the reading that raised the alert,
                                        // which later readings are compared with.
                                        c.alarmSentValue = numParam;
                                        c.alarmSentDate = DateTime.Now;
                                        c.faitArgument();
                                        myTVTHelper.TVT.tvtEVW.gereCapteurCommande(c.id, (int)cleodeCom.BATCOMALARM, 0, dt, c.Param1);
                                        string mgCorps = "<br/>\r\n";
                                        // The mail goes to getMailAddress(batID, 1) and reports
                                        // the reading converted by getPCBattery, naming the room
                                        // when r1 was found.
                                        List<string> lmail = getMailAddress(batID, 1);
                                        string mgCorps2 = "";
                                        mgCorps2 += "ceci est un mail envoyé de manière automatique par le cloud BraraLin" + mgCorps;
                                        if (r1 != null)
                                        {
                                            mgCorps2 += "ZMove salle " + r1.name + " (IEEE=" + c.IEEE + ") battery=" + getPCBattery(numParam).ToString() + "%";
                                        }
                                        else
                                        {
                                            mgCorps2 += "ZMove IEEE=" + c.IEEE + " battery=" + getPCBattery(numParam).ToString() + "%";
                                        }
                                        AjouteDebugCleode(bat.id, "doit envoyer mal pour battery:" + mgCorps2);
                                        string mgSubject = "Cloud:" + helper.QuaviZoName + " - ZMOVE battery report";
                                        mySendMail(lmail, mgSubject, mgCorps2, "", true, (int)mailType.ALARME);

                                    }
                                }
                                AjouteDebugCleode(bat.id, "avant gereCapteurCommande occupancy = " + numParam.ToString());
                            }
                            // The final reload refreshes bat.capteurs and the room links after the
                            // SQL commands above.
                            chargeCapteurs(bat);
                        }
                    }
                }
            }
            catch (Exception ex) { AjouteDebug("traiteCleodeOneFile Exception: " + ex.Message); }
        }
        //********************************************************************
        public void traiteIPX800File(nsDataExchange opt,DateTime dt)
        {
            // Passes each entry of opt.ipxs, with the same dt, to traiteIPX800OneFile; a null or
            // empty list does nothing.
            if (opt == null || opt.ipxs == null || opt.ipxs.Count == 0) return;
            for (int i = 0; i < opt.ipxs.Count; i++)
            {
                traiteIPX800OneFile(opt.ipxs[i],dt);
            }
        }
    }

}
