using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using QuaviZo.sources;
using Task = System.Threading.Tasks.Task;

namespace QuaviZo.booking
{
    partial class bookingSystem
    {
        public const int CT_NONE = 0;
        public const int CT_RUNNING = 1;
        public const int CT_ENDED = 2;

        Dictionary<int, DateTime> statsDone = new Dictionary<int, DateTime>();

        /// <summary>Starts one loop per element and building; the slot index is also its start delay in seconds.</summary>
        public void startTask()
        {
            tasks = new List<Task>();
            taskStates = new List<int>();
            for (int i = 0; i < BookingParams.TVTBookingElts.Count; i++)
                for (int j = 0; j < BookingParams.TVTBookingElts[i].Batiments.Count; j++)
                {
                    int mi = i, mj = j, delay = taskStates.Count;
                    taskStates.Add(CT_NONE);
                    tasks.Add(Task.Factory.StartNew(() => chercheEvenementsBatiment(mi, mj, delay), System.Threading.Tasks.TaskCreationOptions.LongRunning));
                }
            AjouteDebug("startTask: " + tasks.Count + " building tasks started");
        }

        /// <summary>Stops the building loops, the sensor task and the Drive sync task.</summary>
        public void stopTasks()
        {
            if (taskStates != null)
                for (int i = 0; i < taskStates.Count; i++) taskStates[i] = CT_ENDED;
            capteurTaskState = CT_ENDED;
            googleSynchroTaskState = CT_ENDED;
        }

        /// <summary>The sensor task: every second it reads the Cleode, IPX800 and Google notice drop folders.</summary>
        public async System.Threading.Tasks.Task<string> gereCapteurTask()
        {
            capteurTaskState = CT_RUNNING;
            while (capteurTaskState == CT_RUNNING)
            {
                traiteCleodeFiles();
                traiteIPX800Files();
                traiteGoogleNotifs();
                await Task.Delay(1000);
            }
            capteurTaskState = CT_ENDED;
            return "";
        }

        /// <summary>Once a day, the statistics of the day before for each room of the building.</summary>
        public void regardeSiDoitFaireStats(TVTBookingElt t, Batiment bat)
        {
            DateTime today = DateTime.Today, done;
            if (statsDone.TryGetValue(bat.id, out done) && done == today) return;
            statsDone[bat.id] = today;
            foreach (Room r in bat.Rooms)
            {
                // the stats fetch fills r.tvtr with yesterday's events; the room keeps its own
                List<TVTRoomEvent> shown = r.tvtr;
                chercheStatsRoom(t, bat, r, today.AddDays(-1), 1);
                r.tvtr = shown;
            }
        }

        /// <summary>True when the building's settings changed in the database since it was loaded.</summary>
        public bool regardeSiDoitRechargerBat(TVTBookingElt t, Batiment bat)
        {
            Batiment current = myTVTHelper.TVT.tvtEVW.findBatiment(bat.id);
            return current != null && current.lastModifiedConfig > bat.lastModifiedConfig;
        }

