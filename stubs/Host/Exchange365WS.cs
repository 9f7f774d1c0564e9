// Stand-in for the EWS client that the legacy Exchange calendar path uses: a WCF client of the
// FindItem operation, with only the request and response parts that the plug-in sets or reads.
// Request headers that the plug-in leaves empty are not modelled.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    internal static class Ews
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Ews.Messages)]
    [XmlSerializerFormat]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = Ews.Messages + "/FindItem", ReplyAction = "*")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Ews.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageBodyMember(Namespace = Ews.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        /// <summary>
        /// The five object arguments are dropped, so impersonation, mailbox culture, server
        /// version, time zone and management role never reach the message; the generated EWS client
        /// keeps each one as a SOAP header.
        /// </summary>
        public FindItemRequest(object exchangeImpersonation, object mailboxCulture, object requestServerVersion, object timeZoneContext,
            DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Ews.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Ews.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    [XmlType(Namespace = Ews.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlType(Namespace = Ews.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    /// <summary>
    /// Holds only some of the folder names that EWS defines; others, such as searchfolders or
    /// publicfoldersroot, have no value here.
    /// </summary>
    [XmlType(Namespace = Ews.Types)]
    public enum DistinguishedFolderIdNameType
    {
        calendar,
        contacts,
        deleteditems,
        drafts,
        inbox,
        journal,
        notes,
        outbox,
        sentitems,
        tasks,
        msgfolderroot,
        root
    }

    [XmlType(Namespace = Ews.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }

        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public object Item { get; set; }

        /// <summary>
        /// Only DistinguishedFolderId is mapped, so a folder can't be named by its FolderId, which
        /// EWS also accepts.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ews.Types)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }

        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = Ews.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Ews.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = Ews.Messages)]
    public class ArrayOfResponseMessagesType
    {
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = Ews.Messages)]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }

        public string ResponseCode { get; set; }

        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are mapped, so XmlSerializer skips other item kinds such as
        /// Message or Contact, which the generated EWS types would read.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = Ews.Types)]
    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        [XmlArrayItem("String")]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }
}
