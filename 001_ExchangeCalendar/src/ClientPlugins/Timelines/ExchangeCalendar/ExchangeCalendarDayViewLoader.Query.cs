namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarDayViewLoader
    {
        /// <summary>The event fields that the day view and the search read from the calendar view.</summary>
        internal static string getOutlookQuery() => "$select=subject,start,end,lastModifiedDateTime";
    }
}
