using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Mail;
using System.Xml.Serialization;
using System.Globalization;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2;


using Google.Apis.Drive.v2.Data;
using Google.Apis.Drive.v2;
using QuaviZo.sources;



namespace QuaviZo.booking
{
    partial class bookingSystem
    {

        /// <summary>
        /// Moves a timed event's end by min minutes, can round the new end up to a step of arrondi
        /// minutes, and writes the event back; gereJobs action 6 calls it with the step read from
        /// command6. The event is read fresh so that only End changes and every other field goes
        /// back as it came. Calendar API failures are logged and swallowed, so the caller never
        /// learns the outcome.
        /// </summary>
        public void modifieEvent(CalendarService service, String calendarID, string eventID, int min, int arrondi)
        {
            try
            {

                if (BookingParams.modeDebug) AjouteDebug("try to modify event for calendarID=" + calendarID + " eventId=" + eventID + " duration=" + min.ToString() + " min arrondi=" + arrondi.ToString());
                // Fetches the current event; this same object is edited and sent back in the
                // Update call below.
                Event e = service.Events.Get(calendarID, eventID).Execute();
                if (e == null)
                {
                    AjouteDebug("There is no event stored in the calendar with that id");
                    return;
                }
                
                // All-day events carry only End.Date, so they skip this block and stay unchanged,
                // with no log entry.
                if (e.End.DateTime.HasValue)
                {
                    DateTime dt = e.End.DateTime.Value;
                    
                    // A negative min shortens the event, e.g. an end of 10:30 with min -15 gives
                    // 10:15 before rounding.
                    dt = dt.AddMinutes(min);

                    DateTime valRes = dt;

                    // With arrondi 0 the shifted end is used as it is, apart from the seconds
                    // being cleared further down.
                    if (arrondi != 0)
                    {
                        // Quarter-hour rounding is spelled out case by case: minutes 1-15 go to
                        // :15, 16-30 to :30, 31-45 to :45, 46-59 to the next full hour, and an
                        // exact :00 stays, each with seconds dropped. E.g. 10:31:20 becomes
                        // 10:45:00.
                        if (arrondi == 15)
                        {
                            if (dt.Minute == 0)
                            {
                                valRes = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
                            }
                            if (dt.Minute > 0 && dt.Minute <= 15)
                            {
                                valRes = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 15, 0);
                            }
                            if (dt.Minute > 15 && dt.Minute <= 30)
                            {
                                valRes = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 30, 0);
                            }
                            if (dt.Minute > 30 && dt.Minute <= 45)
                            {
                                valRes = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 45, 0);
                            }
                            if (dt.Minute > 45)
                            {
                                // AddHours works on the whole DateTime, so the carry crosses into
                                // the next day, month or year when needed, e.g. 23:50 becomes
                                // 00:00 of the following day.
                                dt = dt.AddHours(1);
                                valRes = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
                            }
                        }
                        else
                        {
                            // Integer ceiling to the next multiple of arrondi: with arrondi 10 and
                            // minute 43, (43 + 9) / 10 * 10 = 50. A minute that is already a
                            // multiple stays, so 40 stays 40.
                            int valAdd = ((dt.Minute + arrondi - 1) / arrondi) * arrondi;
                            // A ceiling that reaches 60 or more wraps into the next hour: with
                            // arrondi 10 and minute 55 the ceiling is 60, so the hour goes up by
                            // one and the minute becomes 0.
                            if (valAdd >= 60)
                            {
                                dt = dt.AddHours(1);
                                valAdd -= 60;
                            }

                            valRes = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, valAdd, 0);
                        }
                    }
                    

                    // Rebuilds the end with seconds forced to zero, so an unrounded end also lands
                    // on a whole minute.
                    e.End.DateTime = new DateTime(valRes.Year, valRes.Month, valRes.Day, valRes.Hour, valRes.Minute, 0);

                    

