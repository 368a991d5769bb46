/*
 * Builds and drives the booking service. The constructor reads options through a helper and loads
 * the booking elements for the selected companies. It drops elements that don't match the required
 * TLS setting or are disabled, and loads buildings for the rest. It then writes the IPX800
 * configuration file and, in mode 0, starts the background tasks. Later calls share the
 * BookingParams element list and its buildings and rooms: findRoom adds a room to it at run time,
 * job files are read from and deleted in the jobsV2 folder, and the event calls choose the
 * calendar back end from each element's mode.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using Chilkat;
using QuaviZo.Helper;

namespace QuaviZo.booking
{
  using QuaviZo.sources;
  using Task = System.Threading.Tasks.Task;

  internal partial class bookingSystem
  {
    public string BraraLinDir;
    public string BraraLinOptionsDir;
    public helper myTVTHelper;
    public TVTBooking2.BraraLinService.BraraLinService1 oservice;
    /// <summary>
    /// Read as an integer from idDebug.txt during construction; stays 0 when that file is absent or
    /// its content does not parse.
    /// </summary>
    public int idDebug = 0;
    public string error = "";
    public bool success = false;
    /// <summary>
    /// Stays null unless the constructor ends with at least one booking element; findRoom checks
    /// for null before using it.
    /// </summary>
    public TVTBookingParam BookingParams = null;
    public TVTDisposition tvtDispo = null;
    bool currentDay = false;
    public bool mustTLS10 = false;
    public bool mustCleode = false;

    public List<Task> tasks = null;
    public List<int> taskStates = null;
    public Task capteurTask = null;
    public int capteurTaskState = 0;

    public String localDir = "";
    public Task googleSynchroTask = null;
    public int googleSynchroTaskState = 0;
    public int googleSynchroTaskMustUpdate = 0;
    public List<string> googleSynchroTaskDirectoryIDs = null;
    public List<string> googleSynchroTaskDirectoryID2s = null;


    public String paramsC = "";


    public TVTBookingSynchro BookingSynchro = null; 

    DateTime lastTraiteErreurs = new DateTime(2018,1,1);
    
    string _graphAPIEndpoint = "https://graph.microsoft.com/v1.0/me";
    string[] _scopes = new string[] { "https://outlook.office.com/mail.read" };


    PublicClientApplication PublicClientApp=null;

    public int BookingEltId = 0;

    AuthenticationResult authResult = null;
    private readonly ExtendedPropertyDefinition _extendedPropEventId = new ExtendedPropertyDefinition(new Guid("{00020329-0000-0000-C000-000000000046}"), "tvt1", MapiPropertyType.String);

    private string braralinDir = "";

    /// <summary>
    /// Only mode 0 sets the TLS protocol, filters elements, writes the IPX800 file and starts
    /// tasks; other modes just load and keep the element list. Failures are logged and leave
    /// success false rather than throwing.
    /// </summary>
    public bookingSystem(string BraraLinDir1, String localDir1, int mode, String paramsC1)
    {
      localDir = localDir1;
      // AjouteDebug2 and verifieDebug2 are static and use this log path, so it is set before the
      // first log line is written.
      logfile = localDir + "\\masterLog1.txt";
      // Trims the master log before anything is appended to it in this run.
      verifieDebug2();
      AjouteDebug2("enter init TVTBooking");

      paramsC = paramsC1;
      AjouteDebug2("paramsC=" + paramsC);

      if (mode == 0)
      {
        // ServicePointManager settings apply to the whole process, so the protocol is chosen
        // before any helper or service call opens a connection.
        if (mustTLS10)
        {
          System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
        }
        else
        {
          System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
      }

      success = false;
      BookingParams = null;
      error = "";
      tasks = null;
      BraraLinDir = BraraLinDir1;
      try
      {
        // The helper reports through ref error and success; that success value is what gates the
        // database branch below.
        myTVTHelper = new helper(localDir, BraraLinDir, "logBookings", ref error, ref success);
        if (error != "")
        {

          AjouteDebug2("myTVTHelper error: " + error);
        }
      }
      catch (Exception e)
      {
        AjouteDebug2("myTVTHelper Exception: " + e.Message);
      }

      verifieDebugLum();
      verifieDebugGoogleSync();
      string BraraLinCustom1 = BraraLinDir + "\\prive\\dotnet\\TVTBooking\\LogSynchro.txt";
      // Applies the same 2 MB cap to the synchronisation log.
      verifieDebugCustom(BraraLinCustom1);
      
      try
      {
        // jobsV2 is the folder getJobFilesListV2 later scans for per-room command files.
        String dd = BraraLinDir + "\\prive\\dotnet\\TVTBooking\\jobsV2\\test.txt";
        this.myTVTHelper.creeTousDirectory(dd);
     
        dd = BraraLinDir + "\\prive\\dotnet\\TVTBooking\\errorJobs\\test.txt";
        this.myTVTHelper.creeTousDirectory(dd);
     
        dd = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\googleNotifs\\test.txt";
        this.myTVTHelper.creeTousDirectory(dd);
     
        dd = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\IPX800\\files\\test.txt";
        this.myTVTHelper.creeTousDirectory(dd);
        
        try
        {
          dd = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\idDebug.txt";
          if (System.IO.File.Exists(dd))
          {
            System.IO.StreamReader sr0 = new System.IO.StreamReader(dd);
            string line = sr0.ReadToEnd();
            sr0.Close();
            sr0.Dispose();
            // A non-numeric file content throws here and is swallowed, leaving idDebug at its
            // earlier value.
            idDebug = int.Parse(line);
          }
        }
        catch
        {
        }
        if (this.success)
        {        
          int typeBase = this.myTVTHelper.mySingletonForTVT.myTVTOptions.typeBase;
          switch (typeBase)
          {
            // Type 2 is the only database type accepted; any other type ends construction with
            // success false and an error message.
            case 2:
              this.myTVTHelper.TVT.tvtEVW.updateDatabaseDefinition();
              this.myTVTHelper.TVT.tvt.TVTUserL = this.myTVTHelper.TVT.tvtEVW.getTVTUserList(this.myTVTHelper.TVT.selectedCompaniesLevel,false);
              this.BookingParams = new TVTBookingParam();
              this.BookingParams.TVTBookingElts = this.myTVTHelper.TVT.tvtEVW.getTVTRoomBookingElts(this.myTVTHelper.TVT.selectedCompaniesLevel,0);
              if (mode==0 && BookingParams.TVTBookingElts!=null && BookingParams.TVTBookingElts.Count!=0)
              {
                // Walks backwards so RemoveAt(i) only shifts entries already visited. With 3
                // elements, removing index 2 and then index 1 still leaves index 0 valid for the
                // next pass.
                for (int i = BookingParams.TVTBookingElts.Count-1; i >=0; i--)
                {
                  bool keep = true;
                  // For mode 1 elements the flag at position 3 must agree with mustTLS10. An
                  // element is removed when the flag is set and mustTLS10 is false, or when the
                  // flag is clear and mustTLS10 is true.
                  if (BookingParams.TVTBookingElts[i].mode==1)
                  {
                    keep = true;
                    bool flagTLS = getBitFromValue(BookingParams.TVTBookingElts[i].flags,3);
                    if (flagTLS)
                    {
                      if (!mustTLS10)
                      {
                        keep = false;
                        myTVTHelper.AjouteDebug("booking remove " + BookingParams.TVTBookingElts[i].filename);
                        BookingParams.TVTBookingElts.RemoveAt(i);
                      }
                    }
                    else
                    {
                      if (mustTLS10)
                      {
                        keep = false;
                        myTVTHelper.AjouteDebug("booking remove " + BookingParams.TVTBookingElts[i].filename);
                        BookingParams.TVTBookingElts.RemoveAt(i);
                      }
                    }
                  }
                  
                  // keep guards every later use of index i, because after RemoveAt(i) that index
                  // points at a different element or is past the end.
                  if (keep)
                  {
                    bool disableAppli = getBitFromValue(BookingParams.TVTBookingElts[i].Flags1,24);
                    // These two file names are always treated as disabled, whatever their flag at
                    // position 24 says.
                    if (BookingParams.TVTBookingElts[i].filename=="FFA.xml" || BookingParams.TVTBookingElts[i].filename=="gpsa3.xml")
                    {
                      disableAppli = true;
                    }
                    if (disableAppli)
                    {
                      keep = false;
                      myTVTHelper.AjouteDebug("booking remove " + BookingParams.TVTBookingElts[i].filename + " because solution is disabled");
                      BookingParams.TVTBookingElts.RemoveAt(i);
                    }
                    else
                    {
                      myTVTHelper.AjouteDebug("booking keep " + BookingParams.TVTBookingElts[i].filename);
                    }
                  }
                  
                  if (keep)
                  {
                    // Only surviving elements get their buildings loaded, and generateIPXFile
                    // reads those buildings right after the loop.
                    BookingParams.TVTBookingElts[i].Batiments = myTVTHelper.TVT.tvtEVW.getBatimentSQL(BookingParams.TVTBookingElts[i].idBElt, 0);
                  }
                }
                generateIPXFile();
              }

              // An empty list after filtering nulls BookingParams and reports failure, so no tasks
              // start and later calls see no booking element.
              if (this.BookingParams.TVTBookingElts != null && this.BookingParams.TVTBookingElts.Count != 0)
              {
                this.BookingParams.putParams();
                if (mode == 0)
                {
                  myTVTHelper.AjouteDebug("booking initialized with " + this.BookingParams.TVTBookingElts.Count.ToString() + " elements");
                }

                if (mode == 0)
                {
                  // After these two lines maxEvents is 1000, whatever value putParams left.
                  if (BookingParams.maxEvents < 50) BookingParams.maxEvents = 50;
                  BookingParams.maxEvents = 1000;
                  startGoogleSynchroTask();
                  startCapteurTask();
                  startTask();
                }
                
                this.success = true;
              }
              else
              {
                this.BookingParams = null;
                this.success = false;
              }
              // These folders are created in the type 2 case even when no element survived.
              dd = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\Cleode\\files\\toto.txt";
              myTVTHelper.creeTousDirectory(dd);
              dd = myTVTHelper.TVT.BraraLinLocalDirectory + "\\prive\\dotnet\\TVTBooking\\Messages\\toto.txt";
              myTVTHelper.creeTousDirectory(dd);
              break;

            default:
              success = false;
              error = "not a SQL Server Database!";
              AjouteDebug(error);
              break;
          }
        }
        else
        {
          AjouteDebug2("success=false!");
        }


      }
      catch (Exception e)
      {
        AjouteDebug("bookingSystem Exception: " + e.Message);
        AjouteDebug2("bookingSystem Exception: " + e.Message);
      }
      AjouteDebug2("quit init TVTBooking");
    }

    

    /// <summary>
    /// Deletes the master log once it passes 2 MB (2,097,152 bytes). A missing file throws when its
    /// length is read, and that error is ignored.
    /// </summary>
    public static void verifieDebug2()
    {
      try
      {
        long dd = 0;
        FileInfo f1 = new FileInfo(logfile);
        dd = f1.Length;
        if (dd > 2 * 1024 * 1024)
        {
          System.IO.File.Delete(logfile);
        }
      }
      catch
      {
      }
    }

    public static void verifieDebugCustom(string logfile)
    {
      try
      {
        long dd = 0;
        FileInfo f1 = new FileInfo(logfile);
        dd = f1.Length;
        if (dd > 2 * 1024 * 1024)
        {
          System.IO.File.Delete(logfile);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Appends one timestamped line, creating the file if needed. Any IO error is dropped, so
    /// logging never stops the caller.
    /// </summary>
    static void AjouteDebug2(string mes)
    {
      try
      {
        StreamWriter sw;
        if (System.IO.File.Exists(logfile))
        {
          sw = System.IO.File.AppendText(logfile);
        }
        else
        {
          sw = System.IO.File.CreateText(logfile);
        }

        sw.WriteLine(System.DateTime.Now.ToString() + ":" + mes);
        sw.Flush();
        sw.Close();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Groups IPX800 devices by building id. The first entry with a matching batId receives the
    /// device; otherwise a new entry copies the building's sensor fields. Two devices on building 5
    /// therefore give one entry holding both.
    /// </summary>
    public void generateIPXFile1(ref domoticServerExchange dom, Batiment bat, IPX800 ipx)
    {
      if (dom == null || dom.domBats == null) return;
      for (int i = 0; i < dom.domBats.Count; i++)
      {
        if (dom.domBats[i].batId==bat.id)
        {
          dom.domBats[i].ipx800s.Add(ipx);
          return;
        }
      }
      domoticServerExchangeBat dom1 = new domoticServerExchangeBat();
      dom1.zigbeeCapteur = bat.capteur;
      dom1.zigbeeCapteurLum = bat.capteurLum;
      dom1.batId = bat.id;
      dom1.ipx800s.Add(ipx);
      dom.domBats.Add(dom1);
    }


    /// <summary>
    /// Collects every IPX800 from every kept element and building into one exchange object. It then
    /// serialises the object over config.xml and replaces the file's content. When no device is
    /// found, the existing file is left as it was.
    /// </summary>
    public void generateIPXFile()
    {
      try
      {
        domoticServerExchange dom = new domoticServerExchange();
        if (BookingParams.TVTBookingElts != null && BookingParams.TVTBookingElts.Count!=0)
        {
          for (int i = 0; i < BookingParams.TVTBookingElts.Count; i++)
          {
            if (BookingParams.TVTBookingElts[i].Batiments!=null && BookingParams.TVTBookingElts[i].Batiments.Count>0)
            {
              for (int j = 0; j < BookingParams.TVTBookingElts[i].Batiments.Count; j++)
              {
                if (BookingParams.TVTBookingElts[i].Batiments[j].IPX800s != null && BookingParams.TVTBookingElts[i].Batiments[j].IPX800s.Count > 0)
                {
                  for (int k = 0; k < BookingParams.TVTBookingElts[i].Batiments[j].IPX800s.Count; k++)
                  {
                    generateIPXFile1(ref dom, BookingParams.TVTBookingElts[i].Batiments[j], BookingParams.TVTBookingElts[i].Batiments[j].IPX800s[k]);
                    
                  }
                }
              }
            }
          }
        }
        if (dom.domBats != null && dom.domBats.Count > 0)
        {
          AjouteDebug("generateIPXFile save " + dom.domBats.Count.ToString() + " record");
          string ss = SerializeObject(dom);
          String path1 = myTVTHelper.BraraLinOptionsDir + "\\prive\\dotnet\\TVTBooking\\IPX800\\config.xml";
          myTVTHelper.creeTousDirectory(path1);
          StreamWriter sw = System.IO.File.CreateText(path1);
          sw.Write(ss);
          sw.Close();
          sw.Dispose();
        }
        else
        {
          AjouteDebug("generateIPXFile nothing to save!!!");
        }
      }
      catch (Exception e)
      {
        AjouteDebug("generateIPXFile Exception: " + e.Message);
      }
    }

    /// <summary>
    /// Adds a room to the live configuration and fetches its events. var1 is 0 on success;
    /// otherwise var1 is Internal_Error and command1 carries the reason. com is always AddRoom.
    /// </summary>
    public GeneralParams findRoom(GeneralParams gp,bool crypted)
    {
      GeneralParams gpr = new GeneralParams();
      gpr.com = (int)CommandList.AddRoom;
      int id = 0;
      try
      {
        // A missing or non-numeric command1 leaves id at 0, which then goes to the room lookup.
        id = int.Parse(gp.command1);
      }
      catch
      {
      }

      if (this.BookingParams != null && this.BookingParams.TVTBookingElts!=null && this.BookingParams.TVTBookingElts.Count!=0)
      {
        Room r = myTVTHelper.TVT.tvtEVW.findRoom(myTVTHelper.TVT.selectedCompaniesLevel,id);
        if (r != null)
        {
          // The flag at position 6 of Flags1 marks a disabled room, which is refused before any
          // building lookup.
          bool isDisabled = getBitFromValue(r.Flags1, 6);
          if (isDisabled == false)
          {
            Batiment bat = myTVTHelper.TVT.tvtEVW.findBatiment(r.site);
            if (bat != null)
            {
              for (int i = 0; i < BookingParams.TVTBookingElts.Count; i++)
              {
                // The room is attached only to the element whose idBElt equals the building's
                // bookingElt. If none matches, the loop ends and the "cannot find booking
                // configuration" reply is returned.
                if (BookingParams.TVTBookingElts[i].idBElt == bat.bookingElt)
                {
                  BookingParams.TVTBookingElts[i].metArgument();
                  BookingParams.TVTBookingElts[i].Batiments.Add(bat);
                  bat.Rooms.Add(r);

                  // Parameters are saved again after the building and room are added, so the saved
                  // state includes the new room.
                  BookingParams.putParams();

                  // An empty marker file named after the room id exists only while the events are
                  // fetched and is deleted afterwards. A failure to create it is ignored.
                  String altGetReq = myTVTHelper.TVT.BraraLinDir + "\\misc\\booking\\" + id.ToString() + ".txt";

                     try
                     {
                        myTVTHelper.creeTousDirectory(altGetReq);
                        System.IO.StreamWriter sw1 = System.IO.File.CreateText(altGetReq);
                        sw1.Close();
                        sw1.Dispose();
                     }
                     catch
                     {
                     }

                  
                  try
                  {
                    List<GeneralParams> gp1 = new List<GeneralParams>();
                    gp1.Add(gp);
                    string ds = chercheEvenementsRoom(BookingParams.TVTBookingElts[i], bat, r, true, 1,gp1,true,false); //call chercheEvenementsRoom

                    // A non-empty string from chercheEvenementsRoom counts as success; an empty
                    // one becomes an error reply.
                    if (ds != "")
                    {
                      gpr.var1 = 0;

                    }
                    else
                    {

                      gpr.var1 = (int)CommandErrorList.Internal_Error;
                      gpr.command1 = "cannot get datas for room id=" + id.ToString() + " name=" + r.name;
                    }
                    // The room connection is closed on both the success path and the exception
                    // path.
                    r.closeConnection();
                  }
                  catch (Exception er)
                  {
                    AjouteDebug("chercheEvenementsBatiment1 Exception: " + er.Message);

                    gpr.var1 = (int)CommandErrorList.Internal_Error;
                    gpr.command1 = "cannot get datas for room id=" + id.ToString() + " name=" + r.name+ " exception="+er.Message;
                    r.closeConnection();
                  }

                  try
                  {
                    System.IO.File.Delete(altGetReq);
                  }
                  catch
                  {
                  }
                  return gpr;
                }
              }
              gpr.var1 = (int)CommandErrorList.Internal_Error;
              gpr.command1 = "cannot find booking configuration for room id=" + id.ToString() + " name=" + r.name;
            }
            else
            {
              gpr.var1 = (int)CommandErrorList.Internal_Error;
              gpr.command1 = "cannot find batiment for room id=" + id.ToString() + " name=" + r.name;
            }
          }
          else
          {
            gpr.var1 = (int)CommandErrorList.Internal_Error;
            gpr.command1 = "room is disabled";
          }
        }
        else
        {
          gpr.var1 = (int)CommandErrorList.Internal_Error;
          gpr.command1 = "cannot find room id=" + id.ToString();
        }
      }
      else
      {
        gpr.var1 = (int)CommandErrorList.Internal_Error;
        gpr.command1 = "no booking element!";
      }
      return gpr;
    }

    /// <summary>
    /// Returns the commands queued for one room, or null when none load. The prefix ends in an
    /// underscore, so for id 12, "config_12_a" matches and "config_123_a" does not.
    /// </summary>
    public List<GeneralParams> getJobFilesListV2(int id)
    {
      List<GeneralParams> gpr = null; 
      List<string> fileListToDelete = null;
      try
      {
        String dossier = BraraLinDir + "\\prive\\dotnet\\TVTBooking\\jobsV2";
        int isFile = 0;
        String s1 = "config_" + id.ToString() + "_";

        foreach (var fichier in Directory.GetFiles(dossier))
        {
          String f1 = Path.GetFileName(fichier);
          if (f1.StartsWith(s1))
          {
            if (fileListToDelete == null) fileListToDelete = new List<string>();
            // A file is listed for deletion before it is loaded, so even a file that fails to load
            // is removed.
            fileListToDelete.Add(fichier);
            try
            {
              GeneralParams gp = new GeneralParams();
              gp = gp.load(fichier);
              if (gp == null)
              {
                if (BookingParams.modeDebug) AjouteDebug("pas pu charger GeneralParam: " + fichier);
              }
              else
              {
                if (gpr == null) gpr = new List<GeneralParams>();
                gpr.Add(gp);

                if (BookingParams.modeDebug) AjouteDebug("one NV commande for room id " + id.ToString());
              }
            }

            catch (Exception e)
            {
              if (e.Message != null)
              {
                string s = "getJobFilesListV2 error1=" + e.Message;
                AjouteDebug(s);
              }
            }
            isFile++;
          }
        }

        if (BookingParams.modeDebug)
        {
          if (isFile != 0) AjouteDebug("getJobFilesList id=" + id.ToString() + " count=" + isFile.ToString());
        }
        // Deletion runs after the scan. If the directory listing itself throws, nothing is deleted
        // and null is returned.
        deleteJobFilesList(fileListToDelete);
      }

      catch (Exception e)
      {
        if (e.Message != null)
        {
          string s = "getJobFilesListV2 error=" + e.Message;
          AjouteDebug(s);
        }
      }

      return gpr;
    }

    public void getMeetingJobsV2(TVTBookingElt t)
    {

    }

    /// <summary>
    /// Creates the event in the first room of element t whose id equals roomID. It blocks on the
    /// async creeEvent and logs the returned id. If no room matches, nothing happens.
    /// </summary>
    public void createMeeting(TVTBookingElt t,int roomID, string subject, string description,
        string attendees, string emails, DateTime start , DateTime end)
    {
      foreach (Batiment bat in t.Batiments)
        foreach (Room r in bat.Rooms)
          if (r.id == roomID)
          {
            TVTRoomEventBDD rev = new TVTRoomEventBDD { title = subject, description = description, participants = attendees, authorEmail = emails, StartDate = start, EndDate = end, roomId = roomID, roomName = r.name };
            AjouteDebug("createMeeting room=" + r.name + " id=" + creeEvent(t, bat, r, rev).GetAwaiter().GetResult());
            return;
          }
    }

    /// <summary>
    /// AES-256 in CBC mode with hex text; an empty source returns "" without any crypto call.
    /// Errors are logged and also return "". Its settings, IV and key must stay identical to
    /// encryptStringAndroid for the two to reverse each other.
    /// </summary>
    [Obfuscation(Feature = "virtualization", Exclude = false)]
    public string decryptStringAndroid(string source)
    {
      string s = "";

      if (source == "") return s;
      try
      {
        Chilkat.Crypt2 crypt = new Chilkat.Crypt2();
        crypt.CryptAlgorithm = "aes";
        crypt.CipherMode = "cbc";
        crypt.KeyLength = 256;
        crypt.PaddingScheme = 0;
        crypt.EncodingMode = "hex";

        string ivHex = "000102030405060708090A0B0C0D0E0F";
        crypt.SetEncodedIV(ivHex, "hex");

        String keyHex = "000102030405060708090C0A0C0D0E0F101112131415161718191A1B1C1D1E1F";
        crypt.SetEncodedKey(keyHex, "hex");

        s = crypt.DecryptStringENC(source);
      }

      catch (Exception e)
      {
        AjouteDebug("decryptStringAndroid Exception: " + e.Message);
      }

      return s;
    }


    /// <summary>
    /// Mirror of decryptStringAndroid with the same algorithm, mode, padding, IV and key, returning
    /// hex ciphertext or "" on empty input or error.
    /// </summary>
    [Obfuscation(Feature = "virtualization", Exclude = false)]
    public string encryptStringAndroid(string source)
    {
      string s = "";

      if (source == "") return s;
      try
      {
        Chilkat.Crypt2 crypt = new Chilkat.Crypt2();
        crypt.CryptAlgorithm = "aes";
        crypt.CipherMode = "cbc";
        crypt.KeyLength = 256;
        crypt.PaddingScheme = 0;
        crypt.EncodingMode = "hex";

        string ivHex = "000102030405060708090A0B0C0D0E0F";
        crypt.SetEncodedIV(ivHex, "hex");

        String keyHex = "000102030405060708090C0A0C0D0E0F101112131415161718191A1B1C1D1E1F";
        crypt.SetEncodedKey(keyHex, "hex");

        s = crypt.EncryptStringENC(source);
      }

      catch (Exception e)
      {
        AjouteDebug("encryptStringAndroid Exception: " + e.Message);
      }
      return s;
    }


    /// <summary>
    /// Tries every path in turn. A failed delete is logged and the loop goes on to the next file. A
    /// null or empty list does nothing.
    /// </summary>
    public void deleteJobFilesList(List<string>jobFiles)
    {
      if (jobFiles != null && jobFiles.Count > 0)
      {
        for (int i = 0; i < jobFiles.Count; i++)
        {
          try
          {
            System.IO.File.Delete(jobFiles[i]);
          }
          catch(Exception e)
          {
            if (e.Message != null)
            {
              string s = "cannot delete " + jobFiles[i] + " error=:" + e.Message;
              AjouteDebug(s);
            }
          }
        }
        jobFiles = null;
      }
    }


    /// <summary>
    /// Sends the event to the back end chosen by t.mode: 0 runs the synchronous creeEventG and
    /// drops its debug text, and 1 awaits creeEventE. Other modes and exceptions return "".
    /// </summary>
    public async Task<string> creeEvent(TVTBookingElt t, Batiment bat, Room r, TVTRoomEventBDD rev)
    {
      try
      {

        switch (t.mode)
        {
          case 0:
            String debugMess = "";
            return creeEventG(t, bat, r, rev, ref debugMess);
          case 1:
              return await creeEventE(t, bat, r, rev);

          default:
            break;
        }
        

      }
      catch (Exception e)
      {
        AjouteDebug("creeEvent Exception: " + e.Message);
      }
      return "";
    }

    /// <summary>
    /// Only mode 1 elements can be read back. Every other mode, or an exception, returns null.
    /// </summary>
    public async Task<TVTRoomEventBDD> getEvent(TVTBookingElt t, Batiment bat, Room r, TVTRoomEventBDD rev,int recurrenceMode=0)
    {
      try
      {

        switch (t.mode)
        {
          case 1:
            return await getEventE(t, bat, r, rev, recurrenceMode);

          default:
            break;
        }


      }
      catch (Exception e)
      {
        AjouteDebug("creeEvent Exception: " + e.Message);
      }
      return null;
    }



    /// <summary>
    /// Same dispatch as creeEvent: mode 0 deletes synchronously and mode 1 awaits the async
    /// deletion. The result is "" for other modes or on error.
    /// </summary>
    public async Task<string> deleteEventASync(TVTBookingElt t, Batiment bat, Room r,string appID)
    {
      try
      {

        switch (t.mode)
        {
          case 0:
            String debugMess = "";
            return deleteEventG(t, bat, r,appID,ref debugMess);
          case 1:
            return await deleteEventEASync(t, bat, r, appID);
          default:
            break;
        }


      }
      catch (Exception e)
      {
        AjouteDebug("creeEvent Exception: " + e.Message);
      }
      return "";
    }

    /// <summary>
    /// Synchronous variant that passes debugMess back to the caller. Modes 2, 4 and any others
    /// delete nothing and return "".
    /// </summary>
    public string deleteEvent(TVTBookingElt t, Batiment bat, Room r, string appID,ref string debugMess)
    {
      try
      {
        switch (t.mode)
        {
          case 0:
            return deleteEventG(t, bat, r, appID,ref debugMess);
          case 1:
            return deleteEventE(t, bat, r, appID,ref debugMess);
          case 2:
            break;
          case 4:
          default:
            break;
        }


      }
      catch (Exception e)
      {
        AjouteDebug("creeEvent Exception: " + e.Message);
      }
      return "";
    }

    /// <summary>
    /// Rooms whose calendarName starts with "Ids=" carry comma-separated ids. For "Ids=4,7,9" with
    /// id 7, only the entry "7" triggers a refresh. With id 0 all three entries trigger one, which
    /// refreshes the same room three times.
    /// </summary>
    public void refaitEvenementsRoomMultiple(TVTBookingElt t,Batiment bat, int id, List<GeneralParams> gpl, bool force)
    {
      if (bat.Rooms != null && bat.Rooms.Count > 0)
      {
        for (int j = 0; j < bat.Rooms.Count; j++)
        {
          if (bat.Rooms[j].calendarName.StartsWith("Ids="))
          {
            String names1 = bat.Rooms[j].calendarName.Substring(4);
            List<string> sli1 = names1.Split(',').ToList();
            if (sli1.Count > 0)
            {
              for (int k = 0; k < sli1.Count; k++)
              {
                bool fait1 = false;
                if (id == 0)
                {
                  fait1 = true;
                }
                else
                {
                  int m = 0;
                  try
                  {
                    // An entry that is not a number parses to 0, and 0 never matches because a
                    // nonzero id is required.
                    m = int.Parse(sli1[k]);
                  }
                  catch
                  {

                  }
                  if (m != 0 && m == id)
                  {
                    fait1 = true;
                  }
                }

                if (fait1)
                {
                  chercheEvenementsRoomMultiple(t, bat, bat.Rooms[j], force, 0, gpl, false);
                }
              }
            }
          }
        }
      }
    }
  }
}
