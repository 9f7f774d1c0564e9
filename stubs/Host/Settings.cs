// Stand-in for the host's settings and its day stamps: a day stamp counts days from 0001-01-01,
// and a day starts at the day-start shift past midnight.
using System.Collections.Immutable;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
    }

    public class GlobalAppSettings
    {
        public const string DayStartShiftKey = "DayStartShift";
        public const string DataDirKey = "DataDir";

        private ImmutableDictionary<string, object> values = ImmutableDictionary<string, object>.Empty;
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(values);

        public void Set(string key, object value)
        {
            values = values.SetItem(key, value);
            Changed?.Invoke(GetSnapshot());
        }

        /// <summary>Calls onChanged with each new snapshot; an exception from it is logged, not thrown.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> safe = snapshot =>
            {
                try
                {
                    onChanged(snapshot);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            };
            Changed += safe;
            return new Subscription(() => Changed -= safe);
        }

        private sealed class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly ImmutableDictionary<string, object> values;

            public Snapshot(ImmutableDictionary<string, object> values) => this.values = values;

            public T Get<T>(string key) => values.TryGetValue(key, out var value) && value is T typed ? typed : default;
        }

        private sealed class Subscription : IDisposable
        {
            private Action unsubscribe;

            public Subscription(Action unsubscribe) => this.unsubscribe = unsubscribe;

            public void Dispose() => Interlocked.Exchange(ref unsubscribe, null)?.Invoke();
        }
    }

    public static class GlobalAppSettingsSnapshotExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>(GlobalAppSettings.DataDirKey);
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>How far past midnight a day starts.</summary>
    public readonly struct DayStartShift
    {
        private readonly TimeSpan shift;

        public DayStartShift(TimeSpan shift) => this.shift = shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.shift;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftExtensions
    {
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            new DayStartShift(snapshot.Get<TimeSpan?>(GlobalAppSettings.DayStartShiftKey) ?? TimeSpan.Zero);

        /// <summary>The time on a clock whose days start at midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The start of the shifted day that holds the time.</summary>
        public static DateTimeOffset AsStartDate(this DateTime time, DayStartShift dayStartShift)
        {
            var shift = (TimeSpan)dayStartShift;
            return new DateTimeOffset(time.GetShiftedTime(shift).Date + shift);
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int dayStamp, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(dayStamp).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static int ToDayStamp(DateTime date) => DateOnly.FromDateTime(date).DayNumber;
    }

    public static class DateTimeHelper
    {
        /// <summary>A local clock time as a point in time.</summary>
        public static DateTimeOffset FromUnshiftedDateTime(DateTime time) => new DateTimeOffset(time);
    }
}
