/*
 * Keeps sign-in settings for an online directory login built on the ADAL AuthenticationContext,
 * next to two plain data holders: a person record and a stored token response. OnlineAuthSettings
 * has only public static fields, so every caller in the process reads and overwrites one shared
 * set of values. That includes the cached authentication context and result, which start as null
 * until other code fills them.
 */
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace QuaviZo.booking
{
    public class sboPersonA
    {
        public string Uri { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }

        /// <summary>
        /// Every field starts as an empty string, not null, so callers can compare with ""
        /// directly.
        /// </summary>
        public sboPersonA()
        {
            Uri = "";
            Name = "";
            EmailAddress = "";
        }
    }
    public class OnlineAuthSettings
    {
        public OnlineAuthSettings()
        {

        }
        public static DateTime lastDate = new DateTime(2019, 1, 1);

        public static string tenant = "tenant.example";
        public static string clientId = "YOUR_CLIENT_ID";
        public static string redirectUri = "https://portal.example/TVTSite/";
        public static string hardcodedUsername = "";
        public static string hardcodedPassword = "";
        public static string sfboResourceAppId = "00000004-0000-0ff1-ce00-000000000000";
        public static string aadInstance = "https://login.microsoftonline.com/{0}";
        public static AuthenticationContext authenticationContext = null;

        public static string ucwaApplicationsUri = "";
        public static string ucwaApplicationsHost = "";
        public static string createUcwaAppsResults = "";

        public static AuthenticationResult ucwaAuthenticationResult = null;


    }
    public class StoredResponse
    {
        public String access_token { get; set; }
        public String token_type { get; set; }
        public Nullable<Int64> expires_in { get; set; }
        public String refresh_token { get; set; }
        public String Issued { get; set; }

        /// <summary>
        /// Issued comes from a default-constructed DateTime, which is DateTime.MinValue, written in
        /// the current culture's format.
        /// </summary>
        public StoredResponse(string pRefreshToken)
        {
            refresh_token = pRefreshToken;
            DateTime dt = new DateTime();
            Issued = dt.ToString();
        }
        public StoredResponse()
        {
            DateTime dt = new DateTime();
            Issued = dt.ToString();
        }
    }
}
