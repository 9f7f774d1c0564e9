using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>An event of the Microsoft Graph calendar view, with the Graph's field names.</summary>
    public class Office365CalendarItem
    {
        public string id { get; set; }
        public string subject { get; set; }
        public bool isAllDay { get; set; }
        public DateTimeTimeZone start { get; set; }
        public DateTimeTimeZone end { get; set; }
        public Location location { get; set; }
        public List<string> categories { get; set; }
        public DateTime lastModifiedDateTime { get; set; }

        /// <summary>A time in the time zone that the request prefers (UTC).</summary>
        public class DateTimeTimeZone
        {
            public DateTime dateTime { get; set; }
        }

        public class Location
        {
            public string displayName { get; set; }
        }
    }

    /// <summary>An event of the calendar view in local time, as the day view and the search read it.</summary>
    public class Office365CalendarEvent
    {
        public string Subject { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public DateTime LastModifiedDateTime { get; set; }
    }
}
