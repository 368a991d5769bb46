/*
 * Refreshes one room's booking list from an Exchange calendar through the EWS managed API, after
 * first writing any pending changes to that calendar. Pending work comes from the room's addEv and
 * addEv1 slots and from the GeneralParams job list gpl, and it runs before the search, so the
 * search already sees it. Each appointment found between _StartDate and _EndDate becomes a
 * TVTRoomEvent with times moved into the building's zone, and is appended to r.tvtr unless a name
 * filter or an automatic release drops it. Along the way the method can assign confirmation codes,
 * queue mail job files, shorten or delete bookings, and update the room's lastModified and
 * occupied state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Microsoft.Exchange.WebServices.Data;
using System.Globalization;
using QuaviZo.sources;

namespace QuaviZo.booking
{
    partial class bookingSystem
    {
        /// <summary>
        /// The result is returned through side effects on r, mainly the events appended to r.tvtr.
        /// fId selects the calendar folder, and null means the default Calendar. Be supplies the
        /// building time zone id and the flag that picks HTML or text bodies. modeStats suppresses
        /// confirmation codes. debugMess is only ever appended to. error is overwritten by each
        /// failure, so after the call it holds the last one.
        /// </summary>
        public void getAppointments2(ExchangeService myService, FolderId fId, Room r, Batiment bat, TVTBookingElt Be, bool doNotSaveID, List<GeneralParams> gpl, DateTime _StartDate, DateTime _EndDate, bool modeStats, ref String debugMess, ref String error)
        {
            // Each call adds a header line, so a caller that reuses the same string across rooms
            // gets one trace covering all of them.
            debugMess = debugMess + "getAppointments2E from " + _StartDate.ToLongDateString() + " to " + _EndDate.ToLongDateString() + "\r\n";

            // The window runs from _StartDate to _EndDate and is capped at BookingParams.maxEvents
            // items. An EWS calendar view expands recurring series into their single occurrences
            // inside that window.
            CalendarView view = new CalendarView(_StartDate, _EndDate, BookingParams.maxEvents);
            if (view == null)
            {
                debugMess = debugMess + "view is null! for room " + r.name + " for calendar " + r.calendarName + "\r\n";
                return;
            }
            // The search returns item ids only. The full property set is loaded for all found
            // items in one batch after the search.
            view.PropertySet = new PropertySet(BasePropertySet.IdOnly);

            CalendarFolder AK_Calendar;
            // With no folder id the default Calendar of the bound mailbox is used instead of a
            // specific room folder.
            if (fId != null)
                AK_Calendar = CalendarFolder.Bind(myService, fId);
            else
                AK_Calendar = CalendarFolder.Bind(myService, WellKnownFolderName.Calendar, new PropertySet());
            if (AK_Calendar == null)
            {
                debugMess = debugMess + "AK_Calendar is null! for room " + r.name + " for calendar " + r.calendarName + "\r\n";
                return;
            }

            try
            {
                // addEv is a one-shot booking request held on the room. It books from the current
                // minute for duree minutes, without the quarter-hour rounding that job 1 uses.
                // Example: at 10:07:42 with duree 20 the booking runs from 10:07 to 10:27.
                if (r.addEv != null)
                {
                    debugMess = debugMess + "room:" + r.name + " must add a Last Minute Booking event (1)\r\n";
                    int duree = r.addEv.duree; // les minutes désirées pour le créneau
                    DateTime dtStart = DateTime.Now;
                    // Seconds and fractions are dropped, so start and end fall on whole minutes.
                    DateTime dtStart1 = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, dtStart.Hour, dtStart.Minute, 0);
                    DateTime dtEnd = dtStart1.AddMinutes(duree);

                    Appointment appointment = new Appointment(myService);
                    appointment.Subject = bat.cleodeEventSubject;
                    appointment.Body = "automatic reservation by BraraLin due to sensor activity";

                    appointment.Start = new DateTime(dtStart1.Year, dtStart1.Month, dtStart1.Day, dtStart1.Hour, dtStart1.Minute, 0);
                    appointment.End = new DateTime(dtEnd.Year, dtEnd.Month, dtEnd.Day, dtEnd.Hour, dtEnd.Minute, 0);

                    appointment.Location = r.name;
                    // SendToNone saves the booking without mailing anyone.
                    appointment.Save(fId, SendInvitationsMode.SendToNone);

                    // This building-level log line is written only after Save returned. A throw
                    // skips it and goes to the catch.
                    AjouteDebugCleode(bat.id, "Room:" + r.name + " OK pour créer booking from " + appointment.Start.ToShortTimeString() + " to " + appointment.End.ToShortTimeString());
                    r.addEv = null;
                }
            }
            catch (Exception ce)
            {
                // The message replaces any earlier content of error. It is not appended.
                error = "addEv error:" + ce.Message;
                debugMess = debugMess + "addEv error:" + ce.Message + "\r\n";
                // Clearing the slot on failure too means a request that throws is dropped, not
                // retried on the next refresh.
                r.addEv = null;
            }

            try
            {
                // addEv1 asks to lengthen an existing booking, found by its item id, by duree
                // minutes. The new end is the old end plus those minutes, with no rounding.
                // Example: an end of 11:00 plus 15 becomes 11:15.
                if (r.addEv1 != null)
                {
                    debugMess = debugMess + "room:" + r.name + " must add " + r.addEv1.duree.ToString() + " minutes for appointment ID=" + r.addEv1.ID + "\r\n";
                    // Only subject, start, end and IsMeeting are loaded, which is all the update
                    // needs.
                    Appointment appointmentMod = Appointment.Bind(myService, r.addEv1.ID, new PropertySet(ItemSchema.Subject, AppointmentSchema.Start, AppointmentSchema.End, AppointmentSchema.IsMeeting));
                    if (appointmentMod != null)
                    {
                        DateTime dted = appointmentMod.End;
                        dted = dted.AddMinutes(r.addEv1.duree);
                        DateTime dtend = dted;
                        debugMess = debugMess + "Set end Time to " + dtend.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
                        appointmentMod.End = dtend;
                        // A meeting with attendees has the change sent to all of them with a copy
                        // saved. A plain appointment is updated silently. AlwaysOverwrite makes
                        // this write win over a concurrent change on the server.
                        SendInvitationsOrCancellationsMode sendmode = appointmentMod.IsMeeting ? SendInvitationsOrCancellationsMode.SendToAllAndSaveCopy : SendInvitationsOrCancellationsMode.SendToNone;
                        appointmentMod.Update(ConflictResolutionMode.AlwaysOverwrite, sendmode);
                        AjouteDebugCleode(bat.id, "Room:" + r.name + " OK pour étrendre jusqu'à " + appointmentMod.End.ToShortTimeString());
                    }
                    else
                    {
                        AjouteDebugCleode(bat.id, "Room:" + r.name + " doit étendre booking, mais événement non trouvé");

                    }
                    // The slot is reset whether or not the item was found, so a missing item is
                    // reported once and then forgotten.
                    r.addEv1 = null;
                }
            }
            catch (Exception ce)
            {
                error = "addEv1 error:" + ce.Message;
                debugMess = debugMess + "addEv1 error:" + ce.Message + "\r\n";
                r.addEv1 = null;
            }

            // A job belongs to this room when command1 parses to r.id and command2 equals r.name.
            // command3 selects the operation, and command4 to command6 carry its arguments. var10
            // is set before the job runs, so a job that throws is still marked done and is not run
            // again from the same list.
            try
            { 
                // GeneralParam.var10 vaut 1 si on a deja fait le job (donc eviter de le faire plusieurs fois!).
                if (gpl != null && gpl.Count > 0)
                {
                    // Every entry is visited in list order, so several jobs for the same room can
                    // run in one call.
                    for (int i = 0; i < gpl.Count; i++)
                    {
                        GeneralParams gp = gpl[i];
                        if (gp != null)
                        {
                            int configID = 0;
                            try
                            {
                                // An empty, null or non-numeric command1 leaves configID at 0.
                                // Such an entry can then only match a room whose id is 0.
                                configID = int.Parse(gp.command1);
                            }
                            catch
                            {
                            }
                            // This trace line is written for every entry, including entries meant
                            // for other rooms.
                            debugMess = debugMess + "configID: " + configID.ToString() + " idBElt:" + r.id.ToString() + "\r\n";

                            if (configID == r.id)
                            {

                                try
                                {

                                    // Both id and name must match. An entry whose name differs
                                    // from r.name is skipped and stays unmarked.
                                    if (gp.command2 == r.name && gp.var10 == 0)
                                    {

                                        gp.var10 = 1;
                                        debugMess = debugMess + "getAppointments gereJobs doit faire:" + gp.command3 + "\r\n";
                                        AjouteDebug("getAppointments gereJobs doit faire:" + gp.command3);

                                        int typeOp = 0;
                                        try
                                        {
                                            // int.Parse accepts leading zeros, so "03" already
                                            // yields 3. A parse failure leaves 0.
                                            typeOp = int.Parse(gp.command3);
                                        }
                                        catch
                                        {
                                        }

                                        debugMess = debugMess + "getAppointments gereJobs doit faire1:" + typeOp.ToString() + "\r\n";
                                        AjouteDebug("getAppointments gereJobs doit faire1:" + typeOp.ToString());

                                        // This runs only when typeOp is still 0, that is when
                                        // command3 was zero or did not parse.
                                        if (typeOp == 0)
                                        {
                                            if (gp.command3 == "01")
                                                typeOp = 1;
                                            if (gp.command3 == "02")
                                                typeOp = 2;
                                            if (gp.command3 == "03")
                                                typeOp = 3;
                                            if (gp.command3 == "04")
                                                typeOp = 4;
                                            if (gp.command3 == "05")
                                                typeOp = 5;
                                            if (gp.command3 == "06")
                                                typeOp = 6;
                                        }
                                        // Values outside 1 to 7, including 0, fall through with no
                                        // action, even though the job was already marked done
                                        // above.
                                        switch (typeOp)
                                        {
                                            case 1:
                                                debugMess = debugMess + "must add event\r\n";
                                                debugMess = debugMess + "room:" + r.name + " must add a Last Minute Booking event\r\n";
                                                AjouteDebug("room:" + r.name + " must add a Last Minute Booking event");

                                                // Job 1 books the room from now on. command4 gives
                                                // the length in minutes and becomes 0 when it does
                                                // not parse. command5, when not empty, names the
                                                // person in the subject.
                                                string roomName = gp.command2;
                                                int duree = 0;
                                                try
                                                {
                                                    duree = int.Parse(gp.command4); // les minutes désirées pour le créneau
                                                }
                                                catch
                                                {
                                                }
                                                debugMess = debugMess + "try to create event for room=" + roomName + " duration=" + duree.ToString() + " min\r\n";

                                                DateTime dtStart = DateTime.Now;
                                                DateTime dtStart1 = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, dtStart.Hour, dtStart.Minute, 0);
                                                // The raw end is now plus duree, then rounded up to
                                                // the next quarter hour, and an exact quarter is
                                                // kept. Example: at 10:07 with duree 30 the raw end
                                                // 10:37 becomes 10:45. At 10:52 with duree 0 the
                                                // minute passes 45, so one hour is added and the end
                                                // becomes 11:00. Adding the hour through AddHours
                                                // carries over midnight, so a raw end of 23:50
                                                // becomes 00:00 of the next day.
                                                dtStart = dtStart1.AddMinutes(duree);
                                                DateTime dtEnd = dtStart;
                                                if (dtStart.Minute == 0)
                                                {
                                                    dtEnd = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, dtStart.Hour, 0, 0);
                                                }
                                                if (dtStart.Minute > 0 && dtStart.Minute <= 15)
                                                {
                                                    dtEnd = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, dtStart.Hour, 15, 0);
                                                }
                                                if (dtStart.Minute > 15 && dtStart.Minute <= 30)
                                                {
                                                    dtEnd = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, dtStart.Hour, 30, 0);
                                                }
                                                if (dtStart.Minute > 30 && dtStart.Minute <= 45)
                                                {
                                                    dtEnd = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, dtStart.Hour, 45, 0);
                                                }
                                                if (dtStart.Minute > 45)
                                                {
                                                    dtStart = dtStart.AddHours(1);
                                                    dtEnd = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, dtStart.Hour, 0, 0);
                                                }

                                                Appointment appointment = new Appointment(myService);
                                                if (gp.command5 != "")
                                                {
                                                    appointment.Subject = "Last Minute Booking by " + gp.command5;
                                                }
                                                else
                                                {
                                                    appointment.Subject = "Last Minute Booking";
                                                }
                                                // Start uses the truncated current minute, not the
                                                // rounded value, so only the end moves with the
                                                // rounding.
                                                appointment.Start = new DateTime(dtStart1.Year, dtStart1.Month, dtStart1.Day, dtStart1.Hour, dtStart1.Minute, 0);
                                                appointment.End = new DateTime(dtEnd.Year, dtEnd.Month, dtEnd.Day, dtEnd.Hour, dtEnd.Minute, 0);
                                                appointment.Location = roomName;
                                                // The booking is saved without invitations. The
                                                // location is the room name taken from the job.
                                                appointment.Save(fId, SendInvitationsMode.SendToNone);
                                                break;
                                            case 2:
                                                // Job 2 lengthens the item whose id is in command4
                                                // by command5 minutes, which become 0 when they do
                                                // not parse. The new end is then rounded up to a
                                                // quarter hour with the same table as job 1.
                                                debugMess = debugMess + "room:" + r.name + " must add " + gp.command5 + " minutes for appointment ID=" + gp.command4 + "\r\n";
                                                int nbMinut = 0;
                                                try
                                                {
                                                    nbMinut = int.Parse(gp.command5);
                                                }
                                                catch
                                                {
                                                }
                                                Appointment appointmentMod = Appointment.Bind(myService, gp.command4, new PropertySet(ItemSchema.Subject, AppointmentSchema.Start, AppointmentSchema.End, AppointmentSchema.IsMeeting));
                                                if (appointmentMod != null)
                                                {
                                                    DateTime dted = appointmentMod.End;
                                                    // Example: an end of 10:40 plus 10 minutes gives
                                                    // 10:50, which is past 45 and becomes 11:00. An end
                                                    // of 10:20 plus 10 gives 10:30, which stays 10:30.
                                                    dted = dted.AddMinutes(nbMinut);
                                                    DateTime dtend = dted;
                                                    if (dted.Minute == 0)
                                                    {
                                                        dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 0, 0);
                                                    }
                                                    if (dted.Minute > 0 && dted.Minute <= 15)
                                                    {
                                                        dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 15, 0);
                                                    }
                                                    if (dted.Minute > 15 && dted.Minute <= 30)
                                                    {
                                                        dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 30, 0);
                                                    }
                                                    if (dted.Minute > 30 && dted.Minute <= 45)
                                                    {
                                                        dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 45, 0);
                                                    }
                                                    if (dted.Minute > 45)
                                                    {
                                                        dted = dted.AddHours(1);
                                                        dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 0, 0);
                                                    }
                                                    debugMess = debugMess + "Set end Time to " + dtend.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
                                                    appointmentMod.End = dtend;
                                                    SendInvitationsOrCancellationsMode sendmode = appointmentMod.IsMeeting ? SendInvitationsOrCancellationsMode.SendToAllAndSaveCopy : SendInvitationsOrCancellationsMode.SendToNone;
                                                    // With modeSpecialPost set, a booking that would
                                                    // last five minutes or less is hard-deleted instead
                                                    // of updated. The length is the absolute number of
                                                    // seconds between start and new end. Example: start
                                                    // 10:00 and new end 10:04 give 240 seconds, so the
                                                    // item is deleted. An end of 10:06 gives 360
                                                    // seconds, so it is updated.
                                                    if (BookingParams.modeSpecialPost)
                                                    {
                                                        DateTime dted1 = appointmentMod.End;
                                                        DateTime dtst = appointmentMod.Start;
                                                        TimeSpan ts = dted1.Subtract(dtst);
                                                        // The cast to int drops fractions of a second. The
                                                        // sign flip measures an end that lies before the
                                                        // start by its size.
                                                        int dd = (int)ts.TotalSeconds;
                                                        if (dd < 0)
                                                            dd = -dd;
                                                        if (dd <= 300)// inf a 5 minutes
                                                        {
                                                            appointmentMod.Delete(DeleteMode.HardDelete);
                                                        }
                                                        else
                                                        {
                                                            appointmentMod.Update(ConflictResolutionMode.AlwaysOverwrite, sendmode);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        appointmentMod.Update(ConflictResolutionMode.AlwaysOverwrite, sendmode);
                                                    }
                                                }
                                                else
                                                {
                                                    debugMess = debugMess + "cannot get appointment\r\n";
                                                }
                                                break;
                                            case 3:
                                                // Job 3 ends the item in command4 now. The end
                                                // becomes the current minute, or one minute after
                                                // the start when the booking has not begun yet, so
                                                // the end never lies before the start.
                                                debugMess = debugMess + "room:" + r.name + " must end event ID=" + gp.command4 + "\r\n";
                                                AjouteDebug("room:" + r.name + " must end event ID=" + gp.command4);
                                                Appointment appointmentMod1 = Appointment.Bind(myService, gp.command4, new PropertySet(ItemSchema.Subject, AppointmentSchema.Start, AppointmentSchema.End, AppointmentSchema.IsMeeting));
                                                if (appointmentMod1 != null)
                                                {
                                                    DateTime dted = DateTime.Now;
                                                    dted = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, dted.Minute, 0);
                                                    // Example: a booking starting at 14:00 that is ended
                                                    // at 13:40 gets the end 14:01. That one-minute
                                                    // length is then deleted under modeSpecialPost.
                                                    if (appointmentMod1.Start > dted)
                                                    {
                                                        dted = appointmentMod1.Start.AddMinutes(1); ;
                                                    }
                                                    DateTime dtend = dted;
                                                    appointmentMod1.End = dtend;
                                                    SendInvitationsOrCancellationsMode sendmode = appointmentMod1.IsMeeting ? SendInvitationsOrCancellationsMode.SendToAllAndSaveCopy : SendInvitationsOrCancellationsMode.SendToNone;
                                                    // Same five-minute rule as job 2. A booking started
                                                    // at 10:00 and ended at 10:03 lasts 180 seconds and
                                                    // is removed outright.
                                                    if (BookingParams.modeSpecialPost)
                                                    {
                                                        DateTime dted1 = appointmentMod1.End;
                                                        DateTime dtst = appointmentMod1.Start;
                                                        TimeSpan ts = dted1.Subtract(dtst);
                                                        int dd = (int)ts.TotalSeconds;
                                                        if (dd < 0)
                                                            dd = -dd;
                                                        if (dd <= 300)// inf a 5 minutes
                                                        {
                                                            appointmentMod1.Delete(DeleteMode.HardDelete);
                                                        }
                                                        else
                                                        {
                                                            appointmentMod1.Update(ConflictResolutionMode.AlwaysOverwrite, sendmode);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        appointmentMod1.Update(ConflictResolutionMode.AlwaysOverwrite, sendmode);
                                                    }
                                                }
                                                else
                                                {
                                                    debugMess = debugMess + "cannot get appointment\r\n";
                                                }
                                                break;
                                            case 4:
                                                // Job 4 hard-deletes the item in command4. If the
                                                // item carries this service's extended data with a
                                                // confirmation code, a cancellation mail job for its
                                                // author is queued first.
                                                debugMess = debugMess + "room:" + r.name + " must delete event ID=" + gp.command4 + "\r\n";
                                                AjouteDebug("room:" + r.name + " must delete event ID=" + gp.command4);
                                                // The bind also loads Organizer and the extended
                                                // property, since the cancellation mail needs both.
                                                Appointment appointmentMod2 = Appointment.Bind(myService, gp.command4, new PropertySet(ItemSchema.Subject, AppointmentSchema.Start, AppointmentSchema.End, AppointmentSchema.Organizer, _extendedPropEventId));
                                                if (appointmentMod2 != null)
                                                {
                                                    try
                                                    {
                                                        // delete event only...must check if is a ress - room event created by cleode/tvtcore
                                                        if (appointmentMod2.ExtendedProperties != null && appointmentMod2.ExtendedProperties.Count > 0)
                                                        {
                                                            String extended = "";
                                                            for (int j = 0; j < appointmentMod2.ExtendedProperties.Count; j++)
                                                            {
                                                                // When several properties share the property set id,
                                                                // the last one read wins.
                                                                if (appointmentMod2.ExtendedProperties[j].PropertyDefinition.PropertySetId == _extendedPropEventId.PropertySetId)
                                                                {
                                                                    extended = appointmentMod2.ExtendedProperties[j].Value.ToString();
                                                                }
                                                            }
                                                            if (extended != "")
                                                            {
                                                                // putArgument1 parses the stored text into fields.
                                                                // The mail is prepared only when that text yields a
                                                                // non-empty confCode.
                                                                TVTRoomEventBDD rev = new TVTRoomEventBDD();
                                                                rev.Param1 = extended;
                                                                rev.putArgument1();
                                                                AjouteDebug("room:" + r.name + " extended=" + extended + " confCode=" + rev.confCode);

                                                                if (rev.confCode != "")
                                                                {
                                                                    // send a sorry message, got a confcode
                                                                    string subject = "";
                                                                    string organizerName = "";
                                                                    string organizerEMail = "";
                                                                    try
                                                                    {
                                                                        if (appointmentMod2.Subject != null)
                                                                            subject = appointmentMod2.Subject;
                                                                        // Subject and organizer are read inside their own
                                                                        // try, so a read failure leaves them empty without
                                                                        // stopping the mail.
                                                                        EmailAddress organizerMod = appointmentMod2.Organizer;
                                                                        if (organizerMod != null)
                                                                        {
                                                                            organizerName += organizerMod.Name;
                                                                            organizerEMail += organizerMod.Address.ToString();
                                                                        }
                                                                    }
                                                                    catch
                                                                    {
                                                                    }
                                                                    // An author address stored in the extended data
                                                                    // takes priority over the organizer address reported
                                                                    // by the server.
                                                                    if (rev.authorEmail != "")
                                                                    {
                                                                        organizerEMail = rev.authorEmail;
                                                                    }
                                                                    DateTime startt = new DateTime(1900, 1, 1);
                                                                    DateTime endt = new DateTime(1900, 1, 1);

                                                                    if (appointmentMod2.Start != null)
                                                                    {

                                                                        DateTime start = Convert.ToDateTime(appointmentMod2.Start);
                                                                        startt = start;
                                                                    }

                                                                    if (appointmentMod2.End != null)
                                                                    {
                                                                        DateTime end = Convert.ToDateTime(appointmentMod2.End);
                                                                        endt = end;
                                                                    }

                                                                    AjouteDebug("room:" + r.name + " organizerEMail=" + organizerEMail + " subject=" + subject + " startt = " + startt.ToShortDateString() + " endt=" + endt.ToShortDateString());


                                                                    // Without any address no mail file is written, but
                                                                    // the item is still deleted below.
                                                                    if (organizerEMail != "")
                                                                    {

                                                                        GeneralParams wpar = new GeneralParams();
                                                                        CultureInfo culture = new CultureInfo("fr-FR");
                                                                        string msg = "Bonjour,<br/>";
                                                                        msg = msg + "Votre réservation pour la salle " + r.name + "<br/>";
                                                                        msg = msg + "du " + startt.ToString("yyyy-MM-dd HH:mm") + " au " + endt.ToString("yyyy-MM-dd HH:mm") + ",<br/>";
                                                                        msg = msg + "Titre: " + subject + ",<br/>";
                                                                        msg = msg + "A été automatiquement annulée, suite à l'absence de confirmation de votre part 15mn après le début de la réunion.<br/>";
                                                                        msg = msg + "<br/>";
                                                                        msg = msg + "Mail généré automatiquement par le serveur BraraLin";
                                                                        // The last dash-separated group of a fresh GUID,
                                                                        // twelve hex digits, names the job file, so each
                                                                        // queued mail gets its own file.
                                                                        Guid guid = Guid.NewGuid();
                                                                        string guid1 = guid.ToString();
                                                                        int pos4 = guid1.LastIndexOf('-');
                                                                        if (pos4 != -1)
                                                                        {
                                                                            guid1 = guid1.Substring(pos4 + 1);
                                                                        }
                                                                        // The mail is not sent by this method. The request
                                                                        // is written as an XML job file into a jobs folder
                                                                        // under the options directory.
                                                                        string doFile = myTVTHelper.BraraLinOptionsDir + @"\prive\dotNET\QuaviZoScanner\jobs\mail_" + guid1 + ".xml";
                                                                        myTVTHelper.creeTousDirectory(doFile);

                                                                        // In the job file command3 holds the recipient,
                                                                        // command1 the subject text and command2 the HTML
                                                                        // body. var7 is set to 1, as in the confirmation
                                                                        // mail further down.
                                                                        wpar.command3 = organizerEMail;
                                                                        string roomLabel = r.signageName;
                                                                        // The subject uses the signage name and falls back
                                                                        // to the room name when that is empty.
                                                                        if (roomLabel == "")
                                                                            roomLabel = r.name;
                                                                        wpar.command1 = "Annulation Réservation salle " + roomLabel;
                                                                        wpar.command2 = msg;

                                                                        wpar.var7 = 1;
                                                                        wpar.write(doFile);
                                                                    }
                                                                }
                                                            }

                                                        }
                                                        else
                                                        {
                                                            AjouteDebug("room:" + r.name + " no extended property");
                                                        }

                                                    }
                                                    catch
                                                    {
                                                    }
                                                    // The delete runs whether the mail step worked,
                                                    // failed or was skipped. A failure of the delete
                                                    // itself goes to the per-job catch.
                                                    appointmentMod2.Delete(DeleteMode.HardDelete);
                                                }
                                                else
                                                {
                                                    debugMess = debugMess + "cannot get appointment\r\n";
                                                }
                                                break;

                                            case 5:
                                                {
                                                    // Job 5 creates a booking with explicit times.
                                                    // command4 and command5 must match dd/MM/yyyy HH:mm
                                                    // exactly, otherwise ParseExact throws, the per-job
                                                    // catch records it, and nothing is saved.
                                                    debugMess = debugMess + "must create a full event\r\n";
                                                    string roomName2 = gp.command2;
                                                    debugMess = debugMess + "startDate " + gp.command4 + " enddate" + gp.command5 + "\r\n";
                                                    AjouteDebug("startDate " + gp.command4 + " enddate" + gp.command5);
                                                    CultureInfo culture = new CultureInfo("fr-FR");
                                                    DateTime startDate = DateTime.ParseExact(gp.command4, "dd'/'MM'/'yyyy HH:mm", culture);
                                                    DateTime endDate = DateTime.ParseExact(gp.command5, "dd'/'MM'/'yyyy HH:mm", culture);

                                                    Appointment fullAppointment = new Appointment(myService);
                                                    string command7 = "";
                                                    string command8 = "";
                                                    // command6 holds the subject, optionally followed by
                                                    // '¤' and a name for the body. Example:
                                                    // "Board¤Sales" gives the subject Board and the body
                                                    // "reserved by Sales". Without '¤' the whole text
                                                    // becomes the subject and no body is set.
                                                    int pos4 = gp.command6.IndexOf('¤');
                                                    if (pos4 != -1)
                                                    {
                                                        command8 = gp.command6.Substring(pos4 + 1);
                                                        command7 = gp.command6.Substring(0, pos4);
                                                    }
                                                    else
                                                    {
                                                        command7 = gp.command6;
                                                    }
                                                    fullAppointment.Subject = command7;
                                                    if (command8 != "")
                                                    {
                                                        fullAppointment.Body = "reserved by " + command8;
                                                    }
                                                    fullAppointment.Start = startDate;
                                                    fullAppointment.End = endDate;

                                                    // The parsed times are wall-clock times in the
                                                    // building's zone and are moved into the server's
                                                    // local zone before saving. Example: 10:00 in a
                                                    // UTC+1 building on a UTC server is saved as 09:00.
                                                    // An unknown zone id makes FindSystemTimeZoneById
                                                    // throw, and that is caught per job.
                                                    if (Be.btimezoneStd != "")
                                                    {
                                                        TimeZoneInfo BatTimeZone = TimeZoneInfo.FindSystemTimeZoneById(Be.btimezoneStd);
                                                        TimeZoneInfo timezoneInfo = TimeZoneInfo.Local;
                                                        if (BatTimeZone != null && timezoneInfo != null)
                                                        {
                                                            // ConvertTimeToUtc with an explicit source zone
                                                            // throws for a Local-kind value when the source zone
                                                            // is not the local one. Resetting the kind to
                                                            // Unspecified lets the value be read as building
                                                            // time.
                                                            fullAppointment.Start = DateTime.SpecifyKind(fullAppointment.Start, DateTimeKind.Unspecified);
                                                            fullAppointment.End = DateTime.SpecifyKind(fullAppointment.End, DateTimeKind.Unspecified);
                                                            DateTime appointmentTempUTCTime = TimeZoneInfo.ConvertTimeToUtc(fullAppointment.Start, BatTimeZone);
                                                            fullAppointment.Start = TimeZoneInfo.ConvertTimeFromUtc(appointmentTempUTCTime, timezoneInfo);
                                                            appointmentTempUTCTime = TimeZoneInfo.ConvertTimeToUtc(fullAppointment.End, BatTimeZone);
                                                            fullAppointment.End = TimeZoneInfo.ConvertTimeFromUtc(appointmentTempUTCTime, timezoneInfo);
                                                        }
                                                    }
                                                    fullAppointment.Location = roomName2;
                                                    fullAppointment.Save(fId, SendInvitationsMode.SendToNone);
                                                    debugMess = debugMess + "room:" + r.name + " must create a full event: startDate=" + gp.command4 + " enddate=" + gp.command5 + " name=" + command7 + "\r\n";
                                                    AjouteDebug("room:" + r.name + " must create a full event: startDate=" + gp.command4 + " enddate=" + gp.command5 + " name=" + command7);

                                                    break;
                                                }
                                            case 6:
                                                // add time to an existing event
                                                debugMess = debugMess + "room:" + r.name + " must add " + gp.command5 + " minutes for appointment ID=" + gp.command4 + " arrondi=" + gp.command6 + "\r\n";
                                                // Job 6 works like job 2 but takes the rounding step
                                                // from command6. A step of 0, or one that does not
                                                // parse, keeps the exact end. A step of 15 uses the
                                                // quarter-hour table. Any other step rounds the
                                                // minute up to a multiple of that step.
                                                int nbMinut1 = 0;
                                                int arrondi = 0;
                                                try
                                                {
                                                    nbMinut1 = int.Parse(gp.command5);
                                                }
                                                catch
                                                {
                                                }
                                                try
                                                {
                                                    arrondi = int.Parse(gp.command6);
                                                }
                                                catch
                                                {
                                                }
                                                Appointment appointmentMod3 = Appointment.Bind(myService, gp.command4, new PropertySet(ItemSchema.Subject, AppointmentSchema.Start, AppointmentSchema.End, AppointmentSchema.IsMeeting));
                                                if (appointmentMod3 != null)
                                                {
                                                    DateTime dted = appointmentMod3.End;
                                                    dted = dted.AddMinutes(nbMinut1);
                                                    DateTime dtend = dted;
                                                    if (arrondi != 0)
                                                    {
                                                        if (arrondi == 15)
                                                        {
                                                            if (dted.Minute == 0)
                                                            {
                                                                dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 0, 0);
                                                            }
                                                            if (dted.Minute > 0 && dted.Minute <= 15)
                                                            {
                                                                dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 15, 0);
                                                            }
                                                            if (dted.Minute > 15 && dted.Minute <= 30)
                                                            {
                                                                dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 30, 0);
                                                            }
                                                            if (dted.Minute > 30 && dted.Minute <= 45)
                                                            {
                                                                dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 45, 0);
                                                            }
                                                            if (dted.Minute > 45)
                                                            {
                                                                dted = dted.AddHours(1);
                                                                dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, 0, 0);
                                                            }
                                                        }
                                                        else
                                                        {

                                                            // This is a ceiling to a multiple of arrondi, and
                                                            // results of 60 or more roll into the next hour.
                                                            // With arrondi 10, minute 37 gives (37+9)/10*10 =
                                                            // 40, and minute 55 gives 60, so the hour advances
                                                            // with minute 0. With arrondi 7, minute 58 gives 63,
                                                            // which becomes minute 3 of the next hour.
                                                            int arrM = (((dted.Minute + arrondi - 1) / arrondi) * arrondi);
                                                            if (arrM >= 60)
                                                            {
                                                                dted = dted.AddHours(1);
                                                                arrM -= 60;
                                                            }
                                                            dtend = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, arrM, 0);

                                                        }

                                                    }
                                                    // This job logs the final end only when
                                                    // BookingParams.modeDebug is on.
                                                    if (BookingParams.modeDebug)
                                                        AjouteDebug("Set end Time to " + dtend.ToString("yyyy-MM-dd HH:mm:ss"));
                                                    appointmentMod3.End = dtend;
                                                    SendInvitationsOrCancellationsMode sendmode = appointmentMod3.IsMeeting ? SendInvitationsOrCancellationsMode.SendToAllAndSaveCopy : SendInvitationsOrCancellationsMode.SendToNone;
                                                    // Same five-minute delete rule as jobs 2 and 3,
                                                    // applied to the rounded end.
                                                    if (BookingParams.modeSpecialPost)
                                                    {
                                                        DateTime dted1 = appointmentMod3.End;
                                                        DateTime dtst = appointmentMod3.Start;
                                                        TimeSpan ts = dted1.Subtract(dtst);
                                                        int dd = (int)ts.TotalSeconds;
                                                        if (dd < 0)
                                                            dd = -dd;
                                                        if (dd <= 300)// inf a 5 minutes
                                                        {
                                                            appointmentMod3.Delete(DeleteMode.HardDelete);
                                                        }
                                                        else
                                                        {
                                                            appointmentMod3.Update(ConflictResolutionMode.AlwaysOverwrite, sendmode);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        appointmentMod3.Update(ConflictResolutionMode.AlwaysOverwrite, sendmode);
                                                    }
                                                }
                                                else
                                                {
                                                    debugMess = debugMess + "cannot get appointment\r\n";
                                                }
                                                break;

                                            case 7:
                                                // envoyer un message de confirmation
                                                ajouteConfirmation(r.id, gp.command4, myTVTHelper.TVT.BraraLinDir);
                                                break;
                                        }
                                    }

                                }
                                catch (Exception ce)
                                {
                                    // Per-job catch: a failing job is logged to error, debugMess
                                    // and the debug log, and the loop goes on with the next entry.
                                    error = "getAppointments error1:" + ce.Message;
                                    debugMess = debugMess + "getAppointments error1:" + ce.Message + "\r\n";
                                    AjouteDebug("getAppointments error1:" + ce.Message);
                                }

                            }

                        }
                    }
                }
            }
            catch (Exception ce)
            {
                // Catches failures outside a single job, such as a bad list entry, and the
                // remaining entries are then skipped.
                error = "getAppointments error2:" + ce.Message;
                debugMess = debugMess + "getAppointments error2:" + ce.Message + "\r\n";
            }

            // Unlike the job section, the search runs outside any try. An EWS failure here reaches
            // the caller after the writes above have already been made.
            FindItemsResults<Appointment> AK_appointments = AK_Calendar.FindAppointments(view);
            if (AK_appointments == null)
            {
                debugMess = debugMess + "AK_appointments is null! for room " + r.name + " for calendar " + r.calendarName + "\r\n";
                return;
            }

            // With no items the method returns early and r.tvtr is left as it was.
            if (AK_appointments.Items.Count == 0)
            {
                debugMess = debugMess + "no appointment!\r\n";
                return;
            }

            debugMess = debugMess + "Count: " + AK_appointments.Items.Count.ToString() + "\r\n";

            PropertySet propertySet = new PropertySet(BasePropertySet.FirstClassProperties);
            propertySet.Add(ItemSchema.Body);
            // Bit 27 of Be.Flags1, read through getBitFromValue, picks an HTML body when set and
            // plain text otherwise. The same bit later decides how the body becomes the
            // description.
            bool doHTML = getBitFromValue(Be.Flags1, 27);
            if (doHTML)
            {
                propertySet.RequestedBodyType = BodyType.HTML;
            }
            else
            {
                propertySet.RequestedBodyType = BodyType.Text;
            }
            propertySet.Add(AppointmentSchema.AppointmentState);
            propertySet.Add(AppointmentSchema.MyResponseType);
            propertySet.Add(ItemSchema.Sensitivity);
            propertySet.Add(ItemSchema.Subject);
            propertySet.Add(ItemSchema.Id);
            propertySet.Add(AppointmentSchema.Start);
            propertySet.Add(AppointmentSchema.End);
            propertySet.Add(ItemSchema.LastModifiedTime);
            propertySet.Add(AppointmentSchema.Location);
            propertySet.Add(ItemSchema.Attachments);
            propertySet.Add(ItemSchema.Categories);
            propertySet.Add(AppointmentSchema.Organizer);
            propertySet.Add(AppointmentSchema.Resources);
            propertySet.Add(AppointmentSchema.RequiredAttendees);
            propertySet.Add(AppointmentSchema.OptionalAttendees);
            propertySet.Add(AppointmentSchema.IsRecurring);
            propertySet.Add(AppointmentSchema.AppointmentType);
            // recup extended id
            propertySet.Add(_extendedPropEventId);

            // One batched request loads these properties for every found item. The extended
            // property is requested here so that it later shows up in ExtendedProperties.
            myService.LoadPropertiesForItems(AK_appointments, propertySet);

            foreach (Appointment app in AK_appointments)
            {
                // Each item becomes one TVTRoomEvent carrying the room's id, name and signage
                // name. The signage name falls back to the room name when it is empty.
                TVTRoomEvent oneRes = new TVTRoomEvent();
                oneRes.room_name = r.name;
                oneRes.signage_name = r.signageName;
                if (oneRes.signage_name == "")
                    oneRes.signage_name = oneRes.room_name;

                // recupre le Id de l'event chez exchange...
                oneRes.idEvent = app.Id.ToString();

                oneRes.id = r.id;
                try
                {
                    // The subject read is guarded, so an item whose subject cannot be read gets an
                    // empty name.
                    if (app.Subject != null)
                        oneRes.name = app.Subject;
                    else
                        oneRes.name = "";
                }
                catch
                {
                    oneRes.name = "";
                }

                try
                {
                    // Private or confidential items show "Confidential" in place of their subject.
                    if (app.Sensitivity == Sensitivity.Private || app.Sensitivity == Sensitivity.Confidential)
                    {
                        oneRes.name = "Confidential";
                    }
                }
                catch
                {
                }

                // With an empty btimezoneStd both zones stay null, and every time below is kept in
                // the server's local zone. FindSystemTimeZoneById is outside any try here, so an
                // unknown zone id ends the whole call.
                TimeZoneInfo BatTimeZone = null;
                TimeZoneInfo timezoneInfo = null;
                if (Be.btimezoneStd != "")
                {
                    BatTimeZone = TimeZoneInfo.FindSystemTimeZoneById(Be.btimezoneStd);
                    timezoneInfo = TimeZoneInfo.Local;
                }

                try
                {
                    // Times read from the server are treated as server-local and moved into the
                    // building's zone, the reverse of job 5. Example: 09:00 on a UTC server
                    // becomes 10:00 for a UTC+1 building.
                    DateTime LastModified = Convert.ToDateTime(app.LastModifiedTime);
                    if (BatTimeZone != null && timezoneInfo != null)
                    {
                        DateTime appointmentTempUTCTime = TimeZoneInfo.ConvertTimeToUtc(LastModified, timezoneInfo);
                        LastModified = TimeZoneInfo.ConvertTimeFromUtc(appointmentTempUTCTime, BatTimeZone);
                    }
                    // r.lastModified only moves forward. It keeps the latest converted
                    // modification time of any item seen.
                    if (r.lastModified < LastModified)
                        r.lastModified = LastModified;

                    if (app.Start != null)
                    {
                        DateTime EventQueryStartDate = Convert.ToDateTime(app.Start);
                        if (BatTimeZone != null && timezoneInfo != null)
                        {
                            DateTime appointmentTempUTCTime = TimeZoneInfo.ConvertTimeToUtc(EventQueryStartDate, timezoneInfo);
                            EventQueryStartDate = TimeZoneInfo.ConvertTimeFromUtc(appointmentTempUTCTime, BatTimeZone);
                        }
                        oneRes.start_time = EventQueryStartDate.ToString("yyyy-MM-dd HH:mm:ss");
                        oneRes.startTime = EventQueryStartDate;
                    }
                    else
                    {
                        // When the start cannot be read, the event gets a placeholder text and the
                        // sentinel that the release check below calls no. That sentinel keeps such
                        // events out of automatic release.
                        oneRes.start_time = "1900-01-01 00:00:00";
                        oneRes.startTime = new DateTime(2000, 1, 1);
                    }
                }
                catch
                {
                    oneRes.start_time = "1900-01-01 00:00:00";
                    oneRes.startTime = new DateTime(2000, 1, 1);
                }
                try
                {
                    if (app.End != null)
                    {

                        // The end gets the same zone shift and the same placeholder on failure as
                        // the start.
                        DateTime EventQueryEndDate = Convert.ToDateTime(app.End);
                        if (BatTimeZone != null && timezoneInfo != null)
                        {
                            DateTime appointmentTempUTCTime = TimeZoneInfo.ConvertTimeToUtc(EventQueryEndDate, timezoneInfo);
                            EventQueryEndDate = TimeZoneInfo.ConvertTimeFromUtc(appointmentTempUTCTime, BatTimeZone);
                        }
                        oneRes.end_time = EventQueryEndDate.ToString("yyyy-MM-dd HH:mm:ss");
                        oneRes.endTime = EventQueryEndDate;
                    }
                    else
                    {
                        oneRes.end_time = "1900-01-01 00:00:00";
                        oneRes.endTime = new DateTime(2000, 1, 1);
                    }
                }
                catch
                {
                    oneRes.end_time = "1900-01-01 00:00:00";
                    oneRes.endTime = new DateTime(2000, 1, 1);
                }

                // do booking from
                string from = "";
                string organizerName = "";
                string organizerEMail = "";
                try
                {
                    // The organizer's display name and address become author and authorMail. A
                    // read failure leaves both empty.
                    EmailAddress organizer = app.Organizer;
                    if (organizer != null)
                    {
                        organizerName += organizer.Name;
                        organizerEMail += organizer.Address.ToString();
                    }
                    if (app.Resources != null && app.Resources.Count > 0)
                    {
                        foreach (Attendee attendee in app.Resources)
                        {
                            if (from == "")
                                from = attendee.Name;
                            else
                                from = from + "," + attendee.Name;
                        }
                    }
                }
                catch
                {
                }
                oneRes.author = organizerName;
                oneRes.authorMail = organizerEMail;
                String allCats = "";
                try
                {
                    if (app.Categories != null && app.Categories.Count > 0)
                    {
                        foreach (string cat in app.Categories)
                        {
                            if (allCats.Equals(""))
                                allCats = cat;
                            else
                                allCats = allCats + "," + cat;
                        }
                    }
                }
                catch
                {
                }
                oneRes.categories = allCats;

                // location
                try
                {
                    // Location is copied only when it is non-empty, otherwise oneRes.location
                    // keeps its default.
                    if (app.Location != null && !app.Location.Equals(""))
                    {
                        oneRes.location = app.Location;
                        debugMess = debugMess + "location:" + oneRes.location + "\r\n";
                    }
                }
                catch
                {
                }
                // do booking participants
                from = "";
                try
                {
                    // Participants are display names only: required attendees first, then optional
                    // ones, joined by commas.
                    if (app.RequiredAttendees != null && app.RequiredAttendees.Count > 0)
                    {
                        foreach (Attendee attendee in app.RequiredAttendees)
                        {
                            if (from == "")
                                from = attendee.Name;
                            else
                                from = from + "," + attendee.Name;
                        }
                    }
                }
                catch
                {
                }
                oneRes.participants = from;
                from = "";
                try
                {
                    if (app.OptionalAttendees != null && app.OptionalAttendees.Count > 0)
                    {
                        foreach (Attendee attendee in app.OptionalAttendees)
                        {
                            if (from == "")
                                from = attendee.Name;
                            else
                                from = from + "," + attendee.Name;
                        }
                    }
                }
                catch
                {
                }
                // Optional names are appended only when there are some, so no stray comma is
                // produced.
                if (from != "")
                {
                    if (oneRes.participants != "")
                        oneRes.participants = oneRes.participants + "," + from;
                    else
                        oneRes.participants = from;
                }

                string description = "";
                try
                {
                    MessageBody msgBody = app.Body;
                    if (msgBody != null && msgBody.Text != null)
                    {
                        doHTML = getBitFromValue(Be.Flags1, 27);
                        if (doHTML)
                        {
                            String message = msgBody.Text;
                            // In HTML mode the body is cut from the first "<div" up to, but not
                            // including, "</body". If no "<div" is found, the whole HTML is kept.
                            int ptdeb = message.IndexOf("<div");
                            if (ptdeb != -1)
                            {
                                message = message.Substring(ptdeb);
                                ptdeb = message.IndexOf("</body");
                                if (ptdeb != -1)
                                {
                                    message = message.Substring(0, ptdeb);
                                }
                            }
                            // The kept HTML is encoded as UTF-8 and wrapped in a base64 data URI,
                            // so the markup travels as a single opaque string.
                            byte[] bytes = Encoding.UTF8.GetBytes(message);
                            String base64 = Convert.ToBase64String(bytes);
                            description = "data:application/xml;base64," + base64;
                        }
                        else
                        {
                            // In text mode the body is trimmed and everything from the first run
                            // of underscores onward is dropped. Example:
                            // "Agenda\r\n________\r\nJoin online" becomes "Agenda". A body that
                            // starts with the underscores gives an empty description.
                            description = msgBody.Text.Trim();
                            if (description.Contains("________"))
                            {
                                int ptdeb = description.IndexOf("________");
                                if (ptdeb != -1)
                                {
                                    if (ptdeb != 0)
                                    {
                                        description = description.Substring(0, ptdeb);
                                        description = description.Trim();
                                    }
                                    else
                                    {
                                        description = "";
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e1)
                {
                    // A body failure is logged and leaves the description empty, and the event is
                    // still processed.
                    debugMess = debugMess + "Exchange description error  for room " + r.name + " error=" + e1.Message + "\r\n";
                }
                oneRes.description = description;
                // attachement
                try
                {
                    if (app.HasAttachments)
                    {
                        bool isLogo = false;
                        // check if no image (logo) in these attachments
                        String logoFile = myTVTHelper.TVT.BraraLinDir + @"\misc\booking\logo_" + Be.idBElt.ToString() + ".txt";
                        if (File.Exists(logoFile))
                        {
                            AjouteDebug("logoFile detected");
                            isLogo = true;
                        }
                        AttachmentCollection allAtt = app.Attachments;
                        if (allAtt != null)
                        {
                            int pt = 0;
                            // Only the first three entries are examined, not the first three
                            // accepted ones. A logo in fourth place is never seen.
                            for (int attind = 0; attind < allAtt.Count && attind < 3; attind++)
                            {
                                FileAttachment fileAttachment = allAtt[attind] as FileAttachment;
                                // An attached item, such as a forwarded mail, is not a file and is skipped.
                                bool isOK = fileAttachment != null;
                                if (isLogo && isOK)
                                {
                                    isOK = false;
                                    String attName = fileAttachment.Name;
                                    attName = attName.ToLower();
                                    if (attName.StartsWith("logo"))
                                    {
                                        isOK = true;
                                    }
                                }
                                // pt counts accepted attachments and picks slot 1, 2 or 3. It
                                // advances even when downloadFileExchange returns an empty path,
                                // so that slot stays empty and the next file goes to the following
                                // slot.
                                if (isOK)
                                {
                                    String attFile = downloadFileExchange(fileAttachment);
                                    if (attFile != "")
                                    {
                                        switch (pt)
                                        {
                                            case 0:
                                                oneRes.attName1 = fileAttachment.Name;
                                                oneRes.attachment1 = attFile;
                                                break;
                                            case 1:
                                                oneRes.attName2 = fileAttachment.Name;
                                                oneRes.attachment2 = attFile;
                                                break;
                                            case 2:
                                                oneRes.attName3 = fileAttachment.Name;
                                                oneRes.attachment3 = attFile;
                                                break;
                                        }
                                    }
                                    pt++;
                                }

                            }
                        }
                    }
                }
                catch (Exception e2)
                {
                    // Attachment failures are only logged, and the event keeps any slots already
                    // filled.
                    AjouteDebug("room " + r.name + " att exception=" + e2.Message);

                }

                // ajoute synchro support
                String extended = "";
                // The service's own data lives in one extended property, and the last matching
                // property wins. The value is empty for items that carry no such property.
                if (app.ExtendedProperties != null && app.ExtendedProperties.Count > 0)
                {
                    for (int i = 0; i < app.ExtendedProperties.Count; i++)
                    {
                        if (app.ExtendedProperties[i].PropertyDefinition.PropertySetId == _extendedPropEventId.PropertySetId)
                        {
                            extended = app.ExtendedProperties[i].Value.ToString();
                        }
                    }
                }
                debugMess = debugMess + "Room: " + r.name + " Appointment:" + oneRes.name + " start_time: " + oneRes.start_time + " end_time: " + oneRes.end_time + "\r\n";

                // si event cree par BraraLin/cleode, recupere les infos
                if (extended != "")
                {
                    // Fields parsed by putArgument1 are copied onto the event, including any
                    // confirmation code already stored on the item.
                    TVTRoomEventBDD rev = new TVTRoomEventBDD();
                    rev.Param1 = extended;
                    rev.putArgument1();
                    oneRes.status = rev.status;
                    oneRes.linked = rev.linked;
                    oneRes.synchro = rev.synchro;
                    oneRes.realAuthor = rev.author;
                    oneRes.extented = rev.Param1;
                    oneRes.confCode = rev.confCode;
                    debugMess = debugMess + "Room: " + r.name + " synchro=" + oneRes.synchro + " extented=" + extended + "\r\n";


                }

                // recurrenceType is 1 for a series master, 2 for an occurrence and 3 for a
                // modified occurrence. Single items keep the default.
                if (app.AppointmentType == AppointmentType.Occurrence || app.AppointmentType == AppointmentType.Exception || app.AppointmentType == AppointmentType.RecurringMaster)
                {
                    if (app.AppointmentType == AppointmentType.Occurrence)
                    {
                        oneRes.recurrenceType = 2;
                    }
                    if (app.AppointmentType == AppointmentType.Exception)
                    {
                        oneRes.recurrenceType = 3;
                    }
                    if (app.AppointmentType == AppointmentType.RecurringMaster)
                    {
                        oneRes.recurrenceType = 1;
                    }
                }
                // confirmation de code
                // on ajoute le code de confirmation
                // puis message a l'auteur - seul le code
                try
                {
                    if (r.codeConfirmation && !modeStats)
                    {
                        // A code is generated only for rooms with codeConfirmation on, never in
                        // stats mode, and only when the event's extended data holds none yet.
                        // Events created outside this service start with an empty extended
                        // string and get one too.
                        if (oneRes.confCode == "")
                        {
                            // il faut ajouter le code quelque part...
                            int user = 100000000;
                            // createUniqueIDSQL is called with a fixed user value, and its result
                            // becomes the code.
                            int uniqueID = myTVTHelper.TVT.tvtEVW.createUniqueIDSQL(user);
                            AjouteDebug("uniqueID:" + uniqueID.ToString() + " for user:" + user.ToString());
                            oneRes.confCode = uniqueID.ToString();

                            // The code is merged into the item's existing extended data: the old
                            // text is parsed, confCode is replaced, faitArgument is called, and
                            // rev.Param1 is written back. SendToNone keeps attendees from
                            // receiving an update for this change.
                            TVTRoomEventBDD rev = new TVTRoomEventBDD();
                            rev.Param1 = extended;
                            rev.putArgument1();
                            rev.confCode = oneRes.confCode;
                            rev.faitArgument();

                            app.SetExtendedProperty(_extendedPropEventId, rev.Param1);
                            app.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);
                            AjouteDebug("uniqueID updated authorMail=" + oneRes.authorMail + " rev.author=" + rev.author + " rev.authorEmail=" + rev.authorEmail);

                            // An author address in the extended data replaces the organizer
                            // address. The confirmation mail is queued only when some address is
                            // known.
                            if (rev.authorEmail != "")
                            {
                                oneRes.authorMail = rev.authorEmail;
                            }
                            if (oneRes.authorMail != "")
                            {
                                Guid guid = Guid.NewGuid();
                                string guid1 = guid.ToString();
                                int pos4 = guid1.LastIndexOf('-');
                                if (pos4 != -1)
                                {
                                    guid1 = guid1.Substring(pos4 + 1);
                                    String doFile = myTVTHelper.BraraLinOptionsDir + @"\prive\dotNET\QuaviZoScanner\jobs\mail_" + guid1 + ".xml";
                                    myTVTHelper.creeTousDirectory(doFile);
                                    AjouteDebug("uniqueID configFile=" + doFile);

                                    GeneralParams wpar = new GeneralParams();
                                    CultureInfo culture = new CultureInfo("fr-FR");
                                    string msg = "Bonjour,<br/>";
                                    msg = msg + "Votre réservation pour la salle " + r.name + "<br/>";
                                    msg = msg + "Du " + oneRes.startTime.ToString("yyyy-MM-dd HH:mm") + " au " + oneRes.endTime.ToString("yyyy-MM-dd HH:mm") + ",<br/>";
                                    msg = msg + "Titre: " + oneRes.name + ",<br/>";
                                    msg = msg + "a été effectuée<br/>";
                                    msg = msg + "Le code de réservation est: <br/>";
                                    msg = msg + uniqueID.ToString() + "<br/>";
                                    msg = msg + "<br/>";
                                    msg = msg + "Mail généré automatiquement par le serveur BraraLin<br/>";

                                    // An address without "@" sends the mail to a fixed fallback
                                    // mailbox instead, and a note is added to the body.
                                    if (oneRes.authorMail == "" || !oneRes.authorMail.Contains("@"))
                                    {
                                        msg = msg + "no authorMail...<br/>";
                                        wpar.command3 = "admin@scheduler.example";
                                    }
                                    else
                                    {
                                        wpar.command3 = oneRes.authorMail;
                                    }
                                    string roomName = r.signageName;
                                    if (roomName == "")
                                        roomName = r.name;
                                    // The subject uses the signage name and falls back to the room
                                    // name, as in the cancellation mail.
                                    wpar.command1 = "Code de confirmation pour Réservation salle " + roomName;
                                    wpar.command2 = msg;

                                    wpar.var7 = 1;
                                    wpar.write(doFile);
                                }

                            }
                        }
                    }
                }
                catch
                {
                }
                // doadd decides whether the event reaches r.tvtr. The name filters and the
                // automatic release below can clear it. Any failure in the code step above was
                // dropped silently.
                bool doadd = true;

                // With parfs set, only events whose name starts with "0001" or "001" are kept, and
                // that leading text is removed from the name.
                if (r.parfs)
                {
                    doadd = false;
                    if (oneRes.name.StartsWith("0001"))
                    {
                        oneRes.name = oneRes.name.Substring(4);
                        doadd = true;
                    }
                    // This check runs after the "0001" strip, so "0001001Standup" loses both
                    // prefixes and becomes "Standup".
                    if (oneRes.name.StartsWith("001"))
                    {
                        oneRes.name = oneRes.name.Substring(3);
                        doadd = true;
                    }
                }
                // parfsNot tests the name as parfs left it. With both flags set, a name that parfs
                // stripped is dropped only if another prefix remains.
                if (r.parfsNot)
                {
                    if (oneRes.name.StartsWith("0001"))
                    {
                        doadd = false;
                    }
                    if (oneRes.name.StartsWith("001"))
                    {
                        doadd = false;
                    }
                }
                debugMess = debugMess + "r.parfs=" + r.parfs.ToString() + " r.parfsNot=" + r.parfsNot.ToString() + " doit=" + doadd.ToString() + "\r\n";

                // parfsMonCul removes a leading number followed by a space. "12 Review" becomes
                // "Review", while "0 Review" and "Team Review" keep their names, because zero and
                // non-numeric words leave pos at 0. It runs after the filters, so it never changes
                // doadd.
                if (r.parfsMonCul)
                {
                    string s1 = oneRes.name;
                    int pos = s1.IndexOf(' ');
                    if (pos != -1)
                    {
                        string s2 = s1.Substring(0, pos);
                        s1 = s1.Substring(pos + 1);
                        pos = 0;
                        try
                        {
                            pos = int.Parse(s2);
                        }
                        catch
                        {
                        }
                        if (pos != 0)
                        {
                            oneRes.name = s1;
                        }
                    }
                }

                // on libère la salle si nécessaire, et on ne garde pas l'event
                DateTime no = new DateTime(2000, 1, 1);
                if (oneRes.endTime != no && oneRes.startTime != no)
                {
                    DateTime now = DateTime.Now;
                    // Auto-release is only considered while the current time is inside the event,
                    // bounds included, compared with the item's server-local times (oneRes holds
                    // them in the building's zone). Past and future events are always added
                    // unless a name filter drops them.
                    if (now >= app.Start && now <= app.End)
                    {
                        // now is during the appointment
                        bool watTimeToDo = false;
                        // regardeSiDoitLibererSalle decides, from the room, the building and the
                        // start, whether the room should be freed now.
                        bool doDelete = regardeSiDoitLibererSalle(r, bat, app.Start, ref watTimeToDo);
                        if (doDelete)
                        {
                            AjouteDebug("must end appointment " + oneRes.name + " sur inactivité\r\n");
                            debugMess = debugMess + "must end appointment " + oneRes.name + " sur inactivité\r\n";
                            // The end becomes the current minute, or one minute after the start
                            // when the start is later. Example: a booking from 09:00 released at
                            // 09:17:30 ends at 09:17. The listed event's end is set to the same
                            // value.
                            DateTime dted = DateTime.Now;
                            dted = new DateTime(dted.Year, dted.Month, dted.Day, dted.Hour, dted.Minute, 0);
                            if (app.Start > dted)
                            {
                                dted = app.Start.AddMinutes(1); ;
                            }
                            DateTime dtend = dted;
                            app.End = dtend;

                            oneRes.end_time = dtend.ToString("yyyy-MM-dd HH:mm:ss");
                            oneRes.endTime = dtend;
                            // Occupancy is cleared in memory and in the database only when it was
                            // set, so a room that is already free is not written again.
                            if (r.occupied)
                            {
                                r.occupied = false;
                                // MAJ BDD
                                myTVTHelper.TVT.tvtEVW.RoomUpdateOccupiedSQL(r.id, r.occupied);
                            }

                            SendInvitationsOrCancellationsMode sendmode = app.IsMeeting ? SendInvitationsOrCancellationsMode.SendToAllAndSaveCopy : SendInvitationsOrCancellationsMode.SendToNone;
                            // Same five-minute rule: released at 09:04 after a 09:00 start, the
                            // item is deleted instead of shortened.
                            if (BookingParams.modeSpecialPost)
                            {
                                DateTime dted1 = app.End;
                                DateTime dtst = app.Start;
                                TimeSpan ts = dted1.Subtract(dtst);
                                int dd = (int)ts.TotalSeconds;
                                if (dd < 0)
                                    dd = -dd;
                                if (dd <= 300)// inf a 5 minutes
                                {
                                    app.Delete(DeleteMode.HardDelete);
                                }
                                else
                                {
                                    app.Update(ConflictResolutionMode.AlwaysOverwrite, sendmode);
                                }
                            }
                            else
                            {
                                app.Update(ConflictResolutionMode.AlwaysOverwrite, sendmode);
                            }

                            AjouteDebugCleode(bat.id, "Room:" + r.name + " doit libérer, termine à " + app.End.ToShortTimeString());

                            // A released event is not added to the list, whether it was shortened
                            // or deleted.
                            doadd = false;
                        }
                    }
                }
                // On tente d'accepter la reunion pour certaines salles auditorium
                // si le nom de la salle commence par auditorium
                bool doTry = false;
                // Automatic acceptance applies only to four fixed room ids, and only when the room
                // name starts with "auditorium" in any case.
                if (r.id == 152 && r.name.ToLower().StartsWith("auditorium"))
                {
                    doTry = true;
                }
                if (r.id == 153 && r.name.ToLower().StartsWith("auditorium"))
                {
                    doTry = true;
                }
                if (r.id == 154 && r.name.ToLower().StartsWith("auditorium"))
                {
                    doTry = true;
                }
                if (r.id == 166 && r.name.ToLower().StartsWith("auditorium"))
                {
                    doTry = true;
                }
                if (doTry)
                {
                    AjouteDebug("!!!Auditorium détecté AppointmentState=" + app.AppointmentState.ToString() + " MyResponseType=" + app.MyResponseType.ToString());
                    // The item must be in state "3" with a tentative own response, and an optional
                    // attendee with one fixed address must already have accepted. Accept(true)
                    // then accepts and sends the response, and a failure is only logged.
                    if (app.AppointmentState.ToString() == "3" && app.MyResponseType.ToString() == "Tentative")
                    {
                        AjouteDebug("!!!Auditorium détecté1");
                        AjouteDebug("!!!Auditorium title=" + oneRes.name + " start" + oneRes.startTime.ToString() + " end=" + oneRes.endTime.ToString());

                        if (app.OptionalAttendees != null)
                        {
                            for (int attind = 0; attind < app.OptionalAttendees.Count; attind++)
                            {
                                AjouteDebug("Optional attendee - " + app.OptionalAttendees[attind].Address + ": " + app.OptionalAttendees[attind].ResponseType.Value.ToString());
                                if (app.OptionalAttendees[attind].Address == "roombooking@venue.example" && app.OptionalAttendees[attind].ResponseType.Value.ToString() == "Accept")
                                {
                                    // on l'accepte !!
                                    AjouteDebug("!!!Auditorium détecté2 !!");
                                    try
                                    {
                                        CalendarActionResults response = app.Accept(true);
                                        if (response != null)
                                        {
                                            AjouteDebug("!!!Auditorium détecté3 !!");
                                            AjouteDebug("!!!Auditorium détecté AppointmentState=" + response.Appointment.AppointmentState.ToString() + " MyResponseType=" + response.Appointment.MyResponseType.ToString());

                                        }
                                    }
                                    catch (Exception e)
                                    {

                                        AjouteDebug("!!! Auditorium Exception: " + e.Message);

                                    }

                                }
                            }
                        }

                    }

                }

                // r.tvtr is only appended to here. This method never clears it, so events from
                // earlier calls stay unless something else empties the list.
                if (doadd)
                {
                    debugMess = debugMess + "Add:" + oneRes.name + "\r\n";
                    debugMess = debugMess + "Add1:" + oneRes.description + "\r\n";
                    r.tvtr.Add(oneRes);
                }
            }

            return;

        }

    }
}
