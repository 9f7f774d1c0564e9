// Stand-in for the host's registries: what the plug-ins register, and the factories that use it.
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string timelineKey = null);
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
    }

    /// <summary>A kind of source that the user can add a timeline from.</summary>
    public class SourceType
    {
        public const int SourceTypePriorityPremium = 10;

        public SourceType(string name, Func<string> getDisplayName, int priority)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Priority = priority;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Priority { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> createEntity) where T : class;
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
        void RegisterDayViewLoader(string typeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string typeName, IActivityFetcher activityFetcher);
    }

    /// <summary>Timeline types, and the timelines and entities made by the factories registered for them.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, List<(Type Type, Func<object> Create)>> entityFactories = new();

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline) => TimelineFactories[typeName] = createTimeline;

        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> createEntity) where T : class
        {
            if (!entityFactories.TryGetValue(typeName, out var factories))
                entityFactories[typeName] = factories = new List<(Type, Func<object>)>();
            factories.Add((typeof(T), createEntity));
        }

        public Timeline Create(string typeName, string timelineKey = null)
        {
            if (!TimelineFactories.TryGetValue(typeName, out var createTimeline))
                throw new InvalidOperationException($"No timeline factory is registered for {typeName}.");
            var timeline = createTimeline();
            timeline.TimelineKey = timelineKey;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            var create = entityFactories.GetValueOrDefault(timeline.TypeName)?.Where(f => typeof(T).IsAssignableFrom(f.Type)).Select(f => f.Create).FirstOrDefault();
            return (T)(create?.Invoke() ?? Activator.CreateInstance(typeof(T)));
        }
    }

    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
            AddTimelineViewModelFactories[typeName] = createViewModel;

        public void RegisterDayViewLoader(string typeName, IDayViewLoader loader) => DayViewLoaders[typeName] = loader;

        public void RegisterActivityFetcher(string typeName, IActivityFetcher activityFetcher) => ActivityFetchers[typeName] = activityFetcher;
    }
}
