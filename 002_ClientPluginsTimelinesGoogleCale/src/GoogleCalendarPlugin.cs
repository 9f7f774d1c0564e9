/*
 * Registers the Google Calendar integration with the client while the plugin is constructed. It
 * adds a timeline type that allows multiple instances, a factory producing GoogleCalendarTimeline
 * objects, and a SingleGroupActivity entity factory. It also registers the add-timeline view
 * model, a premium-priority source type with a help topic, and the day view loader and activity
 * fetcher. All registrations except the source type are keyed by TimelineTypeName.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Both constants hold the same string; the source type is registered under SourceTypeName
        /// and everything else under TimelineTypeName.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        /// <summary>
        /// This is a translation key, not display text; it is resolved through the translator each
        /// time the lambdas below run.
        /// </summary>
        private const string TimelineDisplayName = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            var timelineType = new TimelineType(
                    pluginContext.Spec,
                    TimelineTypeName,
                    () => translator.GetTranslation(TimelineDisplayName)).WithAllowMultipleInstances(true);
            // Each new timeline takes its display name from the timeline type's default display
            // name.
            timelineTypeRegistry.RegisterTimelineFactory(
                TimelineTypeName,
                () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, "", x => x.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Entities created for this timeline type through the timeline entity factory come
            // from this registration.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
                TimelineTypeName,
                () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(
                        SourceTypeName,
                        () => translator.GetTranslation(TimelineDisplayName),
                        SourceType.SourceTypePriorityPremium)
                    .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

            // The loader is registered under the timeline type, so day views of these timelines
            // are served by GoogleCalendarDayViewLoader.
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);

            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        }
    }
}
