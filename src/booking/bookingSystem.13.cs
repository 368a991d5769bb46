/*
 * Keeps room bookings in step with outside sources and mirrors Google Drive folders into local
 * media items. verifieNotificationsG decides from push flags and elapsed time whether a room must
 * be refreshed, and marks it with r.change. creeEventG and deleteEventG authorize with the token
 * held in Be.url, find the account calendar whose summary equals the room name, then insert,
 * update or delete one event. chercheGoogleSynchroFile subscribes a Drive folder once and passes
 * each non-folder file to chercheGoogleSynchroFile1, which matches, creates or re-downloads the
 * local copy and then refreshes the directory dates up the parent chain. chercheEvenementsRoomGRR
 * reads grr_entry rows over ODBC for a day window and builds one or two TVTBooking windows for
 * gereSaveEvents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Exchange.WebServices.Data;

using System.Globalization;
using QuaviZo.Helper;
using DDay.iCal;
using System.Collections;

using QuaviZo.sources;

using System.Web.Services.Description;

using System.Web.Services.Protocols;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Http;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;

namespace QuaviZo.booking
{
    partial class bookingSystem
    {

        /// <summary>
        /// Returns true and sets r.change to 1 when the room should be reloaded. The checks run in
        /// a fixed order. A room whose calendarName is "doNot" never reloads. A pending push signal
        /// reloads at once. Otherwise the room reloads once lastEWSDate is older than the polling
        /// interval. Example: lastEWSDate 10 minutes ago gives true with the 1-minute default, but
        /// false when a live watch raises the interval to 15.
        /// </summary>
        public bool verifieNotificationsG(TVTBookingElt t,Batiment bat, Room r)
        {
            // Polling interval in minutes; it stays at 1 unless a live watch channel changes it
            // below.
            int minutes = 1;
            DateTime date;
            date = DateTime.Now;

            // Excluded rooms return before any flag or date is touched.
            if (r.calendarName == "doNot") return false;

            // google signal:
            TimeSpan ts;
            if (r.googleWatchSignal)
            {
                // The signal counts only once it is more than one second old; a signal set in the
                // last second waits for a later call.
                ts = date.Subtract(r.googleWatchSignalDate);
                if (ts.TotalSeconds > 1)
                {
                    AjouteDebug("---> change=1 for room " + r.name);
                    r.googleWatchSignal = false;
                    // The 1900 date serves as the "no signal" value, and the flag is cleared
                    // before returning so the same signal triggers only one reload.
                    r.googleWatchSignalDate = new DateTime(1900, 1, 1);
                    r.change = 1;
                    return true;
                }
            }

            // Google event:
            if (r.googleWatchEvent == 2)
            {

                // Time left until googleWatchEventDate; it is negative when that date has already
                // passed.
                ts = r.googleWatchEventDate.Subtract(date);
                // With 12 hours or less left, or the date passed, the watch state returns to 0 and
                // the interval stays at 1 minute.
                if (ts.TotalHours <= 12)
                {
                    r.googleWatchEvent = 0;
                    r.googleWatchEventDate = new DateTime(1900, 1, 1);
                    AjouteDebug("verifieNotificationsG for room " + r.name + " googleWatchEventDate too old! ");
                }
                else
                {
                    // A watch with more than 12 hours left stretches regular polling to 15
                    // minutes.
                    minutes = 15;
                }
            }
            // lastEWSDate is not updated here, so this keeps returning true until some other code
            // moves it forward.
            ts = date.Subtract(r.lastEWSDate);
            if (ts.TotalMinutes >= minutes)
            {
                AjouteDebug("verifieNotificationsG for room " + r.name + " ts.TotalMinutes=" + ((int)ts.TotalMinutes).ToString() + " minutes=" + minutes.ToString());
                r.change = 1;
                return true;
            }
            return false;
        }



      


        /// <summary>
        /// Writes rev to the Google calendar named like the room and returns the Google event id,
        /// or "" on any failure or exception. An empty rev.eventId means insert, and on success the
        /// new id and the creation and modification times go back into rev. Otherwise the existing
        /// event is fetched, overwritten and updated. Bat and debugMess are not read here.
        /// </summary>
        public string creeEventG(TVTBookingElt Be, Batiment bat, Room r, TVTRoomEventBDD rev, ref string debugMess)
        {
            AjouteDebug("creeEventG" + rev.title+ " room="+r.name);
            try
            {
                string recurrence = rev.recurrence;
                string exception = rev.exception;

                string recurringEventId = rev.recurringEventId;


                int colorID = 0;
                // A missing or non-numeric colorID leaves 0, and 0 means no colour is set on the
                // event.
                try
                {
                    colorID = int.Parse(rev.colorID);
                }
                catch { }

                string eventID = rev.eventId;

                DateTime startTime = rev.StartDate;
                DateTime endTime = rev.EndDate;

                string titre = rev.title;
                string commentaire = rev.description;


                // With no token text in Be.url there is nothing to authorize with, so the method
                // returns "" without any network call.
                if (Be.url == null || Be.url == "")
                {
                    return "";
                }

                // cas général:
                AjouteDebug("creeEventG for bat: " + bat.name + " for room:" + r.name);

                // The token text from Be.url becomes the data store passed to AuthorizeAsync under
                // the key "user".
                var store = new StoredResponse(Be.url);

                // .Result blocks until authorization finishes; an authorization failure surfaces
                // as an exception and ends in the catch at the bottom. The scope grants full
                // calendar read and write access.
                UserCredential credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                   new ClientSecrets
                   {
                       ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com",
                       ClientSecret = "YOUR_CLIENT_SECRET"
                   },
                   new[] { CalendarService.Scope.Calendar },
                   "user",
                   CancellationToken.None,
                   new SavedDataStore (store)
               ).Result;

                DriveService service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Drive API Sample",
                });

                CalendarService cService = new CalendarService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Calendar API Sample",

                });

                AjouteDebug("service created");



                // Lists the calendars visible to the authorized account; the room is matched
                // against their summaries.
                CalendarListResource.ListRequest c_request = cService.CalendarList.List();
                CalendarList clist = c_request.Execute();
                IList<CalendarListEntry> clitems = clist.Items;
                if (clitems != null && clitems.Count > 0)
                {

                    // the account can have more than one calendar: we take the first that has the name of the room
                    AjouteDebug("Calendars Count for this account: " + clitems.Count.ToString());
                    // The success paths return from inside the loop. If a matching calendar fails
                    // (insert gives null or the event is not found), the loop goes on, so a later
                    // calendar with the same summary can still be used.
                    for (int i = 0; i < clitems.Count; i++)
                    {
                        CalendarListEntry clist1 = clitems[i];
                        // Exact, case-sensitive comparison of the room name with the calendar
                        // summary.
                        if (r.name == clist1.Summary)
                        {

                            // pas obligé, on garde le nom
                            // ou pour info complémentaire
                            if (r.calendarId != clist1.Id)
                            {
                                // if not synchrone:
                                r.calendarId = clist1.Id;
                            }

                            AjouteDebug(clist1.Summary + ": Must retreive Items for this Calendar");
                            AjouteDebug("calendarID:" + clist1.Id);
                            // An empty or null eventId means the booking was never pushed to
                            // Google.
                            if (eventID == null || eventID == "")
                            {
                                AjouteDebug("must create event");

                                Google.Apis.Calendar.v3.Data.Event eventToCreate = new Google.Apis.Calendar.v3.Data.Event();
                                eventToCreate.Summary = titre;
                                eventToCreate.Description = commentaire;
                                eventToCreate.Location = r.name;

                                eventToCreate.Start = new EventDateTime();
                                eventToCreate.Start.DateTime = startTime;
                                eventToCreate.End = new EventDateTime();
                                eventToCreate.End.DateTime = endTime;

                                if (colorID != 0) eventToCreate.ColorId = colorID.ToString();

                                // Recurrence lines are iCalendar properties. rev.recurrence and
                                // rev.exception are stored without their prefixes, so
                                // "FREQ=WEEKLY;COUNT=4" becomes "RRULE:FREQ=WEEKLY;COUNT=4".
                                List<string> recu = new List<string>();
                                if (recurrence != null && recurrence != "")
                                {
                                    recu.Add("RRULE:" + recurrence);
                                }
                                if (exception != null && exception != "")
                                {
                                    recu.Add("EXRULE:" + exception);
                                }
                                // Google Calendar needs an explicit time zone on start and end to
                                // expand a recurring event, so Europe/Paris is set only when rules
                                // exist; single events carry only the DateTime.
                                if (recu.Count > 0)
                                {
                                    eventToCreate.Recurrence = recu;
                                    eventToCreate.Start.TimeZone = "Europe/Paris";
                                    eventToCreate.End.TimeZone = "Europe/Paris";

                                }

                                if (recurringEventId != null && recurringEventId != "")
                                {
                                    eventToCreate.RecurringEventId = recurringEventId;
                                }

                                // clitems[i].Id is the same calendar as clist1.Id. Execute throws
                                // on an HTTP error, so a null result is the only failure handled
                                // inline.
                                Google.Apis.Calendar.v3.Data.Event ev1 = cService.Events.Insert(eventToCreate, clitems[i].Id).Execute();
                                if (ev1 == null)
                                {
                                    AjouteDebug("cannot create event for calendarID=" + clist1.Id);
                                }
                                else
                                {
                                    AjouteDebug("événement créé id=" + ev1.Id);
                                    // Only the in-memory rev changes here; the caller sees the new
                                    // eventId through the same object.
                                    rev.CreatedDate = DateTime.Now;
                                    rev.lastModifiedDate = rev.CreatedDate;
                                    rev.eventId = ev1.Id;
                                    return ev1.Id;
                                }


                            }
                            else
                            {
                                AjouteDebug("must edit event");

                                // Fetching first keeps the fields this code does not set, because
                                // Update replaces the whole event resource.
                                Google.Apis.Calendar.v3.Data.Event gEvt = cService.Events.Get(clist1.Id, eventID).Execute();

                                if (gEvt == null)
                                {
                                    AjouteDebug("There is no event stored in the calendar with id=" + eventID);
                                }
                                else
                                {
                                    gEvt.Summary = titre;
                                    gEvt.Description = commentaire;
                                    gEvt.Location = r.name;
                                    // Start and End are replaced by new objects, so any earlier
                                    // time zone or all-day Date on the event is dropped unless the
                                    // recurrence branch sets the zone again.
                                    gEvt.Start = new EventDateTime();
                                    gEvt.Start.DateTime = startTime;
                                    gEvt.End = new EventDateTime();
                                    gEvt.End.DateTime = endTime;


                                    if (colorID != 0) gEvt.ColorId = colorID.ToString();

                                    // When rev has no rules, recu stays empty and the recurrence
                                    // already on the Google event is left as it was.
                                    List<string> recu = new List<string>();
                                    if (recurrence != null && recurrence != "")
                                    {
                                        recu.Add("RRULE:" + recurrence);
                                    }
                                    if (exception != null && exception != "")
                                    {
                                        recu.Add("EXRULE:" + exception);
                                    }
                                    if (recu.Count > 0)
                                    {
                                        gEvt.Recurrence = recu;
                                        gEvt.Start.TimeZone = "Europe/Paris";
                                        gEvt.End.TimeZone = "Europe/Paris";

                                    }

                                    if (recurringEventId != null && recurringEventId != "")
                                    {
                                        gEvt.RecurringEventId = recurringEventId;
                                    }



                                    // Reaching the next line means Update did not throw; the
                                    // method returns gEvt.Id, which is the eventID that was asked
                                    // for.
                                    Google.Apis.Calendar.v3.Data.Event ev1 = cService.Events.Update(gEvt, clist1.Id, eventID).Execute();

                                    rev.lastModifiedDate = DateTime.Now;
                                    return gEvt.Id;



                                }
                            }


                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any authorization, network or API error is logged here, and the method then
                // returns "".
                AjouteDebug("creeEventG Exception: " + ex.Message);
            }
            return "";

        }




        /// <summary>
        /// Deletes event appID from the calendar whose summary equals the room name and returns
        /// appID on success, otherwise "". Authorization and calendar lookup work as in creeEventG,
        /// including the side effect on r.calendarId.
        /// </summary>
        public string deleteEventG(TVTBookingElt Be, Batiment bat, Room r, string appID, ref string debugMess)
        {
            AjouteDebug("deleteEventG room=" + r.name+" appID="+appID);
            try
            {
               
                if (Be.url == null || Be.url == "")
                {
                    return "";
                }

                // cas général:
                AjouteDebug("creeEventG for bat: " + bat.name + " for room:" + r.name);

                var store = new StoredResponse(Be.url);

                UserCredential credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                   new ClientSecrets
                   {
                       ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com",
                       ClientSecret = "YOUR_CLIENT_SECRET"
                   },
                   new[] { CalendarService.Scope.Calendar },
                   "user",
                   CancellationToken.None,
                   new SavedDataStore(store)
               ).Result;

                DriveService service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Drive API Sample",
                });

                CalendarService cService = new CalendarService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Calendar API Sample",

                });

                AjouteDebug("service created");

                CalendarListResource.ListRequest c_request = cService.CalendarList.List();
                CalendarList clist = c_request.Execute();
                IList<CalendarListEntry> clitems = clist.Items;
                if (clitems != null && clitems.Count > 0)
                {

                    // the account can have more than one calendar: we take the first that has the name of the room
                    AjouteDebug("Calendars Count for this account: " + clitems.Count.ToString());
                    for (int i = 0; i < clitems.Count; i++)
                    {
                        CalendarListEntry clist1 = clitems[i];
                        if (r.name == clist1.Summary)
                        {

                            // pas obligé, on garde le nom
                            // ou pour info complémentaire
                            if (r.calendarId != clist1.Id)
                            {
                                // if not synchrone:
                                r.calendarId = clist1.Id;
                            }
                           
                            AjouteDebug(clist1.Summary + ": Must retreive Items for this Calendar");
                            AjouteDebug("calendarID:" + clist1.Id);

                            // Delete's Execute yields a string that is empty on success. A null or
                            // non-empty result is only logged, and the loop tries any further
                            // calendar with the same summary.
                            string err1 = cService.Events.Delete(clist1.Id, appID).Execute();
                            if (err1 == null)
                            {
                                AjouteDebug("Delete return null");
                            }
                            else
                            {
                                if (err1 != "")
                                    AjouteDebug("must be an error=" + err1);
                                else
                                {
                                    AjouteDebug("succeeded to delete event");
                                    return appID;
                                }

                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AjouteDebug("creeEventG Exception: " + ex.Message);
            }
            return "";
        }



        /// <summary>
        /// True when name is not null, contains no invalid file-name characters, and its part
        /// before the last extension holds only ASCII letters, digits, space, '_' or '-'. Examples:
        /// "Photo 1.jpg" gives true, "été.mp4" gives false because of 'é', "a.b.c" gives false
        /// because "a.b" keeps a dot. An empty string gives true.
        /// </summary>
        public bool valideNomDirectory(string name)
        {
            bool b = true;

            if (name == null || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) != -1)
            {
                return false;
            }

            // Only the last extension is removed, and the extension itself is checked only against
            // invalid file-name characters.
            string nom1 = System.IO.Path.GetFileNameWithoutExtension(name);

            try
            {
                // Lower-casing lets the check test only the lower-case range, so upper-case
                // letters pass too.
                string cp1 = nom1.ToLower();
                int nb = cp1.Length;
                for (int i = 0; i < nb; i++)
                {
                    char c = cp1[i];
                    // lettres, chiffres, qq caractères autorisés pour un nom de directoire
                    if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == ' ' || c == '_' || c == '-')
                    {

                    }
                    else
                    {
                        b = false;
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                AjouteDebugGoogleSync("valideNomDirectory Error:" + ex.Message.ToString());
            }


            return b;

        }

        /// <summary>
        /// Builds the path of file relative to the videos root by walking parent links: each item's
        /// level is its parent id, and 0 ends the walk. Example: "a.mp4" in item 7 "clips", whose
        /// level is 3 "events" with level 0, gives "events\clips\a.mp4". An item with an empty name
        /// adds no segment. If any item in the chain is missing, the recursive call returns "" and
        /// so does the whole result.
        /// </summary>
        public string getFullMediaItemName1(helper myTVTHelper, int dirID, string file)
        {
            string name = "";

            MediaItems mi = myTVTHelper.TVT.tvtEVW.getMediaItemFromIdSQL(myTVTHelper.TVT.myCompanyID, dirID);

            if (mi == null)
            {
                AjouteDebugGoogleSync("getFullMediaItemName1 mi=null! for file=" + file);
            }
            else
            {
                if (mi.name != "")
                {
                    name = mi.name + "\\" + file;
                }
                else
                {
                    // pour simplifier
                    name = file;
                }

                if (mi.level != 0)
                {
                    name = getFullMediaItemName1(myTVTHelper, mi.level, name);
                }
            }
            return name;


        }

        /// <summary>
        /// Sets lastModified to newDate on the item dirID and then on each ancestor, following
        /// level links. The walk stops at level 0, at a missing item, or at an item whose dirType
        /// or type is not 1. An exception is logged and ends the walk.
        /// </summary>
        private void updateLastModifiedDateForDirectory(helper myTVTHelper, int dirID, DateTime newDate)
        {
            try
            {
                AjouteDebug("updateLastModifiedDateForDirectory dirID=" + dirID.ToString());
                MediaItems mi = myTVTHelper.TVT.tvtEVW.getMediaItemFromIdSQL(myTVTHelper.TVT.myCompanyID, dirID);

                if (mi == null || mi.dirType != 1 || mi.type != 1)
                {
                    AjouteDebug("updateLastModifiedDateForDirectory mi=null or dirtype!=1 !");
                }
                else
                {
                    mi.lastModified = newDate;

                    myTVTHelper.TVT.tvtEVW.updateModifsMediaItems(mi, dirID);
                    if (mi.level != 0)
                    {
                        updateLastModifiedDateForDirectory(myTVTHelper, mi.level, newDate);
                    }
                }
            }
            catch (Exception ex)
            {
                AjouteDebug("createMediaItemAndBuildThumbnail Exception error:" + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Syncs one Drive file f into the local folder item mi, using mil (the current children of
        /// mi) to find an existing copy. A missing copy gets a new media item and a download, and
        /// the item is removed again if the download fails. An existing copy is downloaded again
        /// when its disk write time differs from Drive's modified date. Each successful download
        /// refreshes the thumbnail and the directory dates and posts a change for the item.
        /// </summary>
        public void chercheGoogleSynchroFile1(DriveService service, MediaItems mi, Google.Apis.Drive.v2.Data.File f, ref List<MediaItems> mil)
        {

            try
            {
                // Value throws when Drive returned no modified date, which sends the whole file to
                // the catch at the bottom.
                DateTime newDate = f.ModifiedDate.Value;
                // on cherche d'abord si elle existe déjà:
                // on récupère la liste des fichiers locaux du directory local

                MediaItems mei = null;
                MediaItems mei1 = null;


                // Titles that pass the check are stored as the item name. Other titles are stored
                // in title under a generated name, so the lookup below compares against the field
                // the title would have been saved in.
                bool valNomDir = valideNomDirectory(f.Title);

                if (mil != null && mil.Count > 0)
                {
                    for (int i2 = 0; i2 < mil.Count; i2++)
                    {
                        if (valNomDir)
                        {
                            // we compare the two file names
                            if (String.Compare(mil[i2].name, f.Title, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                mei = mil[i2];
                                break;
                            }
                        }
                        else
                        {
                            // Items with an empty title never match in this branch.
                            if (mil[i2].title != "")
                            {
                                // we compare the two file names
                                if (String.Compare(mil[i2].title, f.Title, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    mei = mil[i2];
                                    break;
                                }
                            }

                        }
                    }

                }

                if (mei == null)
                {
                    // on crée:
                    // les fichiers ne sont pas dans la base de donnée BTS
                    if (valNomDir)
                    {
                        // pas de bétise
                        mei1 = myTVTHelper.TVT.tvtEVW.createMediaItems(mi.compteur, 1, 0, myTVTHelper.TVT.myCompanyID, "", f.Title, 0, 0, "");
                        // The new item sits under the folder item mi.compteur and uses the Drive
                        // title directly as its name.
                        if (mei1 == null)
                        {
                            AjouteDebugGoogleSync("chercheGoogleSynchroFile1 mei is null!");
                            return;
                        }

                    }
                    else
                    {
                        // on change le nom
                        mei1 = myTVTHelper.TVT.tvtEVW.createMediaItems(mi.compteur, 1, 0, myTVTHelper.TVT.myCompanyID, "Nouveau Media", "", 0, 0, "");
                        // The item is created under a generic label first because its final name
                        // needs the counter that creation assigns.
                        if (mei1 == null) { AjouteDebugGoogleSync("chercheGoogleSynchroFile1 mei is null(1)!"); return; }

                        mei1.realName = f.Title;
                        mei1.title = f.Title;


                        // The disk name is "ID" plus the counter plus the last extension: counter
                        // 42 and "réunion été.mp4" give "ID42.mp4". With no dot, the raw title is
                        // kept unless the next check replaces it with "ID42".
                        int ind = f.Title.LastIndexOf('.');
                        string ext = f.Title;
                        if (ind != -1)
                        {
                            ext = "ID" + mei1.compteur.ToString() + "." + f.Title.Substring(ind + 1);
                        }
                        // Also catches an extension that contains characters a file name cannot
                        // hold.
                        if (ext.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) != -1)
                        {
                            ext = "ID" + mei1.compteur.ToString();
                        }

                        mei1.name = ext;
                        // Saves realName, title and the generated name set just above.
                        myTVTHelper.TVT.tvtEVW.updateModifsMediaItems(mei1, mei1.compteur);
                    }


                    // An empty result means an ancestor lookup failed, and the method returns
                    // without downloading.
                    string fullname = getFullMediaItemName1(myTVTHelper, mi.compteur, mei1.name);
                    if (fullname == "")
                    {
                        AjouteDebugGoogleSync("chercheGoogleSynchroFile1 getFullMediaItemName1 return null!");
                        return;
                    }
                    // Absolute target path: BraraLinDir, then "videos", then the relative folder
                    // chain and the file name.
                    fullname = myTVTHelper.TVT.BraraLinDir + @"\videos\" + fullname;


                    // On crée le media item, puis on télécharge le fichier
                    myTVTHelper.creeTousDirectory(fullname);
                    // An old file at the target is removed first; if that deletion fails, the
                    // error is ignored and the download goes ahead.
                    if (System.IO.File.Exists(fullname))
                    {
                        try
                        {
                            System.IO.File.Delete(fullname);
                        }
                        catch { }
                    }
                    bool ret1 = downloadFileMain2(service, f, fullname);
                    if (ret1)
                    {
                        AjouteDebugGoogleSync("chercheGoogleSynchroFile1 file downloaded");

                        // The thumbnail is rebuilt from the file just written; the directory dates
                        // of the folder and its ancestors are then set to the current time.
                        myTVTHelper.updateThumbnail(mei1, fullname, 0);


                        updateLastModifiedDateForDirectory(myTVTHelper, mi.compteur, DateTime.Now);

                        myTVTHelper.TVT.tvtEVW.finChangementPourMediaItem(0, 2, myTVTHelper.TVT.IDMachine, mei1.compteur, 4, "");
                    }
                    else
                    {
                        AjouteDebugGoogleSync("chercheGoogleSynchroFile1 file NOT downloaded");
                        // on supprime le media item
                        myTVTHelper.TVT.tvtEVW.MediaItemsDelete(mei1.compteur,0,0,fullname);
                    }
                }
                else
                {
                    // on compare les dates de la derniere modification:
                    string fullname = getFullMediaItemName1(myTVTHelper, mei.level, mei.name);
                    if (fullname == "")
                    {
                        AjouteDebugGoogleSync("chercheGoogleSynchroFile1 getFullMediaItemName1 return null (2)!");
                        return;
                    }
                    fullname = myTVTHelper.TVT.BraraLinDir + @"\videos\" + fullname;

                    // bcd means "must download". It stays true when the local file is missing or
                    // its write time differs.
                    bool bcd = true;
                    DateTime? dt;

                    dt = f.ModifiedDate;
                    if (dt.HasValue)
                    {
                        if (System.IO.File.Exists(fullname))
                        {
                            FileInfo fi = new FileInfo(fullname);
                            // DateTime equality compares ticks and ignores Kind, so any
                            // difference, even in milliseconds, leads to a new download.
                            if (fi.LastWriteTime == dt.Value)
                            {
                                bcd = false;
                            }
                        }

                        if (bcd)
                        {
                            AjouteDebugGoogleSync("chercheGoogleSynchroFile1 must download again " + fullname);
                            // normal c'est la réécriture
                            if (System.IO.File.Exists(fullname))
                            {
                                try
                                {
                                    System.IO.File.Delete(fullname);
                                }
                                catch { }
                            }
                            bool ret1 = downloadFileMain2(service, f, fullname);

                            if (ret1)
                            {
                                AjouteDebugGoogleSync("chercheGoogleSynchroFile1 file downloaded");
                                myTVTHelper.updateThumbnail(mei, fullname, 0);

                                // on met à jour la date du directoire (metaD)
                                updateLastModifiedDateForDirectory(myTVTHelper, mi.compteur, DateTime.Now);

                                myTVTHelper.TVT.tvtEVW.finChangementPourMediaItem(0, 2, myTVTHelper.TVT.IDMachine, mei.compteur, 4, "");
                            }
                            else
                            {
                                AjouteDebugGoogleSync("chercheGoogleSynchroFile1 file NOT downloaded!!");
                            }


                        }

                    }
                    else
                    {
                        AjouteDebugGoogleSync("chercheGoogleSynchroFile1 cannot get ModifiedDate");
                    }





                }
            }
            catch (Exception ex)
            {
                AjouteDebugGoogleSync("chercheGoogleSynchroFile1 Exception error:" + ex.Message.ToString());
            }
        }



        /// <summary>
        /// Syncs one Drive folder described by g: g.id is the local media item, g.directoryId is
        /// the Drive folder and g.token is the stored credential. Order: local item lookup, the
        /// task-list filter, authorization, a one-time watch subscription, then each non-folder
        /// file in turn. Because g is passed by ref, a change to g.googleWatchEvent reaches the
        /// caller's variable. Errors are logged, not thrown.
        /// </summary>
        public void chercheGoogleSynchroFile(ref TELREVEXBookingAllGoogleSyncElt g)
        {

            try
            {
                // we look for this file on lc


                MediaItems mi = myTVTHelper.TVT.tvtEVW.getMediaItemFromIdSQL(myTVTHelper.TVT.myCompanyID, g.id);
                if (mi == null)
                {
                    AjouteDebugGoogleSync("for " + g.name + " cannot found MediaItems!");
                    return;
                }


                // A null list means every folder is synced. A non-null list limits sync to the
                // folders it holds, so an empty list skips them all.
                if (googleSynchroTaskDirectoryID2s != null )
                {
                    bool found = false;
                    for (int i = 0; i < googleSynchroTaskDirectoryID2s.Count; i++)
                    {
                        if (g.directoryId == googleSynchroTaskDirectoryID2s[i])
                        {
                            AjouteDebugGoogleSync("for " + g.name + " googleSynchroTaskDirectoryID2s found count=" + googleSynchroTaskDirectoryID2s.Count.ToString());
                           found = true;
                            break;
                    
                        }

          
                    }
                    if (!found)
                    {
                        AjouteDebugGoogleSync("for " + g.name + " directoryID not in googleSynchroTaskDirectoryID2s: do not update");
                        return;

                    }
                }

                UserCredential credential = null;
                // An empty token gives no way to authorize, so the folder is skipped silently.
                if (g.token == "") return;
                var store = new StoredResponse(g.token);

                // Drive scopes with a store key of their own; .Result blocks until authorization
                // ends, and a failure goes to the catch below.
                credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets
                {
                    ClientId =
                    "YOUR_CLIENT_ID.apps.googleusercontent.com",
                    ClientSecret = "YOUR_CLIENT_SECRET"
                },
                new[] { DriveService.Scope.Drive, DriveService.Scope.DriveFile },
                "sync@mail.example",
                CancellationToken.None,
                new SavedDataStore(store)
            ).Result;


                DriveService service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Drive API Sample",
                });


                // The watch is registered only once per folder, then the state is set to 1 once it
                // succeeded. This keeps each pass from adding another channel.
                if (g.googleWatchEvent == 0)
                {
                    AjouteDebugGoogleSync("google subscribe for " + g.name);

                    if (SubscribeDrive(service, g.directoryId))
                        g.googleWatchEvent = 1;
                }

                // Drive v2 query for the direct children of the folder with subfolders excluded.
                // Example: directoryId "abc" gives "'abc' in parents and mimeType !=
                // 'application/vnd.google-apps.folder'".
                string query = "'" + g.directoryId + "'" + " in parents and mimeType != 'application/vnd.google-apps.folder'";

                var files = GetFiles(service, query);
                if (files != null && files.Count > 0)
                {
                    // The local children of the folder item are loaded once and shared by every
                    // Drive file in this pass.
                    List<MediaItems> mil = myTVTHelper.TVT.tvtEVW.getMediaItemFromLevelSQL(myTVTHelper.TVT.myCompanyID, g.id, null, "", false, "");

                    for (int i = 0; i < files.Count; i++)
                    {

                        chercheGoogleSynchroFile1(service, mi, files[i], ref mil); ;


                    }
                }
                else
                {
                    AjouteDebugGoogleSync("chercheGoogleSynchroFile for " + g.name + " null or nothing");
                }
            }
            catch (Exception ex)
            {
                AjouteDebugGoogleSync("chercheGoogleSynchroFile for " + g.name + " error:" + ex.Message);
            }

        }


        /// <summary>
        /// Registers a Drive push channel on the folder, using a fresh random channel id. Failures
        /// are logged and answered false, so the folder is subscribed again on the next pass.
        /// </summary>
        private bool SubscribeDrive(DriveService service, string directoryId)
        {

            // The channel carries no extra parameters.
            Dictionary<string, string> payload = new Dictionary<string, string>();
            // A new GUID each call makes every successful call a separate channel; web_hook is
            // Drive's push delivery type.
            Google.Apis.Drive.v2.Data.Channel channelbody = new Google.Apis.Drive.v2.Data.Channel()
            {
                Id = System.Guid.NewGuid().ToString(),
                Type = "web_hook",
                Params__ = payload
            };

            // il faut extraire begin de url:
            string begin = myTVTHelper.TVT.tvt.tvto.bufSX[10].ToLower();// hard coded
            int ind = begin.LastIndexOf('/');
            if (ind != -1)
            {
                begin = begin.Substring(0, ind);
            }
            channelbody.Address = begin + "/TVTSite/default.aspx";





            AjouteDebugGoogleSync("google subscribe url: " + channelbody.Address + " for directoryId="+ directoryId);

                try
            {
                // The returned channel is not kept; success means only that Drive accepted the
                // watch request.
                var result = service.Files.Watch(channelbody, directoryId).Execute();
                return true;
            }
            catch (Exception ex)
            {
                AjouteDebugGoogleSync("google subscribe Exception: " + ex.Message);
                return false;
            }

        }




        

        /// <summary>
        /// Loads room bookings from the grr_entry tables over ODBC, using Be.url as the connection
        /// string. It keeps rows whose room_name equals r.name, ignoring case, and passes them to
        /// gereSaveEvents in two windows: t covers nbreJours days (at least 2) from midnight today,
        /// and t1, present only when nbreJours1 is set, covers the wider of the two spans. r.tvtr
        /// is emptied on every call.
        /// </summary>
        public void chercheEvenementsRoomGRR(TVTBookingElt Be, Batiment bat, Room r, bool force, int mode)
        {
            System.Data.Odbc.OdbcConnection cnn1 = null;
            try
            {
                // Here Be.url holds the ODBC connection string, not a Google token.
                if (Be.url == "")
                {
                    AjouteDebug("chercheEvenementsGRR error: no connexion string!");
                    return;
                }

                // nbjoursE has a floor of 2, so 0 or 1 becomes 2. nbjoursE1 is the larger query
                // span: nbreJours 3 with nbreJours1 7 gives 7, and with nbreJours1 2 it stays 3.
                int nbjoursE = Be.nbreJours;
                if (nbjoursE < 2) nbjoursE = 2;

                int nbjoursE1 = nbjoursE;
                if (Be.nbreJours1 != 0 && Be.nbreJours1 > nbjoursE) nbjoursE1 = Be.nbreJours1;

                // The room's event list is cleared before the query, so a failed query leaves it
                // empty.
                r.tvtr = new List<TVTRoomEvent>();
                CultureInfo provider = new CultureInfo("fr-FR");
                if (BookingParams.modeDebug) AjouteDebug("chercheEvenementsGRR");
                List<grrEvent> grrEs = new List<grrEvent>();

                string connectionString = Be.url;   

                cnn1 = new System.Data.Odbc.OdbcConnection(connectionString);
                if (!(cnn1.State == System.Data.ConnectionState.Open))
                {
                    cnn1.Open();
                }
                System.Data.Odbc.OdbcCommand cmd2 = cnn1.CreateCommand();


                DateTime nowa = DateTime.Now;
                // Midnight today, local time, is the lower bound of both windows.
                nowa = new DateTime(nowa.Year, nowa.Month, nowa.Day, 0, 0, 0);
                // nowa1 is the cut-off for events placed in t.
                DateTime nowa1 = nowa.AddDays(nbjoursE);

                string nowaGRR = nowa.ToString("yyyy-MM-dd HH:mm:ss", provider);

                // Upper query bound: midnight plus nbjoursE1 days plus 6 hours. With nbjoursE1 = 7
                // it is 06:00 seven days from now.
                nowa=nowa.AddDays(nbjoursE1);
                nowa = nowa.AddHours(6);

                string nowa1GRR = nowa.ToString("yyyy-MM-dd HH:mm:ss", provider);


                // Only entries lying wholly inside the bounds are read: start at or after the
                // lower bound and end at or before the upper one. ODBC binds "?" markers by
                // position, so the parameter names are ignored and the order in which they are
                // added must follow the query.
                cmd2.CommandText = "SELECT DISTINCT e.id, FROM_UNIXTIME(e.start_time) as start_time, FROM_UNIXTIME(e.end_time) as end_time, e.name, e.description, e.type, e.create_by, e.timestamp, a.area_name, r.room_name " +
                                    "FROM grr_entry e, grr_area a, grr_room r, grr_type_area t " +
                                    "WHERE e.room_id = r.id AND r.area_id = a.id AND  t.type_letter = e.type AND e.start_time >= UNIX_TIMESTAMP(?) AND e.end_time <= UNIX_TIMESTAMP(?);";
                cmd2.Parameters.AddWithValue("@start", nowaGRR);
                cmd2.Parameters.AddWithValue("@end", nowa1GRR);

                AjouteDebug("command:" + cmd2.CommandText);

                System.Data.Odbc.OdbcDataReader dr1 = cmd2.ExecuteReader();
                // The field list is logged only in debug mode, to check the column order the
                // reader below relies on.
                int sz1 = dr1.FieldCount;
                int idx = 0;
                if (BookingParams.modeDebug)
                {
                    AjouteDebug("fields number=" + sz1.ToString());
                    for (int ii = 0; ii < sz1; ii++)
                    {
                        string temp1 = dr1.GetName(ii);
                        AjouteDebug("field[" + ii.ToString() + "]=" + temp1);
                    }
                }
                idx = 0;


                while (dr1.Read())
                {
                    try
                    {

                        //e.id
                        grrEvent g = new grrEvent();
                        try
                        {
                            // An id that does not parse leaves 0 in the event.
                            g.id = int.Parse(dr1.GetString(0));
                        }
                        catch { }

                        //rend un Day Of Month en GMT, je le mets ne UTC
                        DateTime dt = DateTime.ParseExact(dr1.GetString(1), "yyyy-MM-dd HH:mm:ss", provider);

                         AjouteDebug("dt1=" + dt.ToString("yyyy-MM-dd HH:mm"));
                        g.startTime = new DateTime(dt.Ticks, DateTimeKind.Utc);
                        // The value read back is treated as UTC and turned into local time,
                        // daylight saving included.
                        g.startTime = g.startTime.ToLocalTime();
                        AjouteDebug("g.startTime=" + g.startTime.ToString("yyyy-MM-dd HH:mm"));

                        // The end time goes through the same UTC-to-local conversion as the start.
                        dt = DateTime.ParseExact(dr1.GetString(2), "yyyy-MM-dd HH:mm:ss", provider);
                        g.endTime = new DateTime(dt.Ticks, DateTimeKind.Utc);
                        g.endTime = g.endTime.ToLocalTime();
                        g.name = dr1.GetString(3);
                        g.description = dr1.GetString(4);
                        g.type = dr1.GetString(5);
                        g.create_by = dr1.GetString(6);
                        // Any column that fails to read or parse throws, and the inner catch drops
                        // that row only.
                        g.timestamp = DateTime.ParseExact(dr1.GetString(7), "yyyy-MM-dd HH:mm:ss", provider);
                        g.area_name = dr1.GetString(8);
                        g.room_name = dr1.GetString(9);

                        grrEs.Add(g);
                        if (BookingParams.modeDebug)
                        {
                            idx++;
                            string mess = "number= " + idx.ToString() + " from " + g.startTime.ToString("yyyy-MM-dd HH:mm") + " to " + g.endTime.ToString("HH:mm") + " name=" + g.name + " room=" + g.room_name;

                            AjouteDebug(mess);
                        }
                    }
                    catch (Exception ex)
                    {
                         // A bad row is logged and reading continues with the next one.
                         AjouteDebug("Enreg error=" + ex.Message);
                    }
                }
                dr1.Close();
                dr1.Dispose();

                cnn1.Close();

                AjouteDebug("nombre d'événements: " + grrEs.Count.ToString());
                TVTBooking t = new TVTBooking();

      
                // enfin on place les TVTRoomInfos pour chaque room

                t.startDate = DateTime.Now;
                // t starts at midnight today, the same lower bound as the query.
                t.startDate = new DateTime(t.startDate.Year, t.startDate.Month, t.startDate.Day, 0, 0, 0);



                    // Same floor of 2 days as nbjoursE, so t ends at the same moment as nowa1.
                    int outgoingNbreDays = Be.nbreJours;
                    if (outgoingNbreDays < 2) outgoingNbreDays = 2;


                    t.endDate = t.startDate.AddDays(outgoingNbreDays);
                



                TVTBooking t1 = null;
                // t1 starts with t's window and is widened only when nbreJours1 is larger.
                // Example: nbreJours 3 and nbreJours1 2 give t1 the same 3-day window as t.
                if (Be.nbreJours1 != 0)
                {// in any case we have to include the t1 into t.
                    t1 = new TVTBooking();
                    t1.startDate = t.startDate;
                    t1.endDate = t.endDate;

                    if (Be.nbreJours1 != 0 && Be.nbreJours1 > outgoingNbreDays)
                        t1.endDate = t.startDate.AddDays(Be.nbreJours1);

                }
                else t1 = null;


                // The same room info object goes into both t and t1.
                TVTRoomInfo ri = r.copieRI(0);
                ri.configId = r.id;
                t.TVTRoomInfos.Add(ri);

                if (t1 != null) t1.TVTRoomInfos.Add(ri);

                // add rooms names in outgoings
 
                if (grrEs != null && grrEs.Count > 0)
                {
                    // for each event
                    for (int j = 0; j < grrEs.Count; j++)
                    {

                        // grrEs holds rows for all rooms; only those named like this room,
                        // ignoring case, become events.
                        if (String.Compare(grrEs[j].room_name, r.name, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            TVTRoomEvent ev1 = new TVTRoomEvent();

                            ev1.author = grrEs[j].create_by;
                            ev1.description = grrEs[j].description;
                            ev1.end_time = grrEs[j].endTime.ToString("yyyy-MM-dd HH:mm:ss");
                            ev1.start_time = grrEs[j].startTime.ToString("yyyy-MM-dd HH:mm:ss");

                            ev1.startTime = grrEs[j].startTime;
                            ev1.endTime = grrEs[j].endTime;

                            ev1.idEvent = grrEs[j].id.ToString();

                            ev1.location = grrEs[j].area_name;
                            ev1.name = grrEs[j].name;

                            ev1.room_name = grrEs[j].room_name;

                            // dans quel cas, grr peut ne pas fournir le signage:
                            // si le champs signage est vide sur GRR (rare)
                            ev1.signage_name = r.signageName;
                            // An empty signageName on the room falls back to the room name.
                            if (ev1.signage_name == "") ev1.signage_name = r.name;

                            ev1.categories = grrEs[j].type;

                            // t only receives events starting before midnight plus nbreJours,
                            // while t1 takes every matching event in the wider window.
                            if (grrEs[j].startTime < nowa1)
                                t.TVTRoomEvents.Add(ev1);

                            // Because t1 always spans at least t's window, every event in t is
                            // also in t1.
                            if (t1 != null)
                                t1.TVTRoomEvents.Add(ev1);
                        }
                    }

                }


                // This runs only after the reader and connection are closed. When an error is
                // thrown earlier, the finally below closes the connection.
                gereSaveEvents(Be, r, t,t1, force, mode);


                // The full list of rows read, for all rooms, is dumped only in debug mode.
                if (BookingParams.modeDebug) afficheGRREvents(grrEs);

            }
            catch (Exception ex)
            {
                // Connection, query and window-building errors all end here, so gereSaveEvents is
                // not called for this room.
                AjouteDebug("Database error=" + ex.Message);
              }
            finally
            {
                // Dispose also releases the connection when an exception skipped the normal Close.
                if (cnn1 != null) cnn1.Dispose();
            }
        }




    }
}
