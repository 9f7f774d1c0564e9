/*
 * Runs the Google calendar timeline through the host's day view, search and add-timeline wizard
 * against the fixture's calendar data. WorkAndHome selects the token file saved under work-key and
 * two of the data's three calendars. Replacing the key with revoked-key selects a token the data
 * doesn't accept, which the failure tests rely on. Failures are checked through the innermost
 * GoogleApiException and its HTTP status.
 */
using System.Net;
using System.Reflection;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Google;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

[Collection("host")]
public class GoogleCalendarTests(HostFixture fixture)
{
    /// <summary>
    /// CalendarsToShow lists work and home but not hidden, so the hidden calendar's event never
    /// appears.
    /// </summary>
    private const string WorkAndHome = """
        {"TypeName": "ManicTime/GoogleCalendar", "TimelineKey": "work-key", "Properties": {"CalendarsToShow": ["work@example.com", "home"]}}
        """;

    [Fact]
    public void DayView_GivesAGroupForEachChosenCalendar_WithItsTimedEventsClippedToTheRange()
    {
        // Each chosen calendar becomes a group named by its summary with its background color.
        // Timed events are clipped, so Late ends at midnight, and the all-day Offsite event is not
        // shown.
        var activities = fixture.Host.LoadDayView(fixture.Timeline(WorkAndHome), Day, Day.AddDays(1), LoadTimeout);

        Assert.Equal(
            [
                "Work #ac725e: Review - Room 2 12-18 10:00-12-18 11:00", "Work #ac725e: Late 12-18 23:00-12-19 00:00",
                "Home #7bd148: Early 12-18 00:00-12-18 00:30", "Home #7bd148: Dentist 12-18 15:00-12-18 16:00"
            ],
            activities.Select(Describe));
    }

    [Fact]
    public void Search_GoesDayByDay_FromTheLastDay()
    {
        // The range runs from Day-1 through Day+2. The expected order goes from the last day
        // backwards and, within a day, from the latest start; Late is split at midnight into one
        // piece on each day.
        var activities = fixture.Host.Search(fixture.Timeline(WorkAndHome), Day.AddDays(-1), Day.AddDays(2));

        Assert.Equal(
            [
                "Work #ac725e: Other day 12-20 10:00-12-20 11:00", "Work #ac725e: Late 12-19 00:00-12-19 01:00",
                "Work #ac725e: Late 12-18 23:00-12-19 00:00", "Home #7bd148: Dentist 12-18 15:00-12-18 16:00",
                "Work #ac725e: Review - Room 2 12-18 10:00-12-18 11:00", "Home #7bd148: Early 12-18 00:00-12-18 00:30"
            ],
            activities.Select(Describe));
    }

    [Fact]
    public void DayView_ReportsTheServicesRefusal()
    {
        var timeline = fixture.Timeline(WorkAndHome.Replace("work-key", "revoked-key"));

        var error = Assert.ThrowsAny<Exception>(() => fixture.Host.LoadDayView(timeline, Day, Day.AddDays(1), LoadTimeout));
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.IsType<GoogleApiException>(Example.PluginHost.Innermost(error)).HttpStatusCode);
    }

    [Fact]
    public void Wizard_EditingWhenTheCalendarListFails_ShowsTheError_AndSavesNothing()
    {
        // The wizard comes from the factory registered under the Google timeline type name.
        var wizard = (AddGoogleCalendarTimelineViewModel)fixture.Host.Sources.AddTimelineViewModelFactories[GoogleCalendarPlugin.TimelineTypeName]();
        wizard.State = new TimelineEditorWizardState { EditedTimeline = fixture.Timeline(WorkAndHome.Replace("work-key", "revoked-key")) };

        // The calendar list finishes loading after OnViewLoaded returns, so SpinUntil waits up to
        // LoadTimeout for Error to be set.
        wizard.OnViewLoaded(false);
        Assert.True(SpinWait.SpinUntil(() => wizard.Error != null, LoadTimeout));
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.IsType<GoogleApiException>(Example.PluginHost.Innermost(wizard.Error)).HttpStatusCode);

        // TryToSaveCore is private and is taken by reflection; with no calendar list it refuses to
        // save and replaces the error with an ArgumentException.
        var save = typeof(AddGoogleCalendarTimelineViewModel).GetMethod("TryToSaveCore", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.False((bool)save.Invoke(wizard, null)!);
        Assert.IsType<ArgumentException>(wizard.Error);
    }
}
