/*
 * Supplies calendar activities for a timeline one day at a time. It walks backwards from the end
 * date to the start date and asks OutlookCalendarImporter for each day's events, with groups and
 * activities built through the injected entity factory. Results are yielded lazily, newest day
 * first, and each day's events are sorted by descending end time.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }
        
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate,
            string query, bool matchAdditionalData)
        {
            // The day start shift is read once per enumeration. It sets each day's boundaries and
            // is also passed on to the importer.
            var dayStartShift = (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift();

            // Dates are integer day numbers, and counting down from endDate gives newest-first
            // output. For example, start 10 and end 12 query days 12, 11 and 10. If startDate is
            // greater than endDate, nothing is yielded.
            for (var date = endDate; date >= startDate; date--)
            {
                var outlookCalendarEvents = OutlookCalendarImporter.GetEvents(
                    ((OutlookCalendarTimeline)timeline).OutlookCalendars,
                    ((OutlookCalendarTimeline)timeline).UseCategories,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsStartDateTime(date + 1, dayStartShift),
                    dayStartShift);

                // The sort applies within one day only; the ordering across days comes from the
                // descending loop.
                foreach (var outlookCalendarEvent in outlookCalendarEvents.OrderByDescending(a => a.EndTime))
                {
                    yield return outlookCalendarEvent;
                }
            }
        }
    }
}
