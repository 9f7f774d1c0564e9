/*
 * Exposes a calendar timeline's settings and cached sign-in data as typed properties, each stored
 * in the inherited Properties collection under its own key prefixed with
 * "ExchangeCalendarTimeline.".
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>
        /// The setter writes through the indexer, so it adds the key or replaces an earlier value;
        /// renaming a key string would leave values saved under the old key unread.
        /// </summary>
        public int Color
        {
            get => GetPropertyValueOrDefault<int>("ExchangeCalendarTimeline.Color");
            set => Properties["ExchangeCalendarTimeline.Color"] = value;
        }
        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>("ExchangeCalendarTimeline.AccessToken");
            set => Properties["ExchangeCalendarTimeline.AccessToken"] = value;
        }

        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>("ExchangeCalendarTimeline.SerializedTokenCache");
            set => Properties["ExchangeCalendarTimeline.SerializedTokenCache"] = value;
        }

        /// <summary>
        /// The expiry is kept as a string, so its format and parsing are left to the code that
        /// reads and writes it.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>("ExchangeCalendarTimeline.ValidUntilUtc");
            set => Properties["ExchangeCalendarTimeline.ValidUntilUtc"] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>("ExchangeCalendarTimeline.SerializedTokenCacheFormat");
            set => Properties["ExchangeCalendarTimeline.SerializedTokenCacheFormat"] = value;
        }
        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>("ExchangeCalendarTimeline.ExchangeCalendarId");
            set => Properties["ExchangeCalendarTimeline.ExchangeCalendarId"] = value;
        }

        /// <summary>
        /// Passes every argument unchanged to the base Timeline; the properties above need no
        /// set-up here because they read and write Properties directly.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
