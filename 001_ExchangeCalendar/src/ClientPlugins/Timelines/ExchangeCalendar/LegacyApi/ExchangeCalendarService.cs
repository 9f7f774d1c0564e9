/*
 * Queries an Exchange web service over SOAP for the calendar entries between two dates, signing in
 * with a user name and password. GetCalendarItems builds the binding, the endpoint, the client and
 * a date-bounded calendar view, then passes them to FindCalendarItems. FindCalendarItems wraps the
 * view in a FindItem request, sends it and unpacks the first response message. The endpoint
 * address, security settings, folder and shape choices all come from StringTable and DataTables
 * lookups rather than literals, so changing behaviour means changing those table entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var address = new Uri(StringTable.GetString(29647));

            var binding = new BasicHttpBinding();
            // The security mode and the credential type are both cast from the integer table entry
            // at index 0, so both change together with that one entry.
            binding.Security.Mode = (BasicHttpSecurityMode)DataTables.GetInt32(0);
            binding.Security.Transport.ClientCredentialType = (HttpClientCredentialType)DataTables.GetInt32(0);

            var endpoint = new EndpointAddress(address);
            var client = new ExchangeServicePortTypeClient(binding, endpoint);
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            var view = new CalendarViewType { StartDate = from, EndDate = to };
            view.MaxEntriesReturned = DataTables.GetInt32(16);
            // MaxEntriesReturned is sent only when the Specified flag is true, so the cap taken
            // from index 16 is ignored unless entry 0 is nonzero.
            view.MaxEntriesReturnedSpecified = DataTables.GetInt32(0) != 0;

            return FindCalendarItems(client, view);
        }

        private static IEnumerable<CalendarItemType> FindCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType view)
        {
            var request = new FindItemType();

            var folderIds = new DistinguishedFolderIdType[DataTables.GetInt32(0)];
            folderIds[DataTables.GetInt32(1)] = new DistinguishedFolderIdType();
            request.ParentFolderIds = folderIds;

            ((DistinguishedFolderIdType)request.ParentFolderIds[DataTables.GetInt32(1)]).Id = (DistinguishedFolderIdNameType)DataTables.GetInt32(1);
            request.Traversal = (ItemQueryTraversalType)DataTables.GetInt32(1);

            var shape = new ItemResponseShapeType { BaseShape = (DefaultShapeNamesType)DataTables.GetInt32(8) };
            request.Item = view;
            request.ItemShape = shape;

            FindItemResponse response = client.FindItem(new FindItemRequest(null, null, null, null, (DateTimePrecisionType)DataTables.GetInt32(1), null, request));

            ResponseMessageType message = response.FindItemResponse1.ResponseMessages.Items[DataTables.GetInt32(1)];
            // Any response class other than Success becomes an exception, including warnings. Its
            // message is built from a string-table format string with the response code and text.
            if (message.ResponseClass != ResponseClassType.Success)
                throw new Exception(string.Format(StringTable.GetString(29581), message.ResponseCode, message.MessageText));

            var items = (ArrayOfRealItemsType)((FindItemResponseMessageType)message).RootFolder.Item;
            if (items.Items == null)
                return new CalendarItemType[DataTables.GetInt32(1)];

            // Cast is lazy: items are converted only as the caller enumerates them, so a
            // non-calendar item raises InvalidCastException at that point, not here.
            return items.Items.Cast<CalendarItemType>();
        }
    }
}
