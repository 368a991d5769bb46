/*
 * Reads Google Calendar events for meeting rooms and writes bookings back to Google Calendar. The
 * three search methods follow the same path. Each authorizes through a token store built from the
 * booking element's url and opens Drive and Calendar services on that credential. Each then scans
 * the account's calendar list for the entry whose Summary equals the room name, stores that
 * entry's Id in the room, and lists events over a date window. The main search fills one or two
 * booking containers for saving or serializing, and can register a webhook watch on the calendar.
 * The remaining methods zip the booking folder with an external 7za process, and create or extend
 * events whose end times are rounded up to the next quarter hour.
 */
using System;
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using System.IO;
using Google.Apis.Drive.v2;
using System.Diagnostics;

using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;

namespace QuaviZo.booking
{
    partial class bookingSystem
    {

        /// <summary>
        /// Returns the serialized tvtb only when mode is 1; otherwise it returns "". Any exception
        /// is logged and swallowed, so callers also get "" on failure. Every event found is passed
        /// to retrieveElement together with both containers. gereSaveEvents then runs with the same
        /// containers and with force and mode. tvtb covers the short window. tvtb1 is built only in
        /// mode 0 when nbreJours1 is set, and it can reach further ahead.
        /// </summary>
        public string chercheEvenementsRoomG(QuaviZo.sources.TVTBookingElt Be, QuaviZo.sources.Batiment bat, QuaviZo.sources.Room r, bool force, int mode, List<QuaviZo.sources.GeneralParams> gpl)
        {
            string str = "";
            int j = 0;
            try
            {
                try
                {
                    // With no url there is nothing to build the token store from, so the method
                    // returns before touching the room or any service.
                    if (Be.url == null  || Be.url == "") return "";

                    if (BookingParams.modeDebug) AjouteDebug("chercheEvenementsRoomG for bat: " + bat.name + " for room:" + r.name);

          
                    List<String> fileListeGoogle = new List<string>();
                    QuaviZo.sources.TVTBooking tvtb = new QuaviZo.sources.TVTBooking();
                    QuaviZo.sources.TVTBooking tvtb1 = null;

               
                    DateTime now = DateTime.Now;
                    tvtb.startDate = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
               
                    // The container window is at least two days. A nbreJours of -1 becomes 2 here;
                    // the weekly handling further down applies only to the query window.
                    int nbjour = Be.nbreJours;
                    if (nbjour < 2) nbjour = 2;
                    int nbjj = Be.nbreJours2;
                    // nbreJours2 moves the start back into the past, but only when it is smaller
                    // than the window. For example, nbreJours 5 and nbreJours2 2 give start =
                    // today - 2 and end = today + 3. A nbreJours2 of 5 leaves the start at today.
                    if (nbjj > 0 && nbjj < nbjour)
                    {
                        tvtb.startDate = tvtb.startDate.AddDays(-nbjj);
                    }

                    tvtb.endDate = tvtb.startDate.AddDays(nbjour);
                    tvtb.logo = Be.logo;
                    tvtb.flags = Be.flags;
                    tvtb.calendarNum = Be.calendarNum;
                    // The IPX800 fields are set, encrypted, only for buildings with a non-empty
                    // URL. Otherwise they keep whatever the new container holds.
                    if (bat.IPX800URL != "") {
                        tvtb.IPX800URL = encryptStringAndroid(bat.IPX800URL);
                        tvtb.IPX800User = encryptStringAndroid(bat.IPX800User);
                        tvtb.IPX800Password = encryptStringAndroid(bat.IPX800Password);
                    }



                    // The long container shares tvtb's start. Its end is pushed out only when
                    // nbreJours1 exceeds the short window: nbjour 5 and nbreJours1 14 give start +
                    // 14 days. A smaller nbreJours1 keeps start + 5.
                    if (mode == 0 && Be.nbreJours1 != 0)
                    {
                        tvtb1 = new QuaviZo.sources.TVTBooking();
                        tvtb1.startDate = tvtb.startDate;
                        tvtb1.endDate = tvtb.endDate;
                        if (Be.nbreJours1 != 0 && Be.nbreJours1 > nbjour) tvtb1.endDate = tvtb.startDate.AddDays(Be.nbreJours1);

                        tvtb1.logo = Be.logo;
                        tvtb1.flags = Be.flags;
                        tvtb1.calendarNum = Be.calendarNum;
                        if (bat.IPX800URL != "")
                        {
                            tvtb1.IPX800URL = encryptStringAndroid(bat.IPX800URL);
                            tvtb1.IPX800User = encryptStringAndroid(bat.IPX800User);
                            tvtb1.IPX800Password = encryptStringAndroid(bat.IPX800Password);
                        }
                    }
                    else tvtb1 = null;

                    // In a building with several rooms, the room info of every room goes into the
                    // container, not only r's. The same copied object is added to both tvtb and
                    // tvtb1.
                    if (bat.Rooms.Count > 1)
                    {
                        for (int rr = 0; rr < bat.Rooms.Count; rr++)
                        {
                            QuaviZo.sources.TVTRoomInfo roomi1 = bat.Rooms[rr].copieRI(1);
                            tvtb.TVTRoomInfos.Add(roomi1);
                            if (tvtb1 != null) tvtb1.TVTRoomInfos.Add(roomi1);
                        }
                    }
                    else
                    {
                        QuaviZo.sources.TVTRoomInfo roomi1 = r.copieRI(1);
                        tvtb.TVTRoomInfos.Add(roomi1);
                        if (tvtb1 != null) tvtb1.TVTRoomInfos.Add(roomi1);
                    }
                    // The room's event list is replaced with an empty one before authorization, so
                    // it is reset even if the calendar lookup fails later.
                    r.tvtr = new List<QuaviZo.sources.TVTRoomEvent>();

                    // The query window is recomputed separately from tvtb's dates and uses the
                    // same nbreJours2 shift rule.
                    DateTime startTime = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
                    if ( nbjj>0 && nbjj<nbjour)
                    {
                        startTime = startTime.AddDays(-nbjj);
                    }
                    int nbj = Be.nbreJours;
                    // Weekly mode moves the start back to the Monday of the current week and
                    // queries 7 days. On a Sunday (0) it goes back 6 days. On a Wednesday (3), dd
                    // becomes 2 and it goes back 2 days. On a Monday (1) it stays put.
                    if (Be.nbreJours == -1) // calendrier hebdo
                    {
                        int dd = (int)now.DayOfWeek;
                        if (dd == 0) startTime = startTime.AddDays(-6);
                        else
                        {
                            if (dd > 1)
                            {
                                dd--;
                                startTime = startTime.AddDays(-dd);
                            }
                        }
                        nbj = 7;
                    }
                    else
                    {
                        if (nbj < 2) nbj = 2;
                    }
                    int nbj1 = nbj;
                    // endTime1 bounds the query and reaches nbreJours1 days when that is larger.
                    // Both endTime1 and the shorter endTime are passed on to retrieveElement.
                    if (Be.nbreJours1 != 0 && Be.nbreJours1 > nbj) nbj1 = Be.nbreJours1;
                    DateTime endTime = startTime.AddDays(nbj);
                    DateTime endTime1 = startTime.AddDays(nbj1);
                    if (BookingParams.modeDebug) AjouteDebug("for room:" + r.name + " startTime=" + startTime.ToShortDateString() + " endTime=" + endTime1.ToShortDateString());

                    AjouteDebug("for room:" + r.name + " startTime=" + startTime.ToShortDateString() + " endTime=" + endTime1.ToShortDateString());
                    // The authorization flow reads and saves its tokens through a SavedDataStore
                    // wrapping this StoredResponse, under the fixed key "user".
                    StoredResponse storedResponse = new StoredResponse(Be.url);

                    // .Result blocks until authorization finishes. A failure surfaces as an
                    // AggregateException, which is why the catch below also logs the inner
                    // exception.
                    UserCredential userCredential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                       new ClientSecrets()
                       {
                           ClientId = ClientId,
                           ClientSecret = "YOUR_CLIENT_SECRET"

                       },


                       new[] {
                     CalendarService.Scope.Calendar},
                           "user",
                           CancellationToken.None,
                           new SavedDataStore(storedResponse), null

                        ).Result;



                    // The Drive service is used only by being handed to retrieveElement. Both
                    // services share the one credential.
                    DriveService service = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = userCredential,
                        ApplicationName = "Drive API Sample",

                    });


