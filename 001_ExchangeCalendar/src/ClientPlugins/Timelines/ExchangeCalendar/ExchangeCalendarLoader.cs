/*
 * Turns Exchange calendar entries into timeline activities and registers the pieces the host needs
 * to show them. The plugin constructor registers the timeline type, its timeline and entity
 * factories, the source type with its add-timeline view model, the day view loader and the
 * activity fetcher, all keyed by the same type name. GetEvents picks one of two back ends: the
 * legacy username/password service, or the Office 365 service when the timeline holds an access
 * token. Each back end returns its own item type, so the two GetActivities overloads map items the
 * same way: one shared group, all-day items filtered against the shifted day start, and timed
 * items clipped to the requested range.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Timelines.ExchangeCalendar.Wizard;

/// <summary>
/// Both names hold the same string, and every registration in the plugin constructor is keyed by
/// TimelineTypeName.
/// </summary>
public class ExchangeCalendarLoaderPluginConstants
{
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";

    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}

[Plugin]
public class ExchangeCalendarPlugin
{
    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        const string name = "ManicTime.Plugin.ExchangeCalendar.Name";

        // Multiple instances are allowed, so a user can add several Exchange calendar timelines
        // side by side.
        var timelineType = new TimelineType(
                pluginContext.Spec,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(name)).WithAllowMultipleInstances(true);
        // The factory builds a new timeline each time it is invoked; its display name falls back
        // to the timeline type's default name.
        timelineTypeRegistry.RegisterTimelineFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "", x => x.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Activities stored on this timeline type are created as SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);

        sourceTypeRegistry.RegisterSourceType(
            new SourceType(
                    ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                    () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Source.Name"),
                    SourceType.SourceTypePriorityPremium)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("IconExchangeCalendar.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Source.Description")));

        sourceTypeRegistry.RegisterDayViewLoader(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            loader);

        sourceTypeRegistry.RegisterActivityFetcher(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            exchangeCalendarActivityFetcher);
    }
}

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    /// <summary>
    /// The loader, fetcher and Office 365 services are shared singletons, while the add-timeline
    /// view model is transient, so each resolution yields a fresh one.
    /// </summary>
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<Office365Authentication>();
    }
}

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// Blocks on the Office 365 call through Result, so the caller's thread waits for the whole
    /// fetch.
    /// </summary>
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
        // Stored credentials take precedence over an access token. A Password without a Username
        // skips the legacy path and falls through to the token check.
        if (timeline.Properties.TryGetValue("Password", out var password))
        {
            if (timeline.Properties.TryGetValue("Username", out var username))
            {
                // The stored password is passed through decryptPassword before it reaches the
                // legacy service.
                var events = ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)password), from, to);
                return GetActivities(getNewActivity, getNewGroup, events.ToArray(), from, to, dayStartShift);
            }
        }

        if (timeline.AccessToken != null)
        {
            var response = office365CalendarService.GetCalendarItems(from, to, timeline).Result;
            return GetActivities(getNewActivity, getNewGroup, response, from, to, dayStartShift);
        }

        // Reached when neither a username/password pair nor an access token is present on the
        // timeline.
        throw new Exception("Bad configuration");
    }

    private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, Office365CalendarItem[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        // Every activity returned from one call shares this single group instance.
        var group = getNewGroup();
        group.DisplayName = "ManicTime.Plugin.ExchangeCalendar.Name";
        group.DisplayKey = group.DisplayName;
        group.SourceId = "ManicTime.Plugin.ExchangeCalendar.Name";
        group.Color = ColorHelper.RgbValuesToColor(0xA9, 0xD9, 0xEE);
        var activities = new List<Activity>();
        foreach (var item in calendarItems)
        {
            // An all-day item is kept only when its start equals from shifted by dayStartShift;
            // all-day items starting on any other day are skipped. Here the item start is compared
            // without conversion to local time.
            if (item.isAllDay && from.GetShiftedTime(dayStartShift) != item.start.dateTime)
            {
                continue;
            }

            {
                var activity = getNewActivity();
                activity.SourceId = item.id;
                // Builds "Subject (Location) [Cat1, Cat2]", dropping the parts that are empty. For
                // example, subject Standup, location Room 1 and category Team give "Standup (Room
                // 1) [Team]".
                activity.DisplayName = item.subject + (string.IsNullOrEmpty(item.location.displayName) ? "" : $" ({item.location.displayName})") + (item.categories == null || item.categories.Count == 0 ? "" : $" [{string.Join(", ", item.categories)}]");
                activity.Group = group;
                // The bare subject is kept separately from the decorated display name.
                activity.AdditionalData = item.subject;
                if (item.isAllDay)
                {
                    // All-day items cover the whole requested range and are marked inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed items are converted to local time and clipped to [from, to]. For
                    // example, with from 09:00 and to 17:00, an item running 08:00 to 10:00
                    // becomes 09:00 to 10:00.
                    activity.StartTime = from > item.start.dateTime.ToLocalTime() ? from : item.start.dateTime.ToLocalTime();
                    activity.EndTime = to < item.end.dateTime.ToLocalTime() ? to : item.end.dateTime.ToLocalTime();
                }

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }

    /// <summary>
    /// Mirrors the Office 365 overload for the legacy service's item type, with the same group, the
    /// same naming and the same clipping.
    /// </summary>
    private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItemTypes, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var group = getNewGroup();
        group.DisplayName = "ManicTime.Plugin.ExchangeCalendar.Name";
        group.DisplayKey = group.DisplayName;
        group.SourceId = "ManicTime.Plugin.ExchangeCalendar.Name";
        group.Color = ColorHelper.RgbValuesToColor(0xA9, 0xD9, 0xEE);
        var activities = new List<Activity>();
        for (var i = 0; i < calendarItemTypes.Length; i++)
        {
            var item = calendarItemTypes[i];
            // Unlike the Office 365 overload, this check converts the item start to local time
            // before comparing it with the shifted day start.
            if (item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
            {
                continue;
            }

            {
                var activity = getNewActivity();
                // The item's Exchange id becomes the activity SourceId.
                activity.SourceId = item.ItemId.Id;
                activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location) ? "" : $" ({item.Location})") + (item.Categories == null || item.Categories.Length == 0 ? "" : $" [{string.Join(", ", item.Categories)}]");
                activity.Group = group;
                activity.AdditionalData = item.Subject;
                if (item.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // The start and end are clipped to the requested range exactly as in the
                    // Office 365 overload.
                    activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                    activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
                }

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }
}
