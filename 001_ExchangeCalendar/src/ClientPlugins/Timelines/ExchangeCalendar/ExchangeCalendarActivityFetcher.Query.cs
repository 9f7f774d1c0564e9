/*
 * Search-side helpers for the Exchange fetcher. The Graph field list comes from the day-view
 * loader, so both read the same event fields, and day stamps become start times through the
 * day-start shift in the global settings.
 */
using System;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarActivityFetcher
    {
        private static string getOutlookQuery() => ExchangeCalendarDayViewLoader.getOutlookQuery();

        /// <summary>Stamps the group with the day-start shift, which turns the search's day stamps into times.</summary>
        private void GroupToDayStartShift(Timeline timeline, Group group)
        {
            group.Timestamp = (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift();
        }

        private static DateTimeOffset ConvertDayStampToDateTimeOffset(int dayStamp, object dayStartShift)
        {
            // dayStartShift must hold a boxed TimeSpan; a null or any other type fails this
            // unboxing cast.
            return WindowsDayStartShiftHelper.AsStartDateTime(dayStamp, (TimeSpan)dayStartShift);
        }

        private class Limits
        {
            public DateTimeOffset From { get; set; }
            public DateTimeOffset To { get; set; }
        }
    }
}
