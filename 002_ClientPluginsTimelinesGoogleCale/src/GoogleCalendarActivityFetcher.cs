using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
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
            DayStartShift dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
            for (int day = endDate; day >= startDate; day--)
            {
                foreach (Activity activity in ((IEnumerable<Activity>)this.googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, (Func<Group>)(() => this.timelineEntityFactory.Create<Group>(timeline)), (Func<Activity>)(() => this.timelineEntityFactory.Create<Activity>(timeline)), ((GoogleCalendarTimeline)timeline).CalendarsToShow, Finkit.ManicTime.Common.WindowsDayStartShiftHelper.AsStartDateTime(day, (TimeSpan)dayStartShift), Finkit.ManicTime.Common.WindowsDayStartShiftHelper.AsStartDateTime(day + 1, (TimeSpan)dayStartShift))).OrderByDescending<Activity, DateTimeOffset>((Func<Activity, DateTimeOffset>)(a => a.EndTime)))
                {
                    Activity resultActivity = activity;
                    yield return resultActivity;
                }
            }
        }
    }
}
