// Stand-in for the Exchange Web Services managed library (Microsoft.Exchange.WebServices.Data, not
// served): the enums, identifiers, property sets and small value types that the program uses.
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }
    public enum WellKnownFolderName { Calendar, PublicFoldersRoot, MsgFolderRoot, Outbox }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum BodyType { HTML, Text }
    public enum SendInvitationsMode { SendToNone, SendOnlyToAll, SendToAllAndSaveCopy }
    public enum SendInvitationsOrCancellationsMode { SendToNone, SendOnlyToAll, SendOnlyToChanged, SendToAllAndSaveCopy, SendToChangedAndSaveCopy }
    public enum ConflictResolutionMode { NeverOverwrite, AutoResolve, AlwaysOverwrite }
    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }
    public enum Sensitivity { Normal, Personal, Private, Confidential }
    public enum AppointmentType { Single, Occurrence, Exception, RecurringMaster }
    public enum MeetingResponseType { Unknown, Organizer, Tentative, Accept, Decline, NoResponseReceived }
    public enum DayOfTheWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Day, Weekday, WeekendDay }
    public enum DayOfTheWeekIndex { First, Second, Third, Fourth, Last }
    public enum Month { January = 1, February, March, April, May, June, July, August, September, October, November, December }
    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }
    public enum ResolveNameSearchLocation { DirectoryOnly, DirectoryThenContacts, ContactsOnly, ContactsThenDirectory }
    public enum MapiPropertyType { String, Integer, Boolean, SystemTime }
    public enum UserConfigurationProperties { Id, Dictionary, XmlData, BinaryData, All }

    public class ExchangeCredentials
    {
        internal string User = "";
        /// <summary>
        /// Only the user name is kept; the password and domain of the NetworkCredential are
        /// dropped, whereas the library turns it into WebCredentials that hold the whole
        /// credential.
        /// </summary>
        public static implicit operator ExchangeCredentials(NetworkCredential c) { return new ExchangeCredentials { User = c.UserName }; }
    }

    public class OAuthCredentials : ExchangeCredentials
    {
        /// <summary>
        /// The token is ignored, unlike the library, which stores it and sends it as a bearer token
        /// with each request.
        /// </summary>
        public OAuthCredentials(string token) { }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
        public ConnectingIdType IdType { get; set; }
        public string Id { get; set; }
    }

    public class EmailAddress
    {
        public EmailAddress() { }
        public EmailAddress(string address) { Address = address; }
        public EmailAddress(string name, string address) { Name = name; Address = address; }
        public string Name { get; set; }
        public string Address { get; set; }
        public static implicit operator EmailAddress(string address) { return new EmailAddress(address); }
        public override string ToString() { return Address; }
    }

    public class Attendee : EmailAddress
    {
        public Attendee() { }
        public Attendee(string address) : base(address) { }
        public MeetingResponseType? ResponseType { get; set; }
    }

    public class AttendeeCollection : List<Attendee>
    {
        public Attendee Add(string smtpAddress) { Attendee a = new Attendee(smtpAddress); Add(a); return a; }
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        public EmailAddress Add(string smtpAddress) { EmailAddress a = new EmailAddress(smtpAddress); Add(a); return a; }
    }

    public class StringList : List<string> { }

    public class Mailbox
    {
        public Mailbox() { }
        public Mailbox(string address) { Address = address; }
        public string Address { get; set; }
    }

    public class MessageBody
    {
        public MessageBody() { }
        public MessageBody(BodyType bodyType, string text) { BodyType = bodyType; Text = text; }
        public BodyType BodyType { get; set; }
        public string Text { get; set; }
        public static implicit operator MessageBody(string text) { return new MessageBody(BodyType.HTML, text); }
        public override string ToString() { return Text; }
    }

    /// <summary>An item id: "folder path|item" or, for an occurrence, "folder path|master item|start ticks".</summary>
    public class ItemId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; private set; }
        public static implicit operator ItemId(string uniqueId) { return new ItemId(uniqueId); }
        public override string ToString() { return UniqueId; }
    }

    /// <summary>A folder id is the folder's path in the store.</summary>
    public class FolderId
    {
        public FolderId(string uniqueId) { UniqueId = uniqueId; }
        public FolderId(WellKnownFolderName name, Mailbox mailbox) : this(name, mailbox.Address) { }
        /// <summary>
        /// UniqueId is set to a store path here, while the library leaves UniqueId null for a
        /// well-known folder and keeps the folder name and mailbox instead.
        /// </summary>
        public FolderId(WellKnownFolderName name, string smtpAddress) { UniqueId = Store.WellKnownPath(name, smtpAddress); }
        public string UniqueId { get; private set; }
        public static implicit operator FolderId(string uniqueId) { return new FolderId(uniqueId); }
        public override string ToString() { return UniqueId; }
    }

    public class PropertyDefinitionBase
    {
        internal string Name;
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(Guid propertySetId, string name, MapiPropertyType type) { PropertySetId = propertySetId; Name = name; MapiType = type; }
        public Guid? PropertySetId { get; private set; }
        public MapiPropertyType MapiType { get; private set; }
    }

    public class ExtendedProperty
    {
        public ExtendedPropertyDefinition PropertyDefinition { get; internal set; }
        public object Value { get; internal set; }
    }

    public class ExtendedPropertyCollection : List<ExtendedProperty> { }

    public class ItemSchema
    {
        static PropertyDefinitionBase P(string name) { return new PropertyDefinitionBase { Name = name }; }
        public static readonly PropertyDefinitionBase Subject = P("Subject"), Body = P("Body"), Sensitivity = P("Sensitivity"), Id = P("Id"),
            LastModifiedTime = P("LastModifiedTime"), Attachments = P("Attachments"), Categories = P("Categories");
    }

    public class AppointmentSchema : ItemSchema
    {
        static PropertyDefinitionBase P(string name) { return new PropertyDefinitionBase { Name = name }; }
        public static readonly PropertyDefinitionBase Start = P("Start"), End = P("End"), IsMeeting = P("IsMeeting"), Organizer = P("Organizer"),
            Location = P("Location"), Resources = P("Resources"), RequiredAttendees = P("RequiredAttendees"), OptionalAttendees = P("OptionalAttendees"),
            IsRecurring = P("IsRecurring"), AppointmentType = P("AppointmentType"), AppointmentState = P("AppointmentState"),
            MyResponseType = P("MyResponseType"), ConflictingMeetings = P("ConflictingMeetings"), Recurrence = P("Recurrence");
    }

    /// <summary>The stand-in always loads every property, so a property set only records what was asked.</summary>
    public class PropertySet : List<PropertyDefinitionBase>
    {
        public PropertySet() { }
        /// <summary>
        /// The base property set is dropped, unlike the library, which keeps it as BasePropertySet,
        /// so IdOnly and FirstClassProperties give the same empty set here.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet) { }
        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : base(additionalProperties) { }
        public BodyType? RequestedBodyType { get; set; }
    }

    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate, int maxItemsReturned) { StartDate = startDate; EndDate = endDate; MaxItemsReturned = maxItemsReturned; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxItemsReturned { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public class FindItemsResults<T> : IEnumerable<T>
    {
        internal FindItemsResults(List<T> items) { Items = new System.Collections.ObjectModel.Collection<T>(items); }
        public System.Collections.ObjectModel.Collection<T> Items { get; private set; }
        /// <summary>
        /// TotalCount is just the number of items returned, whereas in the library it is the
        /// server's count of all matching items and can exceed Items.Count.
        /// </summary>
        public int TotalCount { get { return Items.Count; } }
        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class NameResolution
    {
        public Mailbox Mailbox { get; internal set; }
    }

    public class NameResolutionCollection : List<NameResolution> { }

    public class ExpandGroupResults
    {
        public List<EmailAddress> Members { get; internal set; }
    }

    public class CalendarActionResults
    {
        public Appointment Appointment { get; internal set; }
    }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message) { }
    }
}
