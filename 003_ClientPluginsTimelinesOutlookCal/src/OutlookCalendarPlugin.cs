/*
 * Registers the Outlook calendar source with the host. The configurator adds the day-view loader
 * and the activity fetcher as singletons and the wizard view model as transient. The [Plugin]
 * constructor then receives them, so the configurator must have run first. Under one type name it
 * registers a timeline type that allows several instances, factories for its timelines and
 * activities, the add-timeline wizard, a premium-priority source type with its help topic, the
 * day-view loader and the search fetcher.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        /// <summary>
        /// A translation key, not the shown text; the lambdas below translate it each time a name
        /// is asked for.
        /// </summary>
        private const string TimelineDisplayName = "Name_OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            const string typeName = BuiltInTimelineNames.OutlookCalendarName;

            var timelineType = new TimelineType(
                    pluginContext.Spec,
                    typeName,
                    () => translator.GetTranslation(TimelineDisplayName)).WithAllowMultipleInstances(true);
            // Each created timeline is an OutlookCalendarTimeline with an empty generic type name,
            // and its default display name is asked of its timeline type.
            timelineTypeRegistry.RegisterTimelineFactory(
                typeName,
                () => new OutlookCalendarTimeline(timelineType, typeName, "", x => x.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Activities created for this timeline type are SingleGroupActivity objects.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(typeName, () => new SingleGroupActivity());

            // The wizard is registered as a factory; because its view model is transient, each
            // call gives a new one.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(typeName, createAddOutlookCalendarSourceTimelineViewModel);

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(typeName, () => translator.GetTranslation(TimelineDisplayName), SourceType.SourceTypePriorityPremium)
                    .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

            sourceTypeRegistry.RegisterDayViewLoader(typeName, loader);

            sourceTypeRegistry.RegisterActivityFetcher(typeName, outlookCalendarActivityFetcher);
        }
    }

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // One loader and one fetcher serve every Outlook timeline, and these same instances
            // reach the plug-in constructor.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
