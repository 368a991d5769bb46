/*
 * Pulls booking and feed data from outside sources into local state and files. Room events come
 * from an iCalendar file or URL, are copied into TVTRoomEvent lists and two TVTBooking windows,
 * then passed to gereSaveEvents; another path posts a date range to a JSON endpoint and saves the
 * returned items. SharePoint RSS feeds listed in rssDefinitionFile.xml are downloaded, compared
 * with the previous copy, and rewritten into recordset1.xml, with linked files cached as numbered
 * tmpfile/dcfile pairs. A web service client is also built and used for one notification call
 * inside an admin session. Most failures are logged through AjouteDebug rather than thrown.
 */
using Google.Apis.Auth;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Security;
using System.Globalization;
using QuaviZo.sources;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using QuaviZo.Helper;
using TVTBooking2.BraraLinService;

namespace QuaviZo.booking
{
    partial class bookingSystem
    {
        private static string logfile = "";
        /// <summary>
        /// These fields are static, so one value is shared by every bookingSystem instance in the
        /// process.
        /// </summary>
        public static int connected = 0;
        public static int IDMachine = 0;

        public static int myCompanyID = 0;
        private static string ClientId = "YOUR_CLIENT_ID";
        public static DateTime lastCDt = new DateTime(1900, 1, 1);
        public static int foisCdt = 0;

