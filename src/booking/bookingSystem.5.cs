/*
 * Processes files dropped into local folders: IPX800 state files, Cleode text files, and Google
 * notification and sync XML files; it also runs the polling loop for Google sync. For IPX800 data,
 * traiteIPX800OneFile updates the building's in-memory IPX800 record. It then splits the four bit
 * masks into numbered inputs and outputs and sends each changed state through traiteIPX800OneInput
 * or traiteIPX800OneOutput. Google notifications either queue a Drive directory ID for
 * geregoogleSynchroTask or update matching rooms. The queue and the googleSynchroTaskMustUpdate
 * flag are shared state, guarded by a lock on googleSynchroTaskDirectoryIDs. Processed files are
 * deleted after each scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviZo.sources;
using QuaviZo.Helper;
using System.Threading;

using System.IO;
using System.Data.SqlTypes;
using System.Xml.Serialization;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using DDay.iCal;
using System.Net.Http;


using Microsoft.SharePoint.Client;

using Google;
using Google.Apis.Util;
using System.Web;

namespace QuaviZo.booking
{
    internal partial class bookingSystem
    {
        /// <summary>
        /// Returns true only when a sensor of kind 21 exists for this building, IPX800 and input
        /// number, and its stored occupancy differs from state. In that case the new state goes to
        /// gereCapteurCommande with mode 3. For example, if occupancy is 0 and state is 1, the
        /// command is sent and true comes back. The caller uses true to know that sensors must be
        /// reloaded. Any exception is logged and gives false.
        /// </summary>
        public bool traiteIPX800OneInput(Batiment bat, int batId, int ipxId, int numInput, DateTime dt, int state)
        {
            capteur ca;
            try
            {
                ca = null;
                ca = findCapteurIPX800(batId, ipxId, numInput, 21);
                if (ca == null) return false;
                // An unchanged state returns false before anything is sent, so repeated files with
                // the same bits cause no commands and no reload.
                if (ca.occupancy == state) return false;
                AjouteDebugCleode(bat.id, "traiteIPX800OneInput change state for capteur pour batId=" + batId + ", ipxId=" + ipxId + " entrée=" + numInput + " capteurId=" + ca.id + " state=" + state);
                // The command is sent before the room lookup, so a sensor with no room, or an
                // unknown room, still gets its state updated. The lookup below only writes log
                // lines.
                myTVTHelper.TVT.tvtEVW.gereCapteurCommande(ca.id, 3, state, dt, "");

                bool foundRoom = false;
                Room r = null;
                // A roomID of 0 skips the search, which leaves foundRoom false and logs the
                // no-room message.
                if (ca.roomID != 0)
                {
                    for (int i = 0; i < bat.Rooms.Count; i++)
                    {
                        Room r1 = bat.Rooms[i];
                        if (r1.id == ca.roomID)
                        {
                            r = bat.Rooms[i];
                            string v1 = "";
                            if (state == 1) v1 = "Room:" + r1.name + ". Mouvement détecté pour Ipx";
                            else v1 = "Room:" + r1.name + ". Inactivité détectée pour Ipx";
                            foundRoom = true;
                            AjouteDebugCleode(batId, v1);
                            break;
                        }
                    }
                }
                if (!foundRoom)
                {
                    AjouteDebugCleode(bat.id, "traiteIPX800OneInput cannot find any room for this capteur");
                }
                return true;
            }
            catch (Exception e)
            {
                AjouteDebug("traiteIPX800OneInput Exception: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Same as the input handler, but it looks up sensor kind 22 and works on outputs.
        /// </summary>
        public bool traiteIPX800OneOutput(Batiment bat, int batId, int ipxId, int numInput, DateTime dt, int state)
        {
            capteur ca;
            try
            {
                ca = null;
                ca = findCapteurIPX800(batId, ipxId, numInput, 22);
                if (ca == null) return false;
                // Output states are shifted by one before the comparison, so a clear bit becomes 1
                // and a set bit becomes 2. For example, a set bit gives state 2, and if occupancy
                // is already 2 nothing is sent.
                state++;
                if (ca.occupancy == state) return false;
                AjouteDebugCleode(bat.id, "traiteIPX800OneOutput change state for capteur batId=" + batId + ", ipxId=" + ipxId + " sortie=" + numInput + " capteurId=" + ca.id + " state=" + state);
                myTVTHelper.TVT.tvtEVW.gereCapteurCommande(ca.id, 3, state, dt, "");
                return true;
            }
            catch (Exception e)
            {
                AjouteDebug("traiteIPX800OneOutput Exception: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Applies one IPX800 snapshot to its building. ipxe must be non-null and carry non-zero
        /// building and IPX IDs; otherwise the call only logs. dt is the event time passed on to
        /// every sensor command.
        /// </summary>
        public void traiteIPX800OneFile(nsDataExchangeIPX ipxe, DateTime dt)
        {
            try
            {
                if (ipxe == null)
                {
                    AjouteDebug("traiteIPX800OneFile ipxe null!");
                    return;
                }
                if (ipxe.ipxBatId == 0 || ipxe.ipxId == 0)
                {
                    AjouteDebug("traiteIPX800OneFile ids null!");
                    return;
                }

                // The raw values are recorded before the building lookup, so they are stored even
                // when the building is not found.
                myTVTHelper.TVT.tvtEVW.IPX800ValsLastModified(ipxe.ipxId, ipxe.I1, ipxe.I2, ipxe.O1, ipxe.O2);

                int batId = ipxe.ipxBatId;
                Batiment bat = findBatiment(batId);
                if (bat == null)
                {
                    AjouteDebug("traiteIPX800OneFile batiment NON trouve pour id=" + batId);
                    return;
                }
                // The building stays locked for the whole update and scan, so other code locking
                // the same Batiment cannot see half-applied sensor states. Each IPX800 entry is
                // also locked while its four values are written.
                lock (bat)
                {
                    //update ipx in memory
                    if (bat.IPX800s != null && bat.IPX800s.Count > 0)
                    {
                        bool found = false;
                        // The loop does not stop at the first match, so every entry with this ID
                        // gets the new values.
                        for (int i = 0; i < bat.IPX800s.Count; i++)
                        {
                            if (bat.IPX800s[i].id == ipxe.ipxId)
                            {
                                lock (bat.IPX800s[i])
                                {
                                    bat.IPX800s[i].input1 = ipxe.I1;
                                    bat.IPX800s[i].input2 = ipxe.I2;
                                    bat.IPX800s[i].output1 = ipxe.O1;
                                    bat.IPX800s[i].output2 = ipxe.O2;
                                    found = true;
                                }
                            }
                        }
                        if (!found)
                        {
                            AjouteDebugCleode(bat.id, "traiteIPX800OneFile pas trouvé id=" + ipxe.ipxId + " dans ipx dans bat!!!");
                        }
                    }
                    else
                    {
                        AjouteDebugCleode(bat.id, "no IPX800 found for batiment=" + bat.name + " !!!");
                    }
                    bool newData = false;
                    // Sensors are reloaded for the building before the scan and a second time only
                    // when at least one input or output changed state.
                    chargeCapteurs(bat);
                    // I1 covers inputs 1 to 30 through bits 0 to 29. I2 covers inputs 31 to 54
                    // through bits 0 to 23, so bit 5 of I2 is input 36. The outputs follow the
                    // same numbering from O1 and O2.
                    for (int i = 0; i < 30; i++)
                    {
                        int state = 0;
                        bool v2 = myTVTHelper.getBitFromValue(ipxe.I1, i);
                        if (v2) state = 1;
                        bool newv;
                        newv = traiteIPX800OneInput(bat, ipxe.ipxBatId, ipxe.ipxId, i + 1, dt, state);
                        if (newv) newData = true;
                    }
                    for (int i = 0; i < 24; i++)
                    {
                        int state = 0;
                        bool v2 = myTVTHelper.getBitFromValue(ipxe.I2, i);
                        if (v2) state = 1;
                        bool newv;
                        newv = traiteIPX800OneInput(bat, ipxe.ipxBatId, ipxe.ipxId, i + 31, dt, state);
                        if (newv) newData = true;
                    }
                    for (int i = 0; i < 30; i++)
                    {
                        int state = 0;
                        bool v2 = myTVTHelper.getBitFromValue(ipxe.O1, i);
                        if (v2) state = 1;
                        bool newv;
                        newv = traiteIPX800OneOutput(bat, ipxe.ipxBatId, ipxe.ipxId, i + 1, dt, state);
                        if (newv) newData = true;
                    }
                    for (int i = 0; i < 24; i++)
                    {
                        int state = 0;
                        bool v2 = myTVTHelper.getBitFromValue(ipxe.O2, i);
                        if (v2) state = 1;
                        bool newv;
                        newv = traiteIPX800OneOutput(bat, ipxe.ipxBatId, ipxe.ipxId, i + 31, dt, state);
                        if (newv) newData = true;
                    }
                    if (newData)
                    {
                        chargeCapteurs(bat);
                    }
                }
            }
            catch (Exception e)
            {
                AjouteDebug("traiteIPX800OneFile Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Splits the text on '!' and passes each piece to traiteCleodeOneFile in order. A trailing
        /// '!' yields an empty last piece, which is passed on as well: "a!b!" gives "a", "b" and
        /// "".
        /// </summary>
        public void traiteCleodeFile(string com)
        {
            if (com == null || com == "") return;
            List<string> lines = new List<string>(com.Split('!'));
            if (lines.Count > 0)
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    traiteCleodeOneFile(lines[i]);
                }
            }
        }

        /// <summary>
        /// Reads r.name outside the try, so r must not be null. An expiration later than the stored
        /// googleWatchEventDate replaces it, and the room is saved through faitArgument then
        /// RoomUpdateSQL. If the date cannot be parsed, the error is logged and the method goes on.
        /// </summary>
        public void traiteGoogleNotifRoom(Room r, int val, string expirationDate)
        {
            AjouteDebug("!!!! traiteGoogleNotifRoom name=" + r.name + " val=" + val + " expirationDate=" + expirationDate);
            try
            {
                DateTime dtExpiration = DateTime.Parse(expirationDate);
                AjouteDebug("!!!! traiteGoogleNotifRoom name=" + r.name + " après date");
                if (r.googleWatchEventDate < dtExpiration)
                {
                    AjouteDebug("!!!! traiteGoogleNotifRoom name=" + r.name + " update date");
                    r.googleWatchEventDate = dtExpiration;
                    r.faitArgument();
                    myTVTHelper.TVT.tvtEVW.RoomUpdateSQL(r);
                }
            }
            catch (Exception e)
            {
                if (e.Message != null) AjouteDebug("chercheEvenementsMain exception error:" + e.Message);
            }
            // 1900-01-01 marks a date that was never set. If no valid expiration was stored, the
            // current time is saved instead, so the room always ends up with a real watch date.
            if (r.googleWatchEventDate == new DateTime(1900, 1, 1))
            {
                AjouteDebug("!!!! traiteGoogleNotifRoom save DATE for name=" + r.name);
                r.googleWatchEventDate = DateTime.Now;
                r.faitArgument();
                myTVTHelper.TVT.tvtEVW.RoomUpdateSQL(r);
            }
            // Watch states 0 and 1 are moved to 2; any other value is left as it is.
            if (r.googleWatchEvent == 1 || r.googleWatchEvent == 0)
            {
                r.googleWatchEvent = 2;
            }
            // Only val 1 raises the signal flag. The signal date is set only the first time, while
            // it still holds the 1900-01-01 marker, so later signals keep the earliest date.
            if (val == 1)
            {
                r.googleWatchSignal = true;
                if (r.googleWatchSignalDate == new DateTime(1900, 1, 1))
                {
                    r.googleWatchSignalDate = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Appends id only when no equal string (ordinal equality) is already in the list, so the
        /// list stays free of duplicates. The empty-list branch just skips the Any scan.
        /// </summary>
        private void ajouteAListeMDB(string id, ref List<string> devices)
        {
            if (devices.Count == 0)
            {
                devices.Add(id);
            }
            else
            {
                bool found = devices.Any(cus => cus == id);
                if (!found)
                {
                    devices.Add(id);
                }
            }
        }

        public void traiteGoogleNotif(GeneralParams gp)
        {
            try
            {
                int p1 = 0;
                if (gp == null) return;
                if (gp.command1 == "") return;
                string startAddress1 = "https://www.googleapis.com/drive/v2/files/";
                if (gp.command1.StartsWith(startAddress1))
                {
                    string s1 = gp.command1.Substring(startAddress1.Length);
                    p1 = s1.IndexOf('?');
                    if (p1 != -1)
                    {
                        s1 = s1.Substring(0, p1);
                        AjouteDebugGoogleSync("traiteGoogleNotif directoryID=" + s1);
                        // The flag and the ID are set under the same lock that
                        // geregoogleSynchroTask takes when it drains the list, so the task sees
                        // both together.
                        lock (googleSynchroTaskDirectoryIDs)
                        {
                            googleSynchroTaskMustUpdate = 1;
                            ajouteAListeMDB(s1, ref googleSynchroTaskDirectoryIDs);
                        }
                        AjouteDebugGoogleSync("traiteGoogleNotif fin");
                    }
                }
                else
                {
                    p1 = gp.command1.IndexOf('/');
                    if (p1 != -1)
                    {
                        // This overwrites gp.command1 on the caller's object; only the text before
                        // the first '/' is kept for the comparisons.
                        gp.command1 = gp.command1.Substring(0, p1);
                        if (BookingParams != null && BookingParams.TVTBookingElts != null && BookingParams.TVTBookingElts.Count > 0)
                        {
                            // Every room of every building of every booking element is checked,
                            // and each match calls traiteGoogleNotifRoom with var1 as the signal
                            // value and command2 as the expiration date.
                            for (int j = 0; j < BookingParams.TVTBookingElts.Count; j++)
                            {
                                TVTBookingElt e = BookingParams.TVTBookingElts[j];
                                // Errors are caught per booking element, so one failing element
                                // does not stop the others from being matched.
                                try
                                {
                                    if (e.Batiments != null && e.Batiments.Count > 0)
                                    {
                                        for (int i = 0; i < e.Batiments.Count; i++)
                                        {
                                            Batiment b = e.Batiments[i];
                                            if (b.Rooms != null && b.Rooms.Count > 0)
                                            {
                                                for (int k = 0; k < b.Rooms.Count; k++)
                                                {
                                                    Room r = b.Rooms[k];
                                                    AjouteDebugGoogleSync("traiteGoogleNotif compare command1=" + gp.command1 + " avec " + r.calendarId + " name=" + r.name);
                                                    if (r.calendarId == gp.command1)
                                                    {
                                                        AjouteDebugGoogleSync("!!!!!!! traiteGoogleNotif found");
                                                        traiteGoogleNotifRoom(r, gp.var1, gp.command2);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e1)
                                {
                                    if (e1.Message != null) AjouteDebugGoogleSync("traiteGoogleNotif exception error:" + e1.Message);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                if (e.Message != null) AjouteDebugGoogleSync("traiteGoogleNotif1 exception error:" + e.Message);
            }
        }
        /// <summary>
        /// Updates gs for one sync_*.xml file. alreadyFound holds the matching index plus one, with
        /// 0 meaning no entry has this filename. An entry touched here gets done true, which keeps
        /// it through the sweep in traiteGoogleSynchro. If the file cannot be loaded or var1 is 0,
        /// the entry is left at done false and is removed afterwards.
        /// </summary>
        public void traiteGoogleSynchroFile(ref TELREVEXBookingAllGoogleSync gs, string filename)
        {
            try
            {
                AjouteDebugGoogleSync("traite " + filename);
                int alreadyFound = 0;
                if (gs.Elts.Count > 0)
                {
                    for (int i = 0; i < gs.Elts.Count; i++)
                    {
                        if (gs.Elts[i].filename == filename)
                        {
                            alreadyFound = i + 1;
                            break;
                        }
                    }
                }
                TELREVEXAwesomiumParams g = new TELREVEXAwesomiumParams();
                g = g.load(filename);
                if (g == null)
                {
                    AjouteDebugGoogleSync("cannot load " + filename);
                    return;
                }
                if (g.var1 == 0)
                {
                    return;
                }
                // New entries are taken from the loaded parameters: var1 is the id, and command1,
                // command2 and command3 are the name, token and directoryId.
                if (alreadyFound == 0)
                {
                    //not already found, add and start!
                    TELREVEXBookingAllGoogleSyncElt e = new TELREVEXBookingAllGoogleSyncElt();
                    e.filename = filename;
                    e.id = g.var1;
                    e.name = g.command1;
                    e.token = g.command2;
                    e.directoryId = g.command3;
                    e.done = true;
                    gs.Elts.Add(e);
                    AjouteDebugGoogleSync("create entry for " + e.name + " token=" + e.token + " directoryID=" + e.directoryId);
                    chercheGoogleSynchroFile(ref e);
                }
                else
                {
                    //already found
                    TELREVEXBookingAllGoogleSyncElt e = gs.Elts[alreadyFound - 1];
                    // A change of id, token or directoryId leaves the old entry at done false and
                    // appends a new one. For example, after a token change the list briefly holds
                    // both, and the sweep then removes the old one.
                    if (e.id != g.var1 || e.token != g.command2 || e.directoryId != g.command3)
                    {
                        e.done = false;
                        e = new TELREVEXBookingAllGoogleSyncElt();
                        e.filename = filename;
                        e.id = g.var1;
                        e.name = g.command1;
                        e.token = g.command2;
                        e.directoryId = g.command3;
                        e.done = true;
                        gs.Elts.Add(e);
                        AjouteDebugGoogleSync("create modified entry for " + e.name + " token=" + e.token + " directoryID=" + e.directoryId);
                        chercheGoogleSynchroFile(ref e);
                    }
                    else
                    {
                        // Nothing changed, so the same entry is kept and its search runs again.
                        e.done = true;
                        chercheGoogleSynchroFile(ref e);
                    }
                }
            }
            catch (Exception e)
            {
                AjouteDebug("traiteGoogleSynchroFile Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Keeps gs in line with the sync_*.xml files by mark and sweep. Every done flag is
        /// cleared, each file sets its entry's flag, and entries still unmarked are removed.
        /// </summary>
        public void traiteGoogleSynchro(ref TELREVEXBookingAllGoogleSync gs)
        {
            try
            {
                AjouteDebugGoogleSync("traiteGoogleSynchro count=" + gs.Elts.Count);
                if (gs.Elts.Count > 0)
                {
                    for (int i = 0; i < gs.Elts.Count; i++)
                    {
                        gs.Elts[i].done = false;
                    }
                }
                string dir1 = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\googleSync";
                // If the folder cannot be listed, the exception skips the sweep. The entries keep
                // done false until a later pass succeeds.
                foreach (string s in System.IO.Directory.GetFiles(dir1, "sync_*.xml"))
                {
                    traiteGoogleSynchroFile(ref gs, s);
                }
                if (gs.Elts.Count > 0)
                {
                    // The loop runs backwards so that RemoveAt does not shift entries that have
                    // not been checked yet.
                    for (int i = gs.Elts.Count - 1; i >= 0; i--)
                    {
                        TELREVEXBookingAllGoogleSyncElt e = gs.Elts[i];
                        if (!e.done)
                        {
                            AjouteDebugGoogleSync("delete config for BraraLinDir " + e.name);
                            gs.Elts.RemoveAt(i);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                AjouteDebug("traiteGoogleSynchro Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Each notif_*.xml file is queued for deletion before it is loaded, so a file that loads
        /// as null is still deleted. If the scan throws, the outer catch skips every deletion, and
        /// the remaining files are seen again on the next call.
        /// </summary>
        public void traiteGoogleNotifs()
        {
            try
            {
                List<string> fToBeDeleteds = new List<string>();
                string dir1 = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\googleNotifs";
                foreach (string s in System.IO.Directory.GetFiles(dir1, "notif_*.xml"))
                {
                    fToBeDeleteds.Add(s);
                    GeneralParams g = new GeneralParams();
                    g = g.load(s);
                    if (g != null)
                    {
                        traiteGoogleNotif(g);
                    }
                }
                if (fToBeDeleteds.Count > 0)
                {
                    for (int i = 0; i < fToBeDeleteds.Count; i++)
                    {
                        try
                        {
                            // Delete errors are ignored on purpose, so a locked file stays behind
                            // without stopping the others from being deleted.
                            System.IO.File.Delete(fToBeDeleteds[i]);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AjouteDebug("traiteGoogleNotifs Exception: " + e.Message);
            }
        }
        /// <summary>
        /// Reads and deletes F_*.txt Cleode files. Deletion happens only after the whole folder has
        /// been scanned. A file is queued right after it is read, so one whose content makes
        /// traiteCleodeFile throw is still deleted, while one that cannot be read stays for the
        /// next run.
        /// </summary>
        public void traiteCleodeFiles()
        {
            try
            {
                List<string> fToBeDeleteds = new List<string>();
                string dir1 = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\Cleode\\files";
                foreach (string s in System.IO.Directory.GetFiles(dir1, "F_*.txt"))
                {
                    // The file is queued for deletion only after it has been read, and its reader
                    // is closed either way. Each file has its own catch, so one bad file does not
                    // stop the scan or the deletions.
                    try
                    {
                        string text;
                        using (System.IO.StreamReader file = new System.IO.StreamReader(s))
                            text = file.ReadToEnd();
                        fToBeDeleteds.Add(s);
                        traiteCleodeFile(text);
                    }
                    catch (Exception e)
                    {
                        AjouteDebug("traiteCleodeFiles Exception: " + e.Message);
                    }
                }
                if (fToBeDeleteds.Count > 0)
                {
                    for (int i = 0; i < fToBeDeleteds.Count; i++)
                    {
                        try
                        {
                            System.IO.File.Delete(fToBeDeleteds[i]);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AjouteDebug("traiteCleodeFiles Exception: " + e.Message);
            }
        }
        /// <summary>
        /// Reads F_ID_*.xml files, deserializes each into nsDataExchange, and hands it to
        /// traiteIPX800File along with the file's last write time, which serves as the event time.
        /// </summary>
        public void traiteIPX800Files()
        {
            try
            {
                List<string> fToBeDeleteds = new List<string>();
                string dir1 = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\IPX800\\files";
                foreach (string s in System.IO.Directory.GetFiles(dir1, "F_ID_*.xml"))
                {
                    try
                    {
                        // FileInfo is taken before reading, so LastWriteTime gives the time the
                        // file was written rather than the time it is processed.
                        System.IO.FileInfo fi = new System.IO.FileInfo(s);
                        string text;
                        using (System.IO.StreamReader file = new System.IO.StreamReader(s))
                            text = file.ReadToEnd();
                        // The file is queued as soon as its text is read, before deserialization,
                        // so a file that does not deserialize is still deleted.
                        fToBeDeleteds.Add(s);
                        nsDataExchange ipxe = new nsDataExchange();
                        ipxe = (nsDataExchange)myTVTHelper.DeserializeObjectString(text, ipxe);
                        if (ipxe != null)
                        {
                            traiteIPX800File(ipxe, fi.LastWriteTime);
                        }
                        else
                        {
                            AjouteDebug("traiteIPX800Files cannot load nsDataExchange");
                        }

                    }
                    catch (Exception e)
                    {
                        AjouteDebug("traiteIPX800Files Exception: " + e.Message);
                    }
                }
                if (fToBeDeleteds.Count > 0)
                {
                    for (int i = 0; i < fToBeDeleteds.Count; i++)
                    {
                        try
                        {
                            System.IO.File.Delete(fToBeDeleteds[i]);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AjouteDebug("traiteIPX800Files Exception: " + e.Message);
            }
        }




        /// <summary>
        /// Runs on its own thread until another thread changes googleSynchroTaskState away from 1.
        /// It sets the state to 2 on the way out, even after an exception. Each loop sleeps one
        /// second. A sync runs when the counter passes 600, which is about every ten minutes, or
        /// sooner when a notification has set googleSynchroTaskMustUpdate.
        /// </summary>
        public void geregoogleSynchroTask()
        {
            try
            {
                AjouteDebugGoogleSync("geregoogleSynchroTask");
                googleSynchroTaskState = 1;
                googleSynchroTaskMustUpdate = 0;
                // A fresh empty list replaces any previous one; traiteGoogleNotif locks on this
                // same object when it adds directory IDs.
                googleSynchroTaskDirectoryIDs = new List<string>();
                // Starting at 600 makes the first increment reach 601, so a sync runs right away
                // on start-up instead of after ten minutes.
                int countToSync = 600;
                TELREVEXBookingAllGoogleSync gs = new TELREVEXBookingAllGoogleSync();

                while (googleSynchroTaskState == 1)
                {
                    countToSync += 1;
                    if ((countToSync > 600)
                        || (googleSynchroTaskMustUpdate == 1)
                    )
                    {
                        countToSync = 0;
                        // googleSynchroTaskDirectoryID2s stays null when nothing is pending, and
                        // otherwise receives a copy of the queued IDs taken under the lock.
                        googleSynchroTaskDirectoryID2s = null;
                        lock (googleSynchroTaskDirectoryIDs)
                        {
                            AjouteDebugGoogleSync("googleSynchroTaskDirectoryIDs.Count=" + googleSynchroTaskDirectoryIDs.Count);
                            if (googleSynchroTaskDirectoryIDs.Count > 0)
                            {
                                googleSynchroTaskDirectoryID2s = new List<string>();
                                for (int i = 0; i < googleSynchroTaskDirectoryIDs.Count; i++)
                                {
                                    googleSynchroTaskDirectoryID2s.Add(googleSynchroTaskDirectoryIDs[i]);
                                }
                                // The queue is cleared and the flag reset while the lock is still
                                // held, so an ID added during this step is not lost. It is either
                                // in the copy or still queued with the flag set.
                                googleSynchroTaskDirectoryIDs.Clear();
                            }
                            googleSynchroTaskMustUpdate = 0;
                        }
                        traiteGoogleSynchro(ref gs);
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                AjouteDebugGoogleSync("geregoogleSynchroTask quit");
            }
            catch (Exception e)
            {
                AjouteDebugGoogleSync("geregoogleSynchroTask Exception: " + e.Message);
            }
            googleSynchroTaskState = 2;
        }
        /// <summary>
        /// Names match when they are equal or when one is the other with a single "TR : " prefix.
        /// For example, "Réunion" matches "TR : Réunion", but "TR : TR : x" does not match "x".
        /// Because concatenation with null gives "TR : ", compareName(null, "TR : ") returns true.
        /// </summary>
        public bool compareName(string name1, string name2)
        {
            if (name1 == name2) return true;
            else if ("TR : " + name1 == name2) return true;
            else if ("TR : " + name2 == name1) return true;
            return false;
        }
    }
}
