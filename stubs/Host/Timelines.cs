// Stand-in for the host's timeline model: timelines, their types, groups and activities.
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(string pluginSpec, string typeName, Func<string> getDisplayName)
        {
            PluginSpec = pluginSpec;
            TypeName = typeName;
            this.getDisplayName = getDisplayName;
        }

        public string PluginSpec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    /// <summary>A timeline as the host keeps it: a few fields and the plug-in's saved properties.</summary>
    public abstract class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        protected Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public object Timestamp { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <summary>A saved property as T; properties read back from storage are converted.</summary>
        protected T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
                return default;
            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public object Timestamp { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public abstract class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }

        /// <summary>The name shown on the timeline; the same text as DisplayName.</summary>
        public string Title
        {
            get => DisplayName;
            set => DisplayName = value;
        }

        public Group Group { get; set; }
        public string AdditionalData { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public List<string> TagNames { get; } = new List<string>();
    }

    /// <summary>An activity that belongs to one group of its timeline.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    /// <summary>A folder of a day view; the plug-ins here load none.</summary>
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    /// <summary>Creates a group or an activity of the kind that the timeline's plug-in registered.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}