        /// <summary>
        /// Writes every field of each grrEvent to the debug log, numbered like "Enreg 2/5". A null
        /// or empty list produces one "no grr event" line and nothing else. The three times use a
        /// fixed yyyy-MM-dd HH:mm:ss pattern.
        /// </summary>
        public void afficheGRREvents(List<grrEvent> grrl)
        {
            if (grrl == null || grrl.Count == 0)
            {
                AjouteDebug("no grr event");
                return;
            }
            CultureInfo culture = new CultureInfo("fr-FR");

            AjouteDebug("grr events");
            for (int j = 0; j < grrl.Count; j++)
            {
                AjouteDebug("Enreg " + (j + 1).ToString() + "/" + grrl.Count.ToString());
                AjouteDebug("area_name=" + grrl[j].area_name);
                AjouteDebug("room_name=" + grrl[j].room_name);
                AjouteDebug("ID=" + grrl[j].id.ToString());
                AjouteDebug("startTime=" + grrl[j].startTime.ToString("yyyy-MM-dd HH:mm:ss", culture));
                AjouteDebug("endTime=" + grrl[j].endTime.ToString("yyyy-MM-dd HH:mm:ss", culture));
                AjouteDebug("timestamp=" + grrl[j].timestamp.ToString("yyyy-MM-dd HH:mm:ss", culture));
                AjouteDebug("name=" + grrl[j].name);
                AjouteDebug("description=" + grrl[j].description);
                AjouteDebug("type=" + grrl[j].type);
                AjouteDebug("create_by=" + grrl[j].create_by);
            }
        }
        /// <summary>
        /// Loads the room's calendar, expands occurrences over a date window, builds one
        /// TVTRoomEvent per occurrence and hands the resulting bookings to gereSaveEvents. Two
        /// nested catches log load failures and processing failures under different prefixes, so
        /// nothing is thrown to the caller.
        /// </summary>
        public void chercheEvenementsRoomICal(TVTBookingElt Be, Batiment bat, Room r, bool force, int mode)
        {
            try
            {
                string user = "";
                string password = "";
                // The room's own password and user take precedence over the config-wide ones.
                // Whichever password is used is stored encrypted and is decrypted here.
                if (r.password != "")
                    password = myTVTHelper.Decrypt(r.password);
                else
                    password = myTVTHelper.Decrypt(Be.password);
                if (r.user != "")
                    user = r.user;
                else
                    user = Be.user;

                string url = Be.url;
                AjouteDebug("chercheEvenementsICal r.calendarId=" + r.calendarId);

                // A non-empty calendarId replaces the config URL, so each room can point at its
                // own calendar file or address.
                if (r.calendarId != "")
                {
                    url = r.calendarId;
                }
                if (url == "")
                {
                    AjouteDebug("chercheEvenementsICal error: no connexion string!");
                    return;
                }
    
                // The event list is reset before loading, so if the calendar comes back null the
                // room is left with no events.
                r.tvtr = new List<TVTRoomEvent>();
                int nbrejours = Be.nbreJours;
                // At least two days are read, and nbrejours1 grows beyond that only when
                // nbreJours1 is larger. For example, nbreJours 1 and nbreJours1 7 give 2 and 7,
                // while nbreJours 5 and nbreJours1 3 give 5 and 5.
                if (nbrejours < 2) nbrejours = 2;
                int nbrejours1 = nbrejours;
                if (Be.nbreJours1 != 0 && Be.nbreJours1 > nbrejours) nbrejours1 = Be.nbreJours1;
                
                CultureInfo culture = new CultureInfo("fr-FR");
                if (BookingParams.modeDebug) AjouteDebug("chercheEvenementsICal for " + r.name);
                DDay.iCal.IICalendarCollection calendars = null;
                // A colon as the second character marks a drive-letter path such as C:\cal.ics,
                // which is read from disk without credentials. Anything else is parsed as a URI
                // and fetched with the user and password chosen above.
                if (url.Length > 2 && url[1] == ':')
                {
                    AjouteDebug("chercheEvenementsICal local");
                    calendars = DDay.iCal.iCalendar.LoadFromFile(url);
                }
                else
                {
                    calendars = DDay.iCal.iCalendar.LoadFromUri(new Uri(url), user, password);
                }

                if (calendars == null)
                {
                    AjouteDebug("chercheEvenementsRoomICal: calendar is null!");
                    return;
                }


                // This inner try keeps processing errors apart from load errors in the log.
                // gereSaveEvents runs inside it, so its exceptions are logged here too.
                try
                {
                    DateTime now = System.DateTime.Now;
                    DateTime startOfDay = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
                    // The window runs from local midnight today for nbrejours days.
                    DateTime endOfDay = startOfDay.AddDays(nbrejours);
                    TVTBooking tb = new TVTBooking();
                    TVTBooking tb1 = null;
                    now = System.DateTime.Now;
                    tb.startDate =  startOfDay;
                    tb.endDate = endOfDay;
                    // nbrejours1 is at least 2 by this point, so tb1 is built on every pass and
                    // spans nbrejours1 days from the same midnight as tb.
                    if (nbrejours1 != 0)
                    {
                        tb1 = new TVTBooking();
                        tb1.startDate = tb.startDate;
                        tb1.endDate = tb.endDate;
                        // tb1 ends nbrejours1 days after midnight, so 7 gives a seven-day span.
                        tb1.endDate = tb.startDate.AddDays(nbrejours1);
                    }
                    else
                        tb1 = null;

                    // The TVTRoomInfo returned by r.copieRI(0) is tagged with the room id, and
                    // that same object is added to both bookings.
                    TVTRoomInfo ri = r.copieRI(0);
                    ri.configId = r.id;
                    tb.TVTRoomInfos.Add(ri);
                    if (tb1 != null)
                        tb1.TVTRoomInfos.Add(ri);
      
                    // Occurrences are expanded up to the end of the longer window so tb1 gets its
                    // full span. Events for the shorter tb window are filtered further down.
                    IList<DDay.iCal.Occurrence> o = calendars.GetOccurrences(startOfDay, tb1 != null ? tb1.endDate : endOfDay);
                    if (o == null)
                    {
                        AjouteDebug("chercheEvenementsRoomICal: occurrence is null!");
                    }
                    else
                    {
                        AjouteDebug("chercheEvenementsRoomICal: occurrence count=" + o.Count.ToString());
                        foreach (DDay.iCal.Occurrence occurrence in o)
                        {

                            // Occurrences whose source is not a recurring component are skipped
                            // without a log line.
                            DDay.iCal.IRecurringComponent evt = occurrence.Source as DDay.iCal.IRecurringComponent;
                            if (evt != null)
                            {
                                TVTRoomEvent newEvt = new TVTRoomEvent();
                                newEvt.name = evt.Summary;
                                // Trailing spaces, then newlines, then carriage returns are
                                // trimmed, one kind per pass. For example, "Meeting \r\n" loses
                                // "\n", then "\r", and ends as "Meeting " because the space pass
                                // had already run.
                                newEvt.name = newEvt.name.TrimEnd(new char[] {' '});
                                newEvt.name = newEvt.name.TrimEnd(new char[] { '\n' });
                                newEvt.name = newEvt.name.TrimEnd(new char[] { '\r' });
                                // Both the DateTime fields and the string copies use local time;
                                // the strings use a fixed yyyy-MM-dd HH:mm:ss pattern.
                                newEvt.startTime = occurrence.Period.StartTime.Local;
                                newEvt.endTime = occurrence.Period.EndTime.Local;
                                newEvt.start_time = occurrence.Period.StartTime.Local.ToString("yyyy-MM-dd HH:mm:ss", culture);
                                newEvt.end_time = occurrence.Period.EndTime.Local.ToString("yyyy-MM-dd HH:mm:ss", culture);
                                // A description that is only a newline is treated as empty, and
                                // the field is left unset.
                                if (evt.Description != null && evt.Description != "\n")
                                {
                                    string v = evt.Description.TrimEnd(new char[] { '\n' });
                                    newEvt.description = v.TrimEnd(new char[] { '\r' });
                                    newEvt.description = newEvt.description.TrimEnd(new char[] { ' ' });
                                }

                                // Location, UID, attendees and organizer are read only when the
                                // source is a full Event with a non-null Location. Otherwise those
                                // fields keep their defaults.
                                DDay.iCal.Event v1 = evt as DDay.iCal.Event;
                                if (v1 != null && v1.Location != null)
                                {
                                    newEvt.location = v1.Location;
                                    if (v1.UID != null && v1.UID != "")
                                    {
                                        newEvt.idEvent = v1.UID;
                                    }
                                    if (v1.Attendees != null && v1.Attendees.Count > 0)
                                    {
                                        for (int v2 = 0; v2 < v1.Attendees.Count; v2++)
                                        {
                                            // Attendees with an empty common name are skipped, and
                                            // the rest are joined with ", ". For example, two
                                            // named attendees give "A, B".
                                            if (v1.Attendees[v2].CommonName != "")
                                            {
                                                if (newEvt.participants == "")
                                                    newEvt.participants = v1.Attendees[v2].CommonName;
                                                else
                                                    newEvt.participants = newEvt.participants + ", " + v1.Attendees[v2].CommonName;
                                            }
                                        }
                                    }
                                    if (v1.Organizer != null)
                                    {
                                        newEvt.author = v1.Organizer.CommonName;
                                    }
                                }
                                newEvt.room_name = r.name;
                                newEvt.signage_name = r.signageName;
                                // An empty signage name falls back to the room name.
                                if (newEvt.signage_name == "")
                                    newEvt.signage_name = newEvt.room_name;
                                r.tvtr.Add(newEvt);
                                // Every occurrence goes to r.tvtr and tb1, but tb keeps only those
                                // starting before the end of the short window. With 2 and 7 days,
                                // an event on day 4 lands only in tb1.
                                if (newEvt.startTime < endOfDay)
                                    tb.TVTRoomEvents.Add(newEvt);
                                if (tb1 != null)
                                    tb1.TVTRoomEvents.Add(newEvt);
                            }
                        }
                    }
                    // Both windows and the caller's force and mode flags are passed on; saving and
                    // change handling happen in gereSaveEvents.
                    gereSaveEvents(Be, r, tb, tb1, force, mode);

                }
                catch (Exception e)
                {
                    AjouteDebug("chercheEvenementsRoomICal Error : " + e.Message);
                }

            }
            catch (Exception e)
            {
                AjouteDebug("chercheEvenementsRoomICal Exception: " + e.Message);
            }
        }
        /// <summary>
        /// Flags a room for resync once a minute or more has passed since r.lastEWSDate, setting
        /// r.change to 1 and returning true. A room whose calendarName is "doNot" always returns
        /// false. lastEWSDate is not updated here, so repeated calls keep returning true until
        /// other code updates it.
        /// </summary>
        public bool verifieNotificationsICal(TVTBookingElt t, Batiment bat, Room r)
        {

            int resynchDelay = 1;
            DateTime now = DateTime.Now;
            if (r.calendarName == "doNot")
                return false;

            if ((now.Subtract(r.lastEWSDate).TotalMinutes >= resynchDelay))
            {
                AjouteDebug("verifieNotificationsICal for room " + r.name);
                r.change = 1;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Decodes the whole byte array as UTF-8, from index 0 to its full length.
        /// </summary>
        public string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }
        /// <summary>
        /// Serializes any object with XmlSerializer into an indented UTF-8 memory buffer and
        /// returns it as a string. Any exception is logged and yields an empty string, including a
        /// null pObject failing at GetType.
        /// </summary>
        public string SerializeObject(object pObject)
        {
            string XmlizedString = "";
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                // The writer's base stream is the MemoryStream it was given, so its bytes are the
                // serialized XML.
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
             }
            catch (Exception e)
            {
                AjouteDebug("ERROR2:" + e.Message.ToString());
            }
            return XmlizedString;
        }
        /// <summary>
        /// Posts an eight-day date range, starting at local midnight, to Be.url as JSON. It reads
        /// the reply as a list of requeaObject and writes it, wrapped in headRequeaObject, to
        /// misc\booking\ under BraraLinDir with the config's file name. Errors are logged, and a
        /// blank debug line follows in every case.
        /// </summary>
        public void chercheEvenementsRoomRequea(TVTBookingElt Be, Batiment bat, Room r, bool force)
        {
            try
            {
                AjouteDebug("chercheEvenements Requea for config " + Be.filename);
                string url = Be.url;
                string user = Be.user;
                string password;

                // A plain Be.password is used as is and wins over cryptedPassword, which is
                // decrypted. With neither set, an empty password is sent.
                if (Be.password != "")
                    password = Be.password;
                else if (Be.cryptedPassword != "")
                    password = myTVTHelper.Decrypt(Be.cryptedPassword);
                else
                    password = "";

                // WebRequest.Create throws for a malformed or empty Be.url, and the outer catch
                // logs it.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                DateTime now = System.DateTime.Now;
                DateTime startOfDay = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
                // The end bound is eight days after midnight, so the range covers today and the
                // next seven days.
                DateTime endOfDay = startOfDay.AddDays(8);
                CultureInfo culture = new CultureInfo("fr-FR");
                string startd = startOfDay.ToString("yyyy-MM-ddTHH:mm:ss.000Z", culture);
                string endd = endOfDay.ToString("yyyy-MM-ddTHH:mm:ss.000Z", culture);
                // The body is a JSON object with rqFromDate and rqToDate as strings, built by
                // concatenation rather than a serializer.
                string postData = "{\"rqFromDate\": \"" + startd + "\",\"rqToDate\": \"" + endd + "\"}";
                AjouteDebug("posted datas= " + postData);


                // Set the Method property to 'POST' to post data
                // to the URI.
                request.Method = "POST";
                // Set the ContentType property of the WebRequest.
                request.ContentType = "application/json";
                request.Credentials = new NetworkCredential(user, password);


                // The body must be written and the stream closed before GetResponse sends the
                // request.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(postData);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // GetResponse throws on HTTP error statuses; that ends in the catch with no file
                // written.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // Get the stream containing content returned by the server.
                var responses = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                if (responses != null && responses != "")
                {
                    // The reply must be a JSON array. An empty body or a null result is only
                    // logged and no file is written, so an earlier file stays in place.
                    List<requeaObject> requeaList = Newtonsoft.Json.JsonConvert.DeserializeObject<List <requeaObject>>(responses);
                    if (requeaList != null)
                    {
                        headRequeaObject document = new headRequeaObject();
                        document.items = requeaList;

                        // The output path is misc\booking\ under BraraLinDir plus the config's
                        // file name, so each config keeps its own file.
                        string destFile = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + Be.filename;
                        myTVTHelper.creeTousDirectory(destFile);
                        document.SerializeObject(document, destFile);

                        AjouteDebug("fin de chercheEvenements Requea nombre d'events:" + requeaList.Count.ToString());
                    }
                    else
                    {
                        AjouteDebug("fin de chercheEvenements Requea no event!!");
                    }

                }
                else
                {
                    AjouteDebug("fin de chercheEvenements Requea no response!");
                }



            }
            catch (Exception e)
            {
                AjouteDebug("chercheEvenements Requea Exception: " + e.Message);
            }
            // The blank line separates this run from the next in the debug log.
            AjouteDebug("");
        }
        /// <summary>
        /// Reads misc\rssDefinitionFile.xml and refreshes each feed entry of type 0 through
        /// gereSharePoint1. A missing or unreadable definition file is only logged.
        /// </summary>
        public void gereSharePoint()
        {
            try
            {
                string filename = myTVTHelper.TVT.BraraLinDir + "\\misc\\rssDefinitionFile.xml";
                if (File.Exists(filename))
                {
                    TVTRSS tvtRss = new TVTRSS();
                    tvtRss = tvtRss.load(filename);
                    if (tvtRss != null)
                    {
                        if (BookingParams.modeDebug) AjouteDebug("gereSharePoint tvtRss is not null, count=" + tvtRss.elts.Count.ToString());
                        for (int i = 0; i < tvtRss.elts.Count; i++)
                        {
                            // typeFlux 1 calls gereSharePoint1 with mode 0, which
                            // downloadSharePointFile handles as SharePoint Online; typeFlux 2 uses
                            // mode 1, NTLM. Other typeFlux values are ignored, and mode 2 is never
                            // chosen here.
                            if (tvtRss.elts[i].type == 0 && tvtRss.elts[i].typeFlux == 1)
                            {
                                gereSharePoint1(tvtRss.elts[i], 0);
                            }
                            if (tvtRss.elts[i].type == 0 && tvtRss.elts[i].typeFlux == 2)
                            {
                                gereSharePoint1(tvtRss.elts[i], 1);
                            }
                        }
                        if (BookingParams.modeDebug) AjouteDebug("gereSharePoint fin");
                    }
                    else
                    {
                        if (BookingParams.modeDebug) AjouteDebug("gereSharePoint tvtRss is null!!!");
                    }
                }
                else
                {
                    if (BookingParams.modeDebug) AjouteDebug("gereSharePoint " + filename + " doesn't exist!");
                };

            }
            catch (Exception e)
            {
                if (e.Message != null)
                    AjouteDebug("!!!!! gereSharePoint exception error:" + e.Message);
            }

        }
        /// <summary>
        /// Copies the plain password into a SecureString one character at a time, then wraps it
        /// with the user name in SharePointOnlineCredentials.
        /// </summary>
        public static Microsoft.SharePoint.Client.SharePointOnlineCredentials GetSPOCredentials(Uri webUri, string userName, string password)
        {
            SecureString securePassword = new SecureString();
            foreach (char c in password)
            {
                securePassword.AppendChar(c);
            }
            Microsoft.SharePoint.Client.SharePointOnlineCredentials credentials = new Microsoft.SharePoint.Client.SharePointOnlineCredentials(userName, securePassword);

            return credentials;
        }

