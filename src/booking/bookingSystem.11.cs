/*
 * Reads one Exchange appointment for a room through EWS and turns it into a TVTRoomEventBDD, and
 * deletes appointments by id, with and without awaiting. The room's cached service is the shared
 * state: r.myService is created on first use, r.lastModified only ever moves forward, and
 * r.debugMessage collects errors from the async delete. getEventE builds the event in a fixed
 * order: it binds the item, moves to the series master if asked, maps the recurrence pattern, then
 * reads subject, times, people, body, attachments and the extended property. Bit 27 of Be.Flags1
 * decides both the body type requested from Exchange and how the description is encoded. The
 * remaining methods return constant values without contacting Exchange.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Collections.Generic;
using QuaviZo.sources;
using QuaviZo.Helper;
using System.Globalization;
using System.Timers;

namespace QuaviZo.booking
{
    partial class bookingSystem
    {
        /// <summary>
        /// Binds the item whose id is rev.eventId on the room's service and returns a new event
        /// built from it, or null when any step throws. With recurrenceMode 1 the recurrence
        /// pattern is also requested, and an occurrence or exception is replaced by its series
        /// master. Besides the returned event, the method can move r.lastModified forward and can
        /// set rev.Param1 before calling rev.putArgument1.
        /// </summary>
        public async Task<TVTRoomEventBDD> getEventE(TVTBookingElt Be, Batiment bat, Room r, TVTRoomEventBDD rev, int recurrenceMode=0)
        {
            string debugMess = "";
            try
            {
                AjouteDebug("getEventE " + rev.title + " room=" + r.name+" r.calendarName="+r.calendarName);

                string PublicFolder = r.calendarName;

                // Used only to format recurrence dates with the explicit pattern
                // day/month/four-digit year and 24-hour time, so the output layout does not depend
                // on the machine culture.
                CultureInfo provider = new CultureInfo("fr-FR");

                // The service is created on first use and cached on the room, so later calls for
                // the same room reuse it. GetExchangeService must leave r.myService set, or the
                // Bind below has no service to use.
                if (r.myService == null)
                {
                    await GetExchangeService(Be, r);
                }
                // Body is requested explicitly, and its type is set before the item is fetched, so
                // the text comes back from Exchange already in the chosen format.
                PropertySet p1=new PropertySet(BasePropertySet.FirstClassProperties);

                p1.Add(ItemSchema.Body);
                // The same bit is read again when the description is built. HTML requested here is
                // Base64-encoded there, and Text is trimmed and cut, so both reads must stay on
                // the same bit.
                bool val= getBitFromValue(Be.Flags1, 27);
                if (val)
                {
                    p1.RequestedBodyType = BodyType.HTML;
                }
                else
                {
                     p1.RequestedBodyType = BodyType.Text;
                }
                p1.Add(ItemSchema.Sensitivity);
                p1.Add(ItemSchema.Subject);
                p1.Add(ItemSchema.Id);
                p1.Add(AppointmentSchema.Start);
                p1.Add(AppointmentSchema.End);
                p1.Add(ItemSchema.LastModifiedTime);
                p1.Add(AppointmentSchema.Location);
                p1.Add(ItemSchema.Attachments);
                p1.Add(ItemSchema.Categories);
                p1.Add(AppointmentSchema.Organizer);
                p1.Add(AppointmentSchema.Resources);
                p1.Add(AppointmentSchema.RequiredAttendees);
                p1.Add(AppointmentSchema.OptionalAttendees);
                p1.Add(AppointmentSchema.IsRecurring);
                p1.Add(AppointmentSchema.AppointmentType);
                // The recurrence pattern is fetched only in recurrence mode. In mode 0 the method
                // reads only the fields of the bound item.
                if (recurrenceMode == 1) p1.Add(AppointmentSchema.Recurrence);
                // The custom property has to be in the set for it to appear in ExtendedProperties
                // further down, where it is copied into rev.Param1.
                p1.Add(_extendedPropEventId);

                Appointment appointment = Appointment.Bind(r.myService, rev.eventId, p1);

                if (appointment != null)
                {
                    string rString = string.Empty;
                    // The new event starts with the room name and id and the id of the item that
                    // was actually bound. In recurrence mode that id is replaced by the series
                    // master's id.
                    TVTRoomEventBDD e = new TVTRoomEventBDD();
                    e.roomName = r.name;
                    e.eventId = appointment.Id.ToString();
                    e.roomId = r.id;
                    AjouteDebug("getEventE appointment != null");
                    if (recurrenceMode == 1)
                    {
                        AjouteDebug("getEventE P1 appointment.AppointmentType="+appointment.AppointmentType.ToString()+" "+AppointmentType.Occurrence.ToString()+" "+AppointmentType.Exception.ToString());
                        // An occurrence or exception carries no pattern of its own, so the series
                        // master is bound with the same property set. From here on every field
                        // (subject, times, attendees, body) is read from the master, and
                        // recurrenceType ends as 1.
                        if (appointment.AppointmentType== AppointmentType.Occurrence || appointment.AppointmentType == AppointmentType.Exception)
                        {
                            AjouteDebug("getEventE P2");
                            appointment = Appointment.BindToRecurringMaster(r.myService, appointment.Id, p1);
                            if (appointment == null)
                            {
                                AjouteDebug("getEventE master is null!!");
                              return null;
                            }
                            e.eventId = appointment.Id.ToString();

                        }
                    }
                      
                   AjouteDebug("getEventE getrecurrence");

                    // Maps the EWS recurrence onto recurBooking. endMode is 2 when the series has
                    // neither an end date nor a count and 1 when it has a count. When an end date
                    // exists, only endDate is filled and endMode keeps its default.
                    if (appointment.Recurrence != null)
                    {
                        e.myRecurBooking = new recurBooking();
                        AjouteDebug("getEventE getrecurrence1");
                        if (appointment.Recurrence.HasEnd == false)
                        {
                            AjouteDebug("getEventE getrecurrence1-1");
                            if (appointment.Recurrence.NumberOfOccurrences == null)
                            {
                                e.myRecurBooking.endMode = 2;
                            }
                            else
                            {
                                e.myRecurBooking.endMode = 1;
                            }
                        }
                        else
                        {
                            AjouteDebug("getEventE getrecurrence1-2 "+appointment.Recurrence.EndDate.ToString());
                            if (appointment.Recurrence.EndDate == null)
                            {
                                AjouteDebug("getEventE getrecurrence1-2-1");
                                if (appointment.Recurrence.NumberOfOccurrences == null)
                                {
                                    e.myRecurBooking.endMode = 2;
                                }
                                else
                                {
                                    e.myRecurBooking.endMode = 1;
                                }
                            }
                            else
                            {
                                DateTime dte = appointment.Recurrence.EndDate.Value;
                                e.myRecurBooking.endDate = dte.ToString("dd/MM/yyyy HH:mm:ss", provider); 
                            }
                        }
                        AjouteDebug("getEventE getrecurrence2");
                        // Set whenever a count exists, regardless of which end branch ran above. A
                        // series ending after 10 occurrences therefore gets endAfter 10 together
                        // with endMode 1.
                        if(appointment.Recurrence.NumberOfOccurrences!=null)
                        {
                            AjouteDebug("getEventE getrecurrence2-2");
                            e.myRecurBooking.endAfter= appointment.Recurrence.NumberOfOccurrences.Value;
                        }
                        AjouteDebug("getEventE getrecurrence3");

                        e.myRecurBooking.startDate = appointment.Recurrence.StartDate.ToString("dd/MM/yyyy HH:mm:ss", provider);
                        AjouteDebug("getEventE getrecurrence4");

                        // Dispatches on the runtime class name of the pattern. The codes are 0
                        // daily, 1 weekly, 2 monthly and 3 yearly. A pattern class not named in a
                        // case leaves recurrenceType and the pattern fields at the values a new
                        // recurBooking has.
                        Type recurrenceType = appointment.Recurrence.GetType();
                             AjouteDebug("getEventE getrecurrence5:"+recurrenceType.Name);

                         switch (recurrenceType.Name)
                          {
                            case "DailyPattern":
                                AjouteDebug("getEventE getrecurrence5");
                                e.myRecurBooking.recurrenceType = 0;

                                    // Spécificités de Daily Pattern
                                Recurrence.DailyPattern patt = appointment.Recurrence as Recurrence.DailyPattern;
                                AjouteDebug("getEventE getrecurrence6 "+patt);
                                  // The interval is stored directly, so a series that repeats
                                  // every 2 days gives dailyEveryMode 2.
                                  e.myRecurBooking.dailyEveryMode = patt.Interval;

                                break;
                            case "WeeklyPattern":
                                e.myRecurBooking.recurrenceType = 1;

                                // Spécificités de Weekly Pattern
                                Recurrence.WeeklyPattern b = appointment.Recurrence as Recurrence.WeeklyPattern;
                                if (b.DaysOfTheWeek != null && b.DaysOfTheWeek.Count > 0)
                                {
                                    for (int di = 0; di < b.DaysOfTheWeek.Count; di++)
                                    {
                                        // EWS numbers DayOfTheWeek from Sunday as 0 to Saturday as
                                        // 6, the bit positions of weeklyDays that creeEventE reads.
                                        // Each listed day sets one bit and repeated days leave the
                                        // mask unchanged.
                                        int dw = (int)b.DaysOfTheWeek[di];
                                        e.myRecurBooking.weeklyDays = setValueFromBit (e.myRecurBooking.weeklyDays, dw, true);
                                    }
                                }
                                // Week interval, for example 2 for every other week, together with
                                // the day mask built above.
                                e.myRecurBooking.weeklyEvery = b.Interval;
                                break;

                            case "MonthlyPattern":
                                {
                                    e.myRecurBooking.recurrenceType = 2;
                                    // monthlyMode 0 marks a fixed day of the month. A series on
                                    // the 15th every 3 months gives monthlyEveryMonth 3 and
                                    // monthlyDay 15.
                                    e.myRecurBooking.monthlyMode = 0;

                                    Recurrence.MonthlyPattern c = appointment.Recurrence as Recurrence.MonthlyPattern;
                                    e.myRecurBooking.monthlyEveryMonth = c.Interval;
                                    e.myRecurBooking.monthlyDay = c.DayOfMonth;
                                }
                                break;
                            case "RelativeMonthlyPattern":
                                {
                                    e.myRecurBooking.recurrenceType = 2;
                                    // monthlyMode 1 marks a relative day such as "third Tuesday".
                                    e.myRecurBooking.monthlyMode = 1;

                                    Recurrence.RelativeMonthlyPattern d = appointment.Recurrence as Recurrence.RelativeMonthlyPattern;
                                    e.myRecurBooking.monthlyEveryMonth = d.Interval;
                                    // Both values are EWS enums cast to int. The week index counts
                                    // First as 0 up to Last as 4, and the day uses Sunday 0 to
                                    // Saturday 6, so the third Tuesday gives monthlyThe 2 and
                                    // monthlyTheDay 2.
                                    e.myRecurBooking.monthlyThe = (int)d.DayOfTheWeekIndex;
                                    e.myRecurBooking.monthlyTheDay = (int)d.DayOfTheWeek;
                                }
                                break;
                            case "YearlyPattern":
                                {
                                    e.myRecurBooking.recurrenceType = 3;
                                    e.myRecurBooking.yearlyMode = 0;

                                        Recurrence.YearlyPattern f = appointment.Recurrence as Recurrence.YearlyPattern;
                                    // yearlyEvery is always 1 here; it is not read from the
                                    // pattern.
                                    e.myRecurBooking.yearlyEvery = 1;
                                    // yearlyMonth is the EWS Month enum cast to int, and yearlyDay
                                    // is the day of that month.
                                    e.myRecurBooking.yearlyMonth = (int)f.Month;
                                        e.myRecurBooking.yearlyDay = f.DayOfMonth;
                                }
                                break;
                            case "RelativeYearlyPattern":
                                {
                                    e.myRecurBooking.recurrenceType = 3;
                                    e.myRecurBooking.yearlyMode = 1;

                                    Recurrence.RelativeYearlyPattern g = appointment.Recurrence as Recurrence.RelativeYearlyPattern;
                                    e.myRecurBooking.yearlyEvery = 1;
                                    e.myRecurBooking.yearlyMonth = (int)g.Month;
                                    e.myRecurBooking.yearlyWeekDay = (int)g.DayOfTheWeek;
                                    // The relative yearly case stores its week index in
                                    // monthlyThe, the same field the relative monthly case uses,
                                    // and the weekday in yearlyWeekDay.
                                    e.myRecurBooking.monthlyThe = (int)g.DayOfTheWeekIndex;
                                }
                                break;
                         }



                    }
                    AjouteDebug("getEventE getrecurrence7");

                    try
                    {
                        // A missing subject, or a failure while reading it, gives an empty title
                        // rather than aborting the event.
                        if (appointment.Subject != null)
                            e.title = appointment.Subject;
                        else
                            e.title = "";
                    }
                    catch
                    {
                        e.title = "";
                    }
                    try
                    {
                        // This runs after the subject is read so that it can overwrite it. Private
                        // and confidential meetings carry the fixed title "Confidential" instead
                        // of their real subject.
                        if (appointment.Sensitivity == Sensitivity.Confidential || appointment.Sensitivity == Sensitivity.Private)
                        {
                            e.title = "Confidential";
                        }
                    }
                    catch
                    {

                    }
                    TimeZoneInfo zone = null;
                    TimeZoneInfo localZone = null;
                    // Time conversion happens only when the booking element names a zone.
                    // FindSystemTimeZoneById throws for an unknown id, and because this call sits
                    // outside the inner try blocks, the whole method then returns null.
                    if (Be.btimezoneStd != "")
                    {
                        zone = TimeZoneInfo.FindSystemTimeZoneById(Be.btimezoneStd);
                        localZone = TimeZoneInfo.Local;
                    }
                    try
                    {

                        if (appointment.LastModifiedTime!=null)
                        {
                            // EWS times are treated as machine-local and shifted to the building
                            // zone through UTC. With a local zone of UTC+1 and a building zone of
                            // UTC-5, 14:00 becomes 13:00 UTC and then 08:00.
                            DateTime d= Convert.ToDateTime(appointment.LastModifiedTime);
                            if (zone != null && localZone != null)
                            {
                                DateTime dtt = TimeZoneInfo.ConvertTimeToUtc(d, localZone);
                                d = TimeZoneInfo.ConvertTimeFromUtc(dtt, zone);
                            }
                            // The room keeps the latest modification time seen across every event
                            // read for it; an older value never lowers it.
                            if (r.lastModified < d)
                                r.lastModified = d;
                        }

                        if (appointment.Start != null)
                        {
                            DateTime d= Convert.ToDateTime(appointment.Start);
                            if (zone != null && localZone != null)
                            {
                                DateTime dtt = TimeZoneInfo.ConvertTimeToUtc(d, localZone);
                                d = TimeZoneInfo.ConvertTimeFromUtc(dtt, zone);
                            }
                            e.StartDate = d;
                        }
                        else
                        {
                            // A fixed placeholder date stands in when no start is available, and
                            // the catch below uses the same date when conversion fails.
                            e.StartDate = new DateTime(2000, 1, 1);
                        }
                    }
                    catch
                    {
                        e.StartDate = new DateTime(2000, 1, 1);
                    }

                    try
                    {
                        if (appointment.End != null)
                        {
                            DateTime d= Convert.ToDateTime(appointment.End);
                            if (zone != null && localZone != null)
                            {
                                DateTime dtt = TimeZoneInfo.ConvertTimeToUtc(d, localZone);
                                d = TimeZoneInfo.ConvertTimeFromUtc(dtt, zone);
                            }
                            e.EndDate = d;
                        }
                        else
                        {
                            // The same placeholder date is used for the end, both here and in the
                            // catch.
                            e.EndDate = new DateTime(2000, 1, 1);
                        }
                    }
                    catch
                    {
                        e.EndDate = new DateTime(2000, 1, 1);
                    }

                    // Names are appended in order from Resources, then RequiredAttendees, then
                    // OptionalAttendees, joined by commas with no removal of duplicates. A failure
                    // inside one group stops that group but keeps the names already appended.
                    string resources = "";
                    string organizer = "";
                    string organizerEMail = "";
                    try { 
                        EmailAddress ema = appointment.Organizer;
                        if (ema != null)
                        {


                            // The organizer name is appended before the address is read. If
                            // reading the address throws, the name is kept and the email stays
                            // empty. The Resources loop below sits in the same try, so it is then
                            // skipped.
                            organizer += ema.Name;
                            organizerEMail += ema.Address.ToString();

                        }
                        if (appointment.Resources != null && appointment.Resources.Count > 0)
                        {
                        foreach (Attendee att in appointment.Resources)
                        {
                            if (resources == "")
                                resources = att.Name;
                            else
                                resources = resources + "," + att.Name;
                        }
                        } 
                    }
                    catch
                    {
                    }

                                e.author = organizer;
                                e.authorEmail = organizerEMail;

                    // Categories are joined with commas, so "Board" and "VIP" become "Board,VIP".
                    // An empty list, or any failure, gives an empty string.
                    string categories = "";
                    try
                    {
                        if (appointment.Categories != null && appointment.Categories.Count>0)
                        {
                            foreach (string att in appointment.Categories)
                            {
                                if (categories == "")
                                    categories = att;
                                else
                                    categories = categories + "," + att;
                            }
                        }
                    }
                    catch
                    {
                    }
                            e.categories = categories;

                    try
                    {
                        // Location is copied only when it is non-empty; otherwise e.location keeps
                        // the value a new event has.
                        if (appointment.Location != null && appointment.Location != "")
                        {
                            e.location = appointment.Location;
                            debugMess = debugMess + "location:" + e.location + "\r\n";
                        }
                    }
                    catch
                    {

                    }

                    
                    try
                    {
                        if (appointment.RequiredAttendees != null && appointment.RequiredAttendees.Count > 0)
                        {

                            foreach (Attendee att in appointment.RequiredAttendees)
                            {
                                if (resources == "")
                                    resources = att.Name;
                                else
                                    resources = resources + "," + att.Name;
                            }
                        }
                    }
                    catch
                    {
                    }

                    try
                     {



                        if (appointment.OptionalAttendees != null && appointment.OptionalAttendees.Count > 0)
                        {
                        foreach (Attendee att in appointment.OptionalAttendees)
                        {
                            if (resources == "")
                                resources = att.Name;
                            else
                                resources = resources + "," + att.Name;
                        }



                    }
                     }
                    catch
                    {
                    }
                    e.participants = resources;


                    // In HTML mode the body is cut from its first "<div" up to just before
                    // "</body", then UTF-8 encoded, Base64 encoded and prefixed as a data URI.
                    // When no "<div" is found, the whole body is encoded. A description error is
                    // recorded only in debugMess and leaves the description empty.
                    string description = "";
                    try
                    {
                        MessageBody mes = appointment.Body;
                        if (mes != null)
                        {
                            if (mes.Text != null)
                            {
                                val = getBitFromValue(Be.Flags1, 27);
                                if (val)
                                {
                                    string body = mes.Text;
                                    int p = body.IndexOf("<div");
                                    if (p != -1)
                                    {
                                        body = body.Substring(p);
                                        p = body.IndexOf("</body");
                                        if (p != -1)
                                        {
                                            body = body.Substring(0, p);
                                        }
                                    }
                                    byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(body);
                                    string bodyB64 = System.Convert.ToBase64String(plainTextBytes);
                                    description = "data:application/xml;base64," + bodyB64;
                                }
                                else
                                {
                                    description = mes.Text.Trim();
                                    // Text after the first run of eight underscores, such as a
                                    // meeting-join footer, is dropped. "Agenda\n________\nJoin"
                                    // becomes "Agenda", and a body that begins with the
                                    // underscores gives an empty description.
                                    if (description.Contains("________"))
                                    {
                                        int p = description.IndexOf("________");
                                        if (p != -1)
                                        {
                                            if (p != 0)
                                            {
                                                description = description.Substring(0, p);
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
                    }
                    catch (Exception ex)
                    {
                        debugMess = debugMess + "Exchange description error  for room " + r.name + " error=" + ex.Message + "\r\n";
                    }
                    e.description = description;


                    try
                  {
                    // At most the first three attachment entries are examined, so an item that is
                    // not a file still uses up one of those three slots.
                    if (appointment.HasAttachments)
                    {

                        bool specialLogo = false;
                        // When this per-element marker file exists, only file attachments whose
                        // lowercase name starts with "logo" are kept.
                        string temp = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\logo_" + Be.idBElt + ".txt";
                        if (File.Exists(temp))
                        {
                            AjouteDebug("logoFile detected");
                            specialLogo = true;
                        }
                        AttachmentCollection atc = appointment.Attachments;
                        if (atc != null)
                        {
                            int k = 0;
                            for (int i = 0; i < atc.Count && i < 3; i++)
                            {
                                FileAttachment fileAttachment = atc[i] as FileAttachment;
                                // An attached item, such as a forwarded mail, is not a file and is skipped.
                                bool doitA = fileAttachment != null;
                                if (specialLogo && doitA)
                                {
                                    doitA = false;
                                    string nA = fileAttachment.Name;
                                    nA = nA.ToLower();
                                    if (nA.StartsWith("logo"))
                                    {
                                        doitA = true;
                                    }
                                }
                                if (doitA)
                                {
                                    // k advances for every attachment whose download was
                                    // attempted. An empty result therefore leaves its slot
                                    // (attName/attachment 1 to 3) unfilled, and the next kept file
                                    // goes to the following slot.
                                    string resp = downloadFileExchange(fileAttachment);
                                    if (resp != "")
                                    {
                                        switch (k)
                                        {
                                            case 0:
                                                e.attName1 = fileAttachment.Name;
                                                e.attachment1 = resp;
                                                break;
                                            case 1:
                                                e.attName2 = fileAttachment.Name;
                                                e.attachment2 = resp;
                                                break;
                                            case 2:
                                                e.attName3 = fileAttachment.Name;
                                                e.attachment3 = resp;
                                                break;
                                        }
                                    }
                                    k++;
                                }
                            }
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        AjouteDebug("room " + r.name + " att exception=" + ex.Message);
                    }
                    string extented = "";

                    // When several extended properties share the property set id, the last one
                    // found wins.
                    if (appointment.ExtendedProperties != null && appointment.ExtendedProperties.Count > 0)
                    {
                        for (int ext = 0; ext < appointment.ExtendedProperties.Count; ext++)
                        { 
                            if (appointment.ExtendedProperties[ext].PropertyDefinition.PropertySetId == _extendedPropEventId.PropertySetId)
                            {
                                extented = appointment.ExtendedProperties[ext].Value.ToString();
                            }
                        }
                    }
                    if (extented != "")
                    {
                        // status, linked and confCode are copied from rev only after putArgument1
                        // has run on the new Param1, so this order must be kept.
                        rev.Param1 = extented;
                        rev.putArgument1();
                        e.status = rev.status;
                        e.linked = rev.linked;
                        e.confCode = rev.confCode;
                    }
                    // The condition is true for Occurrence, Exception and RecurringMaster, which
                    // map to 2, 3 and 1. Any other type leaves recurrenceType at its default.
                    // After the master rebind in recurrence mode only 1 can result.
                    if(!(appointment.AppointmentType != AppointmentType.Occurrence && appointment.AppointmentType != AppointmentType.Exception) || appointment.AppointmentType == AppointmentType.RecurringMaster)
                    {
                        if (appointment.AppointmentType == AppointmentType.Occurrence)
                        {
                            e.recurrenceType = 2;
                        }
                        if (appointment.AppointmentType == AppointmentType.Exception)
                        {
                            e.recurrenceType = 3;
                        }
                        if (appointment.AppointmentType == AppointmentType.RecurringMaster)
                        {
                            e.recurrenceType = 1;
                        }
                    }
                    return e;
                }
                else
                {
                    AjouteDebug("appointment cannot find event id="+rev.eventId);
                }

            }
            catch (Exception ex)
            {

                // Any exception from binding, time zone lookup or the extended-property read ends
                // here and the method returns null.
                AjouteDebug("getAppointmentsForRoom Exceptionappoint: " + ex.Message);
                debugMess = debugMess + "getAppointmentsForRoom Exception: " + ex.Message + "\r\n";
            }
            return null;
        }

        /// <summary>
        /// Deletes the appointment with id appID and returns appID on success or an empty string on
        /// failure. Messages are appended to the caller's debugMess. The service is created by
        /// blocking until GetExchangeService completes.
        /// </summary>
        public string deleteEventE(TVTBookingElt Be, Batiment bat, Room r, string appID, ref string debugMess)
        {

            try
            {
                AjouteDebug("deleteEventE room=" + r.name+ " eventId="+ appID);

                if (r.myService == null)
                {
                  GetExchangeService(Be, r).GetAwaiter().GetResult();
                }
                // Only a few light properties are requested, since the item is fetched just to be
                // deleted.
                Appointment appointment = Appointment.Bind(r.myService, appID, new PropertySet(ItemSchema.Subject, AppointmentSchema.Start, AppointmentSchema.End));

                if (appointment != null)
                {
                    AjouteDebug("getAppointmentsForRoom found");


                    // HardDelete removes the item permanently instead of moving it to Deleted
                    // Items.
                    appointment.Delete(DeleteMode.HardDelete);

                    return appID;
                }
                else
                {
                    debugMess = debugMess + "deleteEvent: cannot find appointment\r\n";
                }

            }
            catch (Exception ex)
            {

                AjouteDebug("deleteEventE Exception: " + ex.Message);
                debugMess = debugMess + "deleteEvent Exception: " + ex.Message + "\r\n";
            }
            return "";
        }

        /// <summary>
        /// Same steps as deleteEventE, but awaited. An async method cannot take a ref parameter, so
        /// errors go to r.debugMessage on the room instead.
        /// </summary>
        public async Task<string> deleteEventEASync(TVTBookingElt Be, Batiment bat, Room r, string appID)
        {
            try
            {
                AjouteDebug("deleteEventE room=" + r.name + " eventId=" + appID);

                if (r.myService == null)
                {
                     await GetExchangeService(Be, r);
                }
                Appointment appointment = Appointment.Bind(r.myService, appID, new PropertySet(ItemSchema.Subject, AppointmentSchema.Start, AppointmentSchema.End));

                if (appointment != null)
                {
                    AjouteDebug("getAppointmentsForRoom found");


                    appointment.Delete(DeleteMode.HardDelete);

                    return appID;
                }
                else
                {
                   r.debugMessage += "deleteEvent: cannot find appointment\r\n";
                }

            }
            catch (Exception ex)
            {

                AjouteDebug("deleteEventE Exception: " + ex.Message);
                r.debugMessage += "deleteEvent Exception: " + ex.Message + "\r\n";

            }
            return "";
        }

        /// <summary>
        /// Returns null for any arguments and leaves error unchanged.
        /// </summary>
        public string createSBOMeeting(TVTBookingElt curSite, string user, string password, ref string error)
        {


            return null;


        }

        /// <summary>
        /// Returns an empty string for any arguments, without contacting Exchange.
        /// </summary>
        public string chercheEvenementsRoomEG(TVTBookingElt t, Batiment bat, Room r, bool force, int mode, List<GeneralParams> gpl, bool modeStats)
        {
            try
            {
       

            }
            catch (System.Exception ex)
            {
                AjouteDebug("chercheEvenementsRoomEG Exception: " + ex.Message);
            }

            return "";
        }

        /// <summary>
        /// Returns an empty string for any dates and day count, without contacting Exchange.
        /// </summary>
        public string chercheStatsEG(TVTBookingElt t, Batiment bat, Room r, DateTime startDate, int nbJours)
        {
            try
            {


            }
            catch (System.Exception ex)
            {
                AjouteDebug("chercheStatsEG Exception: " + ex.Message);
            }

            return "";
        }

        /// <summary>
        /// Returns false for any arguments, without contacting Exchange.
        /// </summary>
        public bool verifieNotificationsEG(TVTBookingElt t, Batiment bat, Room r)
        {
            try
            {


            }
            catch (System.Exception ex)
            {

                AjouteDebug("verifieNotificationsEG Exception: " + ex.Message);
            }

            return false;
        }
    }
}