        /// <summary>The mail addresses of the building for a kind of mail (1: alarms), from its settings.</summary>
        public List<string> getMailAddress(int batId, int type)
        {
            Batiment bat = findBatiment(batId);
            if (bat == null) return new List<string>();
            return argument.get(bat.Param1, 1 + type).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>Queues a mail job for the mail sender, as the cancellation mails are.</summary>
        public void mySendMail(List<string> emailTo, string subject, string body, string attachment, bool html, int type)
        {
            if (emailTo == null || emailTo.Count == 0) return;
            GeneralParams gp = new GeneralParams();
            gp.command3 = string.Join(";", emailTo);
            gp.command1 = subject;
            gp.command2 = body;
            gp.command4 = attachment;
            gp.var7 = html ? 1 : 0;
            gp.var1 = type;
            string filename = myTVTHelper.BraraLinOptionsDir + "\\prive\\dotNET\\QuaviZoScanner\\jobs\\mail_" + Guid.NewGuid().ToString("N") + ".xml";
            myTVTHelper.creeTousDirectory(filename);
            gp.write(filename);
        }

        /// <summary>Records the confirmation of an event where gereConfirmations reads it (misc\booking\&lt;roomId&gt;_confirmed.xml).</summary>
        public void ajouteConfirmation(int roomId, string eventId, string dir)
        {
            string filename = dir + "\\misc\\booking\\" + roomId + "_confirmed.xml";
            TVTBookingConfirmations c = new TVTBookingConfirmations().load(filename) ?? new TVTBookingConfirmations();
            TVTBookingConfirmationElt elt = c.Elts.FirstOrDefault(e => e.id == eventId);
            if (elt == null) c.Elts.Add(elt = new TVTBookingConfirmationElt { id = eventId });
            elt.confirmed = true;
            c.write(filename);
        }

        /// <summary>
        /// Reads the room's appointments from fId (null: the default calendar) over its window:
        /// from midnight today (or startDate), for the room's days, or over the special days asked.
        /// </summary>
        public void getAppointments(ExchangeService myService, FolderId fId, Room r, Batiment bat, TVTBookingElt Be, bool doNotSaveID, List<GeneralParams> gpl,
            DateTime startDate, bool modeStats, ref string debugMess, ref string error, DateTime dtSpecial, int nbJourSpecial)
        {
            DateTime start = startDate.Year <= 1900 ? DateTime.Today : startDate;
            int days = Math.Max(2, Math.Max(r.nbreJour, r.nbreJour1));
            if (nbJourSpecial > 0)
            {
                start = dtSpecial;
                days = nbJourSpecial;
            }
            getAppointments2(myService, fId, r, bat, Be, doNotSaveID, gpl, start, start.AddDays(days), modeStats, ref debugMess, ref error);
        }

        /// <summary>The folder at path name ('/' or '\' separated display names) under parent, or null.</summary>
        public FolderId FindPublicFolder(ExchangeService myService, FolderId parent, string name)
        {
            FolderId current = parent;
            foreach (string part in name.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Folder found = Folder.Bind(myService, current).FindFolders(new FolderView(1000)).Folders.FirstOrDefault(f => f.DisplayName == part);
                if (found == null) return null;
                current = found.Id;
            }
            return current;
        }

        /// <summary>A service for the mailbox name, signed in as the first Exchange element.</summary>
        public async System.Threading.Tasks.Task<ExchangeService> GetExchangeService2(string name)
        {
            TVTBookingElt Be = BookingParams == null ? null : BookingParams.TVTBookingElts.FirstOrDefault(e => e.mode == 1);
            if (Be == null) return null;
            Room r = new Room { name = name, calendarName = "mail:" + name };
            await GetExchangeService(Be, r);
            return r.myService;
        }

        /// <summary>The EWS token stored for the user and tenant (prive\dotnet\TVTBooking\tokens\&lt;tenant&gt;_&lt;user&gt;.txt), or "".</summary>
        public string loadEWSToken2(string user, string tenant)
        {
            string file = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\tokens\\" + tenant + "_" + user + ".txt";
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }

        /// <summary>Exchanges a refresh token for an EWS access token at the tenant's token endpoint; "" when that fails.</summary>
        public string Refresh_token_Elrivel(string tenant, string user, string password, string refreshToken)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    FormUrlEncodedContent body = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "client_id", user }, { "grant_type", "refresh_token" }, { "refresh_token", refreshToken },
                        { "scope", "https://outlook.office.com/EWS.AccessAsUser.All offline_access" }
                    });
                    HttpResponseMessage response = client.PostAsync("https://login.microsoftonline.com/" + tenant + "/oauth2/v2.0/token", body).Result;
                    return (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["access_token"] ?? "";
                }
            }
            catch (Exception e)
            {
                AjouteDebug("Refresh_token_Elrivel error: " + e.GetBaseException().Message);
                return "";
            }
        }

        public bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return ValidateServerCertificate(sender, certificate, chain, sslPolicyErrors);
        }
    }
}
