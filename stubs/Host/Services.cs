// Stand-in for host services that the plug-ins take: IPE (taken, never called) and the client
// that saves timelines to the host's server, which here keeps them in memory.
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    public interface IPE
    {
    }

    public class PE : IPE
    {
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        public ConcurrentDictionary<Timeline, long> SavedTimelines { get; } = new();

        /// <summary>Saves the timeline and answers it with its new timestamp.</summary>
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            var timestamp = Interlocked.Increment(ref lastTimestamp);
            SavedTimelines[timeline] = timestamp;
            timeline.Timestamp = timestamp;
            return Task.FromResult(timeline);
        }
    }
}
