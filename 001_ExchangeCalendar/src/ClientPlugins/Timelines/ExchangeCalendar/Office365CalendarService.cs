using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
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
            var header = new AuthenticationHeaderValue("Bearer", globCredentials.AccessToken);
            string content;
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = header;
                client.DefaultRequestHeaders.Add("Prefer", "outlook.timezone=\"UTC\"");
                var response = await client.GetAsync($"https://graph.microsoft.com/v1.0/me/calendar/calendarview/?startdatetime={from:O}&enddatetime={to:O}&$select=iCalUId,subject,start,end").ConfigureAwait(false);
                content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Error loading office calendar: {content}: {response.StatusCode}");
                }
            }

            var wrapper = JToken.Parse(content);
            var ji = wrapper["value"];
            var r = JsonConvert.DeserializeObject<Office365CalendarItem[]>(ji.ToString(), JsonSettings.Default);
            return r;
        }

        private async Task UpdateCredentialsIfNecessary(ExchangeCalendarTimeline? timeline)
        {
            var refreshTime = TimeSpan.FromMinutes(5);
            var needsRefresh = globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(refreshTime);
            if (needsRefresh)
            {
                if (globCredentials.SerializedTokenCache == null)
                {
                    await authentication.AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    await authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
                }

                if (timeline != null)
                {
                    SaveTimelineIfNecessary(timeline);
                }
            }
        }

        private void SaveTimelineIfNecessary(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntilUtc);
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;
            var savedTimeline = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = savedTimeline.Timestamp;
        }
    }
}
