/*
 * Loads calendar events for the day view on a background work item, calling
 * OutlookCalendarImporter once per timeline over the requested local time range. onLoadComplete is
 * invoked per timeline with a single-entry dictionary, so results arrive as each timeline
 * finishes. If one timeline fails, the callback gets a null result for it along with the
 * exception, and loading continues with the remaining timelines.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }
        
        public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?> onLoadComplete)
        {
            // BeginLoad returns before any loading starts, and onLoadComplete runs on the worker
            // thread rather than on the caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // This cast throws for any timeline of another type, and the inner
                            // catch turns that into a null result for that timeline only.
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a =>
                            {
                                // The day start shift is read again from a fresh settings snapshot
                                // for each timeline.
                                var events = OutlookCalendarImporter.GetEvents(
                                    outlookCalendarTimeline.OutlookCalendars,
                                    outlookCalendarTimeline.UseCategories,
                                    () => this.timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                    () => this.timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                    fromLocalTime, toLocalTime,
                                    (TimeSpan)this.globalAppSettings.GetSnapshot().GetDayStartShift());

                                // Only the events are supplied, with an empty folder array and
                                // null as the third argument.
                                return new DayViewLoadResult(events, new Folder[] { }, null);
                            }), null);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);

                            // This catch also receives exceptions thrown by onLoadComplete itself,
                            // so the callback can run a second time for the same timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary<Timeline, Timeline, DayViewLoadResult?>(a => a, a => null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);

                    // This path runs only when something escapes the per-timeline handling, such
                    // as the callback throwing again inside the inner catch. Every timeline then
                    // gets a null result, including ones already reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary<Timeline, Timeline, DayViewLoadResult?>(a => a, a => null), exception);
                }
            });
        }
    }
}
