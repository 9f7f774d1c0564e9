/*
 * Checks four parts of the custom-title plug-in separately: the watcher on the rules file, the
 * cache of the last document found for a window, the matching of a recent file's path to a name,
 * and the reading of one field from a rules line. Each test builds its own inputs, so no state is
 * shared between them.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    [Fact]
    public void FileWatcher_FiresWhenTheRulesFileIsCreatedChangedRenamedOrSavedByRenaming()
    {
        // A new random folder for each run, so no earlier file or event can leak in; its parent is
        // the folder deleted at the end.
        var folder = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"), "CustomTitle");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "RulesForTitles.txt");
        var watcher = new CustomTitleFileWatcher(path);
        var changes = 0;
        watcher.Changed += (_, _) => Interlocked.Increment(ref changes);
        watcher.Start();
        try
        {
            // Four changes in turn: create the file, append to it, rename it away, and save by
            // writing a temp file and renaming it onto the path. Each one must raise Changed.
            foreach (var change in new Action[] { () => File.WriteAllText(path, "// rules"), () => File.AppendAllText(path, "\n// more"), () => File.Move(path, path + ".old"), () => { File.WriteAllText(path + ".tmp", "// saved"); File.Move(path + ".tmp", path); } })
            {
                // Comparing against the count taken before the change lets the check pass whether
                // a change raises one event or several.
                var before = Volatile.Read(ref changes);
                change();
                Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref changes) > before, 5000));
                // The pause lets late events from this change arrive before the next change reads
                // its starting count.
                Thread.Sleep(200);
            }
        }
        finally
        {
            watcher.Stop();
            Directory.Delete(Path.GetDirectoryName(folder)!, true);
        }
    }

    [Fact]
    public void RecentFileCache_AnswersForTheSameWindow_AndClearsForAnother()
    {
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessName = "notepad", ProcessId = 3, WindowTitle = "a.txt - Notepad", WindowHandle = 7 };
        var document = new DocumentInfo { DocumentName = "a.txt" };
        cache.Cache(window, document);

        // A window with the same process name, id, title and handle gets the cached document back,
        // even when it is a new object.
        Assert.Same(document, cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "notepad", ProcessId = 3, WindowTitle = "a.txt - Notepad", WindowHandle = 7 }));
        // Only the handle differs (8 against 7), and the answer is null.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "notepad", ProcessId = 3, WindowTitle = "a.txt - Notepad", WindowHandle = 8 }));
        // After that miss the first window gets null too, so a miss clears the cache instead of
        // just passing it by.
        Assert.Null(cache.GetOrClearFromCache(window));
    }

    [Fact]
    public void IsMatchingPath_TakesTheNameItselfOrOneLevelBelowIt()
    {
        var separator = Path.DirectorySeparatorChar;

        // Matching ignores case.
        Assert.True(JumpListRecentFileRetriever.IsMatchingPath("Report.docx", "report.docx"));
        Assert.True(JumpListRecentFileRetriever.IsMatchingPath($"Reports{separator}q1.docx", "Reports"));
        // A file directly inside a folder with that name matches, but one nested two levels down
        // does not.
        Assert.False(JumpListRecentFileRetriever.IsMatchingPath($"Reports{separator}2026{separator}q1.docx", "Reports"));
        // A longer name that only starts with the given name does not match, and an empty path
        // does not either.
        Assert.False(JumpListRecentFileRetriever.IsMatchingPath("report.docx.bak", "report.docx"));
        Assert.False(JumpListRecentFileRetriever.IsMatchingPath("", "report.docx"));
    }

    [Fact]
    public void GetFieldValue_TrimsAField_AndGivesNullForAMissingOrBlankOne()
    {
        string[] fields = ["notepad", " (.*) - Notepad ", "  "];

        // Fields are trimmed of surrounding spaces. A field of blanks and an index past the end (4
        // with only 3 fields) both give null.
        Assert.Equal("(.*) - Notepad", CustomTitleRetreiver.GetFieldValue(fields, 1));
        Assert.Null(CustomTitleRetreiver.GetFieldValue(fields, 2));
        Assert.Null(CustomTitleRetreiver.GetFieldValue(fields, 4));
    }
}
