// Stand-in for the Google Drive v2 client library (Google.Apis.Drive.v2, not served): the members
// that the program calls. Files are JSON records in $STANDIN_DATA/google/drive; their content is
// fetched from DownloadUrl through the service's HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Google.Apis.Services;
using Google.Apis.StandIn;

namespace Google.Apis.Drive.v2
{
    public class DriveService : BaseClientService
    {
        public static class Scope
        {
            public const string Drive = "https://www.googleapis.com/auth/drive";
            public const string DriveFile = "https://www.googleapis.com/auth/drive.file";
        }

        // The stand-in makes no call to Google, so its HttpClient carries no Google credential.
        public DriveService(Initializer initializer) : base(new Initializer { ApplicationName = initializer.ApplicationName })
        {
            Files = new FilesResource();
        }

        public FilesResource Files { get; private set; }
        public override string Name { get { return "drive"; } }
        public override string BaseUri { get { return "https://www.googleapis.com/drive/v2/"; } }
        public override string BasePath { get { return "drive/v2/"; } }
        public override IList<string> Features { get { return new string[0]; } }
    }

    public class FilesResource
    {
        static string FileRecord(string id) { return Path.Combine(Store.Folder("drive"), id + ".json"); }

        public ListRequest List() { return new ListRequest(); }

        public GetRequest Get(string fileId) { return new GetRequest(fileId); }

        public WatchRequest Watch(Data.Channel body, string fileId) { return new WatchRequest(body, fileId); }

        public class GetRequest
        {
            readonly string fileId;
            internal GetRequest(string fileId) { this.fileId = fileId; }
            public Data.File Execute()
            {
                Data.File f = Store.Read<Data.File>(FileRecord(fileId));
                if (f == null) throw new GoogleApiException("drive", "File not found: " + fileId);
                return f;
            }
        }

        public class WatchRequest
        {
            readonly Data.Channel body;
            readonly string fileId;
            internal WatchRequest(Data.Channel body, string fileId) { this.body = body; this.fileId = fileId; }
            public Data.Channel Execute()
            {
                // The channel is only stored in the watches folder, so no notification reaches
                // body.Address, and ResourceId is the file id rather than an opaque id from
                // Google.
                body.ResourceId = fileId;
                body.Expiration = (long)(DateTime.UtcNow.AddDays(1) - new DateTime(1970, 1, 1)).TotalMilliseconds;
                Store.Write(Path.Combine(Store.Folder("watches"), body.Id + ".json"), body);
                return body;
            }
        }

        /// <summary>Q understands "'id' in parents" and "mimeType = / != 'type'" joined by "and".</summary>
        public class ListRequest
        {
            public int? MaxResults { get; set; }
            public string Q { get; set; }
            public string PageToken { get; set; }

            public Data.FileList Execute()
            {
                IEnumerable<Data.File> files = Store.ReadAll<Data.File>(Store.Folder("drive")).OrderBy(f => f.Title);
                foreach (string part in Regex.Split(Q ?? "", @"\s+and\s+", RegexOptions.IgnoreCase).Where(p => p.Trim() != ""))
                {
                    Match parent = Regex.Match(part, @"'([^']*)'\s+in\s+parents", RegexOptions.IgnoreCase);
                    Match mime = Regex.Match(part, @"mimeType\s*(!=|=)\s*'([^']*)'", RegexOptions.IgnoreCase);
                    // A clause matching neither form filters nothing, so a query such as "trashed
                    // = false" is silently ignored rather than applied as the API would.
                    if (parent.Success) files = files.Where(f => f.Parents != null && f.Parents.Any(p => p.Id == parent.Groups[1].Value)).ToList();
                    else if (mime.Success) files = files.Where(f => (f.MimeType == mime.Groups[2].Value) == (mime.Groups[1].Value == "=")).ToList();
                }
                // The page token is the decimal count of files to skip, not an opaque string: 250
                // matches with MaxResults 100 give tokens "100", then "200", then null.
                int skip = PageToken == null ? 0 : int.Parse(PageToken), take = MaxResults ?? 100;
                List<Data.File> all = files.ToList();
                return new Data.FileList
                {
                    Items = all.Skip(skip).Take(take).ToList(),
                    NextPageToken = skip + take < all.Count ? (skip + take).ToString() : null
                };
            }
        }
    }
}

namespace Google.Apis.Drive.v2.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string OriginalFilename { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public string MimeType { get; set; }
        public string Kind { get; set; }
        public string DownloadUrl { get; set; }
        public IList<ParentReference> Parents { get; set; }
    }

    public class ParentReference
    {
        public string Id { get; set; }
    }

    public class FileList
    {
        public IList<File> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Channel
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Address { get; set; }
        public IDictionary<string, string> Params__ { get; set; }
        public string ResourceId { get; set; }
        public long? Expiration { get; set; }
    }
}
