// Stand-in for the Exchange server: mailboxes, public folders and items are files under
// $STANDIN_DATA/exchange (mailboxes/<address>/Calendar, public/..., one JSON file per item).
// names.json maps names to addresses for ResolveName, groups.json room lists to their members.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    internal class AddressRecord
    {
        public string Name, Address;
        public MeetingResponseType? ResponseType;
    }

    internal class AttachmentRecord
    {
        public string Id, Name, ContentId, StoredFile;
        public bool IsInline;
        public DateTime LastModifiedTime;
    }

    internal class RecurrenceRecord
    {
        public string Pattern;
        public DateTime StartDate;
        public DateTime? EndDate;
        public int? NumberOfOccurrences;
        public int Interval, DayOfMonth;
        public List<DayOfTheWeek> DaysOfTheWeek;
        public DayOfTheWeek DayOfTheWeek;
        public DayOfTheWeekIndex DayOfTheWeekIndex;
        public Month Month;
    }

    internal class ItemRecord
    {
        public string Subject, Body, Location;
        public BodyType BodyType;
        public DateTime Start, End, LastModifiedTime;
        public bool IsMeeting;
        public int AppointmentState;
        public MeetingResponseType MyResponseType;
        public Sensitivity Sensitivity;
        public AddressRecord Organizer;
        public List<AddressRecord> Resources = new List<AddressRecord>(), RequiredAttendees = new List<AddressRecord>(), OptionalAttendees = new List<AddressRecord>(), ToRecipients = new List<AddressRecord>();
        public List<string> Categories = new List<string>();
        public List<AttachmentRecord> Attachments = new List<AttachmentRecord>();
        public Dictionary<string, string> ExtendedProperties = new Dictionary<string, string>();
        public RecurrenceRecord Recurrence;
        // An exception to a series keeps its master and original start; the master lists the
        // starts that are no longer plain occurrences (deleted or changed).
        public string MasterId;
        public DateTime? OriginalStart;
        public List<DateTime> SkippedStarts = new List<DateTime>();
    }

    internal static class Store
    {
        public static string Root { get { return Path.Combine(Environment.GetEnvironmentVariable("STANDIN_DATA") ?? ".", "exchange"); } }

        public static string WellKnownPath(WellKnownFolderName name, string mailbox)
        {
            switch (name)
            {
                case WellKnownFolderName.PublicFoldersRoot: return "public";
                case WellKnownFolderName.MsgFolderRoot: return "mailboxes/" + mailbox;
                default: return "mailboxes/" + mailbox + "/" + name;
            }
        }

        public static string Dir(string folderPath)
        {
            string dir = Path.Combine(Root, folderPath.Replace('\\', '/'));
            // Any folder path is created on first use, so a missing folder reads as empty rather
            // than failing as a bind to a missing folder on the server would.
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string ItemFile(string folderPath, string item) { return Path.Combine(Dir(folderPath), item + ".json"); }

        public static ItemRecord Read(string folderPath, string item)
        {
            string file = ItemFile(folderPath, item);
            if (!File.Exists(file)) throw new ServiceResponseException("The specified object was not found in the store.");
            return JsonConvert.DeserializeObject<ItemRecord>(File.ReadAllText(file));
        }

        public static void Write(string folderPath, string item, ItemRecord record)
        {
            File.WriteAllText(ItemFile(folderPath, item), JsonConvert.SerializeObject(record, Formatting.Indented));
        }

        public static IEnumerable<string> Items(string folderPath)
        {
            return Directory.GetFiles(Dir(folderPath), "*.json").Select(f => Path.GetFileNameWithoutExtension(f));
        }

        public static T Lookup<T>(string name) where T : class
        {
            string file = Path.Combine(Root, name);
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : null;
        }
    }
}
