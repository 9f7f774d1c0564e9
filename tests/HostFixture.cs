/*
 * Builds one PluginHost for every test class in the host collection. The constructor writes Google
 * tokens and calendar data into a fresh temp folder and then loads the plug-ins from it, and
 * Dispose deletes that folder. The helpers build timelines from JSON files in the same folder,
 * ApplicationInfo values for document lookups, and the Describe strings that tests compare. Tests
 * run one at a time across the assembly, because they share this host and its folder and a test
 * class sets a process-wide environment variable.
 */
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Classes marked [Collection("host")] receive the one HostFixture that xUnit creates for the
/// collection and disposes after its last test.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>
/// The plug-ins loaded once, as the example loads them, with a Google token saved in their content folder and the
/// stand-in calendar service's data written to the file that CALENDAR_DATA names.
/// </summary>
public class HostFixture : IDisposable
{
    /// <summary>
    /// The token that the calendar data accepts for Exchange timelines.
    /// </summary>
    public const string GraphToken = "graph-token";
    public static readonly DateTime Day = new(2026, 12, 18);
    /// <summary>
    /// Bounds both day view loads and the wait for wizard errors.
    /// </summary>
    public static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(60);

    public HostFixture()
    {
        // Folder is set by its initializer before this body runs, so it already holds a fresh path
        // here.
        Directory.CreateDirectory(Folder);
        SaveGoogleToken("work-key", "google-token");
        SaveGoogleToken("revoked-key", "revoked-token");
        // CALENDAR_DATA, when set, chooses where the data is written; otherwise it goes to
        // calendar.json in the folder.
        File.WriteAllText(Environment.GetEnvironmentVariable("CALENDAR_DATA") ?? Path.Combine(Folder, "calendar.json"), CalendarData);
        // The host is loaded last, once the token files and data are in the folder.
        Host = PluginHost.Load(Folder);
    }

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>
    /// A GUID in N format (32 hex digits) keeps each fixture's folder apart.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
    public PluginHost Host { get; }

    /// <summary>A timeline from its file, as the example reads it.</summary>
    public Timeline Timeline(string json)
    {
        // Each call writes a new file, so timelines never overwrite each other, and all of them go
        // away with the folder.
        var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        return Host.LoadTimeline(path);
    }

    /// <summary>
    /// The $$ prefix makes {{token}} the interpolation and leaves single braces as literal JSON;
    /// each call loads a new timeline file.
    /// </summary>
    public Timeline ExchangeTimeline(string token) => Timeline($$"""
        {"TypeName": "ManicTime/ExchangeCalendar", "Properties": {
          "ExchangeCalendarTimeline.AccessToken": "{{token}}",
          "ExchangeCalendarTimeline.ValidUntilUtc": "2099-01-01T00:00:00.0000000Z",
          "ExchangeCalendarTimeline.SerializedTokenCache": [1, 2, 3],
          "ExchangeCalendarTimeline.SerializedTokenCacheFormat": "MsalV3"} }
        """);

    public static ApplicationInfo Application(string processName, int processId, string windowTitle = "", int? productMajorPart = null) =>
        new() { ProcessName = processName, ProcessId = processId, WindowTitle = windowTitle, ProductMajorPart = productMajorPart };

    /// <summary>
    /// The color prints as six lowercase hex digits, so 6193580 becomes #5e81ac; with no group the
    /// prefix is left off, giving for example "Standup 12-18 09:00-12-18 09:30".
    /// </summary>
    public static string Describe(Activity activity) =>
        (activity.Group == null ? "" : $"{activity.Group.DisplayName} #{activity.Group.Color:x6}: ")
        + $"{activity.DisplayName} {activity.StartTime:MM-dd HH:mm}-{activity.EndTime:MM-dd HH:mm}";

    /// <summary>
    /// The file name ends with the timeline key, so WorkAndHome's TimelineKey finds the work-key
    /// file. expires_in is 315360000 seconds, which is 3650 days after Issued, and Issued is set to
    /// now.
    /// </summary>
    private void SaveGoogleToken(string timelineKey, string accessToken) =>
        File.WriteAllText(Path.Combine(Folder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + timelineKey), $$"""
            {"access_token": "{{accessToken}}", "token_type": "Bearer", "expires_in": 315360000,
             "Issued": "{{DateTime.Now:O}}", "IssuedUtc": "{{DateTime.UtcNow:O}}"}
            """);

