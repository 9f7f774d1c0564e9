/*
 * Maps a tracked window to a document group and document name using tab-separated rules read from
 * a local and a common RulesForTitles.txt. GetDocument runs under a shared lock. It first returns
 * any recent-file cache entry, then tries each rule whose process name matches the window's,
 * taking names from the first non-empty capture group or from a regex replacement. Rules load
 * lazily, and the first read of the local path also starts a watcher whose change event clears the
 * rules so both files are reread. A matched group may be swapped for a jump-list file path before
 * the result is cached.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string commonRulesDir;
        private readonly string localRulesDir;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentFileCache;

        private CustomTitleFileWatcher customTitleFileWatcher;
        private string localRulesFilePath;
        private string commonRulesFilePath;
        /// <summary>
        /// Null until first use and again after the local rules file changes; the Rules property
        /// rebuilds it on the next access.
        /// </summary>
        private TitleRule[] rules;
        /// <summary>
        /// Shared by GetDocument, Dispose and the change handler, so clearing the rules or the
        /// watcher never interleaves with rule matching.
        /// </summary>
        private readonly object lockObj = new object();

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            recentFileCache = new RecentFileCache();
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        private string LocalRulesFilePath
        {
            get
            {
                if (localRulesFilePath == null)
                {
                    // The path is assigned before CreateFileWatcher runs because CreateFileWatcher
                    // reads this property again, and the now non-null field stops it from
                    // recursing. If watcher creation fails, the path stays set and no new watcher
                    // is attempted.
                    localRulesFilePath = GetLocalRulesFilePath();
                    CreateFileWatcher();
                }
                return localRulesFilePath;
            }
        }

        private string CommonRulesFilePath => commonRulesFilePath ??
                                              (commonRulesFilePath = GetCommonRulesFilePath());

        /// <summary>
        /// Local rules are listed first and so are tried before common ones. TitleRule keeps
        /// reference equality, so Union keeps every rule from both files.
        /// </summary>
        private TitleRule[] Rules => rules ??
                                (rules = ReadRules(LocalRulesFilePath).Union(ReadRules(CommonRulesFilePath)).ToArray());

        public string GetCommonRulesFilePath() => Path.Combine(commonRulesDir, "RulesForTitles.txt");

        public string GetLocalRulesFilePath() => Path.Combine(localRulesDir, "RulesForTitles.txt");

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (lockObj)
            {
                if (Rules == null) return null;
                // A cache hit skips rule matching entirely.
                var cached = recentFileCache.GetOrClearFromCache(application);
                if (cached != null)
                {
                    return cached;
                }
                // Process names compare ordinally, so "Notepad" and "notepad" are different rules.
                foreach (var rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.Ordinal)))
                {
                    string groupName;
                    if (rule.GroupPattern == null)
                    {
                        // With no group pattern, the group name is the first capture group that is
                        // non-empty after trimming. For example, "(.*) - (.*)" on " - Editor"
                        // gives an empty group 1 and then "Editor". No match, or a pattern without
                        // groups, leaves "".
                        var groupMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
                        groupName = "";
                        if (groupMatch.Success && groupMatch.Groups.Count >= 2)
                        {
                            for (var i = 1; i < groupMatch.Groups.Count; ++i)
                            {
                                groupName = groupMatch.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(groupName)) break;
                            }
                        }
                    }
                    else
                    {
                        // A failed replacement skips this rule entirely instead of leaving an
                        // empty group name.
                        if (!TryApplyDocumentRule(application.WindowTitle, rule.TitlePattern, rule.GroupPattern,
                            out groupName))
                            continue;
                    }

                    string documentName;
                    // Without a document pattern, the document name repeats the group name.
                    if (rule.DocumentPattern == null) documentName = groupName;
                    else if (rule.DocumentReplacement != null)
                    {

                        if (!TryApplyDocumentRule(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out documentName))
                            continue;
                    }
                    else
                    {
                        var documentMatch = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                        documentName = "";
                        if (documentMatch.Success && documentMatch.Groups.Count >= 2)
                        {
                            for (var i = 1; i < documentMatch.Groups.Count; ++i)
                            {
                                documentName = documentMatch.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(documentName)) break;
                            }
                        }
                    }

                    // An empty group name yields nothing for this rule, so the next matching rule
                    // is tried; if none yields one, the method returns null.
                    if (!string.IsNullOrEmpty(groupName))
                    {
                        if (jumpListRecentFileRetriever.IsEnabled)
                        {
                            var (path, forceCache) =
                                jumpListRecentFileRetriever.GetRecentFilePathDocument(groupName,
                                    application.ProcessId.Value);
                            var document = new DocumentInfo
                            {
                                DocumentGroupName = groupName,
                                DocumentName = path ?? documentName,
                                DocumentType = "document"
                            };
                            // A jump-list result is cached only when forceCache is set and either
                            // a path was found or CheckJumpListFileRetryExceeded(true) returns
                            // true. Otherwise it is returned uncached, so the next call asks the
                            // jump list again.
                            if (forceCache)
                            {
                                if (path != null
                                    || recentFileCache.CheckJumpListFileRetryExceeded(true))
                                {
                                    recentFileCache.Cache(application, document);
                                }
                            }

                            return document;
                        }

                        var result = new DocumentInfo
                        {
                            DocumentGroupName = groupName,
                            DocumentName = documentName,
                            DocumentType = "document"
                        };
                        // Without the jump list, every successful match is cached.
                        recentFileCache.Cache(application, result);
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Every match of rule in title is replaced by keyGroup expanded against that match, and
        /// unmatched text stays in place. For example, title "Report.docx - Word", rule "^(.*) -
        /// Word$" and keyGroup "$1" give "Report.docx". Returns false when the rule matched
        /// nowhere.
        /// </summary>
        private bool TryApplyDocumentRule(string title, string rule, string keyGroup, out string key)
        {
            var groupNum = 0;

            var result = Regex.Replace(title, rule, m =>
            {
                groupNum++;
                return m.Result(keyGroup);
            });

            key = result;
            return groupNum > 0;
        }

        public void Dispose()
        {
            lock (lockObj)
            {
                DisposeFileWatcher();
            }
        }

        private void CreateFileWatcher()
        {
            try
            {
                DisposeFileWatcher();
                // Only the local rules file is watched; edits to the common file take effect only
                // after some other reset of the rules.
                customTitleFileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                customTitleFileWatcher.Changed += CustomTitleFileChanged;
                customTitleFileWatcher.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private void DisposeFileWatcher()
        {
            var toDispose = customTitleFileWatcher;
            if (toDispose == null) return;
            toDispose.Stop();
            toDispose.Changed -= CustomTitleFileChanged;
            customTitleFileWatcher = null;
        }

        private void CustomTitleFileChanged(object sender, EventArgs eventArgs)
        {
            lock (lockObj)
            {
                // Clearing the field makes the next GetDocument reread both files through the
                // Rules property.
                rules = null;
            }
        }

        private static TitleRule[] ReadRules(string filePath)
        {
            try
            {
                string content = "";
                // A missing file leaves content empty and yields no rules; any exception is logged
                // and also yields an empty array.
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filePath))
                    {
                        content = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });
                // A line is kept only if it does not start with "//" and contains a tab after its
                // first character. That guarantees items[1] exists below, while lines starting
                // with a tab are dropped.
                return content.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => !line.StartsWith("//") && line.IndexOfAny("\t".ToCharArray()) > 0)
                    .Select(line =>
                    {
                        var items = line.Split('\t');
                        // Columns by tab index: 0 process name, 1 title or group-source pattern, 4
                        // document pattern, 6 document replacement, 7 group replacement; columns
                        // 2, 3 and 5 are not read.
                        return new TitleRule
                        {
                            ProcessName = items[0].Trim(),
                            TitlePattern = items[1].Trim(),
                            DocumentPattern = GetFieldValue(items, 4),
                            GroupPattern = GetFieldValue(items, 7),
                            DocumentReplacement = GetFieldValue(items, 6)
                        };
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return new TitleRule[] { };
            }
        }

        /// <summary>
        /// Returns null when pos is past the end or the trimmed field is empty. For example, five
        /// columns with pos 6 gives null, and "  " gives null.
        /// </summary>
        internal static string GetFieldValue(string[] group, int pos)
        {
            if (group.Length <= pos) return null;
            var value = group[pos]?.Trim();
            if (value == null) return null;
            if (string.IsNullOrEmpty(value)) return null;
            return value;
        }
        
        /// <summary>
        /// One parsed line of a rules file; the optional patterns are null when their columns are
        /// absent or blank.
        /// </summary>
        private class TitleRule
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string DocumentPattern { get; set; }
            public string GroupPattern { get; set; }
            public string DocumentReplacement { get; set; }
        }
    }
}
