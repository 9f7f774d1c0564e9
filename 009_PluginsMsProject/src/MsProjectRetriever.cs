using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.MsProject;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Default)]
public class MsProjectRetriever : DocumentRetreiverBase
{
    private readonly Dictionary<string, DocumentInfo> _nameByPid = new();

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "WINPROJ", StringComparison.OrdinalIgnoreCase);
    }
}