    /// <summary>
    /// graph holds the Exchange events and their accepted token. google holds the color palette and
    /// three calendars, of which the timelines choose two. All-day entries are marked by isAllDay
    /// or by a date without a time.
    /// </summary>
    private const string CalendarData = """
        {
          "graph": {"token": "graph-token", "events": [
            {"id": "e1", "subject": "Standup", "isAllDay": false, "start": {"dateTime": "2026-12-18T09:00:00.0000000", "timeZone": "UTC"},
             "end": {"dateTime": "2026-12-18T09:30:00.0000000", "timeZone": "UTC"}, "location": {"displayName": "Room 1"},
             "categories": ["Team", "Daily"], "lastModifiedDateTime": "2026-12-10T08:00:00Z"},
            {"id": "e2", "subject": "Night shift", "isAllDay": false, "start": {"dateTime": "2026-12-17T22:00:00.0000000", "timeZone": "UTC"},
             "end": {"dateTime": "2026-12-18T02:00:00.0000000", "timeZone": "UTC"}, "location": {"displayName": ""},
             "categories": [], "lastModifiedDateTime": "2026-12-16T08:00:00Z"},
            {"id": "e3", "subject": "Holiday", "isAllDay": true, "start": {"dateTime": "2026-12-18T00:00:00.0000000", "timeZone": "UTC"},
             "end": {"dateTime": "2026-12-19T00:00:00.0000000", "timeZone": "UTC"}, "location": {"displayName": ""},
             "categories": [], "lastModifiedDateTime": "2026-12-12T08:00:00Z"},
            {"id": "e4", "subject": "Next week", "isAllDay": false, "start": {"dateTime": "2026-12-25T09:00:00.0000000", "timeZone": "UTC"},
             "end": {"dateTime": "2026-12-25T10:00:00.0000000", "timeZone": "UTC"}, "location": {"displayName": ""},
             "categories": [], "lastModifiedDateTime": "2026-12-17T08:00:00Z"}]},
          "google": {"token": "google-token",
            "colors": {"1": {"background": "#ac725e", "foreground": "#1d1d1d"}, "2": {"background": "#7bd148", "foreground": "#1d1d1d"}},
            "calendars": [
              {"id": "work@example.com", "summary": "Work", "colorId": "1", "backgroundColor": "#ac725e", "events": [
                {"id": "g1", "summary": "Review", "location": "Room 2", "start": {"dateTime": "2026-12-18T10:00:00Z"}, "end": {"dateTime": "2026-12-18T11:00:00Z"}},
                {"id": "g2", "summary": "Offsite", "start": {"date": "2026-12-18"}, "end": {"date": "2026-12-19"}},
                {"id": "g3", "summary": "Late", "start": {"dateTime": "2026-12-18T23:00:00Z"}, "end": {"dateTime": "2026-12-19T01:00:00Z"}},
                {"id": "g4", "summary": "Other day", "start": {"dateTime": "2026-12-20T10:00:00Z"}, "end": {"dateTime": "2026-12-20T11:00:00Z"}}]},
              {"id": "home", "summary": "Home", "colorId": "2", "backgroundColor": "#7bd148", "events": [
                {"id": "h0", "summary": "Early", "start": {"dateTime": "2026-12-18T00:00:00Z"}, "end": {"dateTime": "2026-12-18T00:30:00Z"}},
                {"id": "h1", "summary": "Dentist", "start": {"dateTime": "2026-12-18T15:00:00Z"}, "end": {"dateTime": "2026-12-18T16:00:00Z"}}]},
              {"id": "hidden", "summary": "Hidden", "colorId": "2", "backgroundColor": "#7bd148", "events": [
                {"id": "x1", "summary": "Not chosen", "start": {"dateTime": "2026-12-18T12:00:00Z"}, "end": {"dateTime": "2026-12-18T13:00:00Z"}}]}]}
        }
        """;
}
