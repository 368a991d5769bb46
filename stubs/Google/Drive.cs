// Stand-in for the Google Drive v2 client library (Google.Apis.Drive.v2), which no registry here serves.
// Only the members that the program calls; files are kept under the stand-in data folder.
namespace Google.Apis.Drive.v2
{
    public class DriveService
    {
    }
}

namespace Google.Apis.Drive.v2.Data
{
    public class File
    {
    }
}
