/*
 * Applies room booking commands taken from a list of GeneralParams entries, then rebuilds the
 * booking XML file for the affected room. traiteBraraLinCalendarEvents picks the entries whose
 * command1 holds the room id and whose command2 holds the room name, and reads command3 as an
 * action code. Each action works through the tvtEVW SQL methods: it adds, extends, ends or deletes
 * an event, or it records a confirmation. Each SQL-changing action then follows the same order: it
 * stamps the room and building as modified, calls genereBookingFile with force set, and calls
 * refaitEvenementsFloorsBraraLin. genereBookingFile gathers the room's single and recurring events
 * into a TVTBooking over a window of days, and gereSaveEvents writes that booking as XML and calls
 * avertirRoom.
 */
using System;
using System.Collections.Generic;
using QuaviZo.sources;

namespace QuaviZo.booking
{
    partial class bookingSystem
    {
        /// <summary>
        /// Walks gpl once and runs at most one action for each entry that matches room r. Each
        /// action reads its arguments from the string fields command4 to command6 of the entry, and
        /// every number is parsed with a fallback to 0. Errors inside one entry are caught per
        /// entry, so a bad entry does not stop the others. After the loop, and even after an
        /// exception, the room's change counter is cleared and lastEWSDate is set to now.
        /// </summary>
        public string traiteBraraLinCalendarEvents(TVTBookingElt t, Batiment bat, Room r, List<GeneralParams> gpl)
        {
            // s is not changed anywhere in this method, so the method returns the empty string.
            string s = "";
            // debug only gathers trace text in a local variable; the lines that also matter for
            // logging go through AjouteDebug.
            string debug = "";

            try
            {
                // A null or empty list skips straight to the reset of r.change and r.lastEWSDate
                // at the end.
                if (gpl != null)
                {
                    if (gpl.Count > 0)
                    {
                        for (int i = 0; i < gpl.Count; i++)
                        {
                            GeneralParams gp = gpl[i];
                            if (gp != null)
                            {
                                // command1 is the target room id. A non-numeric value leaves v at
                                // 0, so such an entry can match only a room whose id is 0.
                                int v = 0;
                                try
                                {
                                    v = Int32.Parse(gp.command1);
                                }
                                catch
                                {

                                }

                                debug += "configID: " + v.ToString() + " idBElt:" + r.id + "\r\n";
                                if (v == r.id)
                                {
                                    try
                                    {
                                        // Both the id in command1 and the name in command2 must
                                        // fit the room. var10 acts as a per-entry done flag: only
                                        // entries still at 0 are run, and the next line sets it to
                                        // 1. If the same list object is passed in again, an entry
                                        // already handled is skipped.
                                        if ((gp.command2 == r.name) && (gp.var10 == 0))
                                        {
                                            // The flag is set before the action runs. An entry
                                            // whose action throws is therefore still marked as
                                            // done and is not retried from this list.
                                            gp.var10 = 1;
                                            debug += "traiteBraraLinCalendarEvents gereJobs doit faire:" + gp.command3 + "\r\n";
                                            AjouteDebug("traiteBraraLinCalendarEvents gereJobs doit faire:" + gp.command3);
                                            int w = 0;

                                            try
                                            {
                                                // command3 is the action code. A non-numeric code
                                                // leaves w at 0, and the two-digit forms below are
                                                // then checked.
                                                w = Int32.Parse(gp.command3);
                                            }
                                            catch { };

                                            debug += "traiteBraraLinCalendarEvents gereJobs doit faire1:" + w.ToString() + "\r\n";
                                            AjouteDebug("traiteBraraLinCalendarEvents gereJobs doit faire1:" + w.ToString());
                                            // This maps the text codes "01" to "06" onto 1 to 6.
                                            // Any other code that does not parse stays 0 and
                                            // reaches no case.
                                            if (w == 0)
                                            {
                                                if (gp.command3 == "01") w = 1;
                                                if (gp.command3 == "02") w = 2;
                                                if (gp.command3 == "03") w = 3;
                                                if (gp.command3 == "04") w = 4;
                                                if (gp.command3 == "05") w = 5;
                                                if (gp.command3 == "06") w = 6;
                                            }

                                            // The codes are 1 add a last-minute event, 2 extend by
                                            // minutes with quarter-hour rounding, 3 end now, 4
                                            // delete and queue a mail, 5 add an event with given
                                            // start and end, 6 extend with a chosen rounding, and
                                            // 7 confirm. Any other value does nothing.
                                            switch (w)
                                            {
                                                case 1://Add event
                                                    {
                                                        debug += "must add event\r\n";

                                                        debug += "room:" + r.name + " must add a Last Minute Booking event\r\n";
                                                        AjouteDebug("room:" + r.name + " must add a Last Minute Booking event");
                                                        string salle = gp.command2;
                                                        // command4 is the duration in minutes. If it does
                                                        // not parse, duree stays 0 and the event runs from
                                                        // now to now rounded up to the next quarter hour.
                                                        int duree = 0;
                                                        try
                                                        {
                                                            duree = Int32.Parse(gp.command4);
                                                        }
                                                        catch
                                                        {

                                                        }

                                                        debug += "try to create event for room=" + salle + " duration=" + duree.ToString() + " min\r\n";

                                                        System.DateTime dt1;
                                                        System.DateTime dt2, dt0;

                                                        dt1 = DateTime.Now;
                                                        // dt0 is the current time cut to whole minutes, and
                                                        // it becomes the event start. Seconds are dropped so
                                                        // that start and end both sit on whole minutes.
                                                        dt0 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, dt1.Minute, 0);

                                                        // dt1 is the raw end, start plus duration. dt2 is
                                                        // the raw end rounded up to the next quarter hour. A
                                                        // raw end already on :00 is kept, minutes 1 to 15 go
                                                        // to :15, 16 to 30 go to :30, and 31 to 45 go to
                                                        // :45.
                                                        dt1 = dt0.AddMinutes(duree);
                                                        dt2 = dt1;
                                                        if (dt1.Minute == 0)
                                                        {
                                                            dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 0, 0);
                                                        }
                                                        if ((dt1.Minute > 0) && (dt1.Minute <= 15))
                                                        {
                                                            dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 15, 0);
                                                        }
                                                        if ((dt1.Minute > 15) && (dt1.Minute <= 30))
                                                        {
                                                            dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 30, 0);
                                                        }
                                                        if ((dt1.Minute > 30) && (dt1.Minute <= 45))
                                                        {
                                                            dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 45, 0);
                                                        }
                                                        // Minutes 46 to 59 roll over to :00 of the next
                                                        // hour, and AddHours also carries across midnight.
                                                        // For example, a start of 10:50 with 10 minutes
                                                        // gives a raw end of 11:00, which is kept. A start
                                                        // of 10:40 with 10 minutes gives 10:50, which
                                                        // becomes 11:00. A start of 10:07 with 20 minutes
                                                        // gives 10:27, which becomes 10:30.
                                                        if (dt1.Minute > 45)
                                                        {
                                                            dt1 = dt1.AddHours(1);
                                                            dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 0, 0);
                                                        }
                                                        string stitle = "";
                                                        // An empty command5 gives the plain title and
                                                        // BraraLin as author and last modifier.
                                                        if (gp.command5 != "")
                                                        {
                                                            // command5 holds the booker's name here. It is used
                                                            // both in the title and, below, as author and last
                                                            // modifier.
                                                            stitle = "Last Minute Booking by " + gp.command5;
                                                        }
                                                        else
                                                        {
                                                            stitle = "Last Minute Booking";
                                                        }

                                                        // The new event is linked to the building, to the
                                                        // configuration element through t.idBElt, and to the
                                                        // room. eventId is left empty for the add call to
                                                        // handle.
                                                        TVTRoomBraraLinEventBDD ev1 = new TVTRoomBraraLinEventBDD();
                                                        ev1.batId = bat.id;
                                                        ev1.solId = t.idBElt;
                                                        ev1.roomId = r.id;
                                                        ev1.eventId = "";
                                                        // The start is the minute-aligned now, not the
                                                        // rounded time. Only the end is pushed out to a
                                                        // quarter hour.
                                                        ev1.StartDate = new DateTime(dt0.Year, dt0.Month, dt0.Day, dt0.Hour, dt0.Minute, 0);
                                                        ev1.EndDate = new DateTime(dt2.Year, dt2.Month, dt2.Day, dt2.Hour, dt2.Minute, 0);
                                                        ev1.title = stitle;
                                                        if (gp.command5 != "")
                                                        {
                                                            ev1.author = gp.command5;
                                                            ev1.lastModifiedBy = gp.command5;
                                                        }
                                                        else
                                                        {
                                                            ev1.author = "BraraLin";
                                                            ev1.lastModifiedBy = "BraraLin";
                                                        }
                                                        // The order below is the same in every SQL-changing
                                                        // action: write the event, stamp the room and
                                                        // building as changed, then regenerate the room's
                                                        // booking file and the floor events so that they
                                                        // include the change.
                                                        myTVTHelper.TVT.tvtEVW.TVTRoomBraraLinEventAddSQL(ev1);
                                                        myTVTHelper.TVT.tvtEVW.RoomUpdateLastModifiedEventSQL(r.id);
                                                        myTVTHelper.TVT.tvtEVW.BatimentUpdateLastModifiedEventSQL(bat.id);
                                                        // force is true, so gereSaveEvents rewrites the XML
                                                        // file without comparing it with the copy on disk.
                                                        genereBookingFile(t, bat, r, true);
                                                        refaitEvenementsFloorsBraraLin(t, bat, r);
                                                    }
                                                    break;
                                                case 2://Add x Minutes
                                                    {
                                                        // Code 2 extends an existing event: command4 is the
                                                        // event id and command5 is the number of minutes to
                                                        // add.
                                                        debug += "room:" + r.name + " must add " + gp.command5 + " minutes for appointment ID=" + gp.command4 + "\r\n";

                                                        int min = 0;
                                                        try
                                                        {
                                                            // If command5 does not parse, min stays 0. The end
                                                            // is then only rounded up to the next quarter hour
                                                            // and not pushed further.
                                                            min = Int32.Parse(gp.command5);
                                                        }
                                                        catch
                                                        {
                                                        }

                                                        int id = 0;
                                                        try
                                                        {
                                                            // An id that does not parse, or an id of 0, is
                                                            // treated as no appointment and nothing is changed.
                                                            id = Int32.Parse(gp.command4);
                                                        }
                                                        catch
                                                        {

                                                        }

                                                        if (id == 0)
                                                        {
                                                            debug += "cannot get appointment\r\n";
                                                        }
                                                        else
                                                        {
                                                            AjouteDebug("ajouter des minutes à un event  id=" + id.ToString());

                                                            // The event is looked up by its own id. Only a null
                                                            // result is treated as not found, and only the first
                                                            // element of the list is used.
                                                            List<TVTRoomBraraLinEventBDD> evl3 = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsSQL(id, "", 0, new DateTime(1900, 1, 1), 1);
                                                            if (evl3 == null)
                                                            {
                                                                debug += "ajouter des minutes no event";
                                                            }
                                                            else
                                                            {
                                                                TVTRoomBraraLinEventBDD ev3 = evl3[0];
                                                                // The event must belong to the room that the command
                                                                // was matched against; an event of another room is
                                                                // left alone.
                                                                if (ev3.roomId != r.id)
                                                                {
                                                                    debug += "ajouter des minutes  not same room!";
                                                                }
                                                                else
                                                                {
                                                                    DateTime dt, dt1, dt2;

                                                                    dt = ev3.EndDate;

                                                                    // The extension starts from the current end, not
                                                                    // from now. For example, an end of 11:00 plus 20
                                                                    // minutes gives 11:20, which rounds to 11:30. An end
                                                                    // of 11:30 plus 20 gives 11:50, which rounds to
                                                                    // 12:00.
                                                                    dt1 = dt.AddMinutes(min);
                                                                    dt2 = dt1;
                                                                    if (dt1.Minute == 0)
                                                                    {
                                                                        dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 0, 0);
                                                                    }
                                                                    if ((dt1.Minute > 0) && (dt1.Minute <= 15))
                                                                    {
                                                                        dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 15, 0);
                                                                    }
                                                                    if ((dt1.Minute > 15) && (dt1.Minute <= 30))
                                                                    {
                                                                        dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 30, 0);
                                                                    }
                                                                    if ((dt1.Minute > 30) && (dt1.Minute <= 45))
                                                                    {
                                                                        dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 45, 0);
                                                                    }
                                                                    if (dt1.Minute > 45)
                                                                    {
                                                                        dt1 = dt1.AddHours(1);
                                                                        dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 0, 0);
                                                                    }
                                                                    debug += "Set end Time to " + dt2.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";

                                                                    // The rounded value replaces the end and is written
                                                                    // back with the update call. The start is not
                                                                    // touched.
                                                                    ev3.EndDate = dt2;
                                                                    myTVTHelper.TVT.tvtEVW.TVTRoomBraraLinEventUpdateSQL(ev3);
                                                                    myTVTHelper.TVT.tvtEVW.RoomUpdateLastModifiedEventSQL(r.id);
                                                                    myTVTHelper.TVT.tvtEVW.BatimentUpdateLastModifiedEventSQL(bat.id);
                                                                    genereBookingFile(t, bat, r, true);
                                                                    refaitEvenementsFloorsBraraLin(t, bat, r);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case 3: //Terminer Event
                                                    {
                                                        // Code 3 ends an event early: command4 is the event
                                                        // id, and the end is moved to the current minute.
                                                        debug += "room:" + r.name + " must end event ID=" + gp.command4 + "\r\n";

                                                        AjouteDebug("room:" + r.name + " must end event ID=" + gp.command4);

                                                        int id = 0;
                                                        try
                                                        {
                                                            id = Int32.Parse(gp.command4);
                                                        }
                                                        catch
                                                        {

                                                        }

                                                        if (id == 0)
                                                        {
                                                            debug += "cannot get appointment\r\n";
                                                        }
                                                        else
                                                        {
                                                            AjouteDebug("terminer un event  id=" + id.ToString());

                                                            List<TVTRoomBraraLinEventBDD> evl1 = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsSQL(id, "", 0, new DateTime(1900, 1, 1), 1);
                                                            if (evl1 == null)
                                                            {
                                                                debug += "terminer un event  no event";
                                                            }
                                                            else
                                                            {
                                                                TVTRoomBraraLinEventBDD ev1 = evl1[0];
                                                                if (ev1.roomId != r.id)
                                                                {
                                                                    debug += "terminer un event  not same room!";
                                                                }
                                                                else
                                                                {
                                                                    DateTime dt1;
                                                                    dt1 = DateTime.Now;
                                                                    // Now is cut to whole minutes, so the end lands on a
                                                                    // minute boundary.
                                                                    dt1 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, dt1.Minute, 0);
                                                                    // For an event that has not started yet, the end is
                                                                    // set one minute after its start so that it never
                                                                    // falls before the start. For example, a start of
                                                                    // 14:00 at a current time of 13:50 gives an end of
                                                                    // 14:01.
                                                                    if (ev1.StartDate > dt1) dt1 = ev1.StartDate.AddMinutes(1);

                                                                    ev1.EndDate = dt1;
                                                                    myTVTHelper.TVT.tvtEVW.TVTRoomBraraLinEventUpdateSQL(ev1);
                                                                    myTVTHelper.TVT.tvtEVW.RoomUpdateLastModifiedEventSQL(r.id);
                                                                    myTVTHelper.TVT.tvtEVW.BatimentUpdateLastModifiedEventSQL(bat.id);
                                                                    genereBookingFile(t, bat, r, true);
                                                                    refaitEvenementsFloorsBraraLin(t, bat, r);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case 4://delete event
                                                    {
                                                        // Code 4 deletes an event: command4 is the event id.
                                                        // The stored copy is read first so that its room,
                                                        // building, times, title and organiser address are
                                                        // still known after the delete.
                                                        debug += "room:" + r.name + " must delete event ID=" + gp.command4 + "\r\n";

                                                        AjouteDebug("room:" + r.name + " must delete event ID=" + gp.command4);

                                                        int id = 0;
                                                        try
                                                        {
                                                            id = Int32.Parse(gp.command4);
                                                        }
                                                        catch
                                                        {

                                                        }

                                                        if (id == 0)
                                                        {
                                                            debug += "cannot get appointment\r\n";
                                                        }
                                                        else
                                                        {
                                                            AjouteDebug("deleteBookingEvent id=" + id.ToString());

                                                            List<TVTRoomBraraLinEventBDD> evl = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsSQL(id, "", 0, new DateTime(1900, 1, 1), 1);
                                                            if (evl == null)
                                                            {
                                                                debug += "deleteBookingEvent no event";
                                                            }
                                                            else
                                                            {
                                                                TVTRoomBraraLinEventBDD ev = evl[0];

                                                                // On a room mismatch, nothing is deleted and no mail
                                                                // is queued. The stamps and regeneration after this
                                                                // block still run.
                                                                if (ev.roomId != r.id)
                                                                {
                                                                    debug += "deleteBookingEvent not same room!";
                                                                }
                                                                else
                                                                {
                                                                    // The delete uses the parsed id with the same empty
                                                                    // string and 0 arguments as the lookup call's second
                                                                    // and third arguments.
                                                                    myTVTHelper.TVT.tvtEVW.TVTRoomBraraLinEventDeleteSQL(id, "", 0);
                                                                    myTVTHelper.TVT.tvtEVW.RoomUpdateLastModifiedEventSQL(r.id);
                                                                    // The building stamp here uses the event's own
                                                                    // batId; the stamp after the block uses bat.id.
                                                                    myTVTHelper.TVT.tvtEVW.BatimentUpdateLastModifiedEventSQL(ev.batId);

                                                                    //Envoyer un mail à l'organisateur comme quoi la réservation a été supprimée!
                                                                    if (ev.authorMail != "")
                                                                    {
                                                                        // The mail is only produced when the event has an
                                                                        // organiser address. It is not sent here: it is
                                                                        // written as an XML job file under the
                                                                        // QuaviZoScanner jobs folder.
                                                                        GeneralParams gp3 = new GeneralParams();

                                                                        // The body is HTML with <br/> line breaks. It names
                                                                        // the room, the start and end as yyyy-MM-dd HH:mm,
                                                                        // and the title, and it states that the booking was
                                                                        // cancelled because no confirmation came within 15
                                                                        // minutes of the start.
                                                                        string body1 = "Bonjour,<br/>";
                                                                        body1 = body1 + "Votre réservation pour la salle " + r.name + "<br/>";
                                                                        body1 = body1 + "du " + ev.StartDate.ToString("yyyy-MM-dd HH:mm") + " au " + ev.EndDate.ToString("yyyy-MM-dd HH:mm") + ",<br/>";
                                                                        body1 = body1 + "Titre: " + ev.title + ",<br/>";
                                                                        body1 += "A été automatiquement annulée, suite à l'absence de confirmation de votre part 15mn après le début de la réunion.<br/>";
                                                                        body1 += "<br/>";
                                                                        body1 += "Mail généré automatiquement par le serveur BraraLin";

                                                                        // The job file name uses only the last
                                                                        // dash-separated group of a new GUID, which gives
                                                                        // each queued mail its own file.
                                                                        System.Guid g = System.Guid.NewGuid();
                                                                        string GuidString = g.ToString();
                                                                        int idash = GuidString.LastIndexOf('-');
                                                                        if (idash != -1)
                                                                        {
                                                                            GuidString = GuidString.Substring(idash + 1);
                                                                        }

                                                                        // The path is built under
                                                                        // myTVTHelper.BraraLinOptionsDir, which is a
                                                                        // different root from the one gereSaveEvents uses
                                                                        // for booking files.
                                                                        string filename3 = myTVTHelper.BraraLinOptionsDir + "\\prive\\dotNET\\QuaviZoScanner\\jobs\\mail_" + GuidString + ".xml";

                                                                        // The folders on the path are created first so that
                                                                        // the write below does not fail on a missing folder.
                                                                        myTVTHelper.creeTousDirectory(filename3);

                                                                        // In this mail job, command3 is the recipient,
                                                                        // command1 is the subject and command2 is the HTML
                                                                        // body.
                                                                        gp3.command3 = ev.authorMail;
                                                                        string salles = r.signageName;
                                                                        // The subject uses the room's signage name, or the
                                                                        // plain room name when the signage name is empty.
                                                                        if (salles == "") salles = r.name;
                                                                        gp3.command1 = "Annulation Réservation salle " + salles;
                                                                        gp3.command2 = body1;

                                                                        gp3.var7 = 1;
                                                                        gp3.write(filename3);
                                                                    }
                                                                }
                                                                // These run whenever the event was found, including
                                                                // on a room mismatch. The room and building are then
                                                                // stamped, and the file and floors are regenerated,
                                                                // even though nothing was deleted.
                                                                myTVTHelper.TVT.tvtEVW.RoomUpdateLastModifiedEventSQL(r.id);
                                                                myTVTHelper.TVT.tvtEVW.BatimentUpdateLastModifiedEventSQL(bat.id);
                                                                genereBookingFile(t, bat, r, true);

                                                                refaitEvenementsFloorsBraraLin(t, bat, r);
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case 5://Full event
                                                    {
                                                        // Code 5 creates an event with explicit times:
                                                        // command2 is the location, command4 and command5
                                                        // are the start and end, and command6 is the subject
                                                        // with an optional organiser.
                                                        debug += "must create a full event\r\n";

                                                        string location1 = gp.command2;
                                                        debug += "startDate " + gp.command4 + " enddate" + gp.command5 + "\r\n";
                                                        AjouteDebug("startDate " + gp.command4 + " enddate" + gp.command5);
                                                        // Despite its name, usCulture holds the fr-FR
                                                        // culture. It only serves as the format provider,
                                                        // because the format below is given exactly.
                                                        System.Globalization.CultureInfo usCulture = new System.Globalization.CultureInfo("fr-FR");

                                                        // Dates must match dd/MM/yyyy HH:mm exactly, with
                                                        // literal slashes and 24-hour time. Any other text
                                                        // makes ParseExact throw. The catch for this entry
                                                        // then logs the error and no event is created.
                                                        DateTime dt1 = System.DateTime.ParseExact(gp.command4, "dd'/'MM'/'yyyy HH:mm",
                                                                                                    (System.IFormatProvider)usCulture);
                                                        DateTime dt2 = System.DateTime.ParseExact(gp.command5, "dd'/'MM'/'yyyy HH:mm",
                                                                                                    (System.IFormatProvider)usCulture);

                                                        string subject1 = "";
                                                        string org1 = "";
                                                        // command6 is split at the first '¤': the text
                                                        // before it is the title and the text after it is
                                                        // the organiser. For example, "Subject¤Organizer"
                                                        // gives title "Subject" and organiser "Organizer".
                                                        // Without '¤', the whole text is the title and there
                                                        // is no organiser.
                                                        int ipos = gp.command6.IndexOf('¤');
                                                        if (ipos != -1)
                                                        {
                                                            org1 = gp.command6.Substring(ipos + 1);
                                                            subject1 = gp.command6.Substring(0, ipos);
                                                        }
                                                        else
                                                        {
                                                            subject1 = gp.command6;
                                                        }
                                                        debug += "room:" + r.name + " must create a full event: startDate=" + gp.command4 + " enddate=" + gp.command5 + " name=" + subject1 + "\r\n";
                                                        AjouteDebug("room:" + r.name + " must create a full event: startDate=" + gp.command4 + " enddate=" + gp.command5 + " name=" + subject1);

                                                        TVTRoomBraraLinEventBDD ev1 = new TVTRoomBraraLinEventBDD();
                                                        ev1.batId = bat.id;
                                                        ev1.solId = t.idBElt;
                                                        ev1.roomId = r.id;
                                                        ev1.eventId = "";
                                                        ev1.StartDate = dt1;
                                                        ev1.EndDate = dt2;
                                                        ev1.title = subject1;
                                                        ev1.location = location1;
                                                        // With no organiser, description and lastModifiedBy
                                                        // keep whatever values a new TVTRoomBraraLinEventBDD
                                                        // starts with.
                                                        if (org1 != "")
                                                        {
                                                            ev1.description = "reserved by " + org1;
                                                            ev1.lastModifiedBy = org1;
                                                        }

                                                        // When the configuration has a time zone id, the
                                                        // parsed times are read as times in that zone and
                                                        // converted to the server's local time before they
                                                        // are stored.
                                                        if (t.btimezoneStd != "")
                                                        {
                                                            System.TimeZoneInfo timeZoneOptions, timeZoneLocal;
                                                            // FindSystemTimeZoneById throws for an unknown id
                                                            // instead of returning null. Such an id ends this
                                                            // entry in the catch below, before the event is
                                                            // added.
                                                            timeZoneOptions = TimeZoneInfo.FindSystemTimeZoneById(t.btimezoneStd);
                                                            timeZoneLocal = TimeZoneInfo.Local;
                                                            if ((timeZoneOptions != null) && (timeZoneLocal != null))
                                                            {
                                                                // The kind is set to Unspecified because
                                                                // ConvertTimeToUtc with an explicit source zone
                                                                // throws when a Local or Utc kind does not match
                                                                // that zone.
                                                                ev1.StartDate = DateTime.SpecifyKind(ev1.StartDate, DateTimeKind.Unspecified);
                                                                ev1.EndDate = DateTime.SpecifyKind(ev1.EndDate, DateTimeKind.Unspecified);

                                                                // For example, with a configured zone at UTC+1 and a
                                                                // server at UTC+0, a typed 09:30 becomes 08:30 UTC
                                                                // and is stored as 08:30 local.
                                                                System.DateTime dt3 = System.TimeZoneInfo.ConvertTimeToUtc(ev1.StartDate, timeZoneOptions);
                                                                ev1.StartDate = System.TimeZoneInfo.ConvertTimeFromUtc(dt3, timeZoneLocal);

                                                                dt3 = System.TimeZoneInfo.ConvertTimeToUtc(ev1.EndDate, timeZoneOptions);
                                                                ev1.EndDate = System.TimeZoneInfo.ConvertTimeFromUtc(dt3, timeZoneLocal);
                                                            }
                                                        }

                                                        myTVTHelper.TVT.tvtEVW.TVTRoomBraraLinEventAddSQL(ev1);
                                                        myTVTHelper.TVT.tvtEVW.RoomUpdateLastModifiedEventSQL(r.id);
                                                        myTVTHelper.TVT.tvtEVW.BatimentUpdateLastModifiedEventSQL(bat.id);

                                                        genereBookingFile(t, bat, r, true);

                                                        refaitEvenementsFloorsBraraLin(t, bat, r);
                                                    }
                                                    break;
                                                case 6: //ajouter des minutes à fin d'un event
                                                    {
                                                        // Code 6 extends an event with a chosen rounding:
                                                        // command4 is the event id, command5 is the minutes
                                                        // to add and command6 is the rounding step in
                                                        // minutes.
                                                        debug += "room:" + r.name + " must add " + gp.command5 + " minutes for appointment ID=" + gp.command4 + " arrondi=" + gp.command6 + "\r\n";

                                                        int min = 0;
                                                        int arrondi = 0;
                                                        try
                                                        {
                                                            min = Int32.Parse(gp.command5);
                                                        }
                                                        catch
                                                        {
                                                        }

                                                        try
                                                        {
                                                            // A rounding step that does not parse stays 0, which
                                                            // means no rounding.
                                                            arrondi = Int32.Parse(gp.command6);
                                                        }
                                                        catch
                                                        {
                                                        }

                                                        int id = 0;
                                                        try
                                                        {
                                                            id = Int32.Parse(gp.command4);
                                                        }
                                                        catch
                                                        {

                                                        }

                                                        if (id == 0)
                                                        {
                                                            debug += "cannot get appointment\r\n";
                                                        }
                                                        else
                                                        {
                                                            AjouteDebug("terminer un event  id=" + id.ToString());

                                                            List<TVTRoomBraraLinEventBDD> evl3 = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsSQL(id, "", 0, new DateTime(1900, 1, 1), 1);
                                                            if (evl3 == null)
                                                            {
                                                                debug += "terminer un event  no event";
                                                            }
                                                            else
                                                            {
                                                                TVTRoomBraraLinEventBDD ev3 = evl3[0];
                                                                if (ev3.roomId != r.id)
                                                                {
                                                                    debug += "terminer un event  not same room!";
                                                                }
                                                                else
                                                                {
                                                                    DateTime dt, dt1, dt2;

                                                                    dt = ev3.EndDate;

                                                                    dt1 = dt.AddMinutes(min);
                                                                    dt2 = dt1;

                                                                    // With a step of 0, the end is exactly the old end
                                                                    // plus min, including any seconds it had.
                                                                    if (arrondi != 0)
                                                                    {
                                                                        // A step of 15 uses the same quarter-hour rounding
                                                                        // as codes 1 and 2.
                                                                        if (arrondi == 15)
                                                                        {
                                                                            if (dt1.Minute == 0)
                                                                            {
                                                                                dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 0, 0);
                                                                            }
                                                                            if ((dt1.Minute > 0) && (dt1.Minute <= 15))
                                                                            {
                                                                                dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 15, 0);
                                                                            }
                                                                            if ((dt1.Minute > 15) && (dt1.Minute <= 30))
                                                                            {
                                                                                dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 30, 0);
                                                                            }
                                                                            if ((dt1.Minute > 30) && (dt1.Minute <= 45))
                                                                            {
                                                                                dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 45, 0);
                                                                            }
                                                                            if (dt1.Minute > 45)
                                                                            {
                                                                                dt1 = dt1.AddHours(1);
                                                                                dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 0, 0);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // This is an integer ceiling to the next multiple of
                                                                            // the step. For example, with a step of 10 and
                                                                            // minute 43, (43+9)/10 = 5, which gives 50. With
                                                                            // minute 40, (40+9)/10 = 4, which keeps 40.
                                                                            int rounded = ((dt1.Minute + arrondi - 1) / arrondi) * arrondi;

                                                                            // A result of 60 or more rolls over into the next
                                                                            // hour. For example, a step of 10 with minute 55
                                                                            // gives 60, which becomes :00 of the next hour. A
                                                                            // step of 7 with minute 58 gives 63, which becomes
                                                                            // :03 of the next hour.
                                                                            if (rounded >= 60)
                                                                            {
                                                                                dt1 = dt1.AddHours(1); rounded = rounded - 60;
                                                                            }
                                                                            dt2 = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, rounded, 0);
                                                                        }
                                                                    }

                                                                    // The new end is logged only when
                                                                    // BookingParams.modeDebug is on.
                                                                    if (BookingParams.modeDebug) AjouteDebug("Set end Time to " + dt2.ToString("yyyy-MM-dd HH:mm:ss"));

                                                                    ev3.EndDate = dt2;
                                                                    myTVTHelper.TVT.tvtEVW.TVTRoomBraraLinEventUpdateSQL(ev3);
                                                                    myTVTHelper.TVT.tvtEVW.RoomUpdateLastModifiedEventSQL(r.id);
                                                                    myTVTHelper.TVT.tvtEVW.BatimentUpdateLastModifiedEventSQL(bat.id);
                                                                    genereBookingFile(t, bat, r, true);
                                                                    refaitEvenementsFloorsBraraLin(t, bat, r);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case 7: //On confirme le booking
                                                    // Code 7 changes no event here. It passes the room
                                                    // id, command4 and the BraraLinDir folder to
                                                    // ajouteConfirmation and skips the stamps and the
                                                    // file regeneration.
                                                    ajouteConfirmation(r.id, gp.command4, myTVTHelper.TVT.BraraLinDir);
                                                    break;
                                            }
                                        }
                                    }
                                    catch (Exception e1)
                                    {
                                        // The message is stored in the class-level error field and
                                        // logged. The loop then goes on with the next entry.
                                        error = "traiteBraraLinCalendarEvents error1:" + e1.Message;
                                        debug += "traiteBraraLinCalendarEvents error1:" + e1.Message + "\r\n";
                                        AjouteDebug("traiteBraraLinCalendarEvents error1:" + e1.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This outer catch covers failures outside a single entry's try, such as a null
                // room. The reset below still runs after it.
                AjouteDebug("traiteBraraLinCalendarEvents Exception: " + e.Message);
            }

            // These two lines run on every call, including an empty list or an exception: the
            // room's pending change count is cleared and the time of this pass is recorded.
            r.change = 0;
            r.lastEWSDate = DateTime.Now;

            return s;
        }

        /// <summary>
        /// Rebuilds the TVTBooking for room r from the stored events over a window of days and
        /// passes it to gereSaveEvents. As a side effect it copies connection and day-count
        /// settings from the configuration t onto the room. Any exception is logged and swallowed.
        /// </summary>
        private void genereBookingFile(TVTBookingElt t, Batiment bat, Room r, bool force)
        {
            try
            {
                AjouteDebug("genereBookingFile:" + t.filename + " for batiment:" + bat.name
                                        + " for room:" + r.name);

                // A room whose calendarName is exactly "doNot" gets no booking file at all.
                if (r.calendarName =="doNot") return;

                // Bit 4 of the configuration flags is read here and stored later as the room's
                // bookinPolicy.
                bool t1 = getBitFromValue(t.flags, 4);
                    AjouteDebug("genereBookingFile Exchange for config:" + t.filename + " for batiment:" + bat.name
                                        + " for room:" + r.name);

                    TVTBooking evB = new TVTBooking();

                System.DateTime now;
                    now = System.DateTime.Now;
                    // The window starts at midnight today and spans nbreJours days, with at least
                    // 2. For example, an nbreJours of 1 gives midnight today to midnight two days
                    // later.
                    evB.startDate = new System.DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
                    int i = t.nbreJours;
                    if (i < 2) i = 2;
                    evB.endDate = evB.startDate.AddDays(i);
                    // The IPX800 URL, user and password are copied into the booking only when a
                    // URL is set, and each goes through encryptStringAndroid.
                    if (bat.IPX800URL != "")
                    {
                        evB.IPX800URL = encryptStringAndroid(bat.IPX800URL);
                        evB.IPX800User = encryptStringAndroid(bat.IPX800User);
                        evB.IPX800Password = encryptStringAndroid(bat.IPX800Password);
                    }

                    // The room's parfsMonCul becomes true when parfs or parfsNot is set. This code
                    // never sets it back to false.
                    bool parfsMonCul = false;
                    {
                        // A non-empty exchange2007URL takes priority and turns on
                        // exchange2007Mode. Otherwise the room takes exchange2010URL.
                        if ((t.exchange2007URL != null) && (t.exchange2007URL != ""))
                        {
                            r.url = t.exchange2007URL;
                            r.exchange2007Mode = true;
                        }
                        else
                        {
                            r.url = t.exchange2010URL;
                        }
                        // The room's own user is kept when it has one; an empty user is filled
                        // from the configuration.
                        if (r.user == "")
                        {
                            r.user = t.user;
                        }
                        // The password pair is copied only when both the plain and the crypted
                        // password of the room are empty, so a room with either one keeps its own.
                        if ((r.password == "") && (r.cryptedPassword == ""))
                        {
                            r.password = t.password;
                            r.cryptedPassword = t.cryptedPassword;
                        }
                        // The day counts are always overwritten from the configuration. nbreJour
                        // is then raised to at least 2 and is used both for the event query and
                        // for the cutoff below.
                        r.nbreJour = t.nbreJours;
                        r.nbreJour1 = t.nbreJours1;
                        r.nbreJour2 = t.nbreJours2;
                        if (r.nbreJour < 2) r.nbreJour = 2;
                        if (r.parfs || r.parfsNot)
                        {
                            parfsMonCul = true;
                        }
                        if (parfsMonCul)
                        {
                            r.parfsMonCul = true;
                        }

                        // t1 is bit 4 of t.flags, read above.
                        r.bookinPolicy = t1;


                        // The room's event list is emptied and bp is cleared before the rebuild,
                        // so no events from an earlier pass remain.
                        r.tvtr = new List<TVTRoomEvent>();
                        r.bp = null;

                        AjouteDebug("genereBookingFile for config name" + r.name + " id=" + r.id.ToString()
                    + " startDate=" + evB.startDate.ToShortDateString() + " " + evB.startDate.ToShortTimeString()
                    + " to " + evB.endDate.ToShortDateString() + " " + evB.endDate.ToShortTimeString());


                        //On vérifie les flags des events Exchange
                        bool flagIgnorePrivate = getBitFromValue(t.Flags1, 17);
                        // Bits 17 and 21 of Flags1 are read as flagIgnorePrivate and
                        // flagLimitDescription255. Both are only passed on to
                        // getTVTRoomBraraLinEvent.
                        bool flagLimitDescription255 = getBitFromValue(t.Flags1, 21);

                        // Both zones stay null when no time zone id is configured, and
                        // getTVTRoomEvent receives them as null.
                        System.TimeZoneInfo timeZoneOptions = null ;
                        System.TimeZoneInfo timeZoneLocal = null;

                        if (t.btimezoneStd != "")
                        {
                            timeZoneOptions = TimeZoneInfo.FindSystemTimeZoneById(t.btimezoneStd);
                            timeZoneLocal = TimeZoneInfo.Local;
                        }

                        //On regarde aussi les events BraraLin
                        int jour = r.nbreJour;
                        // jour is the number of days passed to both event queries.
                        if (jour == 0) jour = 1;
                        r.tvtr = new List<TVTRoomEvent>();
                        // This loads the room's stored single events starting from midnight today
                        // for jour days.
                        List<TVTRoomBraraLinEventBDD> evl = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsSQL(r.id, "", 6, evB.startDate, jour);

                        //On regarde les events Récurrents
                        List<TVTRoomBraraLinEventRecurBDD> evlr = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsRecurSQL(r.id, 4, evB.startDate, jour);
                        // Each recurrence record is turned into an event by cloning its master
                        // event and giving the clone the occurrence's own times.
                        if ((evlr != null) && (evlr.Count > 0))
                        {
                            // When there are recurrences but no single events, an empty list is
                            // created so that the occurrences still have a place to go.
                            if (evl == null) evl = new List<TVTRoomBraraLinEventBDD>();
                            for (int i11 = 0; i11 < evlr.Count; i11++)
                            {
                                // The master event is fetched by the recurrence's eventId. A
                                // recurrence whose master is not found is skipped.
                                List<TVTRoomBraraLinEventBDD> evl11 = myTVTHelper.TVT.tvtEVW.getTVTRoomBraraLinEventsSQL(evlr[i11].eventId, "", 0, now, 1);
                                if ((evl11 != null) && (evl11.Count > 0))
                                {
                                    // copie is used so that changing the times of one occurrence
                                    // does not touch the master or the other occurrences.
                                    TVTRoomBraraLinEventBDD evv11 = evl11[0].copie();
                                    evv11.StartDate = evlr[i11].StartDate;
                                    evv11.EndDate = evlr[i11].EndDate;
                                    // The occurrence counter is stored negated in compteur.
                                    int v = -evlr[i11].compteur;
                                    evv11.compteur = v;

                                    // recurrenceType 2 and recurringEventId link the occurrence
                                    // back to its master.
                                    evv11.recurrenceType = 2;
                                    evv11.recurringEventId = evlr[i11].eventId;

                                    evl.Add(evv11);
                                }
                            }
                        }


                        // A null or empty list leaves r.tvtr empty, and the booking still goes on
                        // to be saved.
                        if ((evl != null) && (evl.Count > 0))
                        {
                            AjouteDebug("genereBookingFile event count=" + evl.Count.ToString());

                            for (int i1 = 0; i1 < evl.Count; i1++)
                            {
                                // Each stored event is turned into a TVTRoomEvent with the privacy
                                // and description flags and the two time zones, and is added to
                                // the room's list.
                                TVTRoomEvent ev1 = getTVTRoomEvent(r, evl[i1], flagIgnorePrivate, flagLimitDescription255, timeZoneOptions, timeZoneLocal);
                                r.tvtr.Add(ev1);
                            }
                        }
                        else
                        {
                            AjouteDebug("genereBookingFile no event");
                        }


                        // rlu is copied from the configuration element onto the booking unchanged.
                        evB.rlu = t.rlu;

                        //les rooms
                        if (bat.Rooms.Count > 1)
                        {
                            // A building with more than one room lists all of its rooms in the
                            // booking; a building with one room lists only r.
                            for (int i1 = 0; i1 < bat.Rooms.Count; i1++)
                            {
                                TVTRoomInfo ri = bat.Rooms[i1].copieRI(0);
                                evB.TVTRoomInfos.Add(ri);
                            }
                        }
                        else
                        {
                            TVTRoomInfo ri = r.copieRI(0);
                            evB.TVTRoomInfos.Add(ri);
                        }

                        // With no events, the booking's lastModified and event list stay as a new
                        // TVTBooking sets them.
                        if (r.tvtr.Count > 0)
                        {
                            // The booking's lastModified is raised to the room's lastModified, and
                            // never lowered.
                            if (evB.lastModified < r.lastModified)
                            {
                                evB.lastModified = r.lastModified;
                            }


                            //on prend que les events de moins de Jour barre
                            now = System.DateTime.Now;
                            // The cutoff is midnight today plus nbreJour days. For example, with
                            // nbreJour 3 the booking keeps events that start before midnight three
                            // days from now.
                            now = new System.DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
                            now = now.AddDays(r.nbreJour);
                            for (int i11 = 0; i11 < r.tvtr.Count; i11++)
                            {
                                // Only events whose start is before the cutoff go into the
                                // booking; all converted events stay in r.tvtr.
                                if (r.tvtr[i11].startTime < now) evB.TVTRoomEvents.Add(r.tvtr[i11]);
                            }
                        }
                        // force is passed on as given. Every call in this file passes true, so the
                        // file is always rewritten.
                        gereSaveEvents(t, r, evB, force);
                }
            }
            catch (Exception e)
            {
                // The log text names chercheEvenements, not this method.
                AjouteDebug("chercheEvenements Exception: " + e.Message);
            }
        }


        /// <summary>
        /// Writes the booking to misc\booking\&lt;room id&gt;.xml under BraraLinDir. With force the
        /// file is always written. Without it, the new booking is compared with the file on disk.
        /// </summary>
        private void gereSaveEvents(TVTBookingElt Be, Room r, TVTBooking b, bool force)
        {
            //Save the file is change
            string filename2 = r.id.ToString() + ".xml";

            try
            {

                // logo, flags and calendarNum are copied onto the booking before the comparison,
                // so they take part in it.
                b.logo = Be.logo;
                b.flags = Be.flags;
                b.calendarNum = Be.calendarNum;
                // The file lives at misc\booking\<room id>.xml under myTVTHelper.TVT.BraraLinDir,
                // with one file per room id.
                string filenamepath = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + filename2;
                // The folders on the path are created before any read or write.
                myTVTHelper.TVT.creeTousDirectory(filenamepath);
                AjouteDebug("gereSaveEvents filename=" + filename2 + " for room=" + r.name);

                //Get the old booking
                    bool changes = true;
                    // changes starts true, so the file is written when force is set, when no old
                    // file exists, or when the old file cannot be loaded.
                    if (!force)
                    {
                        TVTBooking bold = new TVTBooking();
                        if (System.IO.File.Exists(filenamepath))
                        {
                            // A null result from load counts as no old file, and the new booking
                            // is then written.
                            bold = bold.load(filenamepath);
                            if (bold != null)
                            {
                                string s1 = "";
                                // A true result from compare is treated as meaning the two
                                // bookings match, so the write is skipped. A false result logs the
                                // text that compare put in s1.
                                bool diff = bold.compare(b, ref s1);
                                if (diff)
                                {
                                    changes = false;
                                }
                                else
                                {
                                    AjouteDebug("gereSaveEvents! pas les mêmes! " + s1);

                                }
                            }
                            else
                            {
                                AjouteDebug("gereSaveEvents: No old calendar file " + filenamepath);
                            }
                        }
                        else
                        {
                            AjouteDebug("gereSaveEvents:No old calendar file (1)" + filenamepath);
                        }
                    }

                    // The new booking is attached to the configuration element whether or not it
                    // is written to disk.
                    Be.b = b;

                    if (changes)
                    {
                        AjouteDebug("gereSaveEvents filename= " + filename2 + " Not same events for room=" + r.name + ". Events count=" + b.TVTRoomEvents.Count.ToString() + " tvt=" + r.tvtr.Count.ToString());
                        // metArgument runs only when the file is written.
                        Be.metArgument();

                        AjouteDebug("gereSaveEvents name2=" + Be.filename + " param1=" + Be.Param1);

                        // The three time zone fields are set after the comparison, so they never
                        // take part in it.
                        b.timeZone2 = Be.btimezone;
                        b.timeZoneID = Be.btimezoneStd;
                        b.timeZoneIANA = Be.btimezoneIANA;


                        // The file is written before the room is notified and before lastSaved is
                        // stamped.
                        b.write(filenamepath);

                        // avertirRoom runs only after a successful write.
                        avertirRoom(Be, r.id);

                        //Tout est ok, on peut dire que l'on a traité les events, ceci est marqué à cause des "change" à mettre à jour aussi
                        r.lastSaved = DateTime.Now;
                    }
            }
            catch (Exception e)
            {
                // Any failure while loading, comparing or writing is logged and swallowed.
                // r.lastSaved is then left unchanged.
                AjouteDebug("gereSaveEvents Exception: " + e.Message);
            }

        }


    }

}
