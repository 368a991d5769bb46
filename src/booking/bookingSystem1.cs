/*
 * Rebuilds per-floor booking files and decides, from room sensor readings, whether a room should
 * be released or reserved. refaitEvenementsFloor and refaitEvenementsFloorBraraLin each build a
 * TVTBooking for one floor from the building's rooms, events and floor plans. Each writes the
 * booking as an XML file named from the floor id and calls avertirRoom with the same id.
 * refaitEvenementsFloors and refaitEvenementsFloorsBraraLin choose which floors to rebuild.
 * chercheEvenementsBatiment1 walks the building's rooms, skipping disabled ones, turns pending job
 * entries into a room change code, fetches room events and ends with one
 * refaitEvenementsRoomMultiple call. chercheSiDoitTraiterCapteurs, regardeSiDoitLibererSalle and
 * regardeSiDoitReserverSalle read the building's capteur list and its release and reservation
 * delays.
 */
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using QuaviZo.sources;
using Microsoft.SharePoint.Client;
using System.Security;
using QuaviZo.Helper;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Drive.v2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Auth.OAuth2;
using DDay.iCal;

namespace QuaviZo.booking
{
    partial class bookingSystem
    {

        //*******************************
        //   refaitEvenementsFloor

        public void refaitEvenementsFloor(TVTBookingElt t, Batiment bat, Floor f)
        {
            // Builds the booking for floor f from five parts: a window of days, one TVTRoomInfo
            // for each room placed on the floor, those rooms' events up to a per-room cutoff, and
            // copies of every floor of the building. It then writes the file and notifies with an
            // id derived from the floor id.
            int fID = f.id;

            AjouteDebug("refaitEvenementsFloor for " + t.filename + " id=" + fID.ToString());
            // An exception anywhere below is logged and swallowed. The steps after the failing
            // one, including write and avertirRoom, are skipped, and the caller is not told.
            try
            {
                TVTBooking oB = new TVTBooking();
                DateTime dt = DateTime.Now;
                // The window starts at today's midnight and nb is at least 2. nbreJours2 moves the
                // start back only when it is positive and smaller than nb, and the end is always
                // start plus nb. Example: nbreJours 7 with nbreJours2 3 gives today minus 3 to
                // today plus 4. nbreJours 3 with nbreJours2 5 ignores the 5 and gives today to
                // today plus 3. nbreJours 0 gives today to today plus 2.
                oB.startDate = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                int nb = t.nbreJours;
                if (nb < 2) nb = 2;
                int nb2 = t.nbreJours2;
                if (nb2 > 0 && nb2 < nb)
                {
                    oB.startDate = oB.startDate.AddDays(-nb2);
                }
                oB.endDate = oB.startDate.AddDays(nb);
                oB.rlu = t.rlu;

                int nbevents = 0;
                // A room belongs to this floor if its main floorID matches or if any floorIDrf
                // entry has the floor id. Either match sets oR, so a room that matches both ways
                // is still added only once.
                for (int i = 0; i < bat.Rooms.Count; i++)
                {
                    Room oR = null;

                    if (bat.Rooms[i].floorID == fID)
                    {
                        nbevents++;
                        oR = bat.Rooms[i];
                    }

                    if (bat.Rooms[i].floorIDrf != null && bat.Rooms[i].floorIDrf.Count > 0)
                    {
                        for (int j = 0; j < bat.Rooms[i].floorIDrf.Count; j++)
                        {
                            if (bat.Rooms[i].floorIDrf[j].id == fID)
                            {
                                nbevents++;
                                oR = bat.Rooms[i];
                            }
                        }
                    }

                    if (oR != null)
                    {
                        // The plan paths set below come from f, the floor being built. A room
                        // listed on several floors therefore gets each floor's plans in that
                        // floor's own file.
                        TVTRoomInfo oRTI = oR.copieRI(0);

                        // Plan paths are built by adding the prefix first and then turning every
                        // backslash into a slash, so the prefix is converted as well. Spaces
                        // become %20. Example: "plan 2.png" becomes
                        // "TVTCloud:/Medias/videos/plan%202.png". An empty plan name leaves
                        // the field as copieRI returned it.
                        if (f.planName != "")
                        {
                            oRTI.floorPlan = "TVTCloud:\\Medias\\videos\\" + f.planName;

                            oRTI.floorPlan = oRTI.floorPlan.Replace('\\', '/');
                            oRTI.floorPlan = oRTI.floorPlan.Replace(" ", "%20");

                        }

                        if (f.planName2 != "")
                        {
                            oRTI.floorPlan2 = "TVTCloud:\\Medias\\videos\\" + f.planName2;

                            oRTI.floorPlan2 = oRTI.floorPlan2.Replace('\\', '/');
                            oRTI.floorPlan2 = oRTI.floorPlan2.Replace(" ", "%20");

                        }

                        oB.TVTRoomInfos.Add(oRTI);


                        // A room with no events still gets its TVTRoomInfo above. Only the event
                        // list and lastModified depend on tvtr.
                        if (oR.tvtr.Count > 0)
                        {

                            AjouteDebug("refaitEvenementsFloor event for room=" + bat.Rooms[i].name + " count=" + oR.tvtr.Count.ToString());

                            // oB.lastModified ends as the latest lastModified among this floor's
                            // rooms that have events. Rooms without events do not count.
                            if (oB.lastModified < oR.lastModified)
                            {
                                oB.lastModified = oR.lastModified;
                            }


                            // The event cutoff is recomputed per room. It uses the same midnight
                            // and the same nbreJours2 shift as the window start, but adds the
                            // room's own nbreJour instead of nb. Example: nbreJours2 3 (with nb
                            // above 3) and nbreJour 5 give a cutoff of today plus 2.
                            dt = DateTime.Now;
                            dt = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);

                            if (nb2 > 0 && nb2 < nb)
                            {
                                dt = dt.AddDays(-nb2);
                            }

                            dt = dt.AddDays(oR.nbreJour);

                            // Only the start time is tested, with a strict less-than against the
                            // cutoff. There is no lower bound here, so events in tvtr that started
                            // before the window are kept.
                            for (int j = 0; j < oR.tvtr.Count; j++)
                            {
                                if (oR.tvtr[j].startTime < dt)
                                    oB.TVTRoomEvents.Add(oR.tvtr[j]);
                            }
                        }
                        else
                        {
                            AjouteDebug("refaitEvenementsFloor no event for room " + bat.Rooms[i].name);
                        }

                    }
                }


                // Every floor of the building is copied, not only f. Each non-empty planName,
                // planName2 and planMask gets the same TVTCloud prefix, slash and %20 rewriting as
                // the room plans.
                oB.floors = new List<TELREVEXFloor>();
                for (int i = 0; i < bat.Floors.Count; i++)
                {
                    TELREVEXFloor oF = bat.Floors[i].copie();

                    if (oF.planName != "")
                    {
                        oF.planName = "TVTCloud:\\Medias\\videos\\" + oF.planName;

                        oF.planName = oF.planName.Replace('\\', '/');
                        oF.planName = oF.planName.Replace(" ", "%20");
                    }

                    if (oF.planName2 != "")
                    {
                        oF.planName2 = "TVTCloud:\\Medias\\videos\\" + oF.planName2;

                        oF.planName2 = oF.planName2.Replace('\\', '/');
                        oF.planName2 = oF.planName2.Replace(" ", "%20");
                    }

                    if(oF.planMask != "")
                    {
                        oF.planMask = "TVTCloud:\\Medias\\videos\\" + oF.planMask;
                        oF.planMask = oF.planMask.Replace('\\', '/');
                        oF.planMask = oF.planMask.Replace(" ", "%20");
                    }

                    oB.floors.Add(oF);
                }

                // The file name and the avertirRoom id both use the floor id plus 100000. For
                // floor id 12 this gives rid 100012 and file 100012.xml.
                int rid = fID + 100000;
                string n = "" + rid.ToString() + ".xml";

                // Logo, flags and calendar number are copied from t as they are.
                oB.logo = t.logo;
                oB.flags = t.flags;

                oB.calendarNum = t.calendarNum;

                // The IPX800 URL, user and password are encrypted only when a URL is set.
                // Otherwise the three fields keep the values a new TVTBooking starts with.
                if (bat.IPX800URL != "")
                {
                    oB.IPX800URL = encryptStringAndroid(bat.IPX800URL);
                    oB.IPX800User = encryptStringAndroid(bat.IPX800User);
                    oB.IPX800Password = encryptStringAndroid(bat.IPX800Password);
                }

                // The path joins BraraLinDir, misc\booking and the file name with backslashes.
                // creeTousDirectory is given the full file path before write uses it.
                string sfullname = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + n;
                myTVTHelper.creeTousDirectory(sfullname);
                t.metArgument();
                AjouteDebug("name1=" + t.filename + " param1=" + t.Param1);
                // The three time zone strings of t are copied without checks, so empty values are
                // written as they are.
                oB.timeZone2 = t.btimezone;
                oB.timeZoneID = t.btimezoneStd;
                oB.timeZoneIANA = t.btimezoneIANA;
                // avertirRoom below is reached only when write returned without throwing.
                oB.write(sfullname);


                //avertit le wa
                avertirRoom(t, rid);
            }
            catch (Exception ex)
            {
                AjouteDebug("refaitEvenementsFloor Exception: " + ex.Message);
            }