                    CalendarService service1 = new CalendarService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = userCredential,
                        ApplicationName = "Calendar API Sample",

                    });
                    if (BookingParams.modeDebug) AjouteDebug("service created");
                    //Retrieves CalendarList for the user
#pragma warning disable CS0168
                    CalendarList calendar = service1.CalendarList.List().Execute();
#pragma warning restore CS0168


                    IList<CalendarListEntry> calendarList = calendar.Items;


                    if ((calendarList != null) && calendarList.Count > 0)
                    {
                        if (BookingParams.modeDebug) AjouteDebug("Calendars Count for this account: " + calendarList.Count.ToString());


                        int i;
                        // The match is an exact, case-sensitive comparison of the room name with
                        // the calendar Summary. The first match is used and the loop breaks. If
                        // nothing matches, i ends equal to Count.
                        for (i = 0; i < calendarList.Count; i++)
                        {
                            CalendarListEntry c11 = calendarList[i];
                            if (r.name == c11.Summary)
                            {
                                if (r.calendarId != c11.Id)
                                {
                                    r.calendarId = c11.Id;
                                }
                                if (BookingParams.modeDebug) AjouteDebug(c11.Summary + ": Must retreive Items for this Calendar");
                                if (BookingParams.modeDebug) AjouteDebug("calendarID:" + c11.Id);

                                // googleWatchEvent 0 means no decision has been made yet. A watch
                                // is registered only once googleWatchEventDate has passed, and the
                                // flag becomes 1. Otherwise it becomes 2. Either non-zero value
                                // stops any later call from subscribing again. Subscribe swallows
                                // its own errors, so the flag is 1 even when the watch failed.
                                if ( r.googleWatchEvent == 0)
                                {
                                    if (DateTime.Now.Subtract(r.googleWatchEventDate).TotalMinutes> 0)
                                    {
                                        AjouteDebug("!!! googleWatchEvent !!! for " + r.name + " id="+c11.Id);
                                        Subscribe(service1, c11);
                                        r.googleWatchEvent = 1;
                                    }
                                    else
                                    {
                                        r.googleWatchEvent = 2;
                                    }
                                }

                                // gereJobs runs for the matched calendar before its events are
                                // listed.
                                gereJobs(r.id, r.name, c11.Id, service1, gpl);
                           
                          
                                // SingleEvents expands recurring events into separate instances,
                                // which the Calendar API requires before it will order by start
                                // time. MaxResults caps the single page read here.
                                EventsResource.ListRequest listRequest = service1.Events.List(c11.Id);
                                if (listRequest != null)
                                {
                                    listRequest.TimeMin = startTime;
                                    listRequest.TimeMax = endTime1;
                                    listRequest.SingleEvents = true;
                                    listRequest.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
                                    listRequest.MaxResults = BookingParams.maxEvents;

                                    Events events = listRequest.Execute();

                          
                                    foreach (Google.Apis.Calendar.v3.Data.Event e in events.Items)
                                    {

                                        retrieveElement(e, r, service, tvtb, tvtb1, fileListeGoogle, startTime, endTime1, endTime);
                                    }
                                }

                                // The containers take the room's lastModified only when it is
                                // newer, so they keep the latest of the two values.
                                if (tvtb.lastModified < r.lastModified)
                                {
                                    tvtb.lastModified = r.lastModified;
                                    if (tvtb1 != null)
                                    {
                                        tvtb1.lastModified = r.lastModified;
                                    }
                                }
                                break;
                            }

                        }

                        // This branch is reached only when the loop finished without a match,
                        // meaning no calendar is named after the room.
                        if (i >= calendarList.Count)
                        {
                            if (BookingParams.modeDebug) AjouteDebug(r.name + ": do not retreive Items for this Calendar");
                     

                        }

                    }

                    // Saving runs even when no calendar matched. The containers then hold room
                    // infos but nothing added by retrieveElement.
                    gereSaveEvents(Be, r, tvtb, tvtb1, force, mode);


                    j = tvtb.TVTRoomEvents.Count;
              
                    // In mode 1, logo, flags and calendarNum are set again just before tvtb is
                    // serialized into the return value.
                    if (mode == 1)
                    {
                        tvtb.logo = Be.logo;
                        tvtb.flags = Be.flags;
                        tvtb.calendarNum = Be.calendarNum;

                        str = tvtb.SerializeObjectToString(tvtb);
                    }
                    // The services are disposed only on the success path; an exception skips these
                    // calls.
                    service.Dispose();
                    service1.Dispose();

                }
                catch (Exception e2)
                {
                    AjouteDebug("chercheEvenements Exception: " + e2.Message);
                    AjouteDebug(e2.StackTrace.ToString());
                    if (e2.InnerException != null)
                    {
                        AjouteDebug("inner exception= " + e2.InnerException.Message);
                        AjouteDebug("inner exception stack trace= " + e2.InnerException.StackTrace.ToString());
                    }


                }

                if ( BookingParams.modeDebug) AjouteDebug("");
            }
            catch (Exception e3)
            {
                // The outer catch only covers failures in the inner catch's own logging or in the
                // debug line after it.
                if (e3.Message != null) AjouteDebug("chercheEvenementsRoomG for bat: " + bat.name + " for romm:" + r.name + " error=" + e3.Message);


            }
            return str;
        }


        /// <summary>
        /// Lists Drive files through GetFiles with a null second argument and logs the title,
        /// original filename, modified date and time, MIME type and kind of each one. A file
        /// without a modified date throws on .Value, and that ends the listing through the catch.
        /// </summary>
        public void testeGoogleDrive(DriveService service)
        {
            try
            {
                List<Google.Apis.Drive.v2.Data.File> result = GetFiles(service, null);
                {
                    if ((result != null) && result.Count > 0)
                    {
                        for (int i = 0; i < result.Count; i++)
                        {
                           DateTime dt121 = result[i].ModifiedDate.Value;
                           AjouteDebug("testeGoogleDrive[" + i.ToString() + "] title=" + result[i].Title + " name=" + result[i].OriginalFilename + " date=" + dt121.ToShortDateString() + " " +
                           dt121.ToShortTimeString() +" type="+ result[i].MimeType + " kind="+ result[i].Kind);
                          
                        }
                      
                    }
                   else
                   {
                       AjouteDebug("testeGoogleDrive null or nothing");
                   }
                }

            }
            catch (Exception e)
            {
                AjouteDebug("testeGoogleDrive Exception: " + e.Message);
            }
        }



        /// <summary>
        /// Fetches events for one room over a caller-given window without expanding recurrences.
        /// Each master recurring event arrives as a single item and goes to
        /// retrieveElementAvecOccurrence. The method always returns "". It repeats the
        /// authorization and calendar lookup of chercheEvenementsRoomG but never subscribes, runs
        /// no jobs and saves nothing.
        /// </summary>
        public string chercheEvenementsRoomGRecurrence(QuaviZo.sources.TVTBookingElt Be,  QuaviZo.sources.Room r, DateTime startTime, DateTime endTime1)
        {
            string str = "";
            int j = 0;
            try
            {
                try
                {
                    AjouteDebug("chercheEvenementsRoomGRecurrence for room:" + r.name);
                    if (Be.url == null || Be.url == "")  return "";
                    AjouteDebug("chercheEvenementsRoomGRecurrence OK");

              
                    if (BookingParams!=null && BookingParams.modeDebug) AjouteDebug("chercheEvenementsRoomGRecurrence for room:" + r.name);


                    List<String> fileListeGoogle = new List<string>();
                    QuaviZo.sources.TVTBooking tvtb = new QuaviZo.sources.TVTBooking();
                    QuaviZo.sources.TVTBooking tvtb1 = null;

               
                    StoredResponse storedResponse = new StoredResponse(Be.url);
                    AjouteDebug("chercheEvenementsRoomG P1a");
                    UserCredential userCredential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                       new ClientSecrets()
                       {
                           ClientId = ClientId,
                           ClientSecret = "YOUR_CLIENT_SECRET"
                       },


                       new[] {
                     CalendarService.Scope.Calendar},
                           "user",
                           CancellationToken.None,
new SavedDataStore(storedResponse), null

                        ).Result;
                    AjouteDebug("chercheEvenementsRoomG P1b");
                    DriveService service = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = userCredential,
                        ApplicationName = "Drive API Sample",

                    });
                    AjouteDebug("chercheEvenementsRoomG P2");


                    CalendarService service1 = new CalendarService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = userCredential,
                        ApplicationName = "Calendar API Sample",

                    });
                    if (BookingParams.modeDebug) AjouteDebug("service created");
                    //Retrieves CalendarList for the user