                    // In this mode an event left at five minutes or less is removed from the
                    // calendar instead of updated. The gap is taken as an absolute number of
                    // seconds, so an end that moved before the start is judged by its distance;
                    // start 10:00 and end 10:03 gives 180 seconds and a delete.
                    if (BookingParams.modeSpecialPost)
                    {
                        DateTime time1 = e.End.DateTime.Value;
                        DateTime time2 = e.Start.DateTime.Value;
                        TimeSpan diff = time1.Subtract(time2);
                        int secondes = (int)diff.TotalSeconds;
                        if (secondes < 0) secondes = -secondes;
                        if (secondes <= 300)
                        {
                            // no success...
                            // let's delete event
                            String res = service.Events.Delete(calendarID, eventID).Execute();
                        }
                        else
                        {

                            // Execute the request.
                            Event response = service.Events.Update(e, calendarID, eventID).Execute();
                        }
                    }
                    else
                    {
                        // Execute the request.
                        Event response = service.Events.Update(e, calendarID, eventID).Execute();
                    }

                }
                
            }
            catch (Exception e)
            {
                // Logs the message and returns; nothing is rethrown.
                AjouteDebug("creeEvent Exception: " + e.Message);
                return;
            }

        }

        /// <summary>
        /// Cuts a timed event short so that it ends one minute before the current local time; used
        /// by gereJobs action 3. The new end never falls before the event's start. Update or delete
        /// follows the same five-minute rule as modifieEvent when modeSpecialPost is set.
        /// </summary>
        public void endEvent(CalendarService service, String calendarID, string eventID)
        {
            try
            {

                if (BookingParams.modeDebug) AjouteDebug("try to end event for calendarID=" + calendarID + " eventId=" + eventID);
                Event e = service.Events.Get(calendarID, eventID).Execute();
                if (e == null)
                {
                    AjouteDebug("There is no event stored in the calendar with that id");
                    return;
                }


                if (e.End.DateTime != null)
                {
                    // Local clock time becomes the new end. At 10:42:30 the end becomes 10:41:30
                    // here and 10:41:00 once the seconds are cleared below.
                    DateTime dt = DateTime.Now;


                    dt = dt.AddMinutes(-1);

                    // For an event that has not begun yet, the end is clamped to its start, which
                    // gives a zero-length event; under modeSpecialPost that is under the
                    // five-minute limit, so the event is deleted.
                    if (e.Start.DateTime > dt)
                    {
                        dt = e.Start.DateTime.Value;
                    }

                    e.End.DateTime = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);


                    if (BookingParams.modeSpecialPost)
                    {
                        DateTime time1 = e.End.DateTime.Value;
                        DateTime time2 = e.Start.DateTime.Value;
                        TimeSpan diff = time1.Subtract(time2);
                        int secondes = (int)diff.TotalSeconds;
                        if (secondes < 0) secondes = -secondes;
                        // Same threshold as in modifieEvent: 300 seconds or less between start and
                        // end means delete rather than update.
                        if (secondes <= 300)
                        {
                            // no success...
                            // let's delete event
                            String res = service.Events.Delete(calendarID, eventID).Execute();
                        }
                        else
                        {

                            // Execute the request.
                            Event response = service.Events.Update(e, calendarID, eventID).Execute();
                        }
                    }
                    else
                    {
                        // Execute the request.
                        Event response = service.Events.Update(e, calendarID, eventID).Execute();
                    }
                }
                
            }
            catch (Exception e)
            {
                AjouteDebug("endEvent Exception: " + e.Message);
                return;
            }

        }

        /// <summary>
        /// Removes the event without reading it first; used by gereJobs action 4. The result string
        /// is sorted three ways: null is logged as unexpected, an empty string counts as success,
        /// and any other text is logged as an error message.
        /// </summary>
        public void deleteEvent(CalendarService service, String calendarID, string eventID)
        {
            try
            {

                if (BookingParams.modeDebug) AjouteDebug("try to delete event for calendarID=" + calendarID + " eventId=" + eventID);
                // Execute the request.
                String res = service.Events.Delete(calendarID, eventID).Execute();
                if (res == null)
                {
                    AjouteDebug("Delete return null");
                }
                else
                {
                    if (res != "") AjouteDebug("must be an error=" + res);
                    else
                    {
                        if (BookingParams.modeDebug) AjouteDebug("succeeded");
                    }
                }
                
            }
            catch (Exception e)
            {
                AjouteDebug("creeEvent Exception: " + e.Message);
                return;
            }

        }
        /// <summary>
        /// Runs the pending jobs for one room. Each GeneralParams entry is a job: command1 holds a
        /// configuration id, command2 a room name, command3 an action code, and command4 to
        /// command6 the action's arguments. Only entries whose command1 equals idBElt and whose
        /// command2 equals roomName are acted on; all others are passed over. Entries are handled
        /// in list order, and each job has its own try, so one failing job does not stop the rest.
        /// </summary>
        public void gereJobs(int idBElt, String roomName, String calendarID, CalendarService service, List<GeneralParams> gpl)
        {
            if (gpl == null)
            {
                return;
            }

            try
            {
                if (gpl == null || gpl.Count == 0) return;



                for (int i = 0; i < gpl.Count; i++)
                {
                    GeneralParams gp = gpl[i];
                    if (gp == null) continue;
                    
                    
                    // An unparseable or null command1 leaves jobID at 0, so such an entry matches
                    // only when idBElt is itself 0.
                    int jobID = 0;

                    try
                    {
                        jobID = int.Parse(gp.command1);
                    }
                    catch
                    {

                    }
                    if (BookingParams.modeDebug) AjouteDebug("configID: " + jobID.ToString()+ " idBElt:" + idBElt.ToString());
                    if (jobID == idBElt)
                    {
                        if (BookingParams.modeDebug) AjouteDebug("same configID roomName=" + roomName + " compare to " + gp.command2);
                        // Room names must match exactly, with case counted.
                        if (gp.command2 == roomName)
                        {

                            if (BookingParams.modeDebug) AjouteDebug("same roomName");
                            if (BookingParams.modeDebug) AjouteDebug("com=: " + gp.command3);

                            // An action code that does not parse stays 0, which matches no case
                            // below, so the entry does nothing.
                            int valI = 0;

                            try
                            {
                                valI = int.Parse(gp.command3);
                            }
                            catch
                            {

                            }

                            

                            
                            try
                            {

                                switch (valI)
                                {

                                    // Action 1: calls creeEvent for the room named in command2,
                                    // passing command4 as a minute count; a missing or unparseable
                                    // value keeps 60.
                                    case 1:

                                        // add event
                                        AjouteDebug1("room:" + roomName + " must add a Last Minute Booking event");

                                        int defMin = 60;

                                        try
                                        {
                                            defMin = int.Parse(gp.command4);
                                        }
                                        catch
                                        {

                                        }
                                        
                                        creeEvent(service, calendarID, gp.command2, defMin);
                                        break;
                                    // Action 2: moves the end of event command4 by command5
                                    // minutes (60 if unparseable), through the modifieEvent
                                    // overload that takes no rounding step.
                                    case 2:

                                        // modify event: gp.command4 contient l'idEvent
                                        AjouteDebug1("room:" + roomName + " must add " + gp.command5 + " minutes for appointment ID=" + gp.command4);

                                        int defMin2 = 60;

                                        try
                                        {
                                            defMin2 = int.Parse(gp.command5);
                                        }
                                        catch
                                        {

                                        }

                                        modifieEvent(service, calendarID, gp.command4, defMin2);
                                        break;
                                    // Action 3: ends event command4 through endEvent.
                                    case 3:

                                        // end event: gp.command4 contient l'idEvent
                                        AjouteDebug1("room:" + roomName + " must end event ID=" + gp.command4);
                                        endEvent(service, calendarID, gp.command4);
                                        break;
                                    // Action 4: deletes event command4.
                                    case 4:

                                        // delete event: gp.command4 contient l'idEvent
                                        AjouteDebug1("room:" + roomName + " must delete event ID=" + gp.command4);
                                        deleteEvent(service, calendarID, gp.command4);
                                        break;
                                    // Action 5: both dates must match day/month/year with a
                                    // 24-hour HH:mm time exactly, with fr-FR as the culture. A
                                    // mismatch throws, is logged as gereJobs error1, and the job
                                    // is dropped.
                                    case 5:

                                        // create an event: command4 = start date, command5 = end date, command6 = name (optionally followed by '¤' and extra data)

                                        CultureInfo provider = new CultureInfo("fr-FR");
                                        DateTime startTime = DateTime.ParseExact(gp.command4, @"dd'/'MM'/'yyyy HH:mm", provider);
                                        DateTime endTime = DateTime.ParseExact(gp.command5, @"dd'/'MM'/'yyyy HH:mm", provider);

                                        string eventName = "";
                                        string eventExtra = "";
                                        // command6 is split at the first '¤': a name "Board¤extra"
                                        // gives the event name "Board" and eventExtra "extra";
                                        // without the separator the whole text is the name and the
                                        // extra part stays empty. A null command6 throws here and
                                        // is logged like any other job failure.
                                        int sepPos = gp.command6.IndexOf('¤');
                                        if (sepPos != -1)
                                        {
                                            eventExtra = gp.command6.Substring(sepPos + 1);
                                            eventName = gp.command6.Substring(0, sepPos);
                                        }
                                        else
                                        {
                                            eventName = gp.command6;
                                        }

                                        // Passes the room name from command2; at this point it
                                        // equals roomName.
                                        creeEvent(service, calendarID, gp.command2, startTime, endTime, eventName, 0, eventExtra);
                                        AjouteDebug1("room:" + roomName + " must create a full event: startDate=" + gp.command4 + " enddate=" + gp.command5 + " name=" + eventName);

                                        break;
									// Action 6: like action 2, but command6 gives the rounding
									// step for the new end. 0 or an unparseable value means no
									// rounding, and 15 selects the quarter-hour branch of
									// modifieEvent.
									case 6:

                                        // modify event: gp.command4 contient l'idEvent
                                        AjouteDebug1("room:" + roomName + " must add " + gp.command5 + " minutes for appointment ID=" + gp.command4 +" arrondi=" + gp.command6);

                                        int defMin3 = 60;

                                        try
                                        {
                                            defMin3 = int.Parse(gp.command5);
                                        }
                                        catch
                                        {

                                        }

                                        int defValMin = 0;

                                        try
                                        {
                                            defValMin = int.Parse(gp.command6);
                                        }
                                        catch
                                        {

                                        }

                                        modifieEvent(service, calendarID, gp.command4, defMin3,defValMin);
                                        break;
                                    // Action 7: passes command4 and the BraraLinDir directory to
                                    // ajouteConfirmation for this idBElt.
                                    case 7:
                                        ajouteConfirmation(idBElt, gp.command4, myTVTHelper.TVT.BraraLinDir);
                                        break;
                                }

                                    
                              }
                           catch (Exception e)
                            {
                                // Logs the failure of this job only; the loop goes on with the
                                // next entry.
                                if (e.Message != null) AjouteDebug("gereJobs error1: " + e.Message);


                            }

                        }
                    }

                }

                


            }
            catch (Exception e)
            {
                // Catches anything raised outside the per-job try and ends the run for the
                // remaining entries.
                if (e.Message != null) AjouteDebug("gereJobs error: " + e.Message);


            }

        }

        


        /// <summary>
        /// Copies a Drive file into the local googleDrive cache under BraraLinDir and returns the
        /// matching TVTCloud:Medias path for it. The cached file is named by the Drive file id plus
        /// the extension of its original name: id abc with original name plan.pdf gives abc.pdf.
        /// Returns an empty string when file is null or when an exception occurs before the paths
        /// are built; once they are built, the path is returned whatever happens to the download.
        /// </summary>
        public string  downloadFileMain(DriveService _service, Google.Apis.Drive.v2.Data.File file)
        {
            String targetFile = "";
            String fileP2 = "";

            try
            {
                if (file != null)
                {

                    String res2 = file.OriginalFilename;
                    string extension = Path.GetExtension(res2);

                    targetFile = myTVTHelper.TVT.BraraLinDir + "\\misc\\temp\\googleDrive\\" + file.Id + Path.GetExtension(res2);
                    fileP2 = "TVTCloud:Medias/misc/temp/googleDrive/" + file.Id + Path.GetExtension(res2);

                    
                    
                    AjouteDebug("downloadFileMain must download " + targetFile + " to " + fileP2);

                    // A local copy whose last write time equals Drive's ModifiedDate is taken as
                    // current and not fetched again; a file with no ModifiedDate is downloaded on
                    // every call.
                    bool mustDownload = true;
                    DateTime? p1 = file.ModifiedDate;
                    if (p1.HasValue)
                    {
                        if (System.IO.File.Exists(targetFile))
                        {
                            FileInfo f = new FileInfo(targetFile);
                            if (f.LastWriteTime == p1.Value)
                            {
                                mustDownload = false;
                                AjouteDebug("downloadFileMain same date, do not download");
                            }

                        }
                    }

                    if (mustDownload)
                    {
                        // Creates every folder along the target path before writing.
                        myTVTHelper.creeTousDirectory(targetFile);

                        downloadFile(_service, file, targetFile);


                        // set time
                        if (p1.HasValue)
                        {
                            // Stamps the copy with Drive's modification time; this is what lets
                            // the date check above skip it on the next call.
                            if (System.IO.File.Exists(targetFile))
                            {
                                FileInfo f = new FileInfo(targetFile);
                                f.LastWriteTime = p1.Value;
                            }
                        }


                    }

                    

                }

            }
            catch (Exception e)
            {
                AjouteDebug("downloadFileMain Exception: " + e.Message);
            }
            return fileP2;
        }
        /// <summary>
        /// This does the same as downloadFileMain but to a path the caller chooses. True means the
        /// file is there: already current, or downloaded without error.
        /// </summary>
        public bool downloadFileMain2(DriveService _service, Google.Apis.Drive.v2.Data.File file, string res)
        {


            try
            {
                if (file != null)
                {


                    // Same freshness test as downloadFileMain, applied to the caller's path res.
                    bool mustDownload = true;
                    DateTime? p1 = file.ModifiedDate;
                    if (p1.HasValue)
                    {
                        if (System.IO.File.Exists(res))
                        {
                            FileInfo f = new FileInfo(res);
                            if (f.LastWriteTime == p1.Value)
                            {
                                mustDownload = false;
                                AjouteDebugGoogleSync("downloadFileMain2 same date, do not download");
                            }

                        }
                    }

                    if (mustDownload)
                    {
                        // Creates the folders leading to res before the download writes there.
                        myTVTHelper.creeTousDirectory(res);
                       



                        // A failed download returns false before any timestamp is set, so the next
                        // call tries again.
                        if (!downloadFile(_service, file, res)) return false;


                        // set time
                        if (p1.HasValue)
                        {
                            if (System.IO.File.Exists(res))
                            {
                                FileInfo f = new FileInfo(res);
                                f.LastWriteTime = p1.Value;
                            }
                        }


                    }

                    // Reached both when the copy was already current and after a good download.
                    return true;

                }
            }
            catch (Exception e)
            {
                AjouteDebugGoogleSync("downloadFileMain2 Exception: " + e.Message);
            }


            // Reached for a null file or after any exception.
            return false;
        }

        /// <summary>
        /// Writes the bytes found at the file's DownloadUrl to _saveTo, replacing any file already
        /// there, and reports success as a bool. _fileResource must not be null, since its
        /// DownloadUrl is read outside the try.
        /// </summary>
        public bool downloadFile(DriveService _service, Google.Apis.Drive.v2.Data.File _fileResource, string _saveTo)
        {
            // A null or empty DownloadUrl means there is nothing to fetch, and false is returned
            // without a request.
            if (!String.IsNullOrEmpty(_fileResource.DownloadUrl))
            {
                try
                {

                    
                    // Blocks on the task's Result, so the caller waits and the whole file is held
                    // in memory before it is written; a failed request surfaces as an
                    // AggregateException, whose message is logged below.
                    var x =  _service.HttpClient.GetByteArrayAsync(_fileResource.DownloadUrl);
                    byte[] arrBytes = x.Result;
                    System.IO.File.WriteAllBytes(_saveTo, arrBytes);

                    AjouteDebug("downloadFile: ok");

                    return true;
                }
                catch (Exception e)
                {
                    AjouteDebug("downloadFile: an error occurred: " + e.Message);
                    return false;
                }
            }
            else
            {
                // The file doesn't have any content stored on Drive.
                AjouteDebug("downloadFile: The file doesn't have any content stored on Drive.");
                return false;
            }
        }

        /// <summary>
        /// Lists the Drive files that match the query string search, or every file the service can
        /// list when search is null, following NextPageToken to the last page. On an error the
        /// files gathered so far are returned, so a caller can receive a partial list with no sign
        /// of the failure.
        /// </summary>
        public List<Google.Apis.Drive.v2.Data.File> GetFiles(DriveService service, string search)
        {
            List<Google.Apis.Drive.v2.Data.File> res = new List<Google.Apis.Drive.v2.Data.File>();

            try
            {
                FilesResource.ListRequest request = service.Files.List();
                // Asks for up to 1000 items per page; the loop below fetches any further pages.
                request.MaxResults = 1000;
                if (search != null)
                {
                    request.Q = search;
                }
                FileList files = request.Execute();



                // A page with no Items ends the loop, as does a missing next-page token.
                while (files.Items != null)
                {
                    foreach (Google.Apis.Drive.v2.Data.File file in files.Items)
                    {
                        res.Add(file);
                    }
                    // foreach

                    if (files.NextPageToken == null)
                    {
                        break;
                    }

                    // The same request object is reused; only its PageToken changes between calls.
                    request.PageToken = files.NextPageToken;

                    files = request.Execute();
                } // while
                  
            }
            catch (Exception e)
            {
                AjouteDebug("Google GetFiles error=" + e.Message);

            }
            return res;
        }

        /// <summary>
        /// Turns a calendar event attachment into a TVTCloud:Medias path to a local copy, and
        /// returns an empty string if neither route works. It first asks the Drive API for the file
        /// by FileId and hands it to downloadFileMain. If that call throws or returns null, it
        /// falls back to a plain download from Drive's public export address, built from the same
        /// FileId.
        /// </summary>
        public string downloadFileMainHead(DriveService service1,  EventAttachment att)
        {
            string fileP2 = "";
            try
            {
                bool msp = false;


                // Define parameters of request.
                try
                {

                    // first try the drive method
                    Google.Apis.Drive.v2.Data.File rr = service1.Files.Get(att.FileId).Execute();
                    
                    if (rr == null)
                    {
                        msp = true;
                    }
                    else
                    {
                        
                        fileP2 = downloadFileMain(service1, rr);
                    }
                      
                   

                }
                catch (Exception e)
                {
                    AjouteDebug("downloadFileMainHead Exception1: " + e.Message);
                    // may be a file not stored in the drive so there is another method


                    msp = true;
                }

                if (msp)
                {
                    try
                    {
                        
                        // another way
                        string URL = "https://drive.google.com/uc?export=download&id=" + att.FileId;
                        // The cache extension comes from the attachment title, or else from the
                        // subtype of its MIME type: a title plan.png gives png, and a title
                        // without an extension and MIME type application/pdf gives pdf.
                        string extension = "";
                        try
                        {
                            extension = Path.GetExtension(att.Title);
                        }
                        catch
                        {

                        }
                        // Path.GetExtension returns the leading dot, which is removed here because
                        // a dot is added when the path is built. A null Title leaves extension
                        // null, so StartsWith throws and this fallback ends with an empty result.
                        if (extension.StartsWith("."))
                        {
                            extension = extension.Substring(1);
                        }
                        else
                        {
                            try
                            {
                                extension = att.MimeType;
                            }
                            catch
                            {

                            }
                            if (extension != "")
                            {
                                int lastPos = extension.LastIndexOf('/');
                                if (lastPos != -1)
                                {
                                    extension = extension.Substring(lastPos + 1);
                                }
                            }
                        }

                        // A title containing dispo_ or logo_, in any case, adds an underscore and
                        // the title's base name to the cached name, so the returned path keeps the
                        // marker; retrieveElement later looks for these markers in the paths to
                        // place and parse the attachments. FileId abc with title Dispo_U_20.png
                        // gives abc_Dispo_U_20.png.
                        string cplt = "";
                        // is it a disposition or a logo?
                        bool see = att.Title.IndexOf("dispo_", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (see)
                        {
                            cplt = "_" + Path.GetFileNameWithoutExtension(att.Title);
                        }
                        else
                        {
                            see = att.Title.IndexOf("logo_", StringComparison.OrdinalIgnoreCase) >= 0;
                            if (see)
                            {
                                cplt =  "_" + Path.GetFileNameWithoutExtension(att.Title);
                            }
                        }
                        // Unlike the downloadFileMain route, this path carries the marker suffix
                        // and is never refreshed: an existing target is reused whatever its age.
                        string targetFile = myTVTHelper.TVT.BraraLinDir + "\\misc\\temp\\googleDrive\\" + att.FileId + cplt + "." + extension;
                        myTVTHelper.TVT.creeTousDirectory(targetFile);
                        if (System.IO.File.Exists(targetFile))
                        {

                        }
                        else
                        {
                            AjouteDebug("downloadFileMain must download " + URL + " to " + targetFile);


                            // WebClient.DownloadFile writes the response body straight to
                            // targetFile.
                            Uri myUri = new Uri(URL);


                            using (WebClient wc1 = new WebClient())
                            {
                                wc1.DownloadFile(myUri, targetFile);
                            }

                            
                        }
                        // Set only once the copy exists or has been fetched, so a failure in this
                        // fallback leaves the empty result.
                        fileP2 = "TVTCloud:Medias/misc/temp/googleDrive/" + att.FileId + cplt + "." + extension;
                        
                    }
                    catch (Exception e)
                    {
                        AjouteDebug("Attachments Exception2: " + e.Message);

                    }
                    
                }


            }
            catch (Exception e)
            {
                // Logs anything raised outside the two inner routes; the result stays as set
                // before the failure.
                AjouteDebug("downloadFileMainHead Exception: " + e.Message);
            }

            return fileP2;


        }
        /// <summary>
        /// Converts one Calendar event into a TVTRoomEvent for room r when the event overlaps the
        /// window from startTime to endTime. The record goes into r.tvtr, into b when it starts
        /// before endTime1, and into b1. calendarItemS is a key list owned by the caller and grown
        /// here, so an event met again with the same content is added once. Attachments are fetched
        /// only when b is given. The shared currentDay field narrows the window to events running
        /// right now.
        /// </summary>
        void retrieveElement(Event res, Room r, DriveService service1, TVTBooking b, TVTBooking b1, List<String> calendarItemS, DateTime startTime, DateTime endTime, DateTime endTime1)
        {
            try
            {
                String ri;

                // r.lastModified keeps the newest Updated time seen across all events handled for
                // the room.
                if (res.Updated != null)
                {
                    DateTime ti = res.Updated.Value;
                    if (r.lastModified < ti) r.lastModified = ti;
                }
                DateTime st;
                // All-day events have only Start.Date, a date-only string that Convert.ToDateTime
                // reads with the current culture as midnight, with no ToLocalTime shift.
                if (res.Start.DateTime == null)
                {
                    // may have a start date (this may happen if the event is a all day event
                    
                    if (res.Start.Date == null)
                    {
                        // should never happem
                        AjouteDebug(" for " + res.Summary + " Start.DateTime and Date are null! Forget it");
                        return;
                    }
                    st = Convert.ToDateTime(res.Start.Date);
                    
                }
                else
                {
                    // Timed values are turned into local time, the same clock as the window limits
                    // and DateTime.Now they are compared with.
                    st = res.Start.DateTime.GetValueOrDefault(startTime).ToLocalTime();
                }

                DateTime et;
                if (res.End.DateTime == null)
                {
                    if (res.End.Date == null)
                    {
                        AjouteDebug(" for " + res.Summary + " End.DateTime and Date are null! Forget it");
                        return;
                    }
                    et = Convert.ToDateTime(res.End.Date);
                }
                else
                {
                    et = res.End.DateTime.GetValueOrDefault(startTime).ToLocalTime();
                }
                // An event without a Status is skipped with a log line; one whose status contains
                // "cancelled" is skipped as deleted.
                if (res.Status != null)
                {
                    string t = res.Status;
                    // has it been deleted ???
                    if (!t.Contains("cancelled"))
                    {
                        int add = 0;

                        // Overlap test: an event is outside when it ends at or before the window
                        // start, or starts at or after the window end. With a window of
                        // 08:00-20:00, an event from 07:30 to 08:30 is kept, while 07:00-08:00 and
                        // 20:00-21:00 are not.
                        if (et <= startTime ||
                            st >= endTime)
                        {
                            // no, it is not
                            add = 0;
                            
                        }
                        else
                        {
                            // it is in the range (partially or not)
                            // in new day mode, what is on the schedule of today must be exactly displayed
                            if (currentDay)
                            {
                                // In currentDay mode only an event in progress now is kept: at
                                // 10:15, 10:00-11:00 is kept but 11:00-12:00 is dropped, even
                                // though it lies inside the window.
                                if (st <= DateTime.Now && DateTime.Now <= et) add = 1;
                                else add = 0;
                            }
                            else
                            {
                                if (st < startTime && et < startTime)
                                {
                                    add = 0;
                                }
                                else
                                    add = 1;
                            }
                        }
                        if (add == 1)
                        {
                            // The duplicate key joins the room name, summary, description,
                            // location, both times, the creator's display name and the
                            // participants. Two events equal on all of these count as the same
                            // even if their ids differ, while a change in any of them gives a new
                            // key.
                            ri = r.name + " " + res.Summary;
                            
                            // must create the concat string for searching purpose
                            if (res.Description != null) ri = ri + " " + res.Description;
                            if (res.Location != null) ri = ri + " " + res.Location;
                            ri = ri + " " + st.ToString("yyyy-MM-dd HH:mm:ss");
                            ri = ri + " " + et.ToString("yyyy-MM-dd HH:mm:ss");
                            string author1 = "";
                            if (res.Creator != null && res.Creator.DisplayName != null)
                            {
                                ri = ri + " " + res.Creator.DisplayName;
                                author1 = res.Creator.DisplayName;
                            }
                            else
                            {
                                // may be a email address
                                if (res.Creator != null && res.Creator.Email != null)
                                {
                                    // The creator's email stands in as the author when there is no
                                    // display name, but it is not put into the key.
                                    author1 = res.Creator.Email;
                                }
                            }
                            // Each participant is named by display name, or else email, and names
                            // are joined with semicolons, leaving out the author: attendees x and
                            // y with creator x give just y.
                            string strParticipants = "";
                            if (res.Attendees != null && res.Attendees.Count > 0)
                            {
                                foreach (var attendee in res.Attendees)
                                {
                                    String name = "";
                                    if (attendee.DisplayName != null)
                                    {
                                        name = attendee.DisplayName;
                                    }
                                    else
                                    {
                                        name = attendee.Email;
                                    }
                                    if (name != null && name != "" && name != author1)
                                    {
                                        if (strParticipants != null && strParticipants != "") strParticipants += ";";
                                        strParticipants += name;
                                    }
                                }

                            }
                            if (strParticipants != null)
                            {
                                ri = ri + " " + strParticipants;
                            }
                            string max1 = "";
                            string max2 = "";
                            string max3 = "";
                            string recurrence1 = "";

                            // Attachments are downloaded only when a booking b is given. The first
                            // three are fetched in order and any later ones are ignored; each
                            // result is a TVTCloud:Medias path or an empty string.
                            if (b != null)
                            {
                                try
                                {
                                    if (res.Attachments != null)
                                    {
                                        if (res.Attachments.Count > 0)
                                        {
                                            max1 = downloadFileMainHead(service1, res.Attachments[0]);
                                        }
                                        if (res.Attachments.Count > 1)
                                        {
                                            max2 = downloadFileMainHead(service1, res.Attachments[1]);
                                        }
                                        if (res.Attachments.Count > 2)
                                        {
                                            max3 = downloadFileMainHead(service1, res.Attachments[2]);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    AjouteDebug("Attachments Exception: " + e.Message);
                                }

                            }

                            // Only the first Recurrence line is kept, as raw text.
                            if (res.Recurrence != null)
                            {
                                if (res.Recurrence.Count > 0)
                                {
                                    recurrence1 = res.Recurrence[0];

                                }
                            }
                            // Linear search of the caller's key list; a new key is added right
                            // after, so the list grows by one for each new event.
                            bool already = false;
                            if (calendarItemS.Count > 0)
                            {
                                for (int k = 0; k < calendarItemS.Count; k++)
                                {
                                    if (calendarItemS[k] == ri)
                                    {
                                        if (BookingParams.modeDebug) AjouteDebug("same event detected");
                                        already = true;
                                        break;
                                    }
                                }
                            }

                            if (already == false)
                            {
                                calendarItemS.Add(ri);

                                TVTRoomEvent tvttr = new TVTRoomEvent();

                                if (res.Summary != null) tvttr.name = res.Summary;
                                if (res.Description != null) tvttr.description = res.Description;
                                tvttr.room_name = r.name;
                                tvttr.signage_name = r.signageName;
                                if (tvttr.signage_name == "") tvttr.signage_name = tvttr.room_name;
                                if (res.Location != null) tvttr.location = res.Location;
                                tvttr.start_time = st.ToString("yyyy-MM-dd HH:mm:ss");
                                tvttr.end_time = et.ToString("yyyy-MM-dd HH:mm:ss");
                                tvttr.startTime = st;
                                tvttr.endTime = et;
                                tvttr.idEvent = res.Id;
                                tvttr.author = author1;
                                tvttr.id = r.id;
                                tvttr.participants = strParticipants;

                                // Reorders the attachments by marker: a path containing dispo_
                                // moves to slot 3 and one containing logo_ moves to slot 1.
                                // Example: dispo, logo, empty becomes empty, logo, dispo after the
                                // first swap, then logo, empty, dispo after the third.
                                bool dispo = max1.IndexOf("dispo_", StringComparison.OrdinalIgnoreCase) >= 0;
                                if (dispo)
                                {
                                    String over = max3;
                                    max3 = max1;
                                    max1 = over;
                                }
                                dispo = max2.IndexOf("dispo_", StringComparison.OrdinalIgnoreCase) >= 0;
                                if (dispo)
                                {
                                    String over = max3;
                                    max3 = max2;
                                    max2 = over;
                                }
                                dispo = max2.IndexOf("logo_", StringComparison.OrdinalIgnoreCase) >= 0;
                                if (dispo)
                                {
                                    String over = max1;
                                    max1 = max2;
                                    max2 = over;
                                }
                                dispo = max3.IndexOf("logo_", StringComparison.OrdinalIgnoreCase) >= 0;
                                if (dispo)
                                {
                                    String over = max1;
                                    max1 = max3;
                                    max3 = over;
                                }


                                tvttr.attachment1 = max1;
                                tvttr.attachment2 = max2;
                                tvttr.attachment3 = max3;
                                // The seat count defaults to the room's capacity and can be
                                // overridden from a dispo_ attachment name below.
                                tvttr.placeN = r.capacity.ToString();

                                dispo = max3.IndexOf("dispo_", StringComparison.OrdinalIgnoreCase) >= 0;
                                if (dispo)
                                {
                                    // try to extract capacity from name
                                    try
                                    {
                                        // The digits after the last underscore give the capacity:
                                        // a path ending in abc_dispo_U_20.png yields 20. A
                                        // non-number throws and is ignored, and 0 leaves the room
                                        // capacity in place.
                                        int where = tvttr.attachment3.LastIndexOf('_');
                                        if (where != -1)
                                        {
                                            int capacity = 0;
                                            string capStr = Path.GetFileNameWithoutExtension(tvttr.attachment3.Substring(where + 1));

                                            capacity = int.Parse(capStr);
                                            if (capacity != 0) tvttr.placeN = capacity.ToString();

                                        }


                                    }
                                    catch
                                    {

                                    }

                                    // store text version
                                    try
                                    {
                                        // placeT first holds the text after dispo_, e.g. U_20.png.
                                        // The part before the next underscore, here U, is then
                                        // looked up in the dispositions list and replaced by its
                                        // dispoText when it matches, ignoring case. With no
                                        // underscore after the marker, or with no match, the raw
                                        // text stays.
                                        int where = max3.IndexOf("dispo_", StringComparison.OrdinalIgnoreCase);
                                        string val = max3.Substring(where + 6);
                                        tvttr.placeT = val;

                                        where = val.IndexOf("_");
                                        if (where != -1)
                                        {
                                            val = val.Substring(0, where);

                                            // tvtDispo is a shared field loaded from
                                            // dispositions.xml on first use and kept for later
                                            // events; if loading yields null, the load is tried
                                            // again for the next event.
                                            if (tvtDispo == null)
                                            {
                                                tvtDispo = new TVTDisposition();
                                                tvtDispo = tvtDispo.load("dispositions.xml");
                                            }
                                            if (tvtDispo == null)
                                            {

                                               AjouteDebug("GSuite dispo3 pas pu charger tvtDispo");
                                            }
                                            else
                                            {

                                                for (int z = 0; z < tvtDispo.Dispositions.Count; z++)
                                                {
                                                    if (String.Compare(tvtDispo.Dispositions[z].dispo, val, StringComparison.OrdinalIgnoreCase) == 0)
                                                    {
                                                        tvttr.placeT = tvtDispo.Dispositions[z].dispoText;
                                                        break;
                                                    }
                                                }

                                             
                                            }
                                        }

                                    }
                                    catch
                                    {

                                    }


                                }

                                // Stores the first recurrence line as it came from the API.
                                tvttr.recurrence = recurrence1;

                                if (res.ColorId != null) tvttr.colorID = res.ColorId;
                                // Every kept event goes into the room's own list, whatever happens
                                // with the booking lists below.
                                r.tvtr.Add(tvttr);
                                if (b == null && b1 == null)
                                {

                                }
                                else
                                {
                                    // must check if i put it in the data range for the day as well
                                    if (st < endTime1)
                                        b.TVTRoomEvents.Add(tvttr);
                                    // b1 receives every event that passed the window test, while b
                                    // above only gets those starting before endTime1.
                                    if (b1 != null)
                                        b1.TVTRoomEvents.Add(tvttr);
                                }

                            }

                        }
                    }
                    else
                    {
                        if (BookingParams.modeDebug) AjouteDebug("event cancelled!");
                    }

                }
                else AjouteDebug("status=null");


            }
            catch (Exception e)
            {
                // Any failure, such as a null Start or End object, drops this event with a log
                // line; the caller can move on to the next one.
                AjouteDebug("error retrieveElement:" + e.Message.ToString());
            }

        }

        /// <summary>
        /// Builds a TVTRoomEvent for room r from any non-cancelled event, with no time window, no
        /// duplicate check and no attachment download, and keeps its recurrence data instead. RRULE
        /// and EXRULE lines are stored without their prefix, and RecurringEventId links a single
        /// occurrence to its series. Status, summary and recurrence lines are logged whether or not
        /// modeDebug is on. The author comes only from the creator's display name.
        /// </summary>
        void retrieveElementAvecOccurrence(Event res, Room r, DriveService service1)
        {
            String ri;
            DateTime st, et;



            string max1 = "";
            try
            {
                if (res.Updated != null)
                {
                    DateTime ti = res.Updated.Value;
                    // Keeps the newest Updated time on the room, as retrieveElement does.
                    if (r.lastModified < ti) r.lastModified = ti;
                }
                if (res.Start.DateTime == null)
                {
                    // may have a start date (this may happen if the event is a all day event

                    if (res.Start.Date == null)
                    {
                        // should never happem
                        AjouteDebug(" for " + res.Summary + " Start.DateTime and Date are null! Forget it");
                        return;
                    }
                    // All-day start: the date-only string is parsed as midnight, with no
                    // local-time shift.
                    st = Convert.ToDateTime(res.Start.Date);

                }
                else
                {
                    // DateTime is known to be set here, so the DateTime.Now fallback is not
                    // reached; the value is shifted to local time.
                    st = res.Start.DateTime.GetValueOrDefault(DateTime.Now).ToLocalTime();
                }

                if (res.End.DateTime == null)
                {
                    if (res.End.Date == null)
                    {
                        AjouteDebug(" for " + res.Summary + " End.DateTime and Date are null! Forget it");
                        return;
                    }
                    // All-day end, parsed the same way as the start.
                    et = Convert.ToDateTime(res.End.Date);
                }
                else
                {
                    et = res.End.DateTime.GetValueOrDefault(DateTime.Now).ToLocalTime();
                }
                // Same status rule as retrieveElement: a missing status is logged and skipped, and
                // a cancelled event is skipped.
                if (res.Status != null)
                {
                    string t = res.Status;
                    AjouteDebug(" res.Status=" + res.Status);
                    // has it been deleted ???
                    if (!t.Contains("cancelled"))
                    {

                        AjouteDebug(" res.Summary=" + res.Summary);
                        ri = res.Summary;

                        // must create the concat string for searching purpose
                        if (res.Description != null) ri = ri + " " + res.Description;
                        if (res.Location != null) ri = ri + " " + res.Location;
                        ri = ri + " " + st.ToString("yyyy-MM-dd HH:mm:ss");
                        ri = ri + " " + et.ToString("yyyy-MM-dd HH:mm:ss");
                        string author1 = "";
                        if (res.Creator != null && res.Creator.DisplayName != null)
                        {
                            ri = ri + " " + res.Creator.DisplayName;
                            author1 = res.Creator.DisplayName;
                        }
                        string strParticipants = "";
                        if (res.Attendees != null && res.Attendees.Count > 0)
                        {
                            foreach (var attendee in res.Attendees)
                            {
                                String name = "";
                                if (attendee.DisplayName != null)
                                {
                                    name = attendee.DisplayName;
                                }
                                else
                                {
                                    name = attendee.Email;
                                }
                                if (name != null && name != "" && name != author1)
                                {
                                    if (strParticipants != null && strParticipants != "") strParticipants += ";";
                                    strParticipants += name;
                                }
                            }

                        }
                        if (strParticipants != null)
                        {
                            ri = ri + " " + strParticipants;
                        }
                        string max2 = "";
                        string max3 = "";

                        string recurrence = "";
                        string exception = "";
                        string recurringEventId = "";
                        if (res.Recurrence != null)
                        {
                            if (res.Recurrence.Count > 0)
                            {
                                // Every line is checked; if several RRULE lines exist the last one
                                // wins, and the same holds for EXRULE. RRULE:FREQ=WEEKLY;BYDAY=MO
                                // is stored as FREQ=WEEKLY;BYDAY=MO, and lines with other prefixes
                                // are not kept.
                                for (int i = 0; i < res.Recurrence.Count; i++)
                                {
                                    AjouteDebug("recurrence[" + i.ToString() + "]=" + res.Recurrence[i]);
                                    if (res.Recurrence[i].StartsWith("RRULE:"))
                                    {
                                        recurrence = res.Recurrence[i];
                                        recurrence = recurrence.Replace("RRULE:", "");
                                    }
                                    else if (res.Recurrence[i].StartsWith("EXRULE:"))
                                    {
                                        exception = res.Recurrence[i];
                                        exception = exception.Replace("EXRULE:", "");
                                    }
                                }

                            }
                        }
                        // Set on a single occurrence of a recurring series; an empty id is treated
                        // as absent.
                        if (res.RecurringEventId != null)
                        {
                            if (res.RecurringEventId != "")
                            {
                                recurringEventId = res.RecurringEventId;
                            }
                        }

                                TVTRoomEvent tvttr = new TVTRoomEvent();

                                if (res.Summary != null) tvttr.name = res.Summary;
                                if (res.Description != null) tvttr.description = res.Description;
                                tvttr.room_name = r.name;
                                tvttr.signage_name = r.signageName;
                                if (tvttr.signage_name == "") tvttr.signage_name = tvttr.room_name;
                                if (res.Location != null) tvttr.location = res.Location;
                                tvttr.start_time = st.ToString("yyyy-MM-dd HH:mm:ss");
                                tvttr.end_time = et.ToString("yyyy-MM-dd HH:mm:ss");
                                tvttr.startTime = st;
                                tvttr.endTime = et;
                                tvttr.idEvent = res.Id;
                                tvttr.author = author1;
                                tvttr.id = r.id;
                                tvttr.participants = strParticipants;

                                // The attachment slots stay empty, since this path downloads
                                // nothing.
                                tvttr.attachment1 = max1;
                                tvttr.attachment2 = max2;
                                tvttr.attachment3 = max3;



                                tvttr.recurrence = recurrence;
                                tvttr.exception = exception;
                                tvttr.recurringEventId = recurringEventId;

                                AjouteDebug("recurrence=" + recurrence);

                                if (res.ColorId != null) tvttr.colorID = res.ColorId;



                                // Added to the room's list only; this path has no booking lists to
                                // fill.
                                r.tvtr.Add(tvttr);

                        

                    }
                    else
                    {
                        if (BookingParams.modeDebug) AjouteDebug("event cancelled!");
                    }

                }
                else AjouteDebug("status=null");


            }
            catch (Exception e)
            {
                AjouteDebug("error retrieveElement:" + e.Message.ToString());
            }

        }

    }
}
