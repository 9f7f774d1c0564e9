/*
 * Loads Office 365 calendar entries for a time range from the Microsoft Graph calendar view. Both
 * public entry points first make sure the shared credentials are fresh, then send one
 * authenticated GET and deserialize the response's "value" array. The async path can also push the
 * renewed options into a timeline and save it. The synchronous path blocks on the same async calls
 * and turns the items into events in local time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly Office365Authentication authentication;
        /// <summary>
        /// Read for expiry, token cache and access token; requests use whatever AccessToken holds
        /// once the refresh step has run.
        /// </summary>
        private readonly Office365Credentials globCredentials;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient)
        {
            this.globCredentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
        {
            await UpdateCredentialsIfNecessary(timeline).ConfigureAwait(false);
            // The "O" format writes round-trip ISO 8601 timestamps, and $select limits the
            // response to the listed fields.
            return await GetCalendarView($"startdatetime={from:O}&enddatetime={to:O}&$select=id,subject,start,end,isAllDay,location,categories").ConfigureAwait(false);
        }

        public List<Office365CalendarEvent> GetCalendarEvents(string query, DateTimeOffset from, DateTimeOffset to, GlobalAppSettings globalAppSettings)
        {
            UpdateCredentialsIfNecessary(null).GetAwaiter().GetResult();
            // Offsets are converted to UTC before formatting, so the range is sent in UTC; the
            // caller's query is appended after it.
            var items = GetCalendarView($"startdatetime={from.UtcDateTime:O}&enddatetime={to.UtcDateTime:O}&{query}").GetAwaiter().GetResult();
            return items.Select(item => new Office365CalendarEvent
            {
                Subject = item.subject,
                Start = item.start.dateTime.ToLocalTime(),
                End = item.end.dateTime.ToLocalTime(),
                LastModifiedDateTime = item.lastModifiedDateTime
            }).ToList();
        }

        private async Task<Office365CalendarItem[]> GetCalendarView(string query)
        {
            var header = new AuthenticationHeaderValue("Bearer", globCredentials.AccessToken);
            string content;
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = header;
                // Makes Graph express each item's start and end in UTC rather than the calendar's
                // own zone.
                client.DefaultRequestHeaders.Add("Prefer", "outlook.timezone=\"UTC\"");
                var response = await client.GetAsync($"https://graph.microsoft.com/v1.0/me/calendar/calendarview/?{query}").ConfigureAwait(false);
                content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is read before the status check so that a failure message can include
                // Graph's error text.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Error loading office calendar: {content}: {response.StatusCode}");
                }
            }

            var wrapper = JToken.Parse(content);
            return JsonConvert.DeserializeObject<Office365CalendarItem[]>(wrapper["value"].ToString(), JsonSettings.Default);
        }

        private async Task UpdateCredentialsIfNecessary(ExchangeCalendarTimeline? timeline)
        {
            var refreshTime = TimeSpan.FromMinutes(5);
            // Example: if ValidUntilUtc is 10:03 and it is now 10:00, then 10:03 < 10:05, so the
            // token is renewed early.
            var needsRefresh = globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(refreshTime);
            if (needsRefresh)
            {
                // With no serialized token cache there is nothing to refresh silently, so a full
                // authentication is run instead.
                if (globCredentials.SerializedTokenCache == null)
                {
                    await authentication.AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    await authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
                }

                // The timeline is written only when the credentials actually changed.
                if (timeline != null)
                {
                    SaveTimelineIfNecessary(timeline);
                }
            }
        }

        private void SaveTimelineIfNecessary(ExchangeCalendarTimeline timeline)
        {
            globCredentials.SetTimelineOptions(timeline);
            // Blocks on the save, then copies the stored timestamp back so the in-memory timeline
            // matches the saved one.
            var savedTimeline = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = savedTimeline.Timestamp;
        }
    }
}
