// Stand-in for SharePoint Online sign-in (Microsoft.SharePoint.Client): the credentials are plain
// network credentials; the sign-in service is not rebuilt.
using System.Net;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    public class SharePointOnlineCredentials : NetworkCredential
    {
        public SharePointOnlineCredentials(string username, SecureString password) : base(username, password)
        {
        }
    }
}
