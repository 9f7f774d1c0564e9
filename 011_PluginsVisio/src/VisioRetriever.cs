using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Visio
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Use)]
    public class VisioRetriever : DocumentRetreiverBase
    {
        private const uint RpcServerCallRetryLater = 0x8001010A;

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "VISIO", StringComparison.OrdinalIgnoreCase);
        }

        private readonly Dictionary<string, DocumentInfo> _cache = new Dictionary<string, DocumentInfo>();
    }
}
