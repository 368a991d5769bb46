/*
 * Creates or updates a room's Exchange calendar appointment from a booking record and returns the
 * item id, or an empty string when nothing is kept. For a record with no event id, it resolves the
 * target calendar folder and builds the appointment: body, times shifted from the booking's time
 * zone to server time, attachments, an optional confirmation code, an extended property and an
 * optional recurrence. It then saves the appointment and reads back the items in the same time
 * span to look for overlaps. On an overlap it deletes the new item and records the clash in
 * rev.reason. For a record that has an id, it binds the existing item and either changes only the
 * subject or rewrites its content, updating it without notices. The room's service is fetched
 * first when missing, and exceptions are logged and turned into an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;
using Microsoft.Exchange.WebServices.Data;
using QuaviZo.sources;

namespace QuaviZo.booking
{

    internal partial class bookingSystem
    {
        /// <summary>
        /// Returns the Exchange item id on success and "" on failure, on a conflict or when no
        /// folder is resolved, so callers must read "" as no booking. rev is changed in place:
        /// reason is cleared, and eventId, CreatedDate, lastModifiedDate, confCode and the argument
        /// fields may be filled. After a conflict, rev.eventId still holds the id of the item that
        /// was deleted.
        /// </summary>
        public async Task<string> creeEventE(TVTBookingElt Be, Batiment bat, Room r, TVTRoomEventBDD rev)
        {
            string debugMess = "";
            try
            {
                AjouteDebug("creeEventE " + rev.title + " room=" + r.name + " r.calendarName=" + r.calendarName);
                // Cleared up front so a reason from an earlier call does not linger; only the
                // overlap branch sets it again.
                rev.reason = "";


                // When the room has no calendarId, calendarName is read as a comma-separated list
                // of folder entries.
                string PublicFolder = r.calendarName;


                // GetExchangeService is awaited with the room so that the Bind, Save and Find
                // calls below can use r.myService.
                if (r.myService == null)
                {
                    await GetExchangeService(Be, r);

                }
                Appointment appointment;

                // A null or empty eventId means a new appointment is created; any other value
                // takes the update path further down.
                if ((rev.eventId == null) ||(rev.eventId == ""))
                {
                    AjouteDebug("rev.eventId=null");
                    // Folder resolution order: a non-empty calendarId wins; otherwise an empty
                    // calendarName selects the account's default Calendar; otherwise each
                    // comma-separated entry is tried.
                    FolderId fId = null;
                    if (r.calendarId != "")
                    {
                        // The string converts implicitly to a FolderId that holds it as a unique
                        // folder id.
                        fId = r.calendarId;
                    }

                    else
                        if (PublicFolder == "")
                    {
                        // Binding with an empty PropertySet only fetches the id of the default
                        // calendar, without loading other properties.
                        fId = CalendarFolder.Bind(r.myService, WellKnownFolderName.Calendar, new PropertySet()).Id;
                    }
                    else
                    { // multi path...

                        // Entries are handled in order. An "ID:" or "mail:" entry always replaces
                        // fId, while a plain name is looked up only while fId is still null. For
                        // "Team,ID:X", the name is searched first and then replaced by X.
                        List<string> folderPaths = PublicFolder.Split(',').ToList();
                        if (folderPaths.Count > 0)
                        {
                            for (int fp = 0; fp < folderPaths.Count; fp++)
                            {
                                if (folderPaths[fp].StartsWith("ID:"))
                                {
                                    // Substring(3) drops the "ID:" prefix, and the rest becomes a
                                    // folder unique id.
                                    fId = folderPaths[fp].Substring(3);

                                }
                                else
                                if (folderPaths[fp].StartsWith("mail:"))
                                {
                                    // Substring(5) drops "mail:"; the rest is taken as a mailbox
                                    // address, and that mailbox's default Calendar folder is
                                    // targeted.
                                    fId = new FolderId(WellKnownFolderName.Calendar, folderPaths[fp].Substring(5));

                                }
                                else
                                {
                                    // A plain name is searched for under three roots in turn: the
                                    // default Calendar, the public folders root, then the
                                    // mailbox's top folder. The first non-null result from
                                    // FindPublicFolder stops the search.
                                    Folder myPublicFoldersRoot;
                                    if (fId == null)
                                    {
                                        myPublicFoldersRoot = Folder.Bind(r.myService, WellKnownFolderName.Calendar);
                                        if (myPublicFoldersRoot != null)
                                        {
                                            fId = FindPublicFolder(r.myService, myPublicFoldersRoot.Id, folderPaths[fp]);
                                        }
                                    }
                                    if (fId == null)
                                    {
                                        myPublicFoldersRoot = Folder.Bind(r.myService, WellKnownFolderName.PublicFoldersRoot);
                                        if (myPublicFoldersRoot != null)
                                        {
                                            fId = FindPublicFolder(r.myService, myPublicFoldersRoot.Id, folderPaths[fp]);
                                        }
                                    }

                                    if (fId == null)
                                    {
                                        myPublicFoldersRoot = Folder.Bind(r.myService, WellKnownFolderName.MsgFolderRoot);
                                        if (myPublicFoldersRoot != null)
                                        {
                                            fId = FindPublicFolder(r.myService, myPublicFoldersRoot.Id, folderPaths[fp]);
                                        }
                                    }
                                }



                            }
                        }
                    }
                    // fId can still be null here, and calling ToString on null throws. The empty
                    // catch lets creation continue to the null check that comes before Save.
                    try
                    {

                        AjouteDebug("fid:" + fId.ToString());
                    }
                    catch
                    {
                    }

                    // The appointment is built in memory only; nothing reaches the server until
                    // Save.
                    appointment = new Appointment(r.myService);

                    // Set the properties on the meeting object to create the meeting.
                    appointment.Subject = rev.title;
                    // A description with the data URI prefix carries base64 UTF-8 text. The
                    // 28-character prefix is cut off, the rest is decoded and set as an HTML body.
                    // Any other description is assigned through the implicit conversion from
                    // string. Invalid base64 throws and ends in the outer catch with an empty
                    // result.
                    if ((rev.description != null) && (rev.description.StartsWith("data:application/xml;base64,")))
                    {
                        string s = rev.description.Substring(28);
                        byte[] data = Convert.FromBase64String(s);
                        s = Encoding.UTF8.GetString(data);
                        appointment.Body = new MessageBody(BodyType.HTML, s);
                    }
                    else
                        appointment.Body = rev.description;
                    AjouteDebug("rev.StartDate=" + rev.StartDate.ToShortTimeString() + " rev.EndDate=" + rev.EndDate.ToShortTimeString());
                    // These raw times stay in place when the booking has no time zone set;
                    // otherwise the block below replaces them.
                    appointment.Start = rev.StartDate;
                    appointment.End = rev.EndDate;
                    if (Be.btimezoneStd != "")
                    {
                        // FindSystemTimeZoneById throws for an unknown id, which sends control to
                        // the outer catch and returns "".
                        var zone = TimeZoneInfo.FindSystemTimeZoneById(Be.btimezoneStd);
                        var localZone = TimeZoneInfo.Local;
                        if ((zone != null) && (localZone != null))
                        {

                            rev.StartDate = DateTime.SpecifyKind(rev.StartDate, DateTimeKind.Unspecified);
                            rev.EndDate = DateTime.SpecifyKind(rev.EndDate, DateTimeKind.Unspecified);
                            // ConvertTimeToUtc throws when a Local-kind value is paired with a
                            // non-local zone, so the kind is cleared first. With the booking zone
                            // at UTC+2 and the server at UTC, 10:00 in rev becomes 08:00 on the
                            // appointment. rev itself keeps the booking-zone wall time; the
                            // conflict view is built from the appointment's times, and the items
                            // found are moved back into the zone before being compared with rev.
                            var dtt = TimeZoneInfo.ConvertTimeToUtc(rev.StartDate, zone);
                            appointment.Start = TimeZoneInfo.ConvertTimeFromUtc(dtt, localZone);
                            dtt = TimeZoneInfo.ConvertTimeToUtc(rev.EndDate, zone);
                            appointment.End = TimeZoneInfo.ConvertTimeFromUtc(dtt, localZone);

                        }
                    }
                    AjouteDebug("suite appointment.Start=" + appointment.Start.ToShortTimeString() + " appointment.End=" + appointment.End.ToShortTimeString());




                    appointment.Location = r.name;
                    AjouteDebug("attachmentP1");
                    // Location is set to the room name before the three attachment slots of the
                    // record are passed to addAttachments.
                    addAttachments( appointment, rev.attachment1, rev.attachment2,  rev.attachment3);

                    // Both timestamps take the same instant, so a new record starts with created
                    // equal to last modified. faitArgument runs here and again after a
                    // confirmation code is assigned.
                    rev.CreatedDate = DateTime.Now;
                    rev.lastModifiedDate = rev.CreatedDate;
                    rev.faitArgument();

                    // A code is generated only when the room requires one and the record has none
                    // yet. The integer from createUniqueIDSQL is stored as its decimal string.
                    if (r.codeConfirmation)
                    {
                        
                        if (rev.confCode == "")
                        {
                            int userId = 100000000;
                            
                            int id = myTVTHelper.TVT.tvtEVW.createUniqueIDSQL(userId);
                            rev.putArgument1();
                            rev.confCode = id.ToString();

                            rev.faitArgument();

                        }

                    } 

                    // A non-empty Param1 is written to the item as the extended property
                    // _extendedPropEventId; an empty one sets nothing.
                    if (rev.Param1 != "")
                    {
                        
                        appointment.SetExtendedProperty(_extendedPropEventId, rev.Param1);
                    }
                    AjouteDebug("attachmentP1a");
                    // A failure while building the recurrence is logged and nothing is saved, so the
                    // caller gets "" rather than a booking without its recurrence.
                    try
                    {
                        if (rev.myRecurBooking != null)
                        {

                            // Recurrence dates in rev.myRecurBooking are strings parsed with
                            // French culture, so day comes before month; a string that does not
                            // parse throws into the catch below.
                            CultureInfo culture = new CultureInfo("fr-FR");
                            // dtr defaults to the appointment start, already in server time, and
                            // is replaced by startDate when one is given. It seeds the pattern and
                            // is also the lower bound used for the end date check.
                            DateTime dtr = appointment.Start;
                            AjouteDebug("rev.myRecurBooking.startDate=" + rev.myRecurBooking.startDate);
                            if (rev.myRecurBooking.startDate != "")
                            {
                                dtr = DateTime.Parse(rev.myRecurBooking.startDate, culture);

                            }
                            AjouteDebug("rev.myRecurBooking.recurrenceType=" + rev.myRecurBooking.recurrenceType);
                            // recurrenceType 0 to 3 selects a daily, weekly, monthly or yearly
                            // pattern. Any other value leaves Recurrence unset, so the item is
                            // saved as a single event.
                            switch (rev.myRecurBooking.recurrenceType)
                            {


                                case 0:
                                    AjouteDebug("rev.myRecurBooking.dailyEveryMode=" + rev.myRecurBooking.dailyEveryMode);
                                    // An interval of 0 becomes 1, meaning every day, and the
                                    // corrected value is written back into rev.myRecurBooking.
                                    if (rev.myRecurBooking.dailyEveryMode == 0)
                                        rev.myRecurBooking.dailyEveryMode = 1;

                                    appointment.Recurrence = new Recurrence.DailyPattern(dtr, rev.myRecurBooking.dailyEveryMode);
                                    break;
                                case 1:
                                    // weeklyEvery 0 becomes 1, meaning every week; like the other
                                    // defaults, the correction is stored back on the record.
                                    if (rev.myRecurBooking.weeklyEvery == 0)
                                        rev.myRecurBooking.weeklyEvery = 1;
                                    List<DayOfTheWeek> dow1 = new List<DayOfTheWeek>();
                                    // Bit n of weeklyDays picks a day, from bit 0 for Sunday to
                                    // bit 6 for Saturday. A value of 34 (bits 1 and 5) gives
                                    // Monday and Friday. A value of 0 takes the start's day.
                                    if (rev.myRecurBooking.weeklyDays != 0)
                                    {
                                        bool val;
                                        val = getBitFromValue(rev.myRecurBooking.weeklyDays, 0);
                                        if (val)
                                        {
                                            dow1.Add(DayOfTheWeek.Sunday);
                                        }

                                        val = getBitFromValue(rev.myRecurBooking.weeklyDays, 1);
                                        if (val)
                                        {
                                            dow1.Add(DayOfTheWeek.Monday);
                                        }
                                        val = getBitFromValue(rev.myRecurBooking.weeklyDays, 2);
                                        if (val)
                                        {
                                            dow1.Add(DayOfTheWeek.Tuesday);
                                        }
                                        val = getBitFromValue(rev.myRecurBooking.weeklyDays, 3);
                                        if (val)
                                        {
                                            dow1.Add(DayOfTheWeek.Wednesday);
                                        }
                                        val = getBitFromValue(rev.myRecurBooking.weeklyDays, 4);
                                        if (val)
                                        {
                                            dow1.Add(DayOfTheWeek.Thursday);
                                        }
                                        val = getBitFromValue(rev.myRecurBooking.weeklyDays, 5);
                                        if (val)
                                        {
                                            dow1.Add(DayOfTheWeek.Friday);
                                        }
                                        val = getBitFromValue(rev.myRecurBooking.weeklyDays, 6);
                                        if (val)
                                        {
                                            dow1.Add(DayOfTheWeek.Saturday);
                                        }

                                        // All selected days share the interval weeklyEvery. In the
                                        // fallback branch, DayOfWeek is cast to DayOfTheWeek,
                                        // which works because both enums number Sunday 0 through
                                        // Saturday 6. A start on a Wednesday therefore yields a
                                        // weekly Wednesday.
                                        appointment.Recurrence = new Recurrence.WeeklyPattern(dtr, rev.myRecurBooking.weeklyEvery, dow1.ToArray());
                                    }
                                    else
                                        appointment.Recurrence = new Recurrence.WeeklyPattern(dtr, rev.myRecurBooking.weeklyEvery, (DayOfTheWeek)dtr.DayOfWeek);
                                    break;

                                case 2:

                                    // monthlyMode 0 means a fixed day of the month; any other
                                    // value means a relative day, such as the second Tuesday.
                                    if (rev.myRecurBooking.monthlyMode == 0)
                                    {
                                        if (rev.myRecurBooking.monthlyEveryMonth == 0)
                                            rev.myRecurBooking.monthlyEveryMonth = 1;
                                        if (rev.myRecurBooking.monthlyDay == 0)
                                            rev.myRecurBooking.monthlyDay = 1;
                                        // A zero interval or day becomes 1. monthlyEveryMonth 0
                                        // with monthlyDay 15 gives day 15 of every month.
                                        appointment.Recurrence = new Recurrence.MonthlyPattern(dtr, rev.myRecurBooking.monthlyEveryMonth, (int)rev.myRecurBooking.monthlyDay);



                                    }
                                    else
                                    {
                                        // In the relative form, monthlyTheDay maps onto
                                        // DayOfTheWeek and monthlyThe onto DayOfTheWeekIndex,
                                        // running from First at 0 to Last at 4. monthlyTheDay 2
                                        // with monthlyThe 1 gives the second Tuesday.
                                        if (rev.myRecurBooking.monthlyEveryMonth == 0)
                                            rev.myRecurBooking.monthlyEveryMonth = 1;
                                        // monthlyThe and monthlyTheDay keep 0: it is First and Sunday.

                                        appointment.Recurrence = new Recurrence.RelativeMonthlyPattern(dtr, rev.myRecurBooking.monthlyEveryMonth, (DayOfTheWeek)rev.myRecurBooking.monthlyTheDay,
                                       (DayOfTheWeekIndex)rev.myRecurBooking.monthlyThe);



                                    }
                                    break;

                                // yearlyEvery and yearlyMonth default to 1. The EWS Month enum
                                // starts at January = 1, so yearlyMonth is 1-based.
                                case 3:
                                    if (rev.myRecurBooking.yearlyEvery == 0)
                                        rev.myRecurBooking.yearlyEvery = 1;
                                    if (rev.myRecurBooking.yearlyMonth == 0)
                                        rev.myRecurBooking.yearlyMonth = 1;
                                    if (rev.myRecurBooking.yearlyMode == 0)
                                    {
                                        if (rev.myRecurBooking.yearlyDay == 0)
                                            rev.myRecurBooking.yearlyDay = 1;
                                        // yearlyDay 0 becomes 1. yearlyMonth 3 with yearlyDay 14
                                        // gives day 14 of March each year.
                                        appointment.Recurrence = new Recurrence.YearlyPattern(dtr, (Month)rev.myRecurBooking.yearlyMonth, (int)rev.myRecurBooking.yearlyDay);



                                    }
                                    else
                                    {



                                        // The relative yearly form reuses monthlyThe as the week
                                        // index and takes its weekday from yearlyWeekDay.
                                        appointment.Recurrence = new Recurrence.RelativeYearlyPattern(dtr, (Month)rev.myRecurBooking.yearlyMonth, (DayOfTheWeek)rev.myRecurBooking.yearlyWeekDay, (DayOfTheWeekIndex)rev.myRecurBooking.monthlyThe);



                                    }
                                    break;

                            }
                            // Recurrence.StartDate is set to appointment.Start, which overrides a
                            // parsed startDate for the series start, while dtr still serves as the
                            // bound checked against the end date.
                            if (appointment.Recurrence != null)
                            {
                                appointment.Recurrence.StartDate = appointment.Start;
                                AjouteDebug("rev.myRecurBooking.endDate=" + rev.myRecurBooking.endDate);
                                // endMode 0 ends on a date, 1 after a count, and 2 never. Any
                                // other value keeps whatever end the pattern has by default.
                                switch (rev.myRecurBooking.endMode)
                                {
                                    case 0:
                                        if (rev.myRecurBooking.endDate != "")
                                        {
                                            AjouteDebug("P1");
                                            var dtr1 = DateTime.Parse(rev.myRecurBooking.endDate, culture);
                                            // An end date later than dtr is used as given. An end
                                            // date not after dtr, or an empty endDate, instead
                                            // limits the series to one occurrence: NeverEnds
                                            // clears the range before the count of 1 is set.
                                            if (dtr1 > dtr)
                                                appointment.Recurrence.EndDate = dtr1;
                                            else
                                            {
                                                appointment.Recurrence.NeverEnds();
                                                appointment.Recurrence.NumberOfOccurrences = 1;
                                            }

                                        }
                                        else
                                        {

                                            appointment.Recurrence.NeverEnds();
                                            appointment.Recurrence.NumberOfOccurrences = 1;


                                        }

                                        break;
                                    case 1:
                                        // endAfter 0 becomes 1, so at least one occurrence is
                                        // booked.
                                        if (rev.myRecurBooking.endAfter == 0)
                                            rev.myRecurBooking.endAfter = 1;
                                        AjouteDebug("P3");
                                        appointment.Recurrence.NeverEnds();
                                        appointment.Recurrence.NumberOfOccurrences = rev.myRecurBooking.endAfter;
                                        break;
                                    case 2:
                                        // The series is left open-ended, with no count and no end
                                        // date.
                                        AjouteDebug("P4");
                                        appointment.Recurrence.NeverEnds();
                                        break;

                                }



                            }


                        }
                    }
                    catch (Exception ex)
                    {
                        AjouteDebug("getAppointmentsForRoom recurrence Exceptionap: " + ex.Message);
                        debugMess += "getAppointmentsForRoom recurrence Exception: " + ex.Message + "\r\n";
                        return "";
                    }
                    // Set by the overlap scan below; after the scan it decides whether the saved
                    // item is deleted again.
                    bool conflitDetected = false;
                    AjouteDebug("attachmentP1b fid avant");
                    AjouteDebug("attachmentP1b fid=" + fId);
                    AjouteDebug("attachmentP1b fid après");
                    // Saved before the conflict check so the check can recognise the new item by
                    // its id. On conflict the item is deleted again. SendToNone sends no
                    // invitations. With no folder resolved nothing is saved.
                    if (fId == null) return "";
                    // The save uses the folder resolved above. An exception here ends in the outer
                    // catch, and nothing is written to rev.eventId.
                    appointment.Save(fId, SendInvitationsMode.SendToNone);
                    
                    // The string form of the id is what the scan compares with each found item and
                    // what is returned on success.
                    rev.eventId = appointment.Id.ToString();
                    AjouteDebug("appointment créé:" + appointment.Id.ToString());



                    
                    // The scan window spans the appointment's start and end in server time, as
                    // stored on the saved item.
                    DateTime dts = appointment.Start;
                    DateTime dte = appointment.End;


                    // BookingParams.maxEvents caps how many items the view returns from the
                    // folder.
                    CalendarView view = new CalendarView(dts, dte, BookingParams.maxEvents);
                    if (view == null)
                    {
                        AjouteDebug("creeEventE: no view");
                       
                    }
                    else
                    {
                        // The view asks only for ids; the fuller properties are loaded later in
                        // one batch, and only when more than one item is found.
                        view.PropertySet = new PropertySet(BasePropertySet.IdOnly);
                        CalendarFolder AK_Calendar = CalendarFolder.Bind(r.myService, fId);
                        if (AK_Calendar != null)
                        {
                            FindItemsResults<Appointment> AK_appointments = AK_Calendar.FindAppointments(view);
                            if (AK_appointments == null)
                            {
                                AjouteDebug("creeEventE: no appointment");
                                
                            }
                            else
                            if (AK_appointments.Items.Count == 0)
                            {
                                AjouteDebug("creeEventE: no appointment1");

                            }
                            else
                            {
                                AjouteDebug("creeEventE: appointment count=" + AK_appointments.Items.Count);


                                // A single item found is taken to be the new appointment itself,
                                // so no comparison runs.
                                if (AK_appointments.Items.Count > 1)
                                {
                                    
                                    PropertySet p1 = new PropertySet(BasePropertySet.FirstClassProperties);

                                    p1.Add(ItemSchema.Subject);
                                    p1.Add(ItemSchema.Id);
                                    p1.Add(AppointmentSchema.Start);
                                    p1.Add(AppointmentSchema.End);
                                    p1.Add(AppointmentSchema.Organizer);
                                    p1.Add(AppointmentSchema.ConflictingMeetings);

                                    // LoadPropertiesForItems fetches subject, times, organizer and
                                    // conflicts for all found items in one request rather than
                                    // binding each item.
                                    r.myService.LoadPropertiesForItems(AK_appointments, p1);

                                    foreach (Appointment AK_appoint in AK_appointments)
                                    {

                                        // Each found item becomes a TVTRoomEvent; signage_name
                                        // falls back to the room name when it is empty.
                                        TVTRoomEvent e = new TVTRoomEvent();
                                        e.room_name = r.name;
                                        e.signage_name = r.signageName;
                                        if (e.signage_name == "")
                                            e.signage_name = e.room_name;
                                        e.idEvent = AK_appoint.Id.ToString();
                                        try
                                        {
                                            // Each property read is guarded, so an unreadable
                                            // subject yields an empty name instead of stopping the
                                            // scan.
                                            if (AK_appoint.Subject != null)
                                            {
                                                e.name = AK_appoint.Subject;
                                            }
                                            else
                                                e.name = "";
                                        }
                                        catch
                                        {
                                            e.name = "";
                                        }
                                        try
                                        {
                                            if (AK_appoint.Start != null)
                                            {
                                                DateTime d = Convert.ToDateTime(AK_appoint.Start);
                                                e.start_time = d.ToString("yyyy-MM-dd HH:mm:ss");
                                                e.startTime = d;
                                            }
                                            else
                                            {
                                                // When start or end cannot be read, fixed
                                                // placeholder values are stored in both the text
                                                // field and the DateTime field.
                                                e.start_time = "1900-01-01 00:00:00";
                                                e.startTime = new DateTime(2000, 01, 01);
                                            }
                                        }
                                        catch
                                        {
                                            e.start_time = "1900-01-01 00:00:00";
                                            e.startTime = new DateTime(2000, 01, 01);
                                        }
                                        try
                                        {
                                            if (AK_appoint.End != null)
                                            {
                                                DateTime d = Convert.ToDateTime(AK_appoint.End);
                                                e.end_time = d.ToString("yyyy-MM-dd HH:mm:ss");
                                                e.endTime = d;
                                            }
                                            else
                                            {
                                                e.end_time = "1900-01-01 00:00:00";
                                                e.endTime = new DateTime(2000, 01, 01);
                                            }
                                        }
                                        catch
                                        {
                                            e.end_time = "1900-01-01 00:00:00";
                                            e.endTime = new DateTime(2000, 01, 01);
                                        }
                                        //OUTPUT TIMEZONE:
                                        if (Be.btimezoneStd != "")
                                        {
                                            var zone = TimeZoneInfo.FindSystemTimeZoneById(Be.btimezoneStd);
                                            var localZone = TimeZoneInfo.Local;
                                            if ((zone != null) && (localZone != null))
                                            {
                                                // This reverses the conversion done at creation:
                                                // server time goes to UTC and then into the booking
                                                // zone, so the found times match rev's wall times.
                                                // With the server at UTC and the booking zone at
                                                // UTC+2, a found 08:00 becomes 10:00.
                                                e.startTime = DateTime.SpecifyKind(e.startTime, DateTimeKind.Unspecified);
                                                e.endTime = DateTime.SpecifyKind(e.endTime, DateTimeKind.Unspecified);
                                                var dtt = TimeZoneInfo.ConvertTimeToUtc(e.startTime, localZone);
                                                e.startTime = TimeZoneInfo.ConvertTimeFromUtc(dtt, zone);
                                                dtt = TimeZoneInfo.ConvertTimeToUtc(e.endTime, localZone);
                                                e.endTime = TimeZoneInfo.ConvertTimeFromUtc(dtt, zone);

                                            }
                                        }

                                        // The organizer's name and address are kept for the
                                        // conflict reason text.
                                        Microsoft.Exchange.WebServices.Data.EmailAddress ema = AK_appoint.Organizer;
                                        if (ema != null)
                                        {
                                            e.author += ema.Name;
                                            e.authorMail += ema.Address.ToString();
                                        }


                                       
                                        AjouteDebug("creeEventE: appointment créé trouvé:" + e.name + " id=" + e.idEvent + " " + rev.eventId);
                                        // Three cases: a matching id is the new appointment
                                        // itself; a matching title and start time is also treated
                                        // as the same booking; anything else is tested for
                                        // overlap.
                                        if (e.idEvent == rev.eventId)
                                        {
                                            AjouteDebug("creeEventE: appointment créé trouvé");

                                        }
                                        else
                                        {
                                            //appointment with the same name?
                                            if ((e.name == rev.title) && (e.startTime == rev.StartDate))
                                            {
                                                AjouteDebug("creeEventE: appointment créé trouvé (1)");

                                            }
                                            else
                                            {

                                                AjouteDebug("creeEventE: pas le même");
                                                // Touching intervals do not clash: an item ending
                                                // exactly at rev.StartDate or starting exactly at
                                                // rev.EndDate passes. With rev at 10:00–11:00, an
                                                // item at 09:00–10:00 passes, while one at
                                                // 10:30–11:30 conflicts.
                                                if (e.endTime <= rev.StartDate)
                                                {//avant

                                                }
                                                else
                                                if (e.startTime >= rev.EndDate)
                                                {
                                                    //après

                                                }
                                                else
                                                {
                                                    conflitDetected = true;
                                                    CultureInfo culture = new CultureInfo("fr-FR");
                                                    // reason holds fields separated by "¤": a marker,
                                                    // the other item's subject, organizer mail,
                                                    // organizer name, and start and end as dd/MM/yyyy
                                                    // HH:mm. When several items overlap, the last one
                                                    // found is the one kept.
                                                    rev.reason = "conflitDetected¤" + e.name + "¤" + e.authorMail +
                                                     "¤" + e.author +
                                                     "¤" + e.startTime.ToString("dd/MM/yyyy HH:mm", culture) + "¤" + e.endTime.ToString("dd/MM/yyyy HH:mm", culture);
                                                    //on a un conflit du coup
                                                }
                                            }

                                        }
                                    }



                                }

                            }
                            

                        }
                        else
                        {
                            AjouteDebug("creeEventE: no view1");
                           
                        }

                    }

                    if (conflitDetected)
                    {
                        AjouteDebug("creeEventE: conflitDetected == true");
                        // HardDelete permanently removes the item saved above, so a conflicting
                        // booking leaves nothing in the calendar.
                        appointment.Delete(DeleteMode.HardDelete);
                        
                        return "";
                    }
                    // Reached only when no overlap was found; the id is the same value already
                    // stored in rev.eventId.
                    return appointment.Id.ToString();
                }
                else
                {
                    //update in exchange
                    string eventId = rev.eventId;
                    // A non-empty recurringEventId takes the place of eventId as both the item
                    // that is bound and the value returned.
                    if (rev.recurringEventId != "")
                    {
                        eventId = rev.recurringEventId;
                    }
                    // limitedUpdate 1 changes only the subject and the extended property; any
                    // other value rewrites body, times, location and attachments.
                    if (rev.limitedUpdate == 1)
                    {
                        // Only Subject is loaded, which is enough to change it and write it back
                        // with Update.
                        appointment = Appointment.Bind(r.myService, eventId, new PropertySet(ItemSchema.Subject));
                        
                        if (appointment != null)
                        {
                            appointment.Subject = rev.title;
                            rev.lastModifiedDate = DateTime.Now;
                            rev.faitArgument();


                            AjouteDebug("appointment rev.Param1 (1):" + rev.Param1);
                            if (rev.Param1 != "")
                            {
                                appointment.SetExtendedProperty(_extendedPropEventId, rev.Param1);
                            }
                            AjouteDebug("appointment P1");
                            // AlwaysOverwrite replaces the server copy regardless of changes made
                            // since the bind, and SendToNone sends no update notices.
                            appointment.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);
                            AjouteDebug("appointment updaté1:" + eventId);
                            return eventId;
                        }
                        else
                            AjouteDebug("appointment cannot find event1 id=" + eventId);
                    }
                    else
                    {
                        PropertySet properties = new PropertySet(BasePropertySet.FirstClassProperties);
                        properties.Add(ItemSchema.Body);
                        // Bit 27 of Be.Flags1 chooses whether the body is requested as HTML or as
                        // plain text.
                        bool val = getBitFromValue(Be.Flags1, 27);
                        if (val)
                        {
                            properties.RequestedBodyType = BodyType.HTML;
                        }
                        else
                        {
                            properties.RequestedBodyType = BodyType.Text;
                        }
                        properties.Add(ItemSchema.Subject);
                        properties.Add(ItemSchema.Id);
                        properties.Add(AppointmentSchema.Start);
                        properties.Add(AppointmentSchema.End);
                        properties.Add(AppointmentSchema.ConflictingMeetings);
                        properties.Add(AppointmentSchema.Location);
                        properties.Add(ItemSchema.Attachments);
                        properties.Add(AppointmentSchema.Recurrence);
                        
                        appointment = Appointment.Bind(r.myService, eventId, properties);
                        if (appointment != null)
                        {
                            appointment.Subject = rev.title;
                            if ((rev.description != null) && (rev.description.StartsWith("data:application/xml;base64,")))
                            {
                                string s = rev.description.Substring(28);
                                byte[] data = Convert.FromBase64String(s);
                                s = Encoding.UTF8.GetString(data);
                                appointment.Body = new MessageBody(BodyType.HTML, s);
                            }
                            else
                                appointment.Body = rev.description;
                            // The times are taken from rev and then shifted as on creation. Here
                            // the appointment's own values are converted, so rev's dates keep
                            // their kind.
                            appointment.Start = rev.StartDate;
                            appointment.End = rev.EndDate;
                           
                            // The loaded recurrence is only logged; this update leaves the pattern
                            // as it is.
                            if (appointment.Recurrence != null)
                            {
                                AjouteDebug("updateEvent Recurrence!=null");

                            }
                            if (Be.btimezoneStd != "")
                            {
                                var zone = TimeZoneInfo.FindSystemTimeZoneById(Be.btimezoneStd);
                                var localZone = TimeZoneInfo.Local;
                                if ((zone != null) && (localZone != null))
                                {
                                    appointment.Start = DateTime.SpecifyKind(appointment.Start, DateTimeKind.Unspecified);
                                    appointment.End = DateTime.SpecifyKind(appointment.End, DateTimeKind.Unspecified);
                                    var dtt = TimeZoneInfo.ConvertTimeToUtc(appointment.Start, zone);
                                    appointment.Start = TimeZoneInfo.ConvertTimeFromUtc(dtt, localZone);
                                    dtt = TimeZoneInfo.ConvertTimeToUtc(appointment.End, zone);
                                    appointment.End = TimeZoneInfo.ConvertTimeFromUtc(dtt, localZone);

                                }
                            }

                            appointment.Location = r.name;
                            AjouteDebug("attachmentP2");
                            // The same three attachment slots as on creation are passed to
                            // addAttachments for the bound item.
                            addAttachments(appointment, rev.attachment1, rev.attachment2, rev.attachment3);
                            
                            rev.lastModifiedDate = DateTime.Now;
                            rev.faitArgument();
                            AjouteDebug("appointment rev.Param1:" + rev.Param1);
                            
                            if (rev.Param1 != "")
                            {
                                appointment.SetExtendedProperty(_extendedPropEventId, rev.Param1);
                            }
                          
                            // As on the limited path, the item is overwritten without notices and
                            // eventId, possibly the series id, is returned.
                            appointment.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);
                            AjouteDebug("appointment updaté:" + eventId);
                            return eventId;
                        }
                        else
                            AjouteDebug("appointment cannot find event id=" + rev.eventId);
                    }



                }




            }
            catch (Exception ex)
            {
                // Exceptions from either path are logged here, and control then falls to the empty
                // result below.
                AjouteDebug("getAppointmentsForRoom Exceptionappoint: " + ex.Message);
                debugMess += "getAppointmentsForRoom Exception: " + ex.Message + "\r\n";
            }
            // An empty string is the shared failure result, also reached when the update path
            // binds no appointment.
            return "";

        }


    }

}
