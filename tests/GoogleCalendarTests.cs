using System.Net;
using Google;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

[Collection("host")]
public class GoogleCalendarTests(HostFixture fixture)
{
    private const string WorkAndHome = """
        {"TypeName": "ManicTime/GoogleCalendar", "TimelineKey": "work-key", "Properties": {"CalendarsToShow": ["work@example.com", "home"]}}
        """;

    [Fact]
    public void DayView_GivesAGroupForEachChosenCalendar_WithItsTimedEventsInsideTheRange()
    {
        var activities = fixture.Host.LoadDayView(fixture.Timeline(WorkAndHome), Day, Day.AddDays(1), LoadTimeout);

        Assert.Equal(
            ["Work #ac725e: Review - Room 2 12-18 10:00-12-18 11:00", "Home #7bd148: Dentist 12-18 15:00-12-18 16:00"],
            activities.Select(Describe));
    }

    [Fact]
    public void Search_GoesDayByDay_FromTheLastDay()
    {
        var activities = fixture.Host.Search(fixture.Timeline(WorkAndHome), Day.AddDays(-1), Day.AddDays(2));

        Assert.Equal(
            ["Work #ac725e: Other day 12-20 10:00-12-20 11:00", "Home #7bd148: Dentist 12-18 15:00-12-18 16:00", "Work #ac725e: Review - Room 2 12-18 10:00-12-18 11:00"],
            activities.Select(Describe));
    }

    [Fact]
    public void DayView_ReportsTheServicesRefusal()
    {
        var timeline = fixture.Timeline(WorkAndHome.Replace("work-key", "revoked-key"));

        var error = Assert.ThrowsAny<Exception>(() => fixture.Host.LoadDayView(timeline, Day, Day.AddDays(1), LoadTimeout));
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.IsType<GoogleApiException>(Example.PluginHost.Innermost(error)).HttpStatusCode);
    }
}
