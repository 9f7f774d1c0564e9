/*
 * Reports a window's status from the most recent cached socket message for its process, at the
 * highest provider priority.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Highest)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);

            // When no message is cached or the private flag is unset, no status is returned.
            if (!isPrivate.HasValue)
                return null;

            // A true flag maps to Private, and false maps to Active.
            if (isPrivate.GetValueOrDefault())
                return ApplicationStatus.Private;

            return ApplicationStatus.Active;
        }
    }
}
