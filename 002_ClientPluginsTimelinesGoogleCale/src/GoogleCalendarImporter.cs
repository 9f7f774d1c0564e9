/*
 * Converts Google Calendar events into ManicTime activities for a time range. The service is asked
 * for events in the given calendars, and its Result is read synchronously, so the calling thread
 * blocks until the data arrives. Each returned calendar becomes one group, and its timed events
 * that overlap the day-shifted range become activities pointing at that group. Entities come from
 * caller-supplied factories, so they belong to whichever timeline the caller chose.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly GoogleCalendarService _googleCalendarService;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns one flat array covering all calendars, in service order. All-day events are
        /// dropped, and each activity's times are clipped to from and to.
        /// </summary>
        public Activity[] GetEvents(string timelineKey,
                                    Func<Group> createGroup,
                                    Func<Activity> createActivity,
                                    string[] calendarIds,
                                    DateTime from,
                                    DateTime to)
        {
            return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
                                         .Result
                                         .SelectMany(calendarGroup =>
                                         {
                                             // A group is created for every calendar, but it
                                             // reaches the output only through the activities that
                                             // reference it. A calendar with no qualifying events
                                             // therefore adds nothing to the result.
                                             var group = createGroup();
                                             group.DisplayName = calendarGroup.Title;
                                             group.DisplayKey = group.DisplayName;
                                             group.SourceId = calendarGroup.Id;
                                             group.Color = calendarGroup.Color;
                                             // The day-start shift is read from a fresh settings
                                             // snapshot once for each calendar group.
                                             var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                                             // This is an overlap test with strict comparisons:
                                             // the event must end after the shifted start of from
                                             // and start before the shifted start of to. An event
                                             // that ends exactly at the range start is excluded.
                                             // Event times are first converted with
                                             // FromUnshiftedDateTime.
                                             return calendarGroup.CalendarEvents.Where(calendarEvent => !calendarEvent.IsAllDay &&
                                                                                                        DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime) > from.AsStartDate(dayStartShift) &&
                                                                                                        DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime) < to.AsStartDate(dayStartShift))
                                                               .Select(calendarEvent =>
                                                                {
                                                                    var activity = createActivity();
                                                                    activity.SourceId = calendarEvent.Id;
                                                                    // The summary is joined with " - location" only when
                                                                    // a location is present. For example, "Standup" at
                                                                    // "Room 4" becomes "Standup - Room 4", while
                                                                    // "Standup" with no location stays "Standup".
                                                                    activity.DisplayName = calendarEvent.Summary +
                                                                                           (string.IsNullOrEmpty(calendarEvent.Location)
                                                                                                ? ""
                                                                                                : $" - {calendarEvent.Location}");
                                                                    activity.DisplayKey = activity.DisplayName;
                                                                    activity.Group = group;
                                                                    activity.AdditionalData = calendarEvent.Description;
                                                                    // Clipping uses the raw from, to and event times,
                                                                    // not the shifted values used in the filter. For
                                                                    // example, with from at 09:00, an event from 08:30
                                                                    // to 10:00 becomes 09:00 to 10:00.
                                                                    activity.StartTime = from > calendarEvent.StartTime ? from : calendarEvent.StartTime;
                                                                    activity.EndTime = to < calendarEvent.EndTime ? to : calendarEvent.EndTime;
                                                                    activity.IsActive = true;
                                                                    return activity;
                                                                });
                                         })
                                         .ToArray();
        }
    }
}
