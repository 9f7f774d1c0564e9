/*
 * Yields Google Calendar events as timeline activities, walking from the last requested day back
 * to the first, with each day's events ordered latest end time first. Day bounds come from the
 * day-start shift, read once from a settings snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        readonly ITimelineEntityFactory timelineEntityFactory;
        readonly GoogleCalendarImporter googleCalendarImporter;
        readonly GlobalAppSettings globalAppSettings;
        public GoogleCalendarActivityFetcher(
          ITimelineEntityFactory timelineEntityFactory,
          GoogleCalendarImporter googleCalendarImporter,
          GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(
          Timeline timeline,
          int startDate,
          int endDate,
          string query,
          bool matchAdditionalData)
        {
            // Read once per enumeration, so every day in one pass uses the same shift.
            DayStartShift dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
            // No activities come out when startDate exceeds endDate; for days 5 to 7 the order is
            // 7, 6, 5.
            for (int day = endDate; day >= startDate; day--)
            {
                // A day runs from its shifted start to the next day's shifted start. The factories
                // go in as delegates, so the importer can create groups and activities on demand.
                foreach (Activity activity in this.googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => this.timelineEntityFactory.Create<Group>(timeline), () => this.timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, WindowsDayStartShiftHelper.AsStartDateTime(day, (TimeSpan)dayStartShift), WindowsDayStartShiftHelper.AsStartDateTime(day + 1, (TimeSpan)dayStartShift)).OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
