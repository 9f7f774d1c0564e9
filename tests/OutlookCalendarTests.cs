/*
 * Tests the Outlook calendar timeline's day view, search and wizard against folder data named by
 * the OUTLOOK_DATA environment variable. xUnit builds a new instance for each test, so the
 * constructor writes the data file and sets the variable before each test, and Dispose clears it.
 * The variable is process-wide, so these tests depend on nothing running in parallel. Timeline
 * builds a timeline that chooses the Calendar and Team folders with their colors and a
 * UseCategories flag.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Shared.Wizard;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

[Collection("host")]
public class OutlookCalendarTests : IDisposable
{
    /// <summary>
    /// Birthdays is a folder the timeline doesn't choose, so its item appears only in the wizard's
    /// list; Later lies after every range used.
    /// </summary>
    private const string OutlookData = """
        {"Name": "Calendar", "EntryID": "cal-main", "Items": [
          {"EntryID": "a1", "Subject": "Planning", "Start": "2026-12-18T09:00:00", "End": "2026-12-18T10:00:00", "Location": "Room 3", "Categories": "Blue, Green"},
          {"EntryID": "a2", "Subject": "Overnight", "Start": "2026-12-17T23:00:00", "End": "2026-12-18T01:00:00"},
          {"EntryID": "a3", "Subject": "Company day", "Start": "2026-12-18T00:00:00", "End": "2026-12-19T00:00:00", "AllDayEvent": true},
          {"EntryID": "a4", "Subject": "Later", "Start": "2026-12-21T09:00:00", "End": "2026-12-21T10:00:00"}],
         "Folders": [
          {"Name": "Team", "EntryID": "cal-team", "Items": [
            {"EntryID": "t1", "Subject": "Team lunch", "Start": "2026-12-18T12:00:00", "End": "2026-12-18T13:00:00", "Categories": "Red"}]},
          {"Name": "Birthdays", "EntryID": "cal-bday", "Items": [
            {"EntryID": "b1", "Subject": "Ann", "Start": "2026-12-18T08:00:00", "End": "2026-12-18T08:30:00"}]}]}
        """;

    private readonly HostFixture fixture;

    public OutlookCalendarTests(HostFixture fixture)
    {
        this.fixture = fixture;
        // The file is kept in the fixture folder, so it goes away when the fixture deletes that
        // folder.
        var dataFile = Path.Combine(fixture.Folder, "outlook.json");
        File.WriteAllText(dataFile, OutlookData);
        Environment.SetEnvironmentVariable("OUTLOOK_DATA", dataFile);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("OUTLOOK_DATA", null);

    [Fact]
    public void DayView_GivesAGroupForEachChosenCalendar_WithItsAppointmentsClippedToTheRange()
    {
        // Overnight is clipped to start at midnight and Company day spans the whole day;
        // categories follow the Categories text because UseCategories is true.
        var activities = fixture.Host.LoadDayView(Timeline(useCategories: true), Day, Day.AddDays(1), LoadTimeout);

        Assert.Equal(
            [
                "Calendar #5e81ac: Planning (Room 3) [Blue, Green] 12-18 09:00-12-18 10:00",
                "Calendar #5e81ac: Overnight 12-18 00:00-12-18 01:00",
                "Calendar #5e81ac: Company day 12-18 00:00-12-19 00:00",
                "Team #ff0000: Team lunch [Red] 12-18 12:00-12-18 13:00"
            ],
            activities.Select(Describe));
        // The all-day appointment comes back inactive.
        Assert.False(activities.Single(a => a.DisplayName == "Company day").IsActive);
    }

    [Fact]
    public void Search_GoesDayByDay_WithoutCategoriesWhenTheTimelineDoesNotUseThem()
    {
        // The range runs from Day-1 through Day. Day's appointments come first, with Company day
        // ahead of the timed ones from the latest start, then the Overnight piece before midnight;
        // categories are dropped.
        var activities = fixture.Host.Search(Timeline(useCategories: false), Day.AddDays(-1), Day);

        Assert.Equal(
            [
                "Calendar #5e81ac: Company day 12-18 00:00-12-19 00:00",
                "Team #ff0000: Team lunch 12-18 12:00-12-18 13:00",
                "Calendar #5e81ac: Planning (Room 3) 12-18 09:00-12-18 10:00",
                "Calendar #5e81ac: Overnight 12-18 00:00-12-18 01:00",
                "Calendar #5e81ac: Overnight 12-17 23:00-12-18 00:00"
            ],
            activities.Select(Describe));
    }

    [Fact]
    public void DayView_ReportsThatOutlookIsNotRunning()
    {
        // Without OUTLOOK_DATA the load is expected to fail with the COM code MK_E_UNAVAILABLE in
        // its message.
        Environment.SetEnvironmentVariable("OUTLOOK_DATA", null);

        var error = Assert.ThrowsAny<Exception>(() => fixture.Host.LoadDayView(Timeline(useCategories: true), Day, Day.AddDays(1), LoadTimeout));
        Assert.Contains("MK_E_UNAVAILABLE", error.Message);
    }

    [Fact]
    public void Wizard_ListsOutlooksCalendarFolders_WithTheEditedTimelinesCalendarsChecked()
    {
        var wizard = (AddOutlookCalendarSourceTimelineViewModel)fixture.Host.Sources.AddTimelineViewModelFactories[BuiltInTimelineNames.OutlookCalendarName]();
        wizard.State = new TimelineEditorWizardState { EditedTimeline = Timeline(useCategories: false) };

        // No wait follows, so the folder list is expected to be filled when OnViewLoaded returns.
        wizard.OnViewLoaded(false);

        // Nested folders are listed after the root folder, in data order, and Birthdays is
        // included even though it isn't chosen.
        Assert.Equal(["Calendar", "Team", "Birthdays"], wizard.OutlookCalendars.Select(c => c.OutlookCalendarFolder.Name));
        // The checked folders are those whose ids the edited timeline lists.
        Assert.Equal(["cal-main", "cal-team"], wizard.OutlookCalendars.Where(c => c.IsChecked).Select(c => c.OutlookCalendarFolder.Id));
        Assert.True(wizard.MultipleCalendars);
        Assert.False(wizard.UseCategories);
    }

    /// <summary>
    /// Colors are decimal RGB: 6193580 is 0x5E81AC and 16711680 is 0xFF0000, which give the #5e81ac
    /// and #ff0000 in the expected strings.
    /// </summary>
    private OutlookCalendarTimeline Timeline(bool useCategories) => (OutlookCalendarTimeline)fixture.Timeline($$"""
        {"TypeName": "{{BuiltInTimelineNames.OutlookCalendarName}}", "Properties": {"UseCategories": {{(useCategories ? "true" : "false")}}, "OutlookCalendars": [
          {"Name": "Calendar", "OutlookCalendarId": "cal-main", "Color": 6193580}, {"Name": "Team", "OutlookCalendarId": "cal-team", "Color": 16711680}]} }
        """);
}
