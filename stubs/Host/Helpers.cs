// Stand-in for the host's shared helpers, log, caches and time source.
using System.IO;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args) =>
            Write("INFO", args.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, args));

        public static void WriteError(string message) => Write("ERROR", message);

        public static void WriteError(Exception ex) => Write("ERROR", ex.ToString());

        public static void WriteError(string message, Exception ex) => Write("ERROR", message + " " + ex);

        private static void Write(string level, string text) => Console.Error.WriteLine($"{DateTime.Now:O} {level} {text}");
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static readonly JsonSerializerSettings Default = new JsonSerializerSettings();
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public static class ObjectExtensions
    {
        /// <summary>True for null.</summary>
        public static bool IsNull<T>(T value) => value is null;
    }

    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }

        public new static ReadOnlyDictionary<TKey, TValue> Empty { get; } = new(new Dictionary<TKey, TValue>());
    }

    /// <summary>A thread-safe cache that drops its least recently used entry past its capacity, and entries older than the expiration.</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly object gate = new object();
        private readonly int capacity;
        private readonly TimeSpan? expiration;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime AddedUtc)> entries = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime AddedUtc)>> nodes = new();

        public LruCache(int lruCapacity = int.MaxValue, TimeSpan? expiration = null)
        {
            capacity = lruCapacity;
            this.expiration = expiration;
        }

        public LruCache(TimeSpan? timeSpan) : this(expiration: timeSpan)
        {
        }

        public TValue this[TKey key]
        {
            set
            {
                if (key is null)
                    return;
                lock (gate)
                {
                    Remove(key);
                    nodes[key] = entries.AddFirst((key, value, DateTime.UtcNow));
                    while (entries.Count > capacity)
                        Remove(entries.Last.Value.Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key is null)
                return default;
            lock (gate)
            {
                if (!nodes.TryGetValue(key, out var node))
                    return default;
                if (IsExpired(node.Value.AddedUtc))
                {
                    Remove(key);
                    return default;
                }
                entries.Remove(node);
                entries.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void RemoveExpired()
        {
            lock (gate)
            {
                foreach (var entry in entries.Where(e => IsExpired(e.AddedUtc)).ToArray())
                    Remove(entry.Key);
            }
        }

        private bool IsExpired(DateTime addedUtc) => expiration.HasValue && DateTime.UtcNow - addedUtc > expiration.Value;

        private void Remove(TKey key)
        {
            if (nodes.Remove(key, out var node))
                entries.Remove(node);
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the work on the thread pool; an exception from it is logged.</summary>
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        });
    }

    public static class IOHelper
    {
        private const int Attempts = 3;

        /// <summary>Runs the action again after an IOException, as a file may be held by another process for a moment.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < Attempts)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }

    public static class UrlHelper
    {
        /// <summary>The first absolute URL in the text, or the text read as a web address; null when neither is one.</summary>
        public static Uri ExtractUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var match = Regex.Match(text, @"\b[a-z][a-z0-9+.-]*://\S+", RegexOptions.IgnoreCase);
            var candidate = match.Success ? match.Value : "http://" + text.Trim();
            return Uri.TryCreate(candidate, UriKind.Absolute, out var url) && (match.Success || url.Host.Contains('.')) ? url : null;
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> items,
            Func<TSource, TKey> getKey, Func<TSource, TValue> getValue) =>
            new ReadOnlyDictionary<TKey, TValue>(items.ToDictionary(getKey, getValue));
    }

    public static class StringExtensions
    {
        private static readonly ConcurrentDictionary<string, Regex> Patterns = new();

        /// <summary>True when the value equals one of the patterns, ignoring case; a '*' in a pattern stands for any text.</summary>
        public static bool IsAnyOfIgnoringCase(this string value, params string[] patterns) =>
            patterns.Any(pattern => Patterns.GetOrAdd(pattern,
                p => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).IsMatch(value));
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTime time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Common.Plugins
{
    /// <summary>Colours given as hex text, such as "#a4bdfc", as packed integers.</summary>
    public static class ColorTextExtensions
    {
        public static int ToRgb(this string hexColor) => hexColor.ToArgb() & 0xFFFFFF;

        public static int ToArgb(this string hexColor)
        {
            var hex = hexColor.TrimStart('#');
            var value = Convert.ToUInt32(hex, 16);
            return unchecked((int)(hex.Length <= 6 ? 0xFF000000 | value : value));
        }
    }
}
