/*
 * Exercises the Exchange calendar timeline through the host's day view and search, and directly
 * through ExchangeCalendarImporter.GetEvents. All calls run against the fixture's calendar data,
 * which accepts only the token it lists. HoldToken writes a token into the shared
 * Office365Credentials before a call, so a test can make the shared credentials disagree with the
 * token saved in the timeline. Expected activities are compared as Describe strings.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

[Collection("host")]
public class ExchangeCalendarTests(HostFixture fixture)
{
    [Fact]
    public void DayView_ShowsTheRangesEventsWithSubjectAndTimes_FromTheTimelinesSavedToken()
    {
        // The shared credentials get a token the data doesn't accept, yet results still come back,
        // so the day view uses the timeline's own token.
        HoldToken("stale-token");
        var activities = fixture.Host.LoadDayView(fixture.ExchangeTimeline(GraphToken), Day, Day.AddDays(1), LoadTimeout);

        // The day view keeps events whole, so Night shift keeps its start on the evening before;
        // activities carry no group, location or categories, and Next week lies outside the range.
        Assert.Equal(
            ["Standup 12-18 09:00-12-18 09:30", "Night shift 12-17 22:00-12-18 02:00", "Holiday 12-18 00:00-12-19 00:00"],
            activities.Select(Describe));
    }

    [Fact]
    public void Search_GivesTheLastUpdateOfTheDaysEvents()
    {
        HoldToken("stale-token");
        // The search gives one activity for the range, not one activity per event.
        var activity = Assert.Single(fixture.Host.Search(fixture.ExchangeTimeline(GraphToken), Day, Day));

        // Its start is the latest lastModifiedDateTime among the events on Day. Standup, Night
        // shift and Holiday were changed 8, 2 and 6 days before Day, so Night shift's 08:00 two
        // days before wins. Next week's later change doesn't count, because that event lies
        // outside the range.
        Assert.Equal(new DateTimeOffset(2026, 12, 16, 8, 0, 0, TimeSpan.Zero), activity.StartTime);
        Assert.Equal(["Calendar", "Last update"], activity.TagNames);
        // No event lies ten days later, so that search gives nothing.
        Assert.Empty(fixture.Host.Search(fixture.ExchangeTimeline(GraphToken), Day.AddDays(10), Day.AddDays(10)));
    }

    [Fact]
    public void DayView_ReportsTheServicesRefusal()
    {
        // The service refuses an expired token, and the refusal's text reaches the thrown
        // exception.
        var error = Assert.ThrowsAny<Exception>(() => fixture.Host.LoadDayView(fixture.ExchangeTimeline("expired-token"), Day, Day.AddDays(1), LoadTimeout));
        Assert.Contains("Unauthorized", error.Message);
    }

    [Fact]
    public void Importer_TokenPath_GivesTheGroupAndClipsToTheRange_WithAllDayEventsOnTheirDayOnly()
    {
        var activities = GetEvents(GraphToken, Day, Day.AddDays(1));

        // Every activity shares one group from the group factory, with this display name and
        // color.
        var group = activities.Select(a => a.Group).Distinct().Single();
        Assert.Equal(("ManicTime.Plugin.ExchangeCalendar.Name", 0xA9D9EE), (group.DisplayName, group.Color));
        // Unlike the day view, the importer adds the location in parentheses and the categories in
        // brackets, and clips Night shift to start at the range's midnight; the slice drops the
        // group prefix that Describe adds.
        Assert.Equal(
            ["Standup (Room 1) [Team, Daily] 12-18 09:00-12-18 09:30", "Night shift 12-18 00:00-12-18 02:00", "Holiday 12-18 00:00-12-19 00:00"],
            activities.Select(Describe).Select(d => d[(d.IndexOf(": ") + 2)..]));
        // The all-day event is imported inactive.
        Assert.Equal([true, true, false], activities.Select(a => a.IsActive));

        // With the range starting at 08:00, Holiday is left out even though it still overlaps the
        // range, so an all-day event is dropped unless the range covers its start.
        Assert.DoesNotContain("Holiday", GetEvents(GraphToken, Day.AddHours(8), Day.AddDays(1)).Select(a => a.DisplayName));
    }

    [Fact]
    public void Importer_FailsWithTheServicesAnswer_AndThePasswordPathStopsAtItsHiddenAddress()
    {
        // The importer wraps the failure: its own message and the service's refusal are looked for
        // in the inner exception when there is one, and otherwise in the exception itself.
        var error = Assert.ThrowsAny<Exception>(() => GetEvents("expired-token", Day, Day.AddDays(1)));
        Assert.Contains("Error loading office calendar", error.InnerException?.Message ?? error.Message);
        Assert.Contains("Unauthorized", error.InnerException?.Message ?? error.Message);

        // Setting Username and Password sends the importer down its password path, which ends in a
        // NotSupportedException.
        var timeline = (ExchangeCalendarTimeline)fixture.ExchangeTimeline(GraphToken);
        timeline.Properties["Username"] = "user@example.com";
        timeline.Properties["Password"] = "secret";
        // The password function returns its argument unchanged, and bare Group and
        // SingleGroupActivity factories are used here instead of the host's.
        error = Assert.ThrowsAny<Exception>(() => ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new SingleGroupActivity(),
            Day, Day.AddDays(1), fixture.Host.Services.GetRequiredService<Office365CalendarService>(), password => password, TimeSpan.Zero));
        Assert.IsType<NotSupportedException>(Example.PluginHost.Innermost(error));
    }

    /// <summary>The shared credentials hold this token, as the wizard leaves them.</summary>
    private void HoldToken(string token) =>
        fixture.Host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions((ExchangeCalendarTimeline)fixture.ExchangeTimeline(token));

    /// <summary>
    /// Holds the same token in the shared credentials and in the timeline, and builds groups and
    /// activities through the host's timeline factory bound to that timeline.
    /// </summary>
    private Activity[] GetEvents(string token, DateTime from, DateTime to)
    {
        HoldToken(token);
        var timeline = (ExchangeCalendarTimeline)fixture.ExchangeTimeline(token);
        return ExchangeCalendarImporter.GetEvents(timeline,
            () => fixture.Host.Timelines.Create<Group>(timeline), () => fixture.Host.Timelines.Create<Activity>(timeline),
            from, to, fixture.Host.Services.GetRequiredService<Office365CalendarService>(), password => password, TimeSpan.Zero);
    }
}