        /// <summary>
        /// Downloads one URL to destFile through the system proxy, choosing credentials by mode.
        /// Errors, including an invalid URL, are logged and not thrown, so callers check
        /// File.Exists afterwards.
        /// </summary>
        public void downloadSharePointFile (string sharePointFileUrl, string userName, string password, string destFile, int mode)
        {
            try
            {
                Uri sharePointFileUri =
                    new Uri(sharePointFileUrl);
                using (var wc = new WebClient())
                {
                    wc.Proxy = WebRequest.GetSystemWebProxy();

                    // Explicit credentials are set only when both user name and password are
                    // non-empty. Otherwise the default credentials of the current user are sent.
                    if (userName != "" && password != "")
                    {
                        switch (mode)
                        {
                            case 1:  //sharepoint 2016 NTLM authentification
                                string domain1 = "";
                                int iDomain1 = userName.IndexOf('\\');
                                if (iDomain1 != -1)
                                {
                                    domain1 = userName.Substring(0, iDomain1);
                                    userName = userName.Substring(iDomain1 + 1);
                                    AjouteDebug("downloadSharePointFile domain=" + domain1 + " user=" + userName);
                                }
                                if (BookingParams.modeDebug) AjouteDebug("downloadSharePointFile user&password defined for NTLM");
                                NetworkCredential myCreds1;
                                if (domain1 == "")
                                    myCreds1 = new NetworkCredential(userName, password);
                                else
                                    myCreds1 = new NetworkCredential(userName, password, domain1);
                                wc.Credentials = myCreds1;
                                break;
                            case 2: // sharepoint 2016 NTLM authentificaiton plus claim
                                string domain2 = "";
                                int iDomain2 = userName.IndexOf('\\');
                                if (iDomain2 != -1)
                                {
                                    domain2 = userName.Substring(0, iDomain2);
                                    userName = userName.Substring(iDomain2 + 1);
                                    AjouteDebug("downloadSharePointFile domain=" + domain2 + " user=" + userName);
                                }
                                if (BookingParams.modeDebug) AjouteDebug("downloadSharePointFile user&password defined for NTLM + Claim Auth");
                                // Mode 2 is the same NTLM path plus the
                                // X-FORMS_BASED_AUTH_ACCEPTED header set to "f".
                                wc.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");

                                NetworkCredential myCreds2;
                                if (domain2 == "")
                                    myCreds2 = new NetworkCredential(userName, password);
                                else
                                    myCreds2 = new NetworkCredential(userName, password, domain2);
                                wc.Credentials = myCreds2;
                                break;
                            // Any mode other than 1 or 2 takes this SharePoint Online path,
                            // including the 0 that gereSharePoint passes.
                            default:  // cas SPO
                                if (BookingParams.modeDebug) AjouteDebug("downloadSharePointFile user&password defined for SPO");
                                wc.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
                                wc.Credentials = GetSPOCredentials(sharePointFileUri, userName, password);
                                break;
                        }
                    }
                    else
                    {
                        if (BookingParams.modeDebug) AjouteDebug("no user password");
                        wc.UseDefaultCredentials = true;

                    }
                    if (BookingParams.modeDebug) AjouteDebug("downloadSharePointFile 2");
                    wc.DownloadFile(sharePointFileUrl, destFile);
                    if (BookingParams.modeDebug) AjouteDebug("downloadSharePointFile 3");
                }
            }
            catch (Exception e)
            {
                if (e.Message != null)
                    AjouteDebug("downloadSharePointFile exception error:" + e.Message);
            }
        }

