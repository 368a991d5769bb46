/*
 * Sends mail and reads room calendars through Exchange Web Services for the booking system.
 * mySendMailEWS takes a service from GetExchangeService2, can embed sixteen inline images and add
 * file attachments, and then sends. GetExchangeService builds the per-room ExchangeService kept in
 * r.myService: it picks OAuth from a stored or refreshed token, or else a network credential, and
 * then sets the URL and optional impersonation. GetExchangeServiceToken repeats the same token
 * choice and only returns the access token. getAppointmentsForRoom builds the room's service on
 * first use, expands room lists, resolves each configured calendar folder and hands it to
 * getAppointments, collecting diagnostics in debugMess and error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.Net.Mail;
using Microsoft.Exchange.WebServices.Data;
using QuaviZo.sources;
using QuaviZo.Helper;
using Microsoft.Identity.Client;

namespace QuaviZo.booking
{

    partial class bookingSystem
    {
        // exchange sending mail
        public async System.Threading.Tasks.Task<bool> mySendMailEWS(string name, string BraraLinDir,
          List<string> emailTo,
          string subject,
          string body,
          string attachment,
          bool html,
		  int typeMessageHTML=1)
{
  // Any failure inside, from building the service to a missing image file or a rejected send,
  // lands in the catch below, is logged, and makes the method return false.
  try
  {
            AjouteDebug("mySendMailEWS A1");
            // The service comes from GetExchangeService2 keyed by name. A null result skips the
            // whole send, and the method returns false with no log line giving the reason.
            ExchangeService myService = await GetExchangeService2(name);

            AjouteDebug("mySendMailEWS A2");
            if (myService != null)
            {
                AjouteDebug("mySendMailEWS A3");
    	EmailMessage mail = new EmailMessage(myService);
    	// A null or empty recipient list adds no recipients, but the send below is still
    	// attempted.
    	if (emailTo != null)
    	  if (emailTo.Count > 0)
    {
  		for (int i=0; i<emailTo.Count; i++)
    {
        mail.ToRecipients.Add(emailTo[i]);
    }
  }

        mail.Subject = subject;

                // With the default typeMessageHTML of 1, the message carries sixteen images from
                // the nvs\images folder under BraraLinDir as inline attachments, so the HTML body
                // can show them through cid: references to their content IDs. Any other value
                // skips them.
                if (typeMessageHTML == 1)
                {
                    System.Net.Mail.AlternateView plainView = AlternateView.CreateAlternateViewFromString("Please view as HTML-Mail.", Encoding.UTF8, "text/plain");
                    plainView.TransferEncoding = System.Net.Mime.TransferEncoding.QuotedPrintable;
                    System.Net.Mail.AlternateView htmlView = AlternateView.CreateAlternateViewFromString(body, Encoding.UTF8, "text/html");
                    htmlView.TransferEncoding = System.Net.Mime.TransferEncoding.QuotedPrintable;

                    // dir ends with a backslash, so each image path is dir plus a bare file name.
                    string dir = BraraLinDir + "\\nvs\\images\\";
                    // cur is the index of the next attachment. A new message has no attachments,
                    // so the nth AddFileAttachment lands at index n and cur can address it to set
                    // IsInline and ContentId. The image block must come before the other
                    // attachments below for this to hold.
                    int cur = 0;
                    string file = dir + "Samsung_bleu.jpg";
                    // The attachment name and the ContentId use the same short name, and that is
                    // the name the HTML body has to reference.
                    mail.Attachments.AddFileAttachment("SB.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "SB.jpg"; cur++;
                    file = dir + "Samsung_jaune.jpg";
                    mail.Attachments.AddFileAttachment("SJ.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "SJ.jpg"; cur++;
                    file = dir + "Samsung_rouge.jpg";
                    mail.Attachments.AddFileAttachment("SR.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "SR.jpg"; cur++;
                    file = dir + "Samsung_vert.jpg";
                    mail.Attachments.AddFileAttachment("SV.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "SV.jpg"; cur++;

                    file = dir + "windows_bleu.jpg";
                    mail.Attachments.AddFileAttachment("WB.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "WB.jpg"; cur++;
                    file = dir + "windows_jaune.jpg";
                    mail.Attachments.AddFileAttachment("WJ.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "WJ.jpg"; cur++;
                    file = dir + "windows_rouge.jpg";
                    mail.Attachments.AddFileAttachment("WR.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "WR.jpg"; cur++;
                    file = dir + "windows_vert.jpg";
                    mail.Attachments.AddFileAttachment("WV.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "WV.jpg"; cur++;

                    file = dir + "android_bleu.jpg";
                    mail.Attachments.AddFileAttachment("AB.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "AB.jpg"; cur++;
                    file = dir + "android_jaune.jpg";
                    mail.Attachments.AddFileAttachment("AJ.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "AJ.jpg"; cur++;
                    file = dir + "android_rouge.jpg";
                    mail.Attachments.AddFileAttachment("AR.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "AR.jpg"; cur++;
                    file = dir + "android_vert.jpg";
                    mail.Attachments.AddFileAttachment("AV.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "AV.jpg"; cur++;

                    file = dir + "LG_bleu.jpg";
                    mail.Attachments.AddFileAttachment("LB.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "LB.jpg"; cur++;
                    file = dir + "LG_rouge.jpg";
                    mail.Attachments.AddFileAttachment("LR.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "LR.jpg"; cur++;
                    file = dir + "LG_jaune.jpg";
                    mail.Attachments.AddFileAttachment("LJ.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "LJ.jpg"; cur++;
                    file = dir + "LG_vert.jpg";
                    mail.Attachments.AddFileAttachment("LV.jpg", file);
                    mail.Attachments[cur].IsInline = true;
                    mail.Attachments[cur].ContentId = "LV.jpg"; cur++;
                }

                // The body is set after the inline images and before the BodyType switch, which
                // only changes the type of this body object.
                mail.Body = body;

    	if (html) mail.Body.BodyType = BodyType.HTML;

    	// Null and empty attachment strings add nothing. Regular attachments are appended after
    	// any inline images, so they never shift the cur indexes used above.
    	if (attachment!=null)
    	  if (attachment!="")
    {
        // Several attachment paths are separated by ';'. Empty pieces from a trailing or doubled
        // ';' are dropped.
        if (attachment.Contains(';'))
        {
            List<string> atms = attachment.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            for (int i=0; i<atms.Count; i++)
            {
                mail.Attachments.AddFileAttachment(atms[i]);
            }
        }
        else
        {
          mail.Attachments.AddFileAttachment(attachment);
        }
    }
    	// Send is a blocking EWS call inside this async method, so the caller's thread waits here
    	// until Exchange answers.
    	mail.Send();

    	// The recipients are joined only for the log line. For two entries a and b the text is
    	// a;b, with no separator before the first.
    	string emails="";
    	if (emailTo != null)
    for (int i=0; i<emailTo.Count; i++)
    {
      if (emails!="") emails+=";";
      emails+=emailTo[i]; 
    }

            AjouteDebug("mySendMailEWS mail sent to " + emails + ". Subject=" + subject);
            return true;
        }
            
    } catch (Exception ee)
            {
                AjouteDebug("mySendMailEWS error: " + ee.Message);
            }

            // The result is true only after a successful Send; errors show in the debug log.
            return false;
}
    
         /// <summary>
         /// Builds the ExchangeService for room r and stores it in r.myService, with credentials,
         /// URL and impersonation taken from the room or, where the room leaves them empty, from
         /// booking element Be. Callers check r.myService afterwards, because any exception leaves
         /// it null.
         /// </summary>
         public async System.Threading.Tasks.Task GetExchangeService(TVTBookingElt Be, Room r)
{      
  try
  {  
    // Both settings are process-wide on ServicePointManager, so each call replaces the certificate
    // callback and connection limit for every HTTP connection in the application, not only for
    // this room.
    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidationCallback);
    ServicePointManager.DefaultConnectionLimit = 200;

    // The schema version is fixed when the object is created: exchange2007Mode selects the 2007
    // SP1 schema, and every other room uses 2010 SP2.
    if (r.exchange2007Mode) r.myService = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
    else r.myService = new ExchangeService(ExchangeVersion.Exchange2010_SP2);

    AjouteDebug("GetExchangeService Room=" + r.name + " ID=" + r.id.ToString());
  
    bool impersonate = false;
    // Impersonation starts from getBitFromValue on Be.Flags1 with 8, and the OAuth branch below
    // turns it on whatever that flag says.
    impersonate = getBitFromValue(Be.Flags1,8);

				    // OAuth is chosen only when both the tenant id and Param6 are non-empty.
				    // Otherwise the room falls back to a user name and password.
				    if (Be.office365TenantId!="" && Be.Param6!="")
				    {
		      AjouteDebug("OAuth for room " + r.name);
		      impersonate=true;
		      // A token loaded through loadEWSToken2 for this user and tenant wins, and Param6 is
		      // used only when that lookup returns an empty string.
		      string token = loadEWSToken2(Be.user, Be.office365TenantId);
				      if (token=="") token=Be.Param6;
		      // A token with the webToken, prefix is refreshed through Refresh_token_Elrivel.
		      // Substring(9) removes exactly the nine characters of that prefix, and the rest is
		      // passed along with the decrypted password.
		      if (token.StartsWith("webToken,"))
		      {
		        string refresh_token = Refresh_token_Elrivel(Be.office365TenantId, Be.user, 
		                                                myTVTHelper.Decrypt(Be.password), token.Substring(9));
		        r.myService.Credentials =new OAuthCredentials(refresh_token);
                                    AjouteDebug("OAuth use webToken");
		      }
		      else
                                {
                                    AjouteDebug("OAuth normal");
                                    TokenCacheHelper tch=new TokenCacheHelper();
                                    tch.token=token;
                                    // The public client uses Be.user as its client id and the
                                    // tenant as its authority, with the native-client redirect
                                    // URI. GetExchangeServiceToken repeats the same construction.
                                    IPublicClientApplication pca = PublicClientApplicationBuilder.Create(Be.user)
                                        .WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient")
                                        .WithAuthority(AzureCloudInstance.AzurePublic, Be.office365TenantId, true)
                                        .Build();
                                    tch.EnableSerialization(pca.UserTokenCache);
                                
                                    // The only scope requested is delegated EWS access for the
                                    // signed-in user, and Be.tokenIssuer is passed as the login
                                    // hint that picks the cached account.
                                    string[] ewsScopes = new string[] { "https://outlook.office.com/EWS.AccessAsUser.All" };
                                    AjouteDebug("OAuth normal1");
                                    // AcquireTokenSilent works only from the cache that tch filled
                                    // from the stored token. When no matching account or token is
                                    // found it throws instead of returning null, and the catch
                                    // below logs that case and drops the service.
                                    AuthenticationResult result = await pca.AcquireTokenSilent(ewsScopes, Be.tokenIssuer).ExecuteAsync();
                                    AjouteDebug("OAuth normal2");
		        // With a null result no credentials are assigned, but the URL and impersonation
		        // are still set below.
		        if (result != null)
		        {
                                    AjouteDebug("OAuth for room " + r.name + " succeeded");
		          r.myService.Credentials=new OAuthCredentials(result.AccessToken);
		        }
		        else
                                    {
                                        AjouteDebug("OAuth for room " + r.name + " FAILED!");
		        }
		      }
    }
    else
    {
                    AjouteDebug("OAuth: password??");
                    string pass;
      // A room-level password or user, when set, overrides the one on Be. The two are chosen
      // independently, so a room may have its own user and still use Be's password.
      if (r.password=="")
      {
        pass = myTVTHelper.Decrypt(Be.password);
      }
      else
      {
        pass = myTVTHelper.Decrypt(r.password);
      }

      string user;
      if (r.user=="") user=Be.user;
      else user=r.user;

				    r.myService.Credentials=new NetworkCredential(user, pass, null);
    }
 
                AjouteDebug("après OAuth");
    
                // An empty room URL falls back to Be.url. An empty or malformed URL makes new Uri
                // throw, and the catch turns that into a null service.
                if (r.url=="") r.myService.Url = new Uri(Be.url);
    else
                r.myService.Url = new Uri(r.url);   

    	if (impersonate)
    {
      // Impersonation is applied only when calendarName is a single entry starting with mail:.
      // Lists with commas and plain folder names leave the service acting as the credential owner.
      // Substring(5) drops the mail: prefix to give the SMTP address.
      if (!r.calendarName.Contains(',') && r.calendarName.StartsWith("mail:")) 
      {
           string name = r.calendarName.Substring(5);
                    // The X-AnchorMailbox header is added only for Office 365 tenants, so that
                    // requests are routed to the impersonated mailbox.
                    if (Be.office365TenantId != "")
                    {
                        r.myService.HttpHeaders.Add("X-AnchorMailbox", name);
                    }
                    r.myService.ImpersonatedUserId =
        	                      new ImpersonatedUserId(ConnectingIdType.SmtpAddress,name);
      }
    }
                AjouteDebug("OAuth fin");
  }
    catch (Exception ex)
    {
                AjouteDebug("GetExchangeService exception for room " + r.name + ":" + ex.Message);
                // A service left without credentials or URL is dropped, so the next call builds it again.
                r.myService = null;
    }
}

        /// <summary>
        /// Returns an EWS access token using the same token choice as GetExchangeService: a stored
        /// token or Param6, refreshed through Refresh_token_Elrivel when it carries the webToken,
        /// prefix, or else acquired silently through MSAL. Unlike GetExchangeService it does not
        /// first check office365TenantId and Param6. It returns an empty string on any failure,
        /// including the exception thrown when no cached account matches.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetExchangeServiceToken(TVTBookingElt Be)
        {
            string res = "";
            try
            {
                    string token = loadEWSToken2(Be.user, Be.office365TenantId);
                    if (token == "") token = Be.Param6;
                    if (token.StartsWith("webToken,"))
                    {
                        res = Refresh_token_Elrivel(Be.office365TenantId, Be.user,
                                                                 myTVTHelper.Decrypt(Be.password), token.Substring(9));
                    }
                    else
                    {
                        TokenCacheHelper tch = new TokenCacheHelper();
                        tch.token = token;

                        IPublicClientApplication pca = PublicClientApplicationBuilder.Create(Be.user)
                               .WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient")
                                .WithAuthority(AzureCloudInstance.AzurePublic, Be.office365TenantId, true)
                                .Build();
                        tch.EnableSerialization(pca.UserTokenCache);

                        string[] ewsScopes = new string[] { "https://outlook.office.com/EWS.AccessAsUser.All" };
                        AuthenticationResult result = await pca.AcquireTokenSilent(ewsScopes, Be.tokenIssuer).ExecuteAsync();

                        if (result != null)
                        {
                            AjouteDebug("OAuth succeeded");
                            res = result.AccessToken;
                        }
                        else
                        {
                            AjouteDebug("OAuth FAILED!");
                        }
                    }
                
            }
            catch(Exception ex)
            {
                AjouteDebug("GetExchangeServiceToken exception:" + ex.Message);
            }

            return res;
        }
    
        // New function getting all infos of a room
        public bool getAppointmentsForRoom(TVTBookingElt Be, Room r, Batiment bat,
            List < GeneralParams> gpl, 
                                           DateTime startDate, bool modeStats,
                                           ref string debugMess, ref string error, 
        DateTime dtSpecial, int nbJourSpecial)
{
  // Reads the appointments of room r by resolving its calendar folders and calling getAppointments
  // for each one. Begin, the return value, becomes true only in the Exception3 handler below.
  // erreur only decides whether the collected debugMess is written to the debug log at the end.
  bool Begin = false;
  bool erreur = false;
  try
  {
    try
    {
      // These identifiers tie the room back to its booking element and building. Any exception
      // while copying them is ignored, so the calendar read still runs.
      r.idBElt = Be.idBElt;
                r.site = bat.id;
                r.nomBelt = Be.filename;
                r.nomBat = bat.name;
   }
    catch
    {
    }

    bool bPublicFolder = false;

    debugMess+="getAppointmentsForRoom " + r.name + "\r\n";
    // calendarName is either empty or a comma-separated list whose entries are ID: plus a folder
    // unique id, mail: plus a mailbox address, or a folder name to search.
    string myCalendarFolders = r.calendarName;
    {
      // The service is built once per room and kept in r.myService, so later passes reuse it and
      // only rebuild it after GetExchangeService has cleared it.
      if (r.myService==null)
      {
    		debugMess+="getAppointmentsForRoom initialize notifications \r\n";
				    AjouteDebug("Office365 before for "+r.name);
	  // Blocks on the async setup. GetExchangeService catches its own errors and then leaves
	  // myService null, so the calls on it fail and the next pass builds it again.
	  GetExchangeService(Be, r).GetAwaiter().GetResult();

                    AjouteDebug("Office365 after");

                    if (Be.rlu != null)
      	  if (Be.rlu.Count > 0)
      {
            // Each room list is expanded once per booking element. A failed expansion clears done
            // again, so it is retried on the next pass, and the room's calendar is still read.
            for (int i=0; i<Be.rlu.Count; i++)
      	    if (!Be.rlu[i].done)
            {
              Be.rlu[i].done = true;
            	// The list is replaced before each attempt, so a retry after a failure starts
            	// empty instead of adding duplicates.
            	Be.rlu[i].rooms=new List<string>();
              try
              {
            // ExpandGroup runs on this room's service, so the first room that builds its service
            // expands all pending lists of the booking element with that room's credentials,
            // collecting each member's address.
            Microsoft.Exchange.WebServices.Data.ExpandGroupResults res=r.myService.ExpandGroup(Be.rlu[i].rl);  
          	  if (res != null)
          	    if (res.Members != null)
          	      if (res.Members.Count > 0)
          	    foreach(EmailAddress address in res.Members) 
          {
          	  Be.rlu[i].rooms.Add(address.Address);
          }
              }
              catch (Exception exRl)
              {
                Be.rlu[i].done = false;
                AjouteDebug("ExpandGroup exception for " + Be.rlu[i].rl + ":" + exRl.Message);
              }
          }
          }
      }
    	else
      {
        // With an existing service the trace report is cleared, so a report logged later in this
        // call starts from this pass.
        if (r.traceListener != null)
          r.traceListener.report = "";
      }
    
      bool bFound = false;
                try
                {
                    // A stored calendarId takes priority over calendarName. The string converts
                    // implicitly to a FolderId. Both this call and the empty-name call below pass
                    // true in the argument position that later carries bPublicFolder.
                    if (r.calendarId != "")
                    {
                        FolderId Id = r.calendarId;
                        getAppointments(r.myService, Id, r, bat, Be, true, gpl, startDate, modeStats, ref debugMess, ref error,
                        dtSpecial, nbJourSpecial);
                    }
                    else
                    {
                        // With an empty calendarName, getAppointments gets a null folder id. Its
                        // exceptions are caught here as Exception2B and do not stop the method.
                        if (myCalendarFolders == "")
    	      try
    	      {
              debugMess+="take default calendar but cannot create event!!\r\n";
              getAppointments(r.myService, null, r, bat, Be, true, gpl, startDate, modeStats, ref debugMess, ref error,
                dtSpecial, nbJourSpecial);
        }
        catch (Exception ex2)
        {
              error="Exception2B:"+ex2.Message;
              debugMess+="Exception2B:"+ex2.Message + "\r\n";
        	    erreur = true;                    	    
        }
          else
          {
    	      // Split keeps empty pieces, so a trailing comma yields an empty entry that goes
    	      // through the name search. For example, ID:abc,Rooms gives two entries: the first is
    	      // read by unique id and the second is searched by name.
    	      List<string> folderPaths =
    	        myCalendarFolders.Split(new Char [] {','}).ToList();
    	      debugMess+="folderPaths count=" + folderPaths.Count + "\r\n";
    	      if (folderPaths.Count > 0)
    {
      for (int i=0; i<folderPaths.Count; i++)
    {
              debugMess+="Calendar[" + i + "]=" + folderPaths[i] + "\r\n";

        	        FolderId CalendarID = null;
        	        bPublicFolder = false;
        	        if (folderPaths[i].StartsWith("ID:"))
        {
        	        // Substring(3) drops the ID: prefix, and the rest converts implicitly to a
        	        // FolderId. No request goes to Exchange here, so an unknown id only shows up
        	        // when getAppointments uses it.
        	        CalendarID=folderPaths[i].Substring(3);
                  debugMess+="dot not find calendar, take from uniqueID:" + (CalendarID == null ? "" : CalendarID.UniqueId) + "\r\n";
          	      if (CalendarID==null)
          {
                  debugMess+="cannot find uniqueID!\r\n";
          }
        }
      	else
      	if (folderPaths[i].StartsWith("mail:"))
      	{
                  debugMess+="take from mail address:" + folderPaths[i].Substring(5) + "\r\n";
      	        // bPublicFolder is reset for each folder of the list.
      	        bPublicFolder=true;
      	      try
      	      {
      	      // The mailbox's well-known Calendar folder is addressed directly by SMTP address,
      	      // with no server lookup, and it is read with the public-folder flag set.
      	      CalendarID = new FolderId(WellKnownFolderName.Calendar, folderPaths[i].Substring(5));
      	      if (CalendarID==null) debugMess+="cannot find Id for mail address\r\n";
      	      }
        	      catch (Exception ex11)
        	      {
              error="Exception11:"+ex11.Message;
              debugMess+="Exception11:"+ex11.Message + "\r\n";
        	        erreur = true;                    	    
        	      }
        }
      	      else
      	      {
      	      // A plain name is searched in three places in order: under the user's Calendar,
      	      // under the public folder root, and under the message folder root. Each search runs
      	      // only if the previous ones found nothing, and only a hit under the public folder
      	      // root sets bPublicFolder. An exception in one search is recorded, and the next
      	      // search still runs.
      	      if (CalendarID==null)
      	{
          try
          {
        	  Microsoft.Exchange.WebServices.Data.Folder f=Microsoft.Exchange.WebServices.Data.Folder.Bind(r.myService,
        	    WellKnownFolderName.Calendar);
        	  if (f!=null)
        	  {
        	    CalendarID=FindPublicFolder(r.myService, f.Id, folderPaths[i]);
        	    if (CalendarID!=null)
        	    {
                    debugMess+="find Calendar in user Calendars\r\n";
        	    }
        	  }
          }
          catch (Exception ex12)
          {
              error="Exception12:"+ex12.Message;
              debugMess+="Exception12:"+ex12.Message + "\r\n";
        	    erreur = true;                    	    
          }
      	}
      	if (CalendarID==null)
      	{
          try
          {
        	  Microsoft.Exchange.WebServices.Data.Folder f=Microsoft.Exchange.WebServices.Data.Folder.Bind(r.myService,
        	    WellKnownFolderName.PublicFoldersRoot);
        	  if (f!=null)
        	  {
        	    CalendarID=FindPublicFolder(r.myService, f.Id, folderPaths[i]);
        	    if (CalendarID!=null)
        	    {
                    bPublicFolder=true;
                    debugMess+="find Calendar in Public Calendars\r\n";
        	    }
        	  }
          }
          catch (Exception ex13)
          {
              error="Exception13:"+ex13.Message;
              debugMess+="Exception13:"+ex13.Message + "\r\n";
        	    erreur = true;                    	    
          }
      	}
      	if (CalendarID==null)
      	{
          try
          {
        	  Microsoft.Exchange.WebServices.Data.Folder f=Microsoft.Exchange.WebServices.Data.Folder.Bind(r.myService,
        	    WellKnownFolderName.MsgFolderRoot);
        	  if (f!=null)
        	  {
        	    CalendarID=FindPublicFolder(r.myService, f.Id, folderPaths[i]);
        	    if (CalendarID!=null)
        	    {
                    debugMess+="find Calendar in MsgFolderRoot\r\n";
        	    }
        	  }
          }
          catch (Exception ex14)
          {
              error="Exception14:"+ex14.Message;
              debugMess+="Exception14:"+ex14.Message + "\r\n";
        	    erreur = true;                    	    
          }
      	}
      	      }
        	      // The error text shows the whole calendarName, not only the entry that failed.
        	      if (CalendarID==null)
        	      {
                  debugMess+=string.Format("ERROR: Can't find calendar folder {0}", myCalendarFolders) + "\r\n";
        	      }
        	      // Each entry that is found is read separately, so a list of two folders calls
        	      // getAppointments twice. A lookup failure for one entry does not skip the
        	      // others, but an exception from getAppointments leaves the loop through the
        	      // Exception3 handler.
        	      if (CalendarID!=null)
        	      {
                  debugMess+="OK, found Calendar " + folderPaths[i] + " ID:" + CalendarID + "\r\n";
              getAppointments(r.myService, CalendarID, r, bat, Be, bPublicFolder, gpl, startDate, modeStats, ref debugMess, ref error,
                dtSpecial, nbJourSpecial);
            }
      }
    }
    	}	
                    }        
    	}
    catch (Exception ex3)
    {
    		erreur = true;
          error="Exception3:"+ex3.Message;
          // The message goes before the existing debugMess so that the exception heads the log
          // text. erreur was just set, so bFound and Begin are both set, and the trace report is
          // logged below.
          debugMess="getAppointmentsForRoom Exception3:"+ex3.Message + "\r\n" + debugMess;
          if (erreur)
          {
                  bFound=true;
            Begin = true;
    		}
    	    }

                // bFound is set only in the Exception3 handler, so the trace listener report
                // reaches the debug log only after that exception.
                if (bFound)
                {
                    if (r.traceListener != null)
                        AjouteDebug(r.traceListener.report);
    		}
 }
  }
    catch (Exception ex4)
    {
        // Anything the inner handlers did not catch ends here. It is logged, but the method does
        // not return true for it.
        error="Exception:"+ex4.Message;
      	debugMess+="getAppointmentsForRoom Exception: "+ex4.Message + "\r\n";
	erreur = true;                    	    
    }

  // The accumulated debugMess is logged only when some step set erreur. On other passes the caller
  // gets it only through the ref parameter.
  if (erreur)
  {
    AjouteDebug(debugMess);
  }      
  return Begin;
}
  }
}
