// Stand-in for the Exchange Web Services managed library (Microsoft.Exchange.WebServices.Data, not
// served) and the Exchange server: the service, folders, items, appointments with their recurrence,
// attachments and messages, kept in the store of Store.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) { RequestedServerVersion = requestedServerVersion; }
        public ExchangeVersion RequestedServerVersion { get; private set; }
        public ExchangeCredentials Credentials { get; set; }
        /// <summary>
        /// No request goes out in this stub, so Url and HttpHeaders change nothing and Credentials
        /// serve only to name the mailbox through User, whereas the library sends each call to Url
        /// with those headers and credentials.
        /// </summary>
        public Uri Url { get; set; }
        public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        /// <summary>The mailbox that the service acts for: the impersonated one, else the signed-in user.</summary>
        internal string Mailbox
        {
            get
            {
                if (ImpersonatedUserId != null) return ImpersonatedUserId.Id;
                return Credentials != null && Credentials.User != "" ? Credentials.User : "default";
            }
        }

        /// <summary>
        /// Only an exact key of names.json resolves, giving at most one result, and location and
        /// returnContactDetails are ignored; Exchange also matches partial names against contacts
        /// and the directory and can return several candidates.
        /// </summary>
        public NameResolutionCollection ResolveName(string nameToResolve, ResolveNameSearchLocation location, bool returnContactDetails)
        {
            NameResolutionCollection result = new NameResolutionCollection();
            Dictionary<string, string> names = Store.Lookup<Dictionary<string, string>>("names.json");
            string address;
            if (names != null && names.TryGetValue(nameToResolve, out address)) result.Add(new NameResolution { Mailbox = new Mailbox(address) });
            return result;
        }

        public ExpandGroupResults ExpandGroup(string smtpAddress)
        {
            Dictionary<string, List<string>> groups = Store.Lookup<Dictionary<string, List<string>>>("groups.json");
            List<string> members;
            if (groups == null || !groups.TryGetValue(smtpAddress, out members)) throw new ServiceResponseException("No group " + smtpAddress);
            return new ExpandGroupResults { Members = members.Select(m => new EmailAddress(m)).ToList() };
        }

        /// <summary>
        /// Empty in this stub, since each item read from the store already holds all its values;
        /// the library fetches the requested properties of all the items from the server in one
        /// batch.
        /// </summary>
        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet) { }
    }

    public class Folder
    {
        internal ExchangeService Service;
        public FolderId Id { get; internal set; }
        public string DisplayName { get { return Path.GetFileName(Id.UniqueId); } }

        /// <summary>A mailbox always has its well-known folders, so they are made on first use.</summary>
        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            string path = Store.WellKnownPath(name, service.Mailbox);
            Store.Dir(path);
            return new Folder { Service = service, Id = new FolderId(path) };
        }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            if (!Directory.Exists(Path.Combine(Store.Root, id.UniqueId))) throw new ServiceResponseException("The specified folder could not be found in the store.");
            return new Folder { Service = service, Id = id };
        }

        /// <summary>The subfolders, the folders of the store's directory.</summary>
        public FindFoldersResults FindFolders(FolderView view)
        {
            return new FindFoldersResults
            {
                Folders = Directory.GetDirectories(Store.Dir(Id.UniqueId)).OrderBy(d => d).Take(view.PageSize)
                    .Select(d => new Folder { Service = Service, Id = new FolderId(Id.UniqueId + "/" + Path.GetFileName(d)) }).ToList()
            };
        }
    }

    public class FolderView
    {
        public FolderView(int pageSize) { PageSize = pageSize; }
        public int PageSize { get; set; }
    }

    public class FindFoldersResults
    {
        public List<Folder> Folders { get; internal set; }
    }

    public class CalendarFolder : Folder
    {
        public static CalendarFolder Bind(ExchangeService service, FolderId id)
        {
            if (!Directory.Exists(Path.Combine(Store.Root, id.UniqueId))) throw new ServiceResponseException("The specified folder could not be found in the store.");
            return new CalendarFolder { Service = service, Id = id };
        }

        public static CalendarFolder Bind(ExchangeService service, WellKnownFolderName name, PropertySet propertySet)
        {
            return new CalendarFolder { Service = service, Id = new FolderId(Store.WellKnownPath(name, service.Mailbox)) };
        }

        /// <summary>The items in the view's window, by start; a series gives its occurrences.</summary>
        public FindItemsResults<Appointment> FindAppointments(CalendarView view)
        {
            List<Appointment> found = new List<Appointment>();
            foreach (string item in Store.Items(Id.UniqueId))
            {
                ItemRecord r = Store.Read(Id.UniqueId, item);
                if (r.Recurrence == null)
                {
                    if (r.End > view.StartDate && r.Start < view.EndDate)
                        found.Add(new Appointment(Service, Id.UniqueId, item, r));
                    continue;
                }
                foreach (DateTime start in Recurrence.Starts(r.Recurrence, r.Start, view.EndDate))
                    if (!r.SkippedStarts.Contains(start) && start + (r.End - r.Start) > view.StartDate)
                        found.Add(Appointment.Occurrence(Service, Id.UniqueId, item, r, start));
            }
            return new FindItemsResults<Appointment>(found.OrderBy(a => a.Start).Take(view.MaxItemsReturned).ToList());
        }
    }

    public class Item
    {
        internal ExchangeService Service;
        internal ItemRecord Record = new ItemRecord();
        internal string FolderPath, ItemName;

        public ItemId Id { get; internal set; }
        public string Subject { get { return Record.Subject; } set { Record.Subject = value; } }
        public MessageBody Body
        {
            get { return Record.Body == null ? null : new MessageBody(Record.BodyType, Record.Body); }
            set { Record.Body = value == null ? null : value.Text; Record.BodyType = value == null ? BodyType.HTML : value.BodyType; }
        }
        public Sensitivity Sensitivity { get { return Record.Sensitivity; } set { Record.Sensitivity = value; } }
        public DateTime LastModifiedTime { get { return Record.LastModifiedTime; } }
        public StringList Categories { get; set; } = new StringList();
        public AttachmentCollection Attachments { get; private set; } = new AttachmentCollection();
        public bool HasAttachments { get { return Attachments.Count > 0; } }
        public ExtendedPropertyCollection ExtendedProperties { get; private set; } = new ExtendedPropertyCollection();

        internal void Load(ExchangeService service, string folderPath, string itemName, ItemRecord record)
        {
            Service = service;
            FolderPath = folderPath;
            ItemName = itemName;
            Record = record;
            Id = new ItemId(folderPath + "|" + itemName);
            Categories.AddRange(record.Categories);
            Attachments.AddRange(record.Attachments.Select(a => new FileAttachment(a)));
            foreach (var p in record.ExtendedProperties)
            {
                string[] key = p.Key.Split('|');
                ExtendedProperties.Add(new ExtendedProperty { PropertyDefinition = new ExtendedPropertyDefinition(new Guid(key[0]), key[1], MapiPropertyType.String), Value = p.Value });
            }
        }

        public void SetExtendedProperty(ExtendedPropertyDefinition definition, object value)
        {
            ExtendedProperties.RemoveAll(p => p.PropertyDefinition.PropertySetId == definition.PropertySetId && p.PropertyDefinition.Name == definition.Name);
            ExtendedProperties.Add(new ExtendedProperty { PropertyDefinition = definition, Value = value });
        }

        internal void Write()
        {
            Record.LastModifiedTime = DateTime.Now;
            Record.Categories = Categories.ToList();
            Record.ExtendedProperties = ExtendedProperties.ToDictionary(p => p.PropertyDefinition.PropertySetId + "|" + p.PropertyDefinition.Name, p => Convert.ToString(p.Value));
            Record.Attachments = Attachments.Select(a => a.Stored()).ToList();
            Store.Write(FolderPath, ItemName, Record);
            Id = new ItemId(FolderPath + "|" + ItemName);
        }
    }

    public class Appointment : Item
    {
        DateTime? occurrenceStart;

        public Appointment(ExchangeService service) { Service = service; }

        internal Appointment(ExchangeService service, string folderPath, string itemName, ItemRecord record) { Load(service, folderPath, itemName, record); }

        internal static Appointment Occurrence(ExchangeService service, string folderPath, string itemName, ItemRecord master, DateTime start)
        {
            ItemRecord r = JsonConvert.DeserializeObject<ItemRecord>(JsonConvert.SerializeObject(master));
            r.End = start + (master.End - master.Start);
            r.Start = start;
            Appointment a = new Appointment(service, folderPath, itemName, r);
            a.occurrenceStart = start;
            a.Id = new ItemId(folderPath + "|" + itemName + "|" + start.Ticks);
            return a;
        }

        public DateTime Start { get { return Record.Start; } set { Record.Start = value; } }
        public DateTime End { get { return Record.End; } set { Record.End = value; } }
        public string Location { get { return Record.Location; } set { Record.Location = value; } }
        public bool IsMeeting { get { return Record.IsMeeting || RequiredAttendees.Count + OptionalAttendees.Count > 0; } }
        public bool IsRecurring { get { return Record.Recurrence != null || Record.MasterId != null; } }
        public int AppointmentState { get { return Record.AppointmentState; } }
        public MeetingResponseType MyResponseType { get { return Record.MyResponseType; } }
        public EmailAddress Organizer
        {
            get { return Record.Organizer == null ? null : new EmailAddress(Record.Organizer.Name, Record.Organizer.Address); }
        }
        public AttendeeCollection Resources { get { return attendees(Record.Resources); } }
        public AttendeeCollection RequiredAttendees { get { return attendees(Record.RequiredAttendees); } }
        public AttendeeCollection OptionalAttendees { get { return attendees(Record.OptionalAttendees); } }

        Dictionary<List<AddressRecord>, AttendeeCollection> attendeeLists = new Dictionary<List<AddressRecord>, AttendeeCollection>();
        AttendeeCollection attendees(List<AddressRecord> records)
        {
            AttendeeCollection c;
            if (!attendeeLists.TryGetValue(records, out c))
            {
                c = new AttendeeCollection();
                c.AddRange(records.Select(a => new Attendee(a.Address) { Name = a.Name, ResponseType = a.ResponseType }));
                attendeeLists[records] = c;
            }
            return c;
        }

        public AppointmentType AppointmentType
        {
            get
            {
                if (occurrenceStart.HasValue) return AppointmentType.Occurrence;
                if (Record.MasterId != null) return AppointmentType.Exception;
                return Record.Recurrence != null ? AppointmentType.RecurringMaster : AppointmentType.Single;
            }
        }

        Recurrence recurrence;
        public Recurrence Recurrence
        {
            get { if (recurrence == null && Record.Recurrence != null) recurrence = Recurrence.FromRecord(Record.Recurrence); return recurrence; }
            set { recurrence = value; }
        }

        public static Appointment Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            string[] parts = id.UniqueId.Split('|');
            ItemRecord r = Store.Read(parts[0], parts[1]);
            if (parts.Length == 3) return Occurrence(service, parts[0], parts[1], r, new DateTime(long.Parse(parts[2])));
            return new Appointment(service, parts[0], parts[1], r);
        }

        public static Appointment BindToRecurringMaster(ExchangeService service, ItemId occurrenceId, PropertySet propertySet)
        {
            string[] parts = occurrenceId.UniqueId.Split('|');
            ItemRecord r = Store.Read(parts[0], parts[1]);
            if (r.MasterId != null) return new Appointment(service, parts[0], r.MasterId, Store.Read(parts[0], r.MasterId));
            return new Appointment(service, parts[0], parts[1], r);
        }

        void Flush()
        {
            Record.Recurrence = recurrence == null ? null : recurrence.ToRecord();
            foreach (var list in attendeeLists)
            {
                list.Key.Clear();
                list.Key.AddRange(list.Value.Select(a => new AddressRecord { Name = a.Name, Address = a.Address, ResponseType = a.ResponseType }));
            }
            Write();
        }

        /// <summary>
        /// sendInvitationsMode is ignored, so no invitation reaches any attendee, unlike Exchange,
        /// which sends them when the mode asks for it.
        /// </summary>
        public void Save(FolderId destinationFolderId, SendInvitationsMode sendInvitationsMode)
        {
            FolderPath = destinationFolderId.UniqueId;
            ItemName = Guid.NewGuid().ToString("N");
            if (Record.Organizer == null) Record.Organizer = new AddressRecord { Name = Service.Mailbox, Address = Service.Mailbox };
            Flush();
        }

        /// <summary>Changing an occurrence makes it an exception of its series.</summary>
        public void Update(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode sendMode)
        {
            // sendMode and conflictResolutionMode are ignored: no update or cancellation is sent
            // to attendees, whereas Exchange sends them when sendMode asks for it.
            if (occurrenceStart.HasValue)
            {
                SkipInMaster(occurrenceStart.Value);
                Record.MasterId = ItemName;
                Record.OriginalStart = occurrenceStart;
                Record.Recurrence = null;
                recurrence = null;
                ItemName = Guid.NewGuid().ToString("N");
                occurrenceStart = null;
            }
            Flush();
        }

        /// <summary>
        /// deleteMode is ignored and the file is removed at once, whereas Exchange moves the item
        /// to Deleted Items for MoveToDeletedItems and keeps it recoverable for SoftDelete.
        /// </summary>
        public void Delete(DeleteMode deleteMode)
        {
            if (occurrenceStart.HasValue) { SkipInMaster(occurrenceStart.Value); return; }
            File.Delete(Store.ItemFile(FolderPath, ItemName));
            foreach (string item in Store.Items(FolderPath).ToList())
                if (Store.Read(FolderPath, item).MasterId == ItemName) File.Delete(Store.ItemFile(FolderPath, item));
        }

        void SkipInMaster(DateTime start)
        {
            ItemRecord master = Store.Read(FolderPath, ItemName);
            master.SkippedStarts.Add(start);
            Store.Write(FolderPath, ItemName, master);
        }

        /// <summary>
        /// Nothing is sent to the organizer even when sendResponse is true, and only this mailbox's
        /// record changes, whereas Exchange sends the acceptance to the organizer in that case.
        /// </summary>
        public CalendarActionResults Accept(bool sendResponse)
        {
            Record.MyResponseType = MeetingResponseType.Accept;
            Record.AppointmentState = 1;
            Flush();
            return new CalendarActionResults { Appointment = this };
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) { Service = service; }

        public EmailAddressCollection ToRecipients { get; private set; } = new EmailAddressCollection();

        /// <summary>The message is kept in the Outbox folder of the sending mailbox.</summary>
        public void Send()
        {
            // Nothing is delivered to ToRecipients in this stub and the message stays in the
            // Outbox, whereas Exchange sends it and, for this Send, keeps no copy.
            FolderPath = Store.WellKnownPath(WellKnownFolderName.Outbox, Service.Mailbox);
            ItemName = Guid.NewGuid().ToString("N");
            Record.ToRecipients = ToRecipients.Select(a => new AddressRecord { Name = a.Name, Address = a.Address }).ToList();
            Write();
        }
    }

    public class Attachment
    {
        internal AttachmentRecord Record = new AttachmentRecord();
        internal string SourceFile;
        public string Id { get { return Record.Id; } }
        public string Name { get { return Record.Name; } set { Record.Name = value; } }
        public string ContentId { get { return Record.ContentId; } set { Record.ContentId = value; } }
        public bool IsInline { get { return Record.IsInline; } set { Record.IsInline = value; } }
        public DateTime LastModifiedTime { get { return Record.LastModifiedTime; } }

        /// <summary>A newly added file is copied into the store when its item is written.</summary>
        internal AttachmentRecord Stored()
        {
            if (SourceFile != null)
            {
                Record.Id = Guid.NewGuid().ToString("N");
                Record.StoredFile = Path.Combine(Store.Dir("attachments"), Record.Id + Path.GetExtension(SourceFile));
                File.Copy(SourceFile, Record.StoredFile, true);
                Record.LastModifiedTime = DateTime.Now;
                SourceFile = null;
            }
            return Record;
        }
    }

    public class FileAttachment : Attachment
    {
        internal FileAttachment(AttachmentRecord record) { Record = record; }
        internal FileAttachment(string name, string file) { Record.Name = name; SourceFile = file; }

        public void Load(string fileName) { File.Copy(Record.StoredFile, fileName, true); }
    }

    public class AttachmentCollection : List<Attachment>
    {
        public FileAttachment AddFileAttachment(string fileName) { return AddFileAttachment(Path.GetFileName(fileName), fileName); }

        public FileAttachment AddFileAttachment(string name, string fileName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException(fileName);
            FileAttachment a = new FileAttachment(name, fileName);
            Add(a);
            return a;
        }
    }

    public class UserConfiguration
    {
        public Dictionary<string, object> Dictionary { get; private set; }

        /// <summary>Reads config_<name>.cfg (JSON) of the folder; arrays become string arrays, numbers ints.</summary>
        public static UserConfiguration Bind(ExchangeService service, string name, FolderId parentFolderId, UserConfigurationProperties properties)
        {
            string file = Path.Combine(Store.Dir(parentFolderId.UniqueId), "config_" + name + ".cfg");
            // A missing configuration gives null in this stub, whereas the library throws a
            // ServiceResponseException for an item that is not found; properties is ignored, so
            // Dictionary is always filled.
            if (!File.Exists(file)) return null;
            JObject o = JObject.Parse(File.ReadAllText(file));
            return new UserConfiguration
            {
                Dictionary = o.Properties().ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Array ? (object)p.Value.ToObject<string[]>()
                    : p.Value.Type == JTokenType.Integer ? (object)p.Value.ToObject<int>() : p.Value.ToObject<object>())
            };
        }
    }
}
