/*
 * Turns stored room bookings into display events, sends each room's calendar fetch to the backend
 * chosen by t.mode, drives building and room lights, keeps two size-capped log files, and decides
 * when floor events must be rebuilt. chercheEvenementsBatimentChange is the periodic entry point:
 * it reads each room's job list, acts on the room's change code (often by calling
 * chercheEvenementsRoom), then runs the light handling and the floor rebuild, and finally sends
 * the collected room notifications. The methods share state through Room.change, Room.lastError,
 * Room.lastEWSDate, t.avertirID and the cached IPX800 output bits. Light commands and room
 * notifications are not sent directly: they are written as files under the wsNew\jobs folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Chilkat;

using DDay.iCal;

namespace QuaviZo.booking
{
    internal partial class bookingSystem
    {
        /// <summary>
        /// Copies one stored booking row into a display event for room r, converting start and end
        /// between zones and splitting the attachment fields. If any step throws, the exception
        /// message is logged and null is returned, so callers must handle a null event.
        /// </summary>
        private QuaviZo.sources.TVTRoomEvent getTVTRoomEvent(QuaviZo.sources.Room r, QuaviZo.sources.TVTRoomBraraLinEventBDD rte, bool mustAddTitle, bool mustAddAuthor, TimeZoneInfo zone,TimeZoneInfo localZone)
        {
            try
            {
                QuaviZo.sources.TVTRoomEvent tre = new QuaviZo.sources.TVTRoomEvent();
                tre.id = rte.compteur;
                // Only name and description depend on mustAddTitle; author and realAuthor are
                // filled from rte.author in both cases.
                if(mustAddTitle)
                {
                    tre.name = rte.title;
                    tre.description = rte.description;
                } else
                {
                    tre.name = rte.author;
                    tre.description = "";
                }
                tre.room_name = r.name;
                DateTime sttm2 = rte.StartDate;
                // Stored times are read as wall-clock times in localZone, taken to UTC, then shown
                // in zone. With localZone at UTC+1 and zone at UTC-5, 10:00 becomes 09:00 UTC and
                // then 04:00. The value is marked Unspecified, so localZone need not be the
                // machine's own zone. If either zone is null, the stored value is used unchanged.
                if (zone != null && localZone != null)
                {
                    sttm2 = DateTime.SpecifyKind(sttm2, DateTimeKind.Unspecified);
                    DateTime sttm3 = TimeZoneInfo.ConvertTimeToUtc(sttm2, localZone);
                    sttm2 = TimeZoneInfo.ConvertTimeFromUtc(sttm3, zone);
                }
                // start_time holds the 24-hour text form (2:05 PM on 3 March 2024 gives
                // "2024-03-03 14:05:00"), and startTime keeps the same converted value as a
                // DateTime.
                tre.start_time = sttm2.ToString("yyyy-MM-dd HH:mm:ss");
                tre.startTime = sttm2;
                // The end time goes through its own two-step conversion, so start and end each use
                // the zone offsets in force at their own moment.
                DateTime endtm2 = rte.EndDate;
                if (zone != null && localZone != null)
                {
                    endtm2 = DateTime.SpecifyKind(endtm2, DateTimeKind.Unspecified);
                    DateTime endtm3 = TimeZoneInfo.ConvertTimeToUtc(endtm2, localZone);
                    endtm2 = TimeZoneInfo.ConvertTimeFromUtc(endtm3, zone);
                }
                tre.end_time = endtm2.ToString("yyyy-MM-dd HH:mm:ss");
                tre.endTime = endtm2;
                tre.idEvent = rte.compteur.ToString();
                tre.author = rte.author;
                tre.participants = rte.participants;

                // Each attachment field is stored as "displayName;path". "Plan.pdf;a1.pdf" gives
                // attName1 "Plan.pdf" and attachment1
                // "TVTCloud:/Medias/misc/Booking/files/a1.pdf". A path that already contains
                // "TVTCloud:" is kept as it is. Text after a second ';' is ignored.
                if (rte.attachment1 != "")
                {
                    string[] arrClasses = rte.attachment1.Split(';');
                    // Count() > 1 needs at least one ';'; a value without one leaves both the
                    // attachment field and its name unset.
                    if (arrClasses != null && arrClasses.Count() > 1)
                    {
                        if (! arrClasses[1].Contains("TVTCloud:"))
                        {
                            tre.attachment1 = "TVTCloud:/Medias/misc/Booking/files/" + arrClasses[1];
                        }
                        else
                        {
                            tre.attachment1 = arrClasses[1];
                        }

                        
                        tre.attName1 = arrClasses[0];
                    }
                }
                // Slot 2 follows the same "name;path" rule and the same Booking files prefix as
                // slot 1.
                if (rte.attachment2 != "")
                {
                    string[] arrClasses = rte.attachment2.Split(';');
                    if (arrClasses != null && arrClasses.Count() > 1)
                    {
                        if (!arrClasses[1].Contains("TVTCloud:"))
                        {
                            tre.attachment2 = "TVTCloud:/Medias/misc/Booking/files/" + arrClasses[1];
                        }
                        else
                        {
                            tre.attachment2 = arrClasses[1];
                        }
                        
                        tre.attName2 = arrClasses[0];
                    }
                }
                // Slot 3 follows the same "name;path" rule and the same Booking files prefix as
                // slot 1.
                if (rte.attachment3 != "")
                {
                    string[] arrClasses = rte.attachment3.Split(';');
                    if (arrClasses != null && arrClasses.Count() > 1)
                    {
                        if (!arrClasses[1].Contains("TVTCloud:"))
                        {
                            tre.attachment3 = "TVTCloud:/Medias/misc/Booking/files/" + arrClasses[1];
                        }
                        else
                        {
                            tre.attachment3 = arrClasses[1];
                        }
                        tre.attName3 = arrClasses[0];
                    }
                }

                tre.colorID = rte.colorID;
                tre.categories = rte.categories;
                tre.location = rte.location;
                tre.alterName = rte.alterName;
                tre.recurrence = rte.recurrence;
                tre.exception = rte.exception;
                // recurringEventId and confCode are stored as strings. idEvent is compteur as
                // text, while id keeps the number.
                tre.recurringEventId = rte.recurringEventId.ToString();
                tre.placeN = rte.placeN;
                tre.placeT = rte.placeT;
                // signage_name comes from the room and not from the booking; every other field
                // here is copied from rte.
                tre.signage_name = r.signageName;
                tre.status = rte.status;
                tre.linked = rte.linked;
                tre.realAuthor = rte.author;
                tre.authorMail = rte.authorMail;
                tre.recurrenceType = rte.recurrenceType;
                tre.synchro = rte.synchro;
                tre.confCode = rte.confCode.ToString();
                return tre;
            } catch(Exception e)
            {
                AjouteDebug("getTVTRoomEvent Exception: " + e.Message);

            }

            return null;
        }
        
        
        /// <summary>
        /// Fetches one room's events from the backend selected by t.mode, then rebuilds the
        /// multiple-room events unless neRefaitPasMulitple is set. Only modes 0 and 1 give back a
        /// string. Modes 2, 4 and 5 run for their side effects and leave resp empty, and any other
        /// mode fetches nothing. A room whose calendarName starts with "Ids=" skips the fetch but
        /// still goes through refaitEvenementsRoomMultiple.
        /// </summary>
        public string chercheEvenementsRoom(QuaviZo.sources.TVTBookingElt t, QuaviZo.sources.Batiment bat, QuaviZo.sources.Room r,bool force,int mode,List<QuaviZo.sources.GeneralParams> gpl,bool modeStats,bool neRefaitPasMulitple=false)
        {
            string resp = "";
            try
            {

                if (!r.calendarName.StartsWith("Ids="))
                {
                    // Mode 0 is the value chercheEvenementsBatimentChange passes, and only this
                    // mode applies the back-off and the lock-file check.
                    if(mode==0)
                    {
                        DateTime dtNow = DateTime.Now;
                        TimeSpan ts = dtNow.Subtract(r.lastError);
                        // Back-off of 15 whole minutes after lastError: with lastError at 10:00
                        // and now at 10:06, reste is 9 and the room is skipped. The cast
                        // truncates, so 14.9 minutes still counts as 14 and still blocks. This
                        // early return resets change and lastEWSDate and skips
                        // refaitEvenementsRoomMultiple.
                        if ((int)ts.TotalMinutes < 15)
                        {
                            int reste = 15 - (int)ts.TotalMinutes;
                            if (BookingParams.modeDebug) AjouteDebug("cannot work on room name=" + r.name + " , due to lastError= " + r.lastError.ToShortDateString() + " " + r.lastError.ToShortTimeString() + ". restart in " + reste.ToString() + " min");
                            r.change = 0;
                            r.lastEWSDate = DateTime.Now;
                            return "";
                        }
                        // A file named after the room id under misc\booking marks the room as busy
                        // with another job. Unlike the back-off branch, this return leaves change
                        // and lastEWSDate untouched, so the room is still pending on the next
                        // pass.
                        string filewd = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + r.id.ToString() + ".txt";
                        if(File.Exists(filewd))
                        {
                            AjouteDebug("cannot work on room name=" + r.name + " , due to WebSocket job");
                            return "";
                        }
                    }

                    switch (t.mode)
                    {
                        case 0:
                            resp = chercheEvenementsRoomG(t, bat, r,force,mode,gpl);
                            break;
                        case 1:
                            // Mode 1 is given DateTime.Now and 0 days here.
                            // chercheEvenementsRoomJour passes the caller's date and day count
                            // instead.
                            resp = chercheEvenementsRoomE(t, bat, r, force, mode, gpl, modeStats,DateTime.Now,0);
                            break;
                        case 2:
                            chercheEvenementsRoomRequea(t, bat, r,force);
                            break;
                        case 4:
                            chercheEvenementsRoomGRR(t, bat, r, force, mode);
                            break;
                        case 5:
                            chercheEvenementsRoomICal(t, bat, r, force, mode);
                            break;
                    }
                }
                if (!neRefaitPasMulitple)
                {
                    refaitEvenementsRoomMultiple(t, bat, r.id, gpl, force);
                } else
                {
                    AjouteDebug("ne refait pas refaitEvenementsRoomMultiple");
                }
            }
            catch (Exception e)
            {
                AjouteDebug("chercheEvenementsRoom Exception: "+ e.Message);
            }

            // This runs after the catch as well, so a failed fetch still clears change and stamps
            // lastEWSDate. Stats runs leave both fields as they were.
            if (!modeStats)
            {
                r.change = 0;
                r.lastEWSDate = DateTime.Now;
            }

            return resp;
        }

        /// <summary>
        /// Same gating and mode dispatch as chercheEvenementsRoom, but dtSpecial and nbJourSpecial
        /// go to the mode-1 backend and refaitEvenementsRoomMultiple is never called. Errors are
        /// logged under the "chercheEvenementsRoom" label, so the log does not tell the two methods
        /// apart.
        /// </summary>
        public string chercheEvenementsRoomJour(QuaviZo.sources.TVTBookingElt t, QuaviZo.sources.Batiment bat, QuaviZo.sources.Room r, bool force, int mode, List<QuaviZo.sources.GeneralParams> gpl, bool modeStats, DateTime dtSpecial,int nbJourSpecial, bool neRefaitPasMulitple = false)
        {
            string resp = "";

            try
            {

                if (!r.calendarName.StartsWith("Ids="))
                {
                    if (mode == 0)
                    {
                        DateTime dtNow = DateTime.Now;
                        TimeSpan ts = dtNow.Subtract(r.lastError);
                        if ((int)ts.TotalMinutes < 15)
                        {
                            int reste = 15 - (int)ts.TotalMinutes;
                            if (BookingParams.modeDebug) AjouteDebug("cannot work on room name=" + r.name + " , due to lastError= " + r.lastError.ToShortDateString() + " " + r.lastError.ToShortTimeString() + ". restart in " + reste.ToString() + " min");
                            r.change = 0;
                            r.lastEWSDate = DateTime.Now;
                            return "";
                        }
                        string filewd = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + r.id.ToString() + ".txt";
                        if (File.Exists(filewd))
                        {
                            AjouteDebug("cannot work on room name=" + r.name + " , due to WebSocket job");
                            return "";
                        }
                    }

                    switch (t.mode)
                    {
                        case 0:
                            resp = chercheEvenementsRoomG(t, bat, r, force, mode, gpl);
                            break;
                        case 1:
                            resp = chercheEvenementsRoomE(t, bat, r, force, mode, gpl, modeStats, dtSpecial, nbJourSpecial);
                            break;
                        case 2:
                            chercheEvenementsRoomRequea(t, bat, r, force);
                            break;
                        case 4:
                            chercheEvenementsRoomGRR(t, bat, r, force, mode);
                            break;
                        case 5:
                            chercheEvenementsRoomICal(t, bat, r, force, mode);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                AjouteDebug("chercheEvenementsRoom Exception: " + e.Message);
            }

            if (!modeStats)
            {
                r.change = 0;
                r.lastEWSDate = DateTime.Now;
            }

            return resp;
        }

        /// <summary>
        /// Only mode 0 has a recurrence lookup over dtStart..dtEnd. Every other mode, including 5,
        /// returns an empty string. Exceptions are logged and also give an empty string.
        /// </summary>
        public string chercheEvenementsRoomAvecRecurrence(QuaviZo.sources.TVTBookingElt t, QuaviZo.sources.Room r,DateTime dtStart,DateTime dtEnd)
        {
            string resp = "";
            try
            {
                

                switch (t.mode)
                {
                    case 0:
                        resp = chercheEvenementsRoomGRecurrence(t, r, dtStart, dtEnd);
                        break;
                    case 1:
                        break;
                    case 2:
                        break;
                    case 4:
                        break;
                }
                
            }
            catch (Exception e)
            {
                AjouteDebug("chercheEvenementsRoomAvecRecurrence Exception: " + e.Message);
            }
            return resp;
        }
        

        /// <summary>
        /// Stats exist only for modes 0 and 1; other modes give "". There is no try/catch here, so
        /// backend exceptions reach the caller.
        /// </summary>
        public string chercheStatsRoom(QuaviZo.sources.TVTBookingElt t, QuaviZo.sources.Batiment bat, QuaviZo.sources.Room r, DateTime startDate, int nbJours)
        {
            switch (t.mode)
            {
                case 0:
                    return chercheStatsG(t, bat, r , startDate, nbJours);
                case 1:
                    return chercheStatsE(t, bat, r, startDate, nbJours);
                case 2:
                    break;
                case 4:
                    break;
            }
            return "";
        }

        /// <summary>
        /// Returns the backend's result for modes 0, 1 and 5, and false otherwise. The caller in
        /// chercheEvenementsBatimentChange discards this value and reads Room.change after the call
        /// instead.
        /// </summary>
        public bool verifieNotifications(QuaviZo.sources.TVTBookingElt t, QuaviZo.sources.Batiment bat, QuaviZo.sources.Room r)
        {
            switch (t.mode)
            {
                case 0:
                    return verifieNotificationsG(t, bat, r);
                case 1:
                    return verifieNotificationsE(t, bat, r);
                case 2:
                    break;
                case 4:
                    break;
                case 5:
                    return verifieNotificationsICal(t, bat, r);
            }
            return false;
        }

        /// <summary>
        /// Decides whether the building's general light should be on now. capteurLumDays is a
        /// bitmask indexed by DayOfWeek (Sunday 0 to Saturday 6); when the bit for today is set,
        /// the answer is false. A zero mask excludes no day. capteurLumStart and capteurLumEnd are
        /// minutes since midnight, and both ends are inclusive.
        /// </summary>
        public bool getBatimentDoitAllumeEteint1(QuaviZo.sources.Batiment bat)
        {
            DateTime dtNow = DateTime.Now;

            if (bat.capteurLumDays != 0)
            {
                int index = (int)dtNow.DayOfWeek;
                bool bitVal = getBitFromValue(bat.capteurLumDays, index);
                if (bitVal == true)
                {
                    return false;
                }
            }

            // Minutes since midnight: 14:35 gives 875.
            int nowValue = dtNow.Hour * 60 + dtNow.Minute;
            // An end before the start means the window wraps past midnight. With start 1320
            // (22:00) and end 360 (06:00), 23:30 (1410) and 05:00 (300) are inside, and 12:00
            // (720) is outside.
            if (bat.capteurLumEnd < bat.capteurLumStart)
            {
                if (nowValue <= bat.capteurLumEnd || nowValue >= bat.capteurLumStart)
                    return true;
            }
            else
            {
                if (nowValue >= bat.capteurLumStart && nowValue <= bat.capteurLumEnd)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Brings the cached output bit of each IPX800 flagged generalLumFL into line with
        /// getBatimentDoitAllumeEteint1, and queues a command only when they differ. Start and end
        /// both at 0 switch the feature off. The first loop only checks that at least one device is
        /// flagged. It also guarantees IPX800s is non-null before the unguarded second loop.
        /// </summary>
        public void getBatimentDoitAllumeEteint(QuaviZo.sources.Batiment bat)
        {
            if(bat.capteurLumStart == 0 && bat.capteurLumEnd == 0)
            {
                return;
            }

            bool found = false;
            if (bat.IPX800s!=null && bat.IPX800s.Count>0)
            {
                for (int i = 0; i < bat.IPX800s.Count; i++)
                {
                    if(bat.IPX800s[i].generalLumFL)
                    {
                        found = true;
                    }
                }
            }

            if (!found) return;


            bool doitAllume0 = getBatimentDoitAllumeEteint1(bat);
            
            for (int i = 0; i < bat.IPX800s.Count; i++)
            {
                if (bat.IPX800s[i].generalLumFL)
                {
                    // generalLumOutput is 1-based, with 0 treated as 1, and is turned into a
                    // 0-based bit index for getBitFromValue and setValueFromBit. Output 3 uses bit
                    // 2, and the command goes out again as 3.
                    int myOutput= bat.IPX800s[i].generalLumOutput;
                    if (myOutput == 0) myOutput = 1;
                    myOutput--;
                    bool bitVal = getBitFromValue(bat.IPX800s[i].output1, myOutput);
                    // The cached bit is updated before the command file is written, and
                    // envoieCommandeLumWebSocket reports no failure. A later pass therefore sees
                    // the new state and sends nothing more until the desired state changes again.
                    if (bitVal!=doitAllume0)
                    {
                        AjouteDebugLum("getBatimentDoitAllumeEteint " + bat.IPX800s[i].name + " saved=" + bitVal.ToString() + " must=" + doitAllume0.ToString() + " for output=" + (myOutput+1).ToString());
                        int bit0 = 0;
                        if (doitAllume0)
                            bit0 = 1;

                        //change output in a cache
                        bat.IPX800s[i].output1=setValueFromBit(bat.IPX800s[i].output1, myOutput, doitAllume0);

                        //must change output on real device
                        myOutput++;
                        // Parameter format is "deviceId,output,state", for example "5,3,1" to
                        // switch output 3 of device 5 on. It goes out as command 12 with an empty
                        // IEEE.
                        string param = bat.IPX800s[i].id.ToString() + "," + myOutput.ToString()+"," + bit0.ToString();

                        envoieCommandeLumWebSocket(bat.domoticServerID, "", 12, param);

                    }
                }
            }
        }


        /// <summary>
        /// Runs the building light first, then sets the occupancy light of each room that has
        /// idCapteurLum: state 1 (logged as VERT) when free, 2 (ROUGE) when occupied. It looks
        /// first for a sensor with findCapteurFromRoom kind 1, and falls back to kind 22, driven
        /// through an IPX800 port. The command is resent when the state differs or when the last
        /// one is more than 24 hours old, so each light is refreshed at least daily. Any exception
        /// ends the loop for the remaining rooms.
        /// </summary>
        public void gereBatimentLum(QuaviZo.sources.TVTBookingElt t, QuaviZo.sources.Batiment bat)
        {
            try
            {
                getBatimentDoitAllumeEteint(bat);

                if (bat.Rooms != null && bat.Rooms.Count > 0)
                {
                    for (int i = 0; i < bat.Rooms.Count; i++)
                    {
                        QuaviZo.sources.Room r = bat.Rooms[i];
                        if (r.idCapteurLum != 0)
                        {
                            List<QuaviZo.sources.capteur> cl = findCapteurFromRoom(bat, r,1);
                            QuaviZo.sources.capteur c = null;
                            // Only the first sensor in the list is used. A null list leaves c
                            // null, which leads to the kind-22 lookup.
                            if (cl != null) c = cl[0];
                            if (c != null)
                            {
                                bool mustChange = false;

                                DateTime dtNow = DateTime.Now;
                                TimeSpan ts = dtNow.Subtract(c.occupancyDate);
                                if (ts.TotalHours > 24) mustChange = true;

                                int roomOccupancy = 1;
                                if (r.occupied) roomOccupancy = 2;
                                if (c.occupancy != roomOccupancy) mustChange = true;

                                if (mustChange)
                                {
                                    AjouteDebugLum("Set Green/Red for Room= " + r.name + " light found hours=" + ts.TotalHours.ToString() + " roomOccupancy=" + roomOccupancy.ToString() + " c.occupancy=" + c.occupancy.ToString());
                                    c.occupancy = roomOccupancy;
                                    c.occupancyDate = dtNow;

                                    // The new state and its time are recorded through tvtEVW
                                    // before the device command is queued.
                                    myTVTHelper.TVT.tvtEVW.gereCapteurCommande(r.idCapteurLum, 3, c.occupancy, c.occupancyDate, "");

                                    // When the room also has idCapteur, the IEEE of its kind-0
                                    // sensor is appended after '*', so one command carries both
                                    // addresses, as in "AAA*BBB". Green is sent as parameter "12"
                                    // and red as "11", both with command 10.
                                    string param = "";
                                    if (r.idCapteur!=0)
                                    {
                                        List<QuaviZo.sources.capteur> cl2 = findCapteurFromRoom(bat, r, 0);
                                        QuaviZo.sources.capteur c2 = null;
                                        if (cl2 != null) c2 = cl2[0];

                                        if (c2 != null)
                                        {
                                            param = "*" + c2.IEEE;
                                        }
                                    }
                                    if (c.occupancy == 1)
                                    {
                                        
                                        envoieCommandeLumWebSocket(bat.domoticServerID, c.IEEE+param, 10, "12");
                                        string mes = "Room:" + r.name + ". Allume en VERT";
                                        AjouteDebugCleode(bat.id, mes);
                                    }
                                    else
                                    {
                                        envoieCommandeLumWebSocket(bat.domoticServerID, c.IEEE + param, 10, "11");
                                        string mes = "Room:" + r.name + ". Allume en ROUGE";
                                        AjouteDebugCleode(bat.id, mes);
                                    }

                                }
                            }
                            else
                            {
                                // Fallback path for a kind-22 sensor wired to an IPX800 port. It
                                // uses the same 24-hour and state-change rule as above, but the
                                // light is switched with command 12.
                                cl = findCapteurFromRoom(bat, r, 22);
                                c = null;
                                if (cl != null) c = cl[0];
                                if (c != null)
                                {
                                    bool mustChange = false;

                                    DateTime dtNow = DateTime.Now;
                                    TimeSpan ts = dtNow.Subtract(c.occupancyDate);
                                    if (ts.TotalHours > 24) mustChange = true;

                                    int roomOccupancy = 1;
                                    if (r.occupied) roomOccupancy = 2;
                                    if (c.occupancy != roomOccupancy) mustChange = true;

                                    if (mustChange)
                                    {
                                        AjouteDebugLum("SetIPX Green/Red for Room= " + r.name + " light found hours=" + ts.TotalHours.ToString() + " roomOccupancy=" + roomOccupancy.ToString() + " c.occupancy=" + c.occupancy.ToString());
                                        c.occupancy = roomOccupancy;
                                        c.occupancyDate = dtNow;

                                        myTVTHelper.TVT.tvtEVW.gereCapteurCommande(r.idCapteurLum, 3, c.occupancy, c.occupancyDate, "");

                                        if (c.occupancy == 1)
                                        {

                                            // On this path a free room sends state 0 and an
                                            // occupied room sends state 1, for example "4,2,0" for
                                            // port 2 of device 4.
                                            string param = c.ipx800ID.ToString()+","+c.ipx800Port.ToString()+",0";

                                            envoieCommandeLumWebSocket(bat.domoticServerID, "", 12, param);
                                            string mes = "RoomIPX:" + r.name + ". Allume en VERT param="+param;
                                            AjouteDebugCleode(bat.id, mes);
                                        }
                                        else
                                        {
                                            string param = c.ipx800ID.ToString() + "," + c.ipx800Port.ToString() + ",1";

                                            envoieCommandeLumWebSocket(bat.domoticServerID, "", 12, param);
                                            string mes = "RoomIPX:" + r.name + ". Allume en ROUGE param=" + param;
                                            AjouteDebugCleode(bat.id, mes);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AjouteDebug("gereBatimentLum Exception: " + e.Message);
            }
        }



        /// <summary>
        /// Queues a light command for domotic server id as an XML job file named
        /// lum_&lt;id&gt;_&lt;suffix&gt;.xml. The suffix is the last 12-hex-digit group of a new
        /// GUID, so two commands written together do not overwrite each other. The GeneralParams
        /// record always has com 9; var3 carries the command code, command1 the parameter, command2
        /// the creation ticks and command3 the IEEE address. Write errors are swallowed, so the
        /// caller gets no signal.
        /// </summary>
        public void envoieCommandeLumWebSocket(int id,string IEEE,int com,string param)
        {
            Guid myGuid = Guid.NewGuid();
            string myGuidString = myGuid.ToString();
            int dashIndex = myGuidString.LastIndexOf('-');
            if (dashIndex != -1)
            {
                myGuidString = myGuidString.Substring(dashIndex + 1);

                string fileCommande = myTVTHelper.BraraLinOptionsDir + "\\wsNew\\jobs\\lum_" + id.ToString() + "_" + myGuidString + ".xml";
                AjouteDebugLum("envoieCommandeWebSocket to " + id.ToString() + "_" + myGuidString + " com=" + com.ToString() + " for " + param);
                // Creates every missing folder on the path before the file is written.
                myTVTHelper.creeTousDirectory(fileCommande);
                try
                {
                    QuaviZo.sources.GeneralParams sgInput = new QuaviZo.sources.GeneralParams();
                    sgInput.com = 9;
                    sgInput.var1 = 0;
                    sgInput.var2 = 0;
                    sgInput.var3 = com;
                    sgInput.command1 = param;
                    sgInput.command2 = DateTime.Now.Ticks.ToString();
                    sgInput.command3 = IEEE;
                    sgInput.write(fileCommande);
                }
                catch
                {
                }

            } else
            {
                AjouteDebugLum("envoieCommandeWebSocket cannot create guid!!");
            }
        }

        /// <summary>
        /// Deletes logLum.txt once it exceeds 2 MiB (2,097,152 bytes), so the log starts again
        /// empty. AjouteDebugLum does no size check, so this must be called from time to time to
        /// cap the file. When the file is missing, FileInfo.Length throws, and that is ignored.
        /// </summary>
        public void verifieDebugLum()
        {
            try
            {
                string fileName = BraraLinDir + "\\prive\\dotnet\\TVTBooking\\logLum.txt";
                try
                {
                    Int64 fileSize = 0;
                    System.IO.FileInfo fInfo = new System.IO.FileInfo(fileName);
                    fileSize = fInfo.Length;

                    if (fileSize > 2 * 1024 * 1024)
                    {
                        File.Delete(fileName);
                    }
                }
                catch
                {
                }

            }
            catch (Exception e)
            {
            }

        }

        /// <summary>
        /// Appends one line, prefixed with DateTime.Now in the current culture's format, opening
        /// and closing the file for each message. Any I/O error is dropped, so logging never throws
        /// to the caller.
        /// </summary>
        public void AjouteDebugLum(string mes)
        {
            try
            {
                StreamWriter file3;

                string fileName = BraraLinDir + "\\prive\\dotnet\\TVTBooking\\logLum.txt";


                if (System.IO.File.Exists(fileName))
                {
                    file3 = File.AppendText(fileName);
                }
                else
                {
                    file3 = File.CreateText(fileName);
                }

                file3.WriteLine(DateTime.Now.ToString() + ":" + mes);
                file3.Flush();
                file3.Close();
                file3.Dispose();
                
            }
            catch (Exception e)
            {
            }
            
        }


        /// <summary>
        /// Same 2 MiB cap as verifieDebugLum, applied to LogGoogleSync.txt.
        /// </summary>
        public void verifieDebugGoogleSync()
        {
            try
            {

                string fileName = BraraLinDir + "\\prive\\dotnet\\TVTBooking\\LogGoogleSync.txt";
                try
                {
                    Int64 fileSize = 0;
                    System.IO.FileInfo fInfo = new System.IO.FileInfo(fileName);
                    fileSize = fInfo.Length;

                    if (fileSize > 2 * 1024 * 1024)
                    {
                        File.Delete(fileName);
                    }

                }
                catch
                {
                }

            }
            catch (Exception e)
            {
            }

        }

        /// <summary>
        /// Same per-message append and error handling as AjouteDebugLum, writing to
        /// LogGoogleSync.txt.
        /// </summary>
        public void AjouteDebugGoogleSync(string mes)
        {
            try
            {

                StreamWriter file3;

                string fileName = BraraLinDir + "\\prive\\dotnet\\TVTBooking\\LogGoogleSync.txt";


                if (System.IO.File.Exists(fileName))
                {
                    file3 = File.AppendText(fileName);
                }
                else
                {
                    file3 = File.CreateText(fileName);
                }

                file3.WriteLine(DateTime.Now.ToString() + ":" + mes);
                file3.Flush();
                file3.Close();
                file3.Dispose();

            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Per-building pass. Bit 9 of t.Flags1 chooses how room notices go out. When it is set,
        /// avertirID is null and avertirRoom writes a job file per room at once. When it is clear,
        /// room ids are collected in avertirID and sent in one avertiNV call at the end. The pass
        /// order is: optional release check, meeting jobs, per-room change handling, lights, floor
        /// rebuild, notices.
        /// </summary>
        public void chercheEvenementsBatimentChange(QuaviZo.sources.TVTBookingElt t, QuaviZo.sources.Batiment bat,int delay)
        {
            try
            {

                bool mylaunchNVProof = getBitFromValue(t.Flags1, 9);
                if (mylaunchNVProof)
                {
                    t.avertirID = null;
                } else
                {
                    t.avertirID = new List<int>();
                }

                if (bat.mustCleode)
                    regardeSiDoitLiberer(bat);

                getMeetingJobsV2(t);

                bool refaitEvenementFloors = false;
                if (bat.Rooms != null && bat.Rooms.Count > 0)
                {
                    for (int k = 0; k < bat.Rooms.Count; k++)
                    {
                        // Rooms with bit 6 of Flags1 set, and rooms whose calendar is "Ids=...",
                        // are skipped completely.
                        bool estBalise = getBitFromValue(bat.Rooms[k].Flags1, 6);
                        if (estBalise) continue;

                        if (bat.Rooms[k].calendarName.StartsWith("Ids="))
                            continue;

                        List<QuaviZo.sources.GeneralParams> trjl = null;
                        
                        // Job files are read only in collected mode. Jobs with var1 == 1 are
                        // removed and set change to 5, an immediate fetch. If any other job is
                        // present, change becomes 1. For example, jobs [var1=1, var1=0] give
                        // change 1, while [var1=1] alone gives 5. The loop runs backwards so that
                        // RemoveAt does not shift entries still to be checked.
                        if (!mylaunchNVProof)
                        {
                            trjl = getJobFilesListV2(bat.Rooms[k].id);
                            if (trjl != null && trjl.Count > 0)
                            {
                                AjouteDebug("Room= " + bat.Rooms[k].name + " jobsV2 found (1)");

                                bool mustRefreshFromDB = true;
                                for(int j=trjl.Count-1; j>=0;j--)
                                {
                                    if (trjl[j].var1 == 1)
                                    {
                                        AjouteDebug("demande du wa pour recharger calendrier");
                                        mustRefreshFromDB = false;
                                        bat.Rooms[k].change = 5;
                                        trjl.RemoveAt(j);
                                    }
                                }
                                if (mustRefreshFromDB)
                                {
                                    bat.Rooms[k].change = 1;
                                }
                                else
                                {
                                    if (trjl.Count > 0)
                                    {
                                        bat.Rooms[k].change = 1;
                                    }
                                }
                            }
                        }
                        try
                        {
                            // Mode 6 bypasses the change codes. traiteBraraLinCalendarEvents
                            // receives the trimmed job list, which is null when bit 9 is set.
                            if (t.mode == 6)
                            {
                                traiteBraraLinCalendarEvents(t, bat, bat.Rooms[k], trjl);
                            } else
                            {
                                // Change codes: 4 closes the connection after 4 seconds without a
                                // new notification since lastChangeNotify. 3 stores the error time
                                // in memory and through RoomUpdateErrorSQL, which starts the
                                // 15-minute back-off in chercheEvenementsRoom. 5 fetches at once.
                                // Every other value polls through verifieNotifications.
                                switch (bat.Rooms[k].change)
                                {
                                    case 4:
                                        DateTime dtNow = DateTime.Now;
                                        TimeSpan ts = dtNow.Subtract(bat.Rooms[k].lastChangeNotify);
                                        if (ts.TotalSeconds > 4)
                                        {
                                            AjouteDebug("Room= " + bat.Rooms[k].name + " receive end of notifications");
                                            bat.Rooms[k].change = 0;
                                            bat.Rooms[k].closeConnection();
                                            bat.Rooms[k].lastChangeNotify = dtNow;
                                        }
                                        break;
                                    case 3:
                                        AjouteDebug("Room= " + bat.Rooms[k].name + " set last Error.");
                                        bat.Rooms[k].lastError = DateTime.Now;
                                        myTVTHelper.TVT.tvtEVW.RoomUpdateErrorSQL(bat.Rooms[k].id, bat.Rooms[k].lastError);
                                        bat.Rooms[k].change = 0;

                                        break;
                                    case 5:
                                        chercheEvenementsRoom(t, bat, bat.Rooms[k], false, 0, trjl, false);
                                        refaitEvenementFloors = true;
                                    break;
                                    default:
                                        DateTime dtNow1 = DateTime.Now;
                                        TimeSpan ts1 = dtNow1.Subtract(bat.Rooms[k].lastError);
                                        // Polling starts only 10 whole minutes after lastError,
                                        // while chercheEvenementsRoom itself still refuses for 15.
                                        if ((int)ts1.TotalMinutes >= 10)
                                        {
                                            verifieNotifications(t, bat, bat.Rooms[k]);
                                            if (bat.Rooms[k].change != 0)
                                            {
                                                bool makeit = true;
                                                // Change 2 is debounced: if lastChange is less than
                                                // 6 seconds old (say 3 s), the fetch waits for a
                                                // later pass.
                                                if (bat.Rooms[k].change == 2)
                                                {
                                                    dtNow1 = DateTime.Now;
                                                    ts1 = dtNow1.Subtract(bat.Rooms[k].lastChange);
                                                    if (ts1.TotalSeconds < 6)
                                                    {
                                                        makeit = false;
                                                    }
                                                }

                                                if (makeit)
                                                {
                                                    if (BookingParams.modeDebug) AjouteDebug("testeExchangeNotif détecté pour room=" + bat.Rooms[k].name);
                                                    // When the task slot for delay is no longer in state
                                                    // 1, the whole pass returns here. That skips the
                                                    // light handling, the floor rebuild and the avertiNV
                                                    // call for this pass.
                                                    if (taskStates[delay] != 1) return;

                                                    chercheEvenementsRoom(t, bat, bat.Rooms[k], false, 0, trjl, false);
                                                    refaitEvenementFloors = true;
                                                }
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            AjouteDebug("chercheEvenementsBatimentChange Exception1: " + e.Message);
                        }
                    }
                }

                // Light handling runs only for buildings linked to a domotic server.
                if (bat.domoticServerID != 0)
                {
                    gereBatimentLum(t, bat);
                }
                
                // Floors are rebuilt at most once per pass, and only if at least one room was
                // fetched.
                if (refaitEvenementFloors)
                {
                    refaitEvenementsFloors(t, bat, true);
                }

                // Bit 9 is read again. In immediate mode, avertirRoom has already written the
                // notices per room.
                bool mufnvp = getBitFromValue(t.Flags1, 9);
                if (mufnvp)
                {

                } else
                {
                    if (t.avertirID != null && t.avertirID.Count>0)
                        avertiNV(t.avertirID);
                }


            }
            catch (Exception e)
            {
                AjouteDebug("chercheEvenementsBatimentChange Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Joins the room ids with commas, so [3, 7] gives "3,7", and sends them as notification
        /// 36.
        /// </summary>
        public void avertiNV(List<int> roomIds)
        {
            string roomsParam = string.Join(",", roomIds);
            AjouteDebug("avertiNV:"+ roomsParam);
            sendNotificationEveryWhere(36, 0, 0, roomsParam, "");
        }
        /// <summary>
        /// In immediate mode (avertirID null), writes an empty marker file job_&lt;id&gt;.txt and
        /// ignores errors. Otherwise it appends the id to avertirID without checking for
        /// duplicates, so one room can appear more than once in the final list.
        /// </summary>
        private void avertirRoom(QuaviZo.sources.TVTBookingElt t,int id)
        {
            if (t.avertirID == null)
            {

                string fileCommande = myTVTHelper.BraraLinOptionsDir + "\\wsNew\\jobs\\job_" + id.ToString() + ".txt";
                AjouteDebug("avertirRoom WS file="+ fileCommande);
                myTVTHelper.creeTousDirectory(fileCommande);
                try
                {
                    StreamWriter sg = File.CreateText(fileCommande);
                    sg.Close();
                    sg.Dispose();
                }
                catch
                {
                }
            } else
            {
                t.avertirID.Add(id);
            }
        }

        /// <summary>
        /// Returns true as soon as a room tied to floor f, either through floorID or through its
        /// floorIDrf list, has lastSaved later than the floor's. Otherwise it returns false,
        /// including when an exception such as a null Rooms list is caught.
        /// </summary>
        public bool regardeSiDoitRefaireEvenementFloor(QuaviZo.sources.TVTBookingElt t, QuaviZo.sources.Batiment bat,QuaviZo.sources.Floor f)
        {
            try
            {
                int floorID = f.id;

                //regarde dans les salles
                for (int k = 0; k < bat.Rooms.Count; k++)
                {
                    if (bat.Rooms[k].floorID == floorID)
                    {
                        QuaviZo.sources.Room r = bat.Rooms[k];
                        if (r.lastSaved > f.lastSaved)
                        {
                            AjouteDebug("regardeSiDoitRefaireEvenementFloor floor=" + f.name + " room=" + r.name + " date=" + r.lastEWSDate.ToShortDateString() + " " + r.lastEWSDate.ToShortTimeString() + " lastSaved=" + f.lastSaved.ToShortDateString() + " " + f.lastSaved.ToShortTimeString());
                            return true;
                        }
                    }
                    if (bat.Rooms[k].floorIDrf != null && bat.Rooms[k].floorIDrf.Count > 0)
                    {
                        for (int i = 0; i < bat.Rooms[k].floorIDrf.Count; i++)
                        {
                            if (bat.Rooms[k].floorIDrf[i].id == floorID)
                            {
                                if (bat.Rooms[k].lastSaved > f.lastSaved)
                                {
                                    AjouteDebug("regardeSiDoitRefaireEvenementFloor1 floor=" + f.name + " room=" + bat.Rooms[k].name + " date=" + bat.Rooms[k].lastEWSDate.ToShortDateString() + " " + bat.Rooms[k].lastEWSDate.ToShortTimeString() + " lastSaved=" + f.lastSaved.ToShortDateString() + " " + f.lastSaved.ToShortTimeString());
                                    return true;
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                AjouteDebug("regardeSiDoitRefaireEvenementFloor Exception: " + e.Message);
            }

            return false;
        }
    }
}