            // lastSaved is set after the try block, so it is stamped even when building or writing
            // the file threw.
            f.lastSaved = DateTime.Now;
        }

        //*******************************
        //   refaitEvenementsFloors

        public void refaitEvenementsFloors(TVTBookingElt t, Batiment bat, bool mode)
        {
            // With mode false every floor is rebuilt; with mode true,
            // regardeSiDoitRefaireEvenementFloor decides for each floor. A null or empty Floors
            // list does nothing. refaitEvenementsFloor catches its own errors, so only an
            // exception from the check or the loop itself reaches this catch, which also stops the
            // loop for the remaining floors.
            try
            {

                if (bat.Floors != null && bat.Floors.Count > 0)
                {
                    for (int i = 0; i < bat.Floors.Count; i++)
                    {
                        bool b = true;
                        if (mode)
                        {
                            b = regardeSiDoitRefaireEvenementFloor(t, bat, bat.Floors[i]);
                        }

                        if (b)
                        {
                            refaitEvenementsFloor(t, bat, bat.Floors[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AjouteDebug("refaitEvenementsFloors Exception: " + ex.Message);
            }

        }


        #region FloorBraraLin

        //*******************************
        //   refaitEvenementsFloorsBraraLin

        void refaitEvenementsFloorsBraraLin(TVTBookingElt t, Batiment bat, Room r)
        {
            // Rebuilds each floor that room r sits on through refaitEvenementsFloorBraraLin. A
            // floor is rebuilt once when it is r.floorID and once more for each floorIDrf entry
            // with its id, so a floor matched both ways is rebuilt twice. Floors the room is not
            // on are left alone.
            try
            {
                if (bat.Floors != null && bat.Floors.Count > 0)
                {
                    for (int i = 0; i < bat.Floors.Count; i++)
                    {
                        if (r.floorID == bat.Floors[i].id)
                        {
                            refaitEvenementsFloorBraraLin(t, bat, bat.Floors[i]);
                        }

                        if (r.floorIDrf != null && r.floorIDrf.Count > 0)
                        {
                            for (int j = 0; j < r.floorIDrf.Count; j++)
                            {
                                if (r.floorIDrf[j].id == bat.Floors[i].id)
                                {
                                    refaitEvenementsFloorBraraLin(t, bat, bat.Floors[i]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AjouteDebug("refaitEvenementsFloors Exception: " + ex.Message);
            }
        }

        //*******************************
        //   refaitEvenementsFloorBraraLin

        void refaitEvenementsFloorBraraLin(TVTBookingElt t, Batiment bat, Floor f)
        {
            // Same output as refaitEvenementsFloor, but the events are read from the SQL store,
            // recurring occurrences are expanded, and each event is converted through
            // getTVTRoomEvent.
            int fID = f.id;

            AjouteDebug("refaitEvenementsFloor pour Batiment " + bat.name + " id=" + fID.ToString());
            try
            {
                TVTBooking oB = new TVTBooking();

                DateTime dt = DateTime.Now;
                // The window is computed exactly as in refaitEvenementsFloor, with nb at least 2
                // and the nbreJours2 shift only when it is positive and below nb.
                oB.startDate = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                int nb = t.nbreJours;
                if (nb < 2) nb = 2;
                int nb2 = t.nbreJours2;
                if (nb2 > 0 && nb2 < nb)
                {
                    oB.startDate = oB.startDate.AddDays(-nb2);
                }
                oB.endDate = oB.startDate.AddDays(nb);
                oB.rlu = t.rlu;

                // Bits 17 and 21 of Flags1 are passed through unchanged to getTVTRoomEvent.
                bool demBlue = getBitFromValue(t.Flags1, 17);

                bool showName = getBitFromValue(t.Flags1, 21);

                // Both zones stay null when btimezoneStd is empty, and getTVTRoomEvent receives
                // the nulls. When it is set, FindSystemTimeZoneById throws for an unknown id. That
                // lands in the catch below, so no file is written for this floor.
                TimeZoneInfo oSourceZone = null;
                TimeZoneInfo oDestinationZone = null;

                if (t.btimezoneStd != "")
                {

                    oSourceZone = TimeZoneInfo.FindSystemTimeZoneById(t.btimezoneStd);
                    oDestinationZone = TimeZoneInfo.Local;
                }

                int nbevents = 0;
                // Room matching is the same as in refaitEvenementsFloor: main floorID or any
                // floorIDrf entry, with one TVTRoomInfo per room.
                for (int i = 0; i < bat.Rooms.Count; i++)
                {
                    Room oR = null;

                    if (bat.Rooms[i].floorID == fID)
                    {
                        nbevents++;
                        oR = bat.Rooms[i];
                    }

                    if (bat.Rooms[i].floorIDrf != null && bat.Rooms[i].floorIDrf.Count > 0)
                    {
                        for (int j = 0; j < bat.Rooms[i].floorIDrf.Count; j++)
                        {
                            if (bat.Rooms[i].floorIDrf[j].id == fID)
                            {
                                nbevents++;
                                oR = bat.Rooms[i];
                            }
                        }
                    }

                    if (oR != null)
                    {
                        TVTRoomInfo oRTI = oR.copieRI(0);

                        if (f.planName != "")
                        {
                            oRTI.floorPlan = "TVTCloud:\\Medias\\videos\\" + f.planName;

                            oRTI.floorPlan = oRTI.floorPlan.Replace('\\', '/');
                            oRTI.floorPlan = oRTI.floorPlan.Replace(" ", "%20");

                        }

                        if (f.planName2 != "")
                        {
                            oRTI.floorPlan2 = "TVTCloud:\\Medias\\videos\\" + f.planName2;

                            oRTI.floorPlan2 = oRTI.floorPlan2.Replace('\\', '/');
                            oRTI.floorPlan2 = oRTI.floorPlan2.Replace(" ", "%20");

                        }

                        oB.TVTRoomInfos.Add(oRTI);

                        // Single events are queried from today's midnight without the nbreJours2
                        // shift. The recurring occurrences below are queried from oB.startDate,
                        // which includes the shift.
                        dt = DateTime.Now;
                        dt = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                        //SQL
                        List<TVTRoomBraraLinEventBDD> events = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsSQL(oR.id, "", 6, dt, 2);

                        //recurring events
                        List<TVTRoomBraraLinEventRecurBDD> resRE = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsRecurSQL(oR.id, 4, oB.startDate, 2);

                        // Each occurrence becomes a copy of its master event. events is created
                        // when null, so occurrences are kept even when the room has no single
                        // events.
                        if (resRE != null && resRE.Count > 0)
                        {

                            if (events == null) events = new List<TVTRoomBraraLinEventBDD>();

                            for (int j = 0; j < resRE.Count; j++)
                            {
                                // The master is looked up by the occurrence's eventId in place of
                                // a room id. When this returns nothing, the occurrence is dropped.
                                List<TVTRoomBraraLinEventBDD> resSQL = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsSQL(resRE[j].eventId, "", 0, dt, 1);

                                if (resSQL != null && resSQL.Count > 0)
                                {
                                    TVTRoomBraraLinEventBDD oTEBDD = resSQL[0].copie();
                                    oTEBDD.StartDate = resRE[j].StartDate;
                                    oTEBDD.EndDate = resRE[j].EndDate;

                                    // The occurrence counter is stored negated, so compteur 3
                                    // becomes -3. It is stored with recurrenceType 2 and the
                                    // master's id in recurringEventId. Start and end come from the
                                    // occurrence; all other fields come from the master copy.
                                    int cjj = -resRE[j].compteur;
                                    oTEBDD.compteur = cjj;
                                    oTEBDD.recurrenceType = 2;
                                    oTEBDD.recurringEventId = resRE[j].eventId;
                                    events.Add(oTEBDD);
                                }
                            }
                        }


                        // lastModified is updated only for rooms that end up with at least one
                        // single or expanded event.
                        if (events != null && events.Count > 0)
                        {

                            if (oB.lastModified < oR.lastModified)
                            {
                                oB.lastModified = oR.lastModified;
                            }

                            // Unlike refaitEvenementsFloor there is no cutoff test here. Every
                            // fetched event goes through getTVTRoomEvent with the Flags1 bits and
                            // the time zones chosen above.
                            for (int j = 0; j < events.Count; j++)
                            {
                                TVTRoomEvent evt = getTVTRoomEvent(oR, events[j], demBlue, showName,
                                                                    oSourceZone, oDestinationZone);
                                oB.TVTRoomEvents.Add(evt);
                            }
                        }
                        else
                        {
                            AjouteDebug("refaitEvenementsFloor no event for room " + bat.Rooms[i].name);
                        }


                    }
                }


                // The floor copies and plan path rewriting are the same as in
                // refaitEvenementsFloor.
                oB.floors = new List<TELREVEXFloor>();
                for (int i = 0; i < bat.Floors.Count; i++)
                {
                    TELREVEXFloor oF = bat.Floors[i].copie();

                    if (oF.planName != "")
                    {
                        oF.planName = "TVTCloud:\\Medias\\videos\\" + oF.planName;

                        oF.planName = oF.planName.Replace('\\', '/');
                        oF.planName = oF.planName.Replace(" ", "%20");
                    }

                    if (oF.planName2 != "")
                    {
                        oF.planName2 = "TVTCloud:\\Medias\\videos\\" + oF.planName2;

                        oF.planName2 = oF.planName2.Replace('\\', '/');
                        oF.planName2 = oF.planName2.Replace(" ", "%20");
                    }

                    if (oF.planMask != "")
                    {
                        oF.planMask = "TVTCloud:\\Medias\\videos\\" + oF.planMask;
                        oF.planMask = oF.planMask.Replace('\\', '/');
                        oF.planMask = oF.planMask.Replace(" ", "%20");
                    }

                    oB.floors.Add(oF);
                }

                // Same rule as refaitEvenementsFloor: floor id plus 100000 names the file and is
                // the notified id.
                int rid = fID + 100000;
                string n = "" + rid.ToString() + ".xml";

                oB.logo = t.logo;
                oB.flags = t.flags;

                oB.calendarNum = t.calendarNum;

                // The IPX800 fields are encrypted with encryptStringAndroid only when the URL is
                // set, as in refaitEvenementsFloor.
                if (bat.IPX800URL != "")
                {
                    oB.IPX800URL = encryptStringAndroid(bat.IPX800URL);
                    oB.IPX800User = encryptStringAndroid(bat.IPX800User);
                    oB.IPX800Password = encryptStringAndroid(bat.IPX800Password);
                }

                string sfullname = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + n;
                myTVTHelper.creeTousDirectory(sfullname);
                t.metArgument();
                AjouteDebug("refaitEvenementsFloor save" + t.filename + " param1=" + t.Param1);
                oB.timeZone2 = t.btimezone;
                oB.timeZoneID = t.btimezoneStd;
                oB.timeZoneIANA = t.btimezoneIANA;
                oB.write(sfullname);


                //avertit le wa
                avertirRoom(t, rid);
            }
            catch (Exception ex)
            {
                AjouteDebug("refaitEvenementsFloor Exception: " + ex.Message);
            }

            // These two steps run after the try block, so they also run after a caught exception.
            // An exception from updateLastModifFloorSQL is not caught in this method. This method
            // sets lastModified where refaitEvenementsFloor sets lastSaved.
            f.lastModified = DateTime.Now;
            myTVTHelper.TVT.tvtEVW.updateLastModifFloorSQL(f.id, 0);
        }

        #endregion
        #region BatimentWA

        //*******************************
        //   chercheEvenementsBatiment1

        public void chercheEvenementsBatiment1(TVTBookingElt t, Batiment bat, int delay, bool force)
        {
            // Refreshes each enabled room of the building, then rebuilds the multi-room output
            // once. The loop can end early through taskStates, which also skips that final
            // rebuild.
            try
            {
                AjouteDebug("chercheEvenementsBatiment1 " + t.filename);
                if (bat.Rooms != null && bat.Rooms.Count > 0)
                {
                    for (int i = 0; i < bat.Rooms.Count; i++)
                    {
                        //vérifie si elle est disabled
                        bool b = getBitFromValue(bat.Rooms[i].Flags1, 6);
                        // A disabled room is only logged. Its change code, lastError and events
                        // are left untouched, and taskStates is not checked for it.
                        if (!b)
                        {
                            List<GeneralParams> jframes = null;
                            // When bit 9 of t.Flags1 is set, the job list is not read, jframes
                            // stays null and the room's change code is left as it was.
                            b = getBitFromValue(t.Flags1, 9);
                            if (!b)
                            {
                                jframes = getJobFilesListV2(bat.Rooms[i].id);

                                if (jframes != null && jframes.Count > 0)
                                {


                                    AjouteDebug("Room= " + bat.Rooms[i].name + " jobsV2 found");


                                    bool bfalse = true;
                                    // The list is walked from the end so that RemoveAt does not
                                    // shift entries not yet visited. Each entry with var1 1 sets
                                    // change to 5 and is removed from the list later passed to
                                    // chercheEvenementsRoom.
                                    for (int j = jframes.Count - 1; j >= 0; j--)
                                    {
                                        if (jframes[j].var1 == 1)
                                        {
                                            AjouteDebug("demande du wa pour recharger calendrier");

                                            bfalse = false;
                                            bat.Rooms[i].change = 5;
                                            jframes.RemoveAt(j);
                                        }
                                    }

                                    // If there is no var1 1 entry, change is 1. If some var1 1
                                    // entries were removed and others are left, change is also 1,
                                    // overriding the 5. If only var1 1 entries were present,
                                    // change stays 5. Example: var1 values [1, 0] end as change 1
                                    // with one job left; [1, 1] end as change 5 with an empty
                                    // list. A null or empty job list leaves change unchanged.
                                    if (bfalse)
                                    {
                                        bat.Rooms[i].change = 1;
                                    }
                                    else
                                    {
                                        if (jframes.Count > 0)
                                        {
                                            bat.Rooms[i].change = 1;
                                        }
                                    }

                                }
                            }
                            bat.Rooms[i].metArgument();

                            // lastError is reset to 1 January 1900 before the task state check, so
                            // a room whose pass is cut short still has it reset.
                            bat.Rooms[i].lastError = new DateTime(1900, 1, 1);
                            // A taskStates[delay] value other than 1 leaves the whole method at
                            // once. The remaining rooms are not processed and
                            // refaitEvenementsRoomMultiple is not called. delay serves only as
                            // this index.
                            if (taskStates[delay] != 1) return;

                            AjouteDebug("chercheEvenementsBatiment1 name=" + bat.Rooms[i].name+" confirmation="+ bat.Rooms[i].codeConfirmation.ToString());

                            // jframes is null here when bit 9 is set; otherwise it is the job list
                            // without its var1 1 entries.
                            chercheEvenementsRoom(t, bat, bat.Rooms[i], force, 0, jframes, false, true);
                        }
                        else
                        {
                            AjouteDebug("chercheEvenementsBatiment1 name=" + bat.Rooms[i].name + " disabled!!");
                        }
                    }


                    // Runs once after the loop, only when the loop completed and the building had
                    // at least one room.
                    refaitEvenementsRoomMultiple(t, bat, 0, null, force);
                }
            }
            catch (Exception ex)
            {
                AjouteDebug("chercheEvenementsBatiment1 Exception: " + ex.Message);
            }
        }

        #endregion
        #region Cleode



        //*******************************
        //   chercheSiDoitTraiterCapteurs

        public bool chercheSiDoitTraiterCapteurs(Batiment bat)
        {
            // Returns true as soon as the building has a non-empty capteur list and at least one
            // room with a non-zero idCapteur. It does not check that the room's idCapteur matches
            // any capteur in that list. Every false result logs the NO capteur message.
            if (bat.capteurs != null && bat.capteurs.Count > 0)
            {
                AjouteDebug("capteur pour Batiment " + bat.name);

                if (bat.Rooms != null && bat.Rooms.Count > 0)
                {
                    for (int i = 0; i < bat.Rooms.Count; i++)
                    {
                        if (bat.Rooms[i].idCapteur != 0)
                        {
                            AjouteDebug("OUI il faut traiter les capteurs");
                            return true;
                        }
                    }
                }
            }

            AjouteDebug("NO capteur pour Batiment " + bat.name);

            return false;
        }


        //*******************************
        //   regardeSiDoitLibererSalle


        public bool regardeSiDoitLibererSalle(Room r, Batiment bat, DateTime startTime, ref bool occupied)
        {
            // Returns true when the room should be released. A counted sensor with occupancy 0
            // sets isOccupied, and one with occupancy 1 clears bInactifOk. Release needs at least
            // one of the first and none of the second. occupancyDate keeps the latest
            // occupancyDate of the occupancy 0 sensors, starting from 1 January 1900.
            int isOccupied = 0;
            bool bInactifOk = true;

            DateTime dt = DateTime.Now;
            DateTime dt2;
            DateTime occupancyDate = new DateTime(1900, 1, 1);


            // A room with idCapteur 0 reads no sensors and can only return false.
            if (r.idCapteur != 0)
            {
                if (idDebug == r.id)
                    AjouteDebug("regardeSiDoitLibererSalle for room=" + r.name + " idcapteur=" + r.idCapteur.ToString());
                // Sensors found with kind 0 are read first. The kind 21 lookup below runs only
                // when this call returned null, not when it returned an empty list.
                List<capteur> cps = findCapteurFromRoom(bat, r, 0);
                if (cps != null)
                {
                    for (int i = 0; i < cps.Count; i++)
                    {

                        capteur oC = cps[i];

                        // A sensor without bit 1 of its Flags is ignored apart from a debug line.
                        bool badge = getBitFromValue(oC.Flags, 1);
                        if (badge)
                        {
                            //verifie batDate
                            TimeSpan ts3 = new TimeSpan(2, 0, 0);
                            // A sensor counts only if its batDate is less than two hours old.
                            // Example: at 14:00, a batDate of 12:30 is accepted and 11:50 is not.
                            dt = DateTime.Now.Subtract(ts3);
                            if (oC.batDate > dt)
                            {
                                r.batteryTooOldMessage = false;

                                if (idDebug == r.id)
                                    AjouteDebug("regardeSiDoitLibererSalle ici1");
                                // With bit 1 of cleodeFlags clear, no sensor changes either flag,
                                // so the method returns false.
                                bool mode = getBitFromValue(bat.cleodeFlags, 1);
                                if (idDebug == r.id)
                                    AjouteDebug("regardeSiDoitLibererSalle mode=false occupancy=" + oC.occupancy.ToString() + " flag=" + mode.ToString());

                                if (oC.occupancy == 0 && mode)
                                {
                                    isOccupied = 1;
                                    if (occupancyDate < oC.occupancyDate) occupancyDate = oC.occupancyDate;
                                }
                                else if (oC.occupancy == 1 && mode)
                                {
                                    bInactifOk = false;
                                }
                            }
                            else
                            {
                                // batteryTooOldMessage limits the stale-battery log to one message
                                // until a fresh reading clears the flag above.
                                if (!r.batteryTooOldMessage)
                                {
                                    r.batteryTooOldMessage = true;

                                    if (r.id == idDebug)
                                    {
                                        AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle for room=" + r.name + " date for battery too old! " + oC.batDate.ToShortDateString() + " " + oC.batDate.ToShortTimeString());
                                    }

                                    AjouteDebug("regardeSiDoitLibererSalle for room=" + r.name + " date for battery too old! " + oC.batDate.ToShortDateString() + " " + oC.batDate.ToShortTimeString());

                                }
                            }
                        }
                        else
                        {
                            if (r.id == idDebug)
                            {
                                AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle pas normal");
                            }

                        }
                    }
                }


                //detecteurs IPX
                if (cps == null)
                {
                    // The kind 21 sensors follow the same rules, except that batDate is not
                    // checked and batteryTooOldMessage is not touched.
                    cps = findCapteurFromRoom(bat, r, 21);
                    if (cps != null)
                    {
                        for (int j = 0; j < cps.Count; j++)
                        {
                            capteur oC = cps[j];

                            bool badge = getBitFromValue(oC.Flags, 1);
                            if (badge)
                            {
                                bool mode = getBitFromValue(bat.cleodeFlags, 1);
                                if (idDebug == r.id)
                                    AjouteDebug("regardeSiDoitLibererSalleIPX mode=false occupancy=" + oC.occupancy.ToString() + " flag=" + mode.ToString());

                                if (oC.occupancy == 0 && mode)
                                {
                                    isOccupied = 1;
                                    if (occupancyDate < oC.occupancyDate) occupancyDate = oC.occupancyDate;
                                }
                                else if (oC.occupancy == 1 && mode)
                                {
                                    bInactifOk = false;
                                }
                            }
                            else
                            {
                                if (r.id == idDebug)
                                {
                                    AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalleIPX pas normal");
                                }
                            }
                        }

                    }
                    else
                    {
                        if (r.id == idDebug)
                        {
                            AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle cannot find capteur for this room!");
                        }
                    }
                }
            }
            else
            {
                if (r.id == idDebug)
                {
                    AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle capteur id=0!");

                }
            }

            // Idle time is measured from the later of startTime and the latest occupancy 0 date.
            // Example: startTime 10:00, occupancyDate 10:20 and now 10:45 give 25 minutes. With
            // cleodeLiberation 15 the room is released; with 30 it is not.
            if (isOccupied == 1 && bInactifOk)
            {
                if (startTime > occupancyDate)
                {
                    dt2 = startTime;
                }
                else
                {
                    dt2 = occupancyDate;
                }

                if (idDebug == r.id)
                    AjouteDebug("regardeSiDoitLibererSalle startTime=" + startTime.ToShortDateString() + " " + startTime.ToShortTimeString() 
                        + " occupancyDate=" + occupancyDate.ToShortDateString() + " " + occupancyDate.ToShortTimeString()
                    + " duree=" + bat.cleodeLiberation.ToString());
                
                dt = DateTime.Now;
                TimeSpan ts2 = dt.Subtract(dt2);

                int minutes = bat.cleodeLiberation;
                // cleodeLiberation 0 releases at once regardless of elapsed time. Otherwise the
                // elapsed minutes must be strictly greater than the setting.
                if (minutes == 0)
                {
                    AjouteDebug("regardeSiDoitLibererSalle for room=" + r.name + " doit libérer la salle immédiatement!");

                    string sujet4 = "Room:" + r.name + ". Doit libérer la salle immédiatement suite à une détection d'inactivité!";
                    AjouteDebugCleode(bat.id, sujet4);

                    return true;
                }
                else if (ts2.TotalMinutes > minutes)
                {

                    AjouteDebug("regardeSiDoitLibererSalle for room=" + r.name + " doit libérer la salle!");
                    string sujet4 = "Room:" + r.name + ". Doit libérer la salle après une inactivé de " + ts2.TotalMinutes.ToString() + " mn.";
                    AjouteDebugCleode(bat.id, sujet4);

                    return true;
                }
            }

            // occupied is only ever set to true here, never to false, so the caller's value
            // survives when no occupancy 1 sensor was counted. The true returns above leave it
            // untouched; they need bInactifOk true anyway.
            if (bInactifOk == false)
            {
                occupied = true;
            }

            return false;
        }

        //*******************************
        //   regardeSiDoitReserverSalle


        public bool regardeSiDoitReserverSalle(Room r, Batiment bat, DateTime startTime, ref bool occupied)
        {
            // Returns true when the room should be reserved because counted sensors report
            // occupancy 1. It never writes occupied and has no veto flag, so any counted occupancy
            // 1 sensor is enough.
            int isOccupied = 0;



            DateTime dt = DateTime.Now;
            // dt2 starts at now and is lowered to the earliest occupancyDate among counted
            // occupancy 1 sensors, so activity is timed from the first detection. A date later
            // than dt2 does not move it.
            DateTime dt2 = DateTime.Now;

            if (r.idCapteur != 0)
            {

                List<capteur> cps = findCapteurFromRoom(bat, r, 0);
                if (cps != null)
                {
                    for (int i = 0; i < cps.Count; i++)
                    {
                        capteur oC = cps[i];
                        bool badge = getBitFromValue(oC.Flags, 1);
                        if (badge)
                        {
                            //verifie batDate
                            TimeSpan ts = new TimeSpan(2, 0, 0);
                            dt = DateTime.Now.Subtract(ts);
                            // The two-hour batDate rule is the same as in
                            // regardeSiDoitLibererSalle. A stale sensor only sets
                            // batteryTooOldMessage, with a debug line only for the idDebug room.
                            if (oC.batDate > dt)
                            {
                                r.batteryTooOldMessage = false;

                                bool mode = getBitFromValue(bat.cleodeFlags, 1);
                                if (r.id == idDebug)
                                {
                                    AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle mode=false occupancy=" + oC.occupancy.ToString()
                                        + " flag=" + mode.ToString() + " occupancyDate=" + oC.occupancyDate.ToLongDateString()
                                        + " " + oC.occupancyDate.ToLongTimeString());
                                }

                                if (oC.occupancy == 1 && mode)
                                {
                                    isOccupied = 1;
                                    if (dt2 > oC.occupancyDate) dt2 = oC.occupancyDate;
                                }
                            }
                            else
                            {
                                if (!r.batteryTooOldMessage)
                                {
                                    r.batteryTooOldMessage = true;

                                    if (r.id == idDebug)
                                    {
                                        AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle for room=" + r.name + " date for battery too old! " + oC.batDate.ToShortDateString() + " " + oC.batDate.ToShortTimeString());
                                    }


                                }
                            }
                        }
                        else
                        {
                            if (r.id == idDebug)
                            {
                                AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle pas normal");
                            }

                        }
                    }
                }

                //detecteurs IPX
                if (cps == null)
                {
                    // Kind 21 sensors are read only when the kind 0 lookup returned null, and
                    // without the battery check.
                    cps = findCapteurFromRoom(bat, r, 21);
                    if (cps != null)
                    {
                        for (int j = 0; j < cps.Count; j++)
                        {
                            capteur oC = cps[j];
                            bool badge = getBitFromValue(oC.Flags, 1);
                            if (badge)
                            {
                                bool mode = getBitFromValue(bat.cleodeFlags, 1);
                                if (r.id == idDebug)
                                {
                                    AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle mode=false occupancy=" + oC.occupancy.ToString() +
                                        " flag=" + mode.ToString() + " occupancyDate=" + oC.occupancyDate.ToLongDateString() + " "
                                        + oC.occupancyDate.ToLongTimeString());
                                }

                                if (oC.occupancy == 1 && mode)
                                {
                                    isOccupied = 1;
                                    if (dt2 > oC.occupancyDate) dt2 = oC.occupancyDate;
                                }
                            }
                            else
                            {
                                if (r.id == idDebug)
                                {
                                    AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle pas normal");
                                }

                            }
                        }


                    }
                    else
                    {
                        if (r.id == idDebug)
                        {
                            AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle cannot find capteur for this room!");
                        }
                    }
                }

            }
            else
            {
                if (r.id == idDebug)
                {
                    AjouteDebugCleode(bat.id, "regardeSiDoitLibererSalle capteur id=0!");

                }
            }


            if (r.id == idDebug)
            {
                AjouteDebugCleode(bat.id, "regardeSiDoitReserverSalle for room=" + r.name + " occupe"
                    + isOccupied.ToString() + " idcapteur=" + r.idCapteur.ToString());
            }

            // Example: counted occupancyDates of 9:50 and 10:05 with now at 10:20 give dt2 9:50
            // and 30 elapsed minutes. With cleodeReservation 20 the room is reserved; with 40 it
            // is not.
            if (isOccupied == 1)
            {
                dt = DateTime.Now;
                TimeSpan ts2 = dt.Subtract(dt2);

                if (r.id == idDebug)
                {
                    AjouteDebugCleode(bat.id, "regardeSiDoitReserverSalle for room=" + r.name + " salle occupée depuis "
                        + ts2.TotalMinutes.ToString() + " minutes!");
                }

                int minutes = bat.cleodeReservation;

                // A setting of 0 reserves at once and always logs the message. The delayed case
                // below logs only for the idDebug room, and needs strictly more elapsed minutes
                // than the setting.
                if (minutes == 0)
                {
                    if (r.id == idDebug)
                    {
                        AjouteDebugCleode(bat.id, "regardeSiDoitReserverSalle for room=" + r.name + " doit réserver la salle immédiatement!");

                    }

                    string sujet4 = "Room:" + r.name + ". Doit réserver la salle immédiatement suite à une détection d'activité";
                    AjouteDebugCleode(bat.id, sujet4);

                    return true;
                }
                else if (ts2.TotalMinutes > minutes)
                {

                    string sujet4 = "Room:" + r.name + ". Doit réserver la salle suite à une activité détectée depuis " + ts2.TotalMinutes.ToString() + " mn.";
                    if (r.id == idDebug)
                    {
                        AjouteDebugCleode(bat.id, sujet4);
                    }
                    
                    
                    return true;
                }


            }

            return false;
        }


        #endregion
    }
}
