// Stand-in for the host's tracker: the active window's application, the documents and statuses
// that plug-ins report for it, and the base class of the desktop applications' retrievers.
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public IntPtr WindowHandle { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
    }

    /// <summary>Tells which document the active window shows, or null when it can't.</summary>
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    public enum DocumentCacheOption
    {
        Default,
        Use,
        Application,
        CacheByProcessId,
        CacheForApplication,
        FixedLength
    }

    /// <summary>How the host caches a retriever's answers, and in which order it asks the retrievers (lowest first).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    /// <summary>A document found for an application's window; FixedLength entries hold for a fixed time only.</summary>
    public class DocumentCache
    {
        public static readonly TimeSpan FixedLength = TimeSpan.FromMinutes(1);

        private readonly ApplicationInfo application;
        private readonly DateTime cachedUtc = DateTime.UtcNow;

        public DocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption documentCacheOption)
        {
            application = applicationInfo;
            Document = documentInfo;
            DocumentCacheOption = documentCacheOption;
        }

        public DocumentInfo Document { get; }
        public DocumentCacheOption DocumentCacheOption { get; }

        public bool IsUpToDate() => DocumentCacheOption != DocumentCacheOption.FixedLength || DateTime.UtcNow - cachedUtc < FixedLength;

        public bool IsMatch(ApplicationInfo applicationInfo) =>
            applicationInfo.ProcessId == application.ProcessId
            && string.Equals(applicationInfo.ProcessName, application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && applicationInfo.WindowTitle == application.WindowTitle;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>Asks the subclass for the document only when the process is one that it takes.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) => CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Active,
        Private
    }

    public enum ApplicationStatusPriority
    {
        Normal,
        Highest
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }
}
