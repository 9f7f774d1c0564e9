/*
 * Holds one Office 365 token: its access token, its expiry in UTC and MSAL's serialized token
 * cache. The state is filled from a fresh sign-in result or from a saved timeline, and it can be
 * written back onto a timeline. The timeline keeps the expiry as ISO 8601 text and the cache as an
 * int array, and these methods convert both ways.
 */
using System;
using System.Globalization;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The Office 365 token that the wizard, the day view and the search share; a timeline keeps a copy of it.
    /// </summary>
    public class Office365Credentials
    {
        public string AccessToken { get; private set; }

        public DateTime ValidUntilUtc { get; private set; }

        public byte[] SerializedTokenCache { get; private set; }

        public string SerializedTokenCacheFormat { get; private set; }

        public void SetGlobalCredentials(AuthenticationResult result, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            AccessToken = result.AccessToken;
            // ExpiresOn is a DateTimeOffset, so UtcDateTime yields a DateTime of kind Utc.
            ValidUntilUtc = result.ExpiresOn.UtcDateTime;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            AccessToken = timeline.AccessToken;
            // With AdjustToUniversal, text that carries an offset or Z is converted to UTC, so the
            // text that SetTimelineOptions writes reads back as the same instant.
            ValidUntilUtc = DateTime.Parse(timeline.ValidUntilUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            // A timeline without a cache leaves this null; otherwise each stored int is narrowed
            // back to a byte.
            SerializedTokenCache = timeline.SerializedTokenCache?.Select(b => (byte)b).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }

        public void SetTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(ValidUntilUtc);
            // SerializedTokenCache must already be set, as it is after SetGlobalCredentials. Each
            // byte is widened to the int form that the timeline keeps.
            timeline.SerializedTokenCache = SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = SerializedTokenCacheFormat;
        }
    }
}