        /// <summary>
        /// Replaces only spaces with underscores so a field label can become an XML element name.
        /// For example, "Date de fin" gives "Date_de_fin".
        /// </summary>
        public string valideNom (string field)
        {
            string va = field.Replace(' ', '_');
            return va;
        }
        /// <summary>
        /// Returns the highest N among dcfileN.* files in dir. It returns 0 when there are none or
        /// the folder cannot be read.
        /// </summary>
        public int chercheMaxNumber (string dir)
        {
            int maxNumber = 0;

            //lecture des descripteurs disponibles eventuels
            try
            {
                foreach (string f in Directory.GetFiles(dir, "dcfile*.*"))
                {
                    string fname = Path.GetFileNameWithoutExtension(f);
                    // Drops the six-character "dcfile" prefix, so dcfile12.pdf gives 12. A name
                    // whose rest is not a number counts as 0.
                    fname = fname.Substring(6);
                    int n = 0;
                    try
                    {
                        n = Int32.Parse(fname);
                    }
                    catch {; }
                    if (n > maxNumber) maxNumber = n;
                }
            }
            catch (Exception e)
            {
                if (e.Message != null)
                    AjouteDebug("chercheMaxNumber exception error:" + e.Message);
            }
            return maxNumber;
        }
        /// <summary>
        /// Each tmpfileN.txt holds the URL that was downloaded to dcfileN.&lt;ext&gt;. This finds
        /// the tmpfile whose whole content equals the URL and returns the matching dcfile name, or
        /// an empty string. It has no catch, so a missing folder throws to the caller.
        /// </summary>
        public string chercheDCFile (string dir, string file)
        {
            //lecture des descripteurs disponibles eventuels

            foreach (string f in Directory.GetFiles(dir, "tmpfile*.txt"))
            {
                var sr = new StreamReader(f);
                string content = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                if (content == file)
                {
                    //on a trouve le fichier tmpfile
                    string fName = Path.GetFileNameWithoutExtension(f);
                    // Drops the seven-character "tmpfile" prefix, so tmpfile12 gives 12. An
                    // unparsable rest falls back to 0.
                    fName = fName.Substring(7);
                    int n = 0;
                    try
                    {
                        n = Int32.Parse(fName);
                    }
                    catch { }
                    // The pattern needs a dot after the number, so dcfile1.* does not match
                    // dcfile12.pdf. The first match is returned; if there is none, the search goes
                    // on with the other tmpfiles.
                    string[] fi = Directory.GetFiles(dir, "dcfile" + n.ToString() + ".*");
                    for (int i = 0; i <  fi.Length; i++)
                    {
                        string fname1 = fi[i];
                        fName = Path.GetFileName(fname1);
                        return fName;
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Records the URL in tmpfileID.txt first, then downloads it to dcfileID plus the URL's
        /// extension. It returns the web path to that file under /misc/cache/RSS/&lt;feed
        /// name&gt;/, and returns it even if the download fails.
        /// </summary>
        public string downloadDCFile(TVTRSSElt elt, string root, string content, int ID, int mode)
        {
            string fname = root + "\\tmpfile" + ID.ToString() + ".txt";
            var sw = File.CreateText(fname);
            sw.Write(content);
            sw.Close();
            sw.Dispose();
            // The extension is taken from the URL itself, so .../report.pdf gives .pdf. A URL
            // without one gives a file with no extension.
            string ext = Path.GetExtension(content);
            string fname1 = root + "\\dcfile" + ID.ToString()+ ext;
            if (BookingParams.modeDebug) AjouteDebug("downloadDCFile " + content + " to " + fname1);
            downloadSharePointFile(content, elt.user, elt.password, fname1, mode);
            return myTVTHelper.TVT.tvt.tvto.bufSX[10] + "/misc/cache/RSS/" + elt.name + "/dcfile" + ID.ToString() + ext;

        }
        /// <summary>
        /// Refreshes one feed. recordset.xml holds the raw download, and recordset1.xml holds the
        /// rewritten copy: each item's link and guid removed, enclosures and description fields
        /// turned into child elements, and linked files cached locally.
        /// </summary>
        public void gereSharePoint1(TVTRSSElt elt, int mode)
        {
            // Each feed gets its own cache folder named after elt.name, which holds the recordset
            // files and the tmpfile/dcfile pairs.
            string root = myTVTHelper.TVT.BraraLinDir + "\\misc\\cache\\RSS\\" + elt.name;
            string destFile = root + "\\recordset.xml";
            string destFile1 = root + "\\recordset1.xml";

            myTVTHelper.creeTousDirectory(destFile);
            // maxNumber is read once and pre-incremented before each new download. With dcfile1 to
            // dcfile4 present, the next file is dcfile5.
            int maxNumber = chercheMaxNumber(root);


            if (BookingParams.modeDebug) AjouteDebug("gereSharePoint1 dest= " + destFile + " source= " + elt.url + " user= " + elt.user);
            // When a previous raw copy exists, the new download goes to a temp file first so the
            // two can be compared.
            if (File.Exists(destFile))
            {
                string tempFile = root + "\\recordset_temp.xml";

                downloadSharePointFile(elt.url, elt.user, elt.password, tempFile, mode);
                if (BookingParams.modeDebug) AjouteDebug("après download");
                // If the temp download failed, the comparison is skipped and the existing
                // recordset.xml is processed again below.
                if (File.Exists(tempFile))
                {
                    //recherche ce qu'il y a dans les deux fichiers
                    var sr = new StreamReader(tempFile);
                    string contentTemp = sr.ReadToEnd();
                    sr.Close();
                    sr.Dispose();

                    sr = new StreamReader(destFile);
                    string contentDest = sr.ReadToEnd();
                    sr.Close();
                    sr.Dispose();
                    //on saute les premieres balises et on ne regarde que la partie des items
                    int i = contentDest.IndexOf("<item>");
                    if (i != -1)
                    {
                        contentDest = contentDest.Substring(i);
                    }
                    i = contentTemp.IndexOf("<item>");
                    if (i != -1)
                    {
                        contentTemp = contentTemp.Substring(i);
                    }
                    if (contentDest != contentTemp)
                    {
                        if (BookingParams.modeDebug) AjouteDebug("new document");
                        // File.Move fails if the target exists, so the old copy is deleted first.
                        File.Delete(destFile);
                        File.Move(tempFile, destFile);
                    }
                    else
                    {
                        if (BookingParams.modeDebug) AjouteDebug("same document");
                        // An unchanged feed returns here and leaves recordset1.xml and the temp
                        // file as they are.
                        return;
                    }

                }
            }
            else
            {
                downloadSharePointFile(elt.url, elt.user, elt.password, destFile, mode);
            }
            if (File.Exists(destFile))
            {
                try
                {

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(destFile);
                    // Only items under /rss/channel are rewritten; the rest of the document is
                    // saved unchanged.
                    XmlNodeList listeElements = xmlDoc.DocumentElement.SelectNodes("/rss/channel/item");
                    string desc = "";
                    foreach (XmlNode noeud in listeElements)
                    {
                        //supprime le noeud link
                        XmlNode node;
                        // If link is absent, RemoveChild(null) throws, and the catch then skips
                        // the guid removal as well.
                        try
                        {
                            node = noeud.SelectSingleNode("link");
                            noeud.RemoveChild(node);
                            node = noeud.SelectSingleNode("guid");
                            noeud.RemoveChild(node);
                        }
                        catch { };

                        // remplace le lien de la pièce jointe
                        try
                        {
                            // An enclosure with an http URL is replaced by an enclosure element
                            // whose text is the cached file's web path. Enclosures with no url
                            // attribute, or a non-http one, are removed.
                            node = noeud.SelectSingleNode("enclosure");

                            if (node != null)
                            {
                                if (node.Attributes["url"] != null)
                                {
                                    string contentFile = node.Attributes["url"].Value;
                                    if (contentFile.StartsWith("http"))
                                    {
                                        // Spaces become %20 before the lookup, so the same URL
                                        // matches the text stored in its tmpfile.
                                        contentFile = contentFile.Replace(" ", "%20");
                                        string tmpFileBase = chercheDCFile(root, contentFile);
                                        if (tmpFileBase == "")
                                        {
                                            if (BookingParams.modeDebug) AjouteDebug("downloading " + contentFile);
                                            // A URL not seen before gets the next number and is
                                            // downloaded. A URL already cached reuses its file
                                            // with no second download.
                                            contentFile = downloadDCFile(elt, root, contentFile, ++maxNumber, mode);
                                        }
                                        else
                                        {
                                            if (BookingParams.modeDebug) AjouteDebug("allready downloaded " + tmpFileBase + " from " + contentFile);
                                            contentFile = myTVTHelper.TVT.tvt.tvto.bufSX[10] + "/misc/cache/RSS/" + elt.name + "/" + tmpFileBase;
                                        }

                                        noeud.RemoveChild(node);
                                        XmlElement elt1 = xmlDoc.CreateElement("enclosure");
                                        elt1.InnerText = contentFile;
                                        noeud.AppendChild(elt1);
                                    }
                                    else
                                    {
                                        noeud.RemoveChild(node);
                                    }

                                }
                                else
                                {
                                    noeud.RemoveChild(node);
                                }
                            }
                        }
                        catch(Exception e) 
                        {
                            if (e.Message != null)
                                AjouteDebug("enclosure exception error:" + e.Message);
                        }

                        // Parses the description HTML field by field: each "<div><b>Label:</b>
                        // Value</div>" becomes a child element, so "<div><b>Room name:</b>
                        // Hall</div>" adds <Room_name>Hall</Room_name>. A missing description
                        // throws here; the outer catch logs it, and recordset1.xml is then not
                        // saved.
                        node = noeud.SelectSingleNode("description");
                        desc = node.InnerText;
                        string tag = "<div><b>";
                        if (desc.Contains(tag))

                        {
                            while (desc.Contains(tag))
                            {
                                int i = desc.IndexOf(tag);
                                if (i == -1)
                                {
                                    break;
                                }
                                // 8 is the length of "<div><b>", so desc now starts at the label.
                                desc = desc.Substring(i + 8);
                                tag = ":</b> ";
                                i = desc.IndexOf(tag);
                                // A malformed field stops parsing of this description, but fields
                                // already appended stay.
                                if (i == -1)
                                {
                                    break;
                                }
                                string balise = desc.Substring(0, i);
                                // 6 is the length of ":</b> ", so desc now starts at the value.
                                desc = desc.Substring(i + 6);
                                tag = "</div>";
                                i = desc.IndexOf(tag);
                                if (i == -1)
                                {
                                    break;
                                }
                                string valeur = desc.Substring(0, i);
                                // 6 is the length of "</div>": what follows the field.
                                string rest = desc.Substring(i + 6);
                                tag = "<a href=";
                                // A link value is reduced to its visible text, so <a
                                // href="u">plan.pdf</a> gives plan.pdf.
                                if (valeur.Contains(tag))
                                {
                                    i = valeur.IndexOf(tag);
                                    valeur = valeur.Substring(i);
                                    i = valeur.IndexOf(">");
                                    if (i == -1)
                                    {
                                        break;
                                    }
                                    valeur = valeur.Substring(i + 1);
                                    tag = "</a>";
                                    i = valeur.IndexOf(tag);
                                    if (i == -1)
                                    {
                                        break;
                                    }
                                    valeur = valeur.Substring(0, i);
                                }
                                desc = rest;
                                balise = valideNom(balise);
                                // A value that is itself an http or https address is downloaded
                                // once and replaced by its cached web path, the same way as
                                // enclosures.
                                if (valeur.StartsWith("http://") || valeur.StartsWith("https://"))
                                {
                                    valeur = valeur.Replace(" ", "%20");
                                    string tmpFileBase = chercheDCFile(root, valeur);
                                    if (tmpFileBase == "")
                                    {
                                        if (BookingParams.modeDebug) AjouteDebug("downloading " + valeur);
                                        valeur = downloadDCFile(elt, root, valeur, ++maxNumber, mode);
                                    }
                                    else
                                    {
                                        if (BookingParams.modeDebug) AjouteDebug("allready downloaded " + tmpFileBase + " from " + valeur);
                                        valeur = myTVTHelper.TVT.tvt.tvto.bufSX[10] + "/misc/cache/RSS/" + elt.name + "/" + tmpFileBase;
                                    }
                                }
                                XmlElement fieldElt = xmlDoc.CreateElement(balise);
                                fieldElt.InnerText = valeur;
                                noeud.AppendChild(fieldElt);
                                // tag was reused for the inner markers, so it is reset for the
                                // while test. Without this, the loop would next search for
                                // "</div>" or "</a>".
                                tag = "<div><b>";
                            }

                        }
                        // The original description is removed once parsed, whether or not it held
                        // any fields.
                        noeud.RemoveChild(node);
                    }
                    // The rewritten feed goes to recordset1.xml, leaving recordset.xml raw for the
                    // next comparison.
                    xmlDoc.Save(destFile1);

                }
                catch (Exception e)
                {
                    if (e.Message != null)
                        AjouteDebug("gereSharePoint1 exception error:" + e.Message);
                }
            }
            else
            {
                AjouteDebug("!!! gereSharePoint doesn't file exists");

            }
            if (BookingParams.modeDebug) AjouteDebug("gereSharePoint1 fin");
        }
        /// <summary>
        /// Accepts a server certificate only when there are no SSL policy errors.
        /// </summary>
        public static bool ValidateServerCertificate(
          object sender,
          System.Security.Cryptography.X509Certificates.X509Certificate certificate,
          X509Chain chain,
          SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Builds the web service client from QuaviZoOptions. Returns null when the options or
        /// serverURL are absent, or when setup throws.
        /// </summary>
        public BraraLinService1 configureEVW()
        {
            string url;
            if (myTVTHelper == null || myTVTHelper.mySingletonForTVT.myTVTOptions == null)
            {
                AjouteDebug("!!!! configureEVW: myTVTOptions=null!!");
                return null;
            }
            url = myTVTHelper.mySingletonForTVT.myTVTOptions.serverURL;
            if (url == "")
            {
                AjouteDebug("!!!! configureEVW: serverURL is empty in QuaviZoOptions.xml");
                return null;
            }
            try
            {

                // This callback is process-wide through ServicePointManager, so it also applies to
                // later HTTPS connections, not only this client.
                ServicePointManager.ServerCertificateValidationCallback =
        new RemoteCertificateValidationCallback(ValidateServerCertificate);


                BraraLinService1 tvt = new BraraLinService1();

                // A client certificate is attached only if QuaviZo\certif.cer exists under
                // BraraLinDir.
                string certif = BraraLinDir + "\\QuaviZo\\certif.cer";
                if (File.Exists(certif))
                {
                    X509Certificate cer = X509Certificate.CreateFromCertFile(certif);
                    tvt.ClientCertificates.Add(cer);
                }

                // Credentials are set only when both service user and password are present; both
                // are stored encrypted. TLS 1.2 is forced for the whole process only on this path.
                if (myTVTHelper.mySingletonForTVT.myTVTOptions.serviceUser != "" && myTVTHelper.mySingletonForTVT.myTVTOptions.servicePassword != "")
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    tvt.Credentials = new System.Net.NetworkCredential(myTVTHelper.decryptString(myTVTHelper.mySingletonForTVT.myTVTOptions.serviceUser), myTVTHelper.decryptString(myTVTHelper.mySingletonForTVT.myTVTOptions.servicePassword));
                }

                // Every "/nvs" in the URL becomes "/nv", so .../nvs/x becomes .../nv/x.
                url = url.Replace("/nvs", "/nv");
                
                tvt.Url = url;
                
                AjouteDebug("everyWhere URL=" + url);
                return tvt;

            }
            catch (Exception e)
            {
                if (e.Message != null)
                {
                    string s = "configureEVW error:  " + e.Message;
                    AjouteDebug(s);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the client and pings with the decrypted server password and company to get a
        /// company id. It then opens an admin session and makes one genericMethod call with the
        /// given arguments. It returns true only when that call completes; a null client, a ping
        /// error, an id of 0 or any exception gives false.
        /// </summary>
        public bool sendNotificationEveryWhere(int com, int val1, int val2, string s1, string s2)
        {
            BraraLinService1 tvt = configureEVW();
            if (tvt == null)
                return false;

            AjouteDebug("sendNotificationEveryWhere must send " + s1);
            try
            {
                BraraLinResponse tvtr = tvt.Ping1(myTVTHelper.decryptString(myTVTHelper.mySingletonForTVT.myTVTOptions.serverPassword), myTVTHelper.decryptString(myTVTHelper.mySingletonForTVT.myTVTOptions.serverCompany));
                // A non-null error falls through to false without a log line.
                if (tvtr.error == null)
                {
                    // res must be integer text; a non-number throws and is logged by the outer
                    // catch.
                    int id1 = Int32.Parse(tvtr.res);
                    if (id1 == 0)
                    {
                        AjouteDebug("everyWhere connexion error: Company not found or incorrect password!");
                    }
                    else
                    {

                        // A session id of 0 means no session was started, and nothing is sent.
                        int id = tvt.StartAdminSession(id1);
                        if (id == 0)
                        {
                            AjouteDebug("admin session ID is null! Cannot start service");
                        }
                        else
                        {
                            AjouteDebug("everyWhere session started with EVWCompanyID= " + id1.ToString() + " and myNumID=" + id.ToString());
                            // If genericMethod throws, the session is still stopped and the method
                            // returns false.
                            try { tvt.genericMethod(com, val1, val2, s1, s2); }
                            finally { tvt.StopSession1(id); }
                            return true;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                if (e.Message != null)
                {
                    string s = "connectToEveryWhere error:  " + e.Message;
                    AjouteDebug(s);
                }
            }
            return false;

        }
    }
}