#pragma warning disable CS0168
                    CalendarList calendar = service1.CalendarList.List().Execute();
#pragma warning restore CS0168


                    IList<CalendarListEntry> calendarList = calendar.Items;


                    if ((calendarList != null) && calendarList.Count > 0)
                    {
                        AjouteDebug("Calendars Count for this account: " + calendarList.Count.ToString());
                        if (BookingParams != null && BookingParams.modeDebug) AjouteDebug("Calendars Count for this account: " + calendarList.Count.ToString());


                        int i;
                        for (i = 0; i < calendarList.Count; i++)
                        {
                            CalendarListEntry c11 = calendarList[i];
                            if (r.name == c11.Summary)
                            {
                                if (r.calendarId != c11.Id)
                                {
                                    r.calendarId = c11.Id;
                                }
                               AjouteDebug(c11.Summary + ": Must retreive Items for this Calendar");
                                if (BookingParams != null && BookingParams.modeDebug) AjouteDebug(c11.Summary + ": Must retreive Items for this Calendar");
                                if (BookingParams != null && BookingParams.modeDebug) AjouteDebug("calendarID:" + c11.Id);

                                EventsResource.ListRequest listRequest = service1.Events.List(c11.Id);
                                // A null request leaves the loop through break. Because i is then
                                // below Count, the "do not retreive" message is not logged.
                                if (listRequest == null) break;

                                listRequest.TimeMin = startTime;
                                listRequest.TimeMax = endTime1;
                      
                                // With SingleEvents false, no OrderBy is set, because start-time
                                // ordering is accepted only for expanded events.
                                listRequest.SingleEvents = false;
                                // Without parameters the page size falls back to 2500, the largest
                                // the Calendar API accepts per request.
                                if (BookingParams != null) {
                                     AjouteDebug("p.maxEvents=" + BookingParams.maxEvents.ToString());
                                    listRequest.MaxResults = BookingParams.maxEvents;
                                    if (BookingParams != null && BookingParams.modeDebug) AjouteDebug("p.maxEvents=" + BookingParams.maxEvents.ToString());
                                }
                                else
                                {
                                    listRequest.MaxResults = 2500;
                                }

                                // Here the room's event list is reset only after a calendar has
                                // matched, just before the request runs. If no calendar matches,
                                // the previous list is kept.
                                r.tvtr = new List<QuaviZo.sources.TVTRoomEvent>();
                                Events events = listRequest.Execute();
                                foreach (Google.Apis.Calendar.v3.Data.Event e in events.Items)
                                {
                                    retrieveElementAvecOccurrence(e, r, service);
                                }
                            
                                break;
                            }

                        }

                        if (i >= calendarList.Count)
                        {
                            if (BookingParams != null && BookingParams.modeDebug) AjouteDebug(r.name + ": do not retreive Items for this Calendar");


                        }
                    }


                }
                catch (Exception e2)
                {
                    AjouteDebug("chercheEvenementsRoomGRecurrence Exception: " + e2.Message);
                    AjouteDebug(e2.StackTrace.ToString());
                    if (e2.InnerException != null)
                    {
                        AjouteDebug("inner exception= " + e2.InnerException.Message);
                        AjouteDebug("inner exception stack trace= " + e2.InnerException.StackTrace.ToString());
                    }


                }

                if (BookingParams.modeDebug) AjouteDebug("");
            }
            catch (Exception e3)
            {
                if (e3.Message != null) AjouteDebug("chercheEvenementsRoomGRecurrence for room:" + r.name + " error=" + e3.Message);


            }
            return str;
        }



        /// <summary>
        /// Asks Google to push change notifications for the calendar's events to a web_hook
        /// address. Each call uses a new GUID as the channel id, so repeated calls create separate
        /// channels. The returned channel is not kept. Errors are only logged, so the caller cannot
        /// tell whether the watch exists.
        /// </summary>
        private void Subscribe(CalendarService service, CalendarListEntry cal)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            Channel requestBody = new Channel();
            requestBody.Id = Guid.NewGuid().ToString();
            requestBody.Type = "web_hook";
            requestBody.Params__ = parameters;

            // The notice address is entry 10 of bufSX, lower-cased and cut at its last '/', then
            // given the fixed page path, e.g. "a/b/c.aspx" becomes
            // "a/b/TVTSite/default.aspx". Without a '/', the whole value is kept.
            string addr = myTVTHelper.TVT.tvt.tvto.bufSX[10].ToLower();

            // rognage de l'addresse
            int pos = addr.LastIndexOf('/');
         
            if (pos != -1)
            {
                addr = addr.Substring(0, pos);
            }

            requestBody.Address = addr + "/TVTSite/default.aspx";

     
            try
            {
                Channel response = service.Events.Watch(requestBody, cal.Id).Execute();
            }
            catch (Exception e3)
            {
                AjouteDebug("google subscribe Exception: " + e3.Message);
            }
        }



        /// <summary>
        /// Collects one room's events over startDate plus nbJours days, for statistics.
        /// retrieveElement gets null for both containers, so results go only to the room's own
        /// event list. The count is logged and the method always returns "". Nothing is saved or
        /// subscribed here.
        /// </summary>
        public string chercheStatsG(QuaviZo.sources.TVTBookingElt Be, QuaviZo.sources.Batiment bat, QuaviZo.sources.Room r, DateTime startDate, int nbJours)
        {
            string str = "";
            int j = 0;
            try
            {
                try
                {
                    if (Be.url == null || Be.url == "") return "";

                    AjouteDebug("chercheStatsG for bat: " + bat.name + " for romm:" + r.name);


                    List<String> fileListeGoogle = new List<string>();
               
                   DateTime startTime = startDate;
                   int nbj =  nbJours;
                    // endTime and endTime1 are identical here because there is no separate long
                    // window. For example, a start on the 1st with nbJours 30 queries up to the
                    // 31st.
                    DateTime endTime = startTime.AddDays(nbj);
                
                    DateTime endTime1 = startTime.AddDays(nbj);
                    r.tvtr = new List<QuaviZo.sources.TVTRoomEvent>();

                    StoredResponse storedResponse = new StoredResponse(Be.url);

                    UserCredential userCredential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                       new ClientSecrets()
                       {
                           ClientId = ClientId,
                           ClientSecret = "YOUR_CLIENT_SECRET"
                       },
                       new[] {
                     CalendarService.Scope.Calendar},
                           "user",
                           CancellationToken.None,
                           new SavedDataStore(storedResponse), null

                        ).Result;
             

                    DriveService service = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = userCredential,
                        ApplicationName = "Drive API Sample",

                    });


                    CalendarService service1 = new CalendarService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = userCredential,
                        ApplicationName = "Calendar API Sample",

                    });
                    if (BookingParams.modeDebug) AjouteDebug("service created");
                    //Retrieves CalendarList for the user
