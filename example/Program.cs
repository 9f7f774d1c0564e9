// The host's part, run from a console: loads the plug-ins, prints what they registered, then answers one
// command a line (see README.md) until the input ends.
using System.Globalization;
using System.Text.RegularExpressions;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// Defaults to the folder "content" under the current directory and is made absolute.
var contentDir = Path.GetFullPath(args.Length > 0 ? args[0] : "content");
// Does nothing when the folder already exists.
Directory.CreateDirectory(contentDir);
var host = PluginHost.Load(contentDir);

Console.WriteLine($"plug-in content folder: {contentDir}");
foreach (var plugin in host.Plugins)
    Console.WriteLine($"plug-in: {plugin.GetType().FullName}");
foreach (var (typeName, timelineType) in host.Timelines.TimelineTypes)
{
    Console.WriteLine($"timeline type {typeName} \"{timelineType.GetDefaultDisplayName()}\": "
        + $"day view {host.Sources.DayViewLoaders.GetValueOrDefault(typeName)?.GetType().Name ?? "none"}, "
        + $"search {host.Sources.ActivityFetchers.GetValueOrDefault(typeName)?.GetType().Name ?? "none"}, "
        + $"wizard {(host.Sources.AddTimelineViewModelFactories.ContainsKey(typeName) ? "yes" : "no")}");
}
foreach (var sourceType in host.Sources.SourceTypes.Values)
    Console.WriteLine($"source type {sourceType.Name} \"{sourceType.GetDisplayName()}\"");
foreach (var retriever in host.DocumentRetrievers)
    Console.WriteLine($"document retriever: {retriever.GetType().FullName}");
foreach (var provider in host.StatusProviders)
    Console.WriteLine($"status provider: {provider.GetType().FullName}");
foreach (var (plugin, reason) in host.Failures)
    Console.WriteLine($"not loaded: {plugin}: {reason}");

string line;
while ((line = Console.ReadLine()) != null)
{
    // A word is either quoted text or a run of non-blanks. `document notepad 42 "a b.txt -
    // Notepad"` gives document, notepad, 42 and a b.txt - Notepad. Quotes can't be escaped, and ""
    // gives an empty word.
    var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
    if (words.Length == 0)
        continue;
    try
    {
        switch (words[0])
        {
            case "document":
                // A missing word throws IndexOutOfRangeException and a non-number fails int.Parse;
                // both are caught below and printed. The fifth word, the product major version, is
                // optional.
                var application = new ApplicationInfo
                {
                    ProcessName = words[1],
                    ProcessId = int.Parse(words[2]),
                    WindowTitle = words[3],
                    ProductMajorPart = words.Length > 4 ? int.Parse(words[4]) : null
                };
                var document = host.GetDocument(application,
                    (retriever, ex) => Console.WriteLine($"error from {retriever.GetType().Name}: {PluginHost.Innermost(ex).Message}"));
                Console.WriteLine(document == null
                    ? "document: none"
                    : $"document: group {document.DocumentGroupName} | name {document.DocumentName} | type {document.DocumentType} | title {document.Title}");
                break;
            case "status":
                // Usage: status <process name> <process id>.
                var status = host.GetStatus(new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) });
                Console.WriteLine($"status: {status?.ToString() ?? "none"}");
                break;
            case "dayview":
                // Usage: dayview <timeline file> <from> <to>; the load waits 60 seconds at most.
                Print(host.LoadDayView(host.LoadTimeline(words[1]), ParseDate(words[2]), ParseDate(words[3]), TimeSpan.FromSeconds(60)));
                break;
            case "search":
                // Usage: search <timeline file> <first day> <last day>.
                Print(host.Search(host.LoadTimeline(words[1]), ParseDate(words[2]), ParseDate(words[3])));
                break;
            default:
                Console.WriteLine($"unknown command: {words[0]}");
                break;
        }
    }
    catch (Exception ex)
    {
        // Reports the innermost message, so wrapped errors show the underlying cause.
        Console.WriteLine($"error: {PluginHost.Innermost(ex).Message}");
    }
}

// The invariant culture makes ISO-style text parse the same on every machine culture.
static DateTime ParseDate(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture);

static void Print(Activity[] activities)
{
    Console.WriteLine($"activities: {activities.Length}");
    foreach (var activity in activities)
    {
        // The colour prints as six hex digits, so 255 gives #0000ff.
        var group = activity.Group == null ? "-" : $"{activity.Group.DisplayName} #{activity.Group.Color:x6}";
        // Start and end times are converted to the machine's local time before printing.
        Console.WriteLine($"  {group} | {activity.DisplayName} | {activity.StartTime.LocalDateTime:yyyy-MM-dd HH:mm} - "
            + $"{activity.EndTime.LocalDateTime:yyyy-MM-dd HH:mm} | {string.Join(", ", activity.TagNames)}");
    }
}