#pragma warning disable CS0168
                    CalendarList calendar = service1.CalendarList.List().Execute();
#pragma warning restore CS0168


                    IList<CalendarListEntry> calendarList = calendar.Items;


                    if ((calendarList != null) && calendarList.Count > 0)
                    {
                        if (BookingParams.modeDebug) AjouteDebug("Calendars Count for this account: " + calendarList.Count.ToString());


                        int i;
                        for (i = 0; i < calendarList.Count; i++)
                        {
                            CalendarListEntry c11 = calendarList[i];
                            if (r.name == c11.Summary)
                            {
                                if (r.calendarId != c11.Id)
                                {
                                    r.calendarId = c11.Id;
                                }

                                if (BookingParams.modeDebug) AjouteDebug(c11.Summary + ": Must retreive Items for this Calendar");
                                if (BookingParams.modeDebug) AjouteDebug("calendarID:" + c11.Id);




                                EventsResource.ListRequest listRequest = service1.Events.List(c11.Id);
                                if (listRequest == null) break;

                                listRequest.TimeMin = startTime;
                                listRequest.TimeMax = endTime1;
                                listRequest.SingleEvents = true;
                                listRequest.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
                                listRequest.MaxResults = BookingParams.maxEvents;

                                Events events = listRequest.Execute();
                         

                                foreach (Google.Apis.Calendar.v3.Data.Event e in events.Items)
                                {

                                    retrieveElement(e, r, service, null, null, fileListeGoogle, startTime, endTime1, endTime);
                                }
                                // j holds the number of events in the room's list after retrieval.
                                // It stays 0 if no calendar matched or an error came first.
                                j = r.tvtr.Count;

                          

                                break;
                            }

                        }

                        if (i >= calendarList.Count)
                        {
                            if (BookingParams.modeDebug) AjouteDebug(r.name + ": do not retreive Items for this Calendar");
                 
                        }
                    }


             

                }
                catch (Exception e2)
                {
                    AjouteDebug("chercheStatsG Exception: " + e2.Message);
            
                }

                // This count is logged after both a successful run and a caught error.
                AjouteDebug("fin de chercheStatsG nombre d'events:" + j.ToString());
            
           
                if (BookingParams.modeDebug) AjouteDebug("");
            }
            catch (Exception e3)
            {
                if (e3.Message != null) AjouteDebug("chercheStatsG for bat: " + bat.name + " for romm:" + r.name + " error=" + e3.Message);
            }
            return str;
        }




        /// <summary>
        /// Zips the booking folder, then overwrites bfiles.txt with the current tick count. The
        /// stamp therefore changes only after the archive step has run without an error.
        /// </summary>
        public void zipFiles()
        {
            if (!compresseZip(myTVTHelper.TVT.BraraLinDir + "\\misc\\booking.zip",
                        myTVTHelper.TVT.BraraLinDir + "\\misc\\booking")) return;



            // The file is opened for overwrite, so it only ever holds the latest tick count
            // (100-nanosecond units).
            StreamWriter bfiles12 = new StreamWriter(myTVTHelper.TVT.BraraLinDir + "\\misc\\bfiles.txt");
            bfiles12.Write(DateTime.Now.Ticks.ToString());
            bfiles12.Flush();
            bfiles12.Close();
            bfiles12.Dispose();
            AjouteDebug("XMLs saved.");
        }




        /// <summary>
        /// Runs "7za a -tzip" to add sourceDir to the archive, with quotes so that paths may
        /// contain spaces. It waits 200 ms, then polls up to 300 times one second apart, about five
        /// minutes in all, and kills the process if it is still running. The method returns true
        /// whenever no exception occurred. The exit code is not inspected, and a killed run also
        /// returns true.
        /// </summary>
        public bool compresseZip(string filename, string sourceDir)
        {

            try
            {
                AjouteDebug("compresseZip start");

                ProcessStartInfo p = new ProcessStartInfo();

                p.FileName = "7za.exe";
                p.Arguments = "a -tzip \"" + filename + "\" \"" + sourceDir + "\"";
                p.WorkingDirectory = myTVTHelper.TVT.BraraLinDir + "\\misc";

                Process x =  null;
                // Process.Start can return null. Every use of x below is guarded for that case,
                // and then the method just waits the initial 200 ms.
                x = Process.Start(p);

               

                Thread.Sleep(200);

                if (x != null)
                {
                    for (int j = 0; j < 300; j++)
                    {
                        if (x.HasExited)
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }
                // Close and Dispose release the process handle whether the process ended by itself
                // or was killed.
                if (x != null)
                {
                    if (!x.HasExited)
                    {
                        x.Kill();

                    }
                    else
                    {
                    }
                    x.Close();
                    x.Dispose();
                    x = null;
                }
                AjouteDebug("compresseZip end");
                return true;
            }
            catch (Exception e1)
            {
                if (e1.Message != null) AjouteDebug("compresseZip for " + filename + " error=" + e1.Message);
                return false;
            }
        }


        /// <summary>
        /// Books the room from the current minute for about min minutes. The end is rounded up to
        /// the next quarter hour. For example, 10:07 with min 20 gives 10:27, then an end of 10:30.
        /// 10:50 with min 0 has minute over 45, so it rolls to 11:00. A minute of exactly 15, 30 or
        /// 45 is kept.
        /// </summary>
        public void creeEvent(CalendarService service, string calendarID, string roomName, int min)
        {
            try
            {
               if (BookingParams.modeDebug) AjouteDebug("try to create event for room=" + roomName + " calendarID=" + calendarID + " duration="+ min.ToString()+" min");
                DateTime dev = DateTime.Now;

                // Seconds are dropped so that the start sits on a whole minute.
                DateTime startTime = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, dev.Minute, 0);
                dev =  startTime.AddMinutes(min);
                DateTime startTime1 = dev; 

                if (dev.Minute == 0)
                {
                    startTime1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour,0, 0);
                }

                if (dev.Minute > 0 && dev.Minute <= 15)
                {
                    startTime1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, 15, 0);
                }
                if (dev.Minute > 15 && dev.Minute <= 30)
                {
                    startTime1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, 30, 0);
                }
                if (dev.Minute > 30 && dev.Minute <= 45)
                {
                    startTime1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, 45, 0);
                }

                // Adding the hour before rebuilding also carries the date over, so 23:50 becomes
                // 00:00 on the next day.
                if (dev.Minute > 45)
                {
                    dev = dev.AddHours(1);
                    startTime1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, 0, 0);
                }

                Google.Apis.Calendar.v3.Data.Event evt = new Google.Apis.Calendar.v3.Data.Event();
              
                evt.Summary = "Last Minute Booking";
                evt.Location = roomName;
                evt.Start = new EventDateTime();
                evt.Start.DateTime = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, 0);
              
                evt.End = new EventDateTime();

                evt.End.DateTime = new DateTime(startTime1.Year, startTime1.Month, startTime1.Day, startTime1.Hour, startTime1.Minute, 0);

                Google.Apis.Calendar.v3.Data.Event evt1 = service.Events.Insert(evt, calendarID).Execute();

                // A failed insert normally throws and is logged by the catch; the null check
                // covers a missing response.
                if (evt1 == null) AjouteDebug("cannot create event for calendarID=" + calendarID);
                else
                {
                    if (BookingParams.modeDebug) AjouteDebug("event created for calendarID=" + calendarID);
                    if (BookingParams.modeDebug) AjouteDebug("start Time=" + startTime.ToLongTimeString());
                    if (BookingParams.modeDebug) AjouteDebug("end Time=" + startTime1.ToLongTimeString());

                }


            }
            catch (Exception e3)
            {
                AjouteDebug("creeEvent Exception: " + e3.Message);


            }
        }

        /// <summary>
        /// Inserts an event with the given start, end and subject. A description naming the author
        /// is added only when author is not "". A color of 0 leaves the calendar's default color,
        /// and any other value is sent as the colorId string.
        /// </summary>
        public void creeEvent(CalendarService service, string calendarID, string roomName, DateTime startt, DateTime endt, string subject, int color, string author)
        {
            try
            {
                if (BookingParams.modeDebug) AjouteDebug("try to create event for room=" + roomName + " calendarID=" + calendarID );
                
                Google.Apis.Calendar.v3.Data.Event evt = new Google.Apis.Calendar.v3.Data.Event();

                evt.Summary = subject;
                if (author != "") evt.Description = "reserved by " + author;
                evt.Location = roomName;
                evt.Start = new EventDateTime();
                evt.Start.DateTime = startt;

                evt.End = new EventDateTime();

                evt.End.DateTime = endt;
                if (color != 0) evt.ColorId = color.ToString();
                Google.Apis.Calendar.v3.Data.Event evt1 = service.Events.Insert(evt, calendarID).Execute();

                if (evt1 == null) AjouteDebug("cannot create event for calendarID=" + calendarID);
                else
                {
                    if (BookingParams.modeDebug) AjouteDebug("event created for calendarID=" + calendarID);
                    if (BookingParams.modeDebug) AjouteDebug("start Time=" + startt.ToLongTimeString());
                    if (BookingParams.modeDebug) AjouteDebug("end Time=" + endt.ToLongTimeString());

                }


            }
            catch (Exception e3)
            {
                AjouteDebug("creeEvent Exception: " + e3.Message);


            }
        }

        /// <summary>
        /// Moves an existing event's end by min minutes and rounds the result up to the next
        /// quarter hour, as the first creeEvent does. Only timed events are changed; an event whose
        /// End has no DateTime is left as it is. In special-post mode the event is deleted instead
        /// of updated when it would last 5 minutes or less.
        /// </summary>
        public void modifieEvent(CalendarService service, string calendarID, string eventID, int min)
        {
            try
            {
                if (BookingParams.modeDebug) AjouteDebug("try to modify event for calendarID=" + calendarID +" eventId="+ eventID + " duration=" + min.ToString() + " min");
                // The same eventID is used for Get, Update and Delete; recurringEventId is only a
                // copy of it.
                string recurringEventId = eventID;
             

                Google.Apis.Calendar.v3.Data.Event myevent = service.Events.Get(calendarID, recurringEventId).Execute();
                if (myevent == null)
                {
                    AjouteDebug("There is no event stored in the calendar with that id");
                }
                else
                {
                    
                    if (myevent.End.DateTime.HasValue)
                    {

                        DateTime dev = myevent.End.DateTime.Value;
                        dev = dev.AddMinutes(min);
                        DateTime dev1 = dev;

                        if (dev.Minute == 0)
                        {
                            dev1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, 0, 0);
                        }

                        if (dev.Minute > 0 && dev.Minute <= 15)
                        {
                            dev1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, 15, 0);
                        }
                        if (dev.Minute > 15 && dev.Minute <= 30)
                        {
                            dev1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, 30, 0);
                        }
                        if (dev.Minute > 30 && dev.Minute <= 45)
                        {
                            dev1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, 45, 0);
                        }

                        if (dev.Minute > 45)
                        {
                            dev = dev.AddHours(1);
                            dev1 = new DateTime(dev.Year, dev.Month, dev.Day, dev.Hour, 0, 0);
                        }

                        myevent.End.DateTime = new DateTime(dev1.Year, dev1.Month, dev1.Day, dev1.Hour, dev1.Minute, 0);
                        // Example: an event from 10:00 to 10:30 with min -30 gets 10:00, which
                        // stays 10:00 because its minute is 0. The duration is 0 s, so the event
                        // is deleted. With min -25 the end becomes 10:05, rounded to 10:15, a
                        // duration of 900 s, so the event is updated.
                        if (BookingParams.modeSpecialPost) 
                        { 
                            dev = myevent.End.DateTime.Value;
                            dev1 = myevent.Start.DateTime.Value;
                       
                            TimeSpan ts = dev.Subtract(dev1);
                            int diff = (int)ts.TotalSeconds;
                            // The absolute value makes an end pushed before the start count as a
                            // short event too.
                            if (diff < 0) diff = -diff;
                            if (diff <= 300)
                            {
                                service.Events.Delete(calendarID, eventID).Execute();
                            }
                            else
                                service.Events.Update(myevent, calendarID, recurringEventId).Execute();
                         }
                        else
                            service.Events.Update(myevent, calendarID, recurringEventId).Execute();
                    }
                }

            }
            catch (Exception e3)
            {
                // Any Get, Update or Delete error ends here and is only logged, so the caller gets
                // no signal.
                AjouteDebug("creeEvent Exception: " + e3.Message);


            }
        }
    }
}
