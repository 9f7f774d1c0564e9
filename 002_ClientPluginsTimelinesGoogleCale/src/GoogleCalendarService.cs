/*
 * Wraps the Google Calendar API for read-only import: it gets an OAuth user credential for each
 * timeline key, saved on disk, builds a CalendarService from it, and uses that service to list
 * calendars for selection or to pull events. GetCalendarEvents needs the calendar palette in
 * CalendarColors, so it loads it through GetColors on first use and reuses it on later calls to
 * the same instance. Each public method authorizes again and relies on the file store, so repeated
 * calls reuse saved tokens.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Util.Store;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Color = System.Windows.Media.Color;
using NativeColor = System.Drawing.Color;
using System.Windows.Media;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Common.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// Token store rooted at keyPath; with fullPath true the path is used as given instead of
        /// being placed under the user's application data folder.
        /// </summary>
        private readonly FileDataStore _fileDataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;
        /// <summary>
        /// Maps calendar colour ids to colour definitions; null until GetColors runs or a caller
        /// assigns it through the public setter.
        /// </summary>
        private IDictionary<string, ColorDefinition> _calendarColors;
        public IDictionary<string, ColorDefinition> CalendarColors {
            get { return _calendarColors; }
            set { _calendarColors = value; } }

        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = "YOUR_CLIENT_SECRET";
            _clientId = "YOUR_CLIENT_ID";
            _fileDataStore = new FileDataStore(keyPath, fullPath: true);
        }
        /// <summary>
        /// Fetches the colour palette and keeps only its calendar part, replacing any palette held
        /// before.
        /// </summary>
        public async Task GetColors(string timelineKey)
        {
            var credential = await GetCredentialsAsync(timelineKey, default);
            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "Manictime_GoogleCalendar_Importer",
            });

            var colors = await service.Colors.Get().ExecuteAsync();
            CalendarColors = colors.Calendar;
        }

        /// <summary>
        /// timelineKey is the user key in the token store, so each timeline keeps its own saved
        /// token; the first call for a key may ask the user for consent, and later calls reload the
        /// token from disk.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };
                var scopes = new[] { CalendarService.Scope.CalendarReadonly };

                return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey, cancellationToken, _fileDataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the broker is rethrown as a plain Exception with a
                // localized message, so callers see only that text.
                throw new Exception(Resources.ConflictingClientIdException);
            }
            
        }

        public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds) // https://developers.google.com/google-apps/calendar/v3/reference/events/list#examples
        {
            // The palette loads once per instance, so later calls skip this extra request.
            if (CalendarColors == null)
                await GetColors(timelineKey);
            var credential = await GetCredentialsAsync(timelineKey, default);
            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "ManicTime_GoogleCalendar_Importer",
            });

            // A null calendarIds keeps every listed calendar; an empty array keeps none and gives
            // an empty result.
            var calendars = (await service.CalendarList.List().ExecuteAsync()).Items.Where(a => calendarIds == null || calendarIds.Contains(a.Id));
            var allCalendarEvents = new List<CalendarGroup>();
            foreach (var calendar in calendars)
            {
                // Sends one events request per selected calendar, one after another.
                var events = await GetCalendarEvents(service, calendar.Id, from, to);
                var calendarGroup = new CalendarGroup()
                {
                    Id = calendar.Id,
                    Title = calendar.Summary,
                    Color = CalendarColors[calendar.ColorId].Background.ToRgb(),
                    CalendarEvents = events.Items.Select(x => CalendarEvent.FromGoogleEvent(x)).ToArray()
            };
                allCalendarEvents.Add(calendarGroup);
            }

            return allCalendarEvents.ToArray();
        }

        /// <summary>
        /// Overload that reuses an existing service; from and to bound the events returned.
        /// </summary>
        public async Task<Events> GetCalendarEvents(CalendarService service, string calendarId, DateTime from, DateTime to) // https://developers.google.com/google-apps/calendar/v3/reference/events/list#examples
        {
            var listRequest = service.Events.List(calendarId);
            listRequest.TimeMin = from;
            listRequest.TimeMax = to;
            // Recurring events are expanded into their separate occurrences, so each repeat shows
            // as its own entry on the timeline.
            listRequest.SingleEvents = true;
            var events = await listRequest.ExecuteAsync();
            while (events.NextPageToken != null)
            {
                listRequest.PageToken = events.NextPageToken;
                var page = await listRequest.ExecuteAsync();
                events.Items = events.Items.Concat(page.Items).ToList();
                events.NextPageToken = page.NextPageToken;
            }
            return events;
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var credential = await GetCredentialsAsync(timelineKey, default);
            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "ManicTime_GoogleCalendar_Importer",
            });

            var calendars = await service.CalendarList.List().ExecuteAsync(); // https://developers.google.com/google-apps/calendar/v3/reference/calendarList#resource
            return calendars.Items.Select(GoogleCalendarListItemFromCalendarListEntry).ToArray();
        }

        /// <summary>
        /// Turns a list entry into a selectable item that starts unchecked, with its background
        /// colour made into a WPF brush.
        /// </summary>
        private GoogleCalendarListItem GoogleCalendarListItemFromCalendarListEntry(CalendarListEntry entry)
        {
            var color = ColorConvertFromNativeColor(entry.BackgroundColor.ToArgb());
            return new GoogleCalendarListItem()
            {
                IsChecked = false,
                Summary = entry.Summary,
                Id = entry.Id,
                Description = entry.Description,
                BackgroundColor = new SolidColorBrush(color)
            };
        }

        /// <summary>
        /// Splits the packed ARGB integer into its channels and rebuilds it as a WPF colour; for
        /// example 0xFF336699 gives A 255, R 51, G 102, B 153.
        /// </summary>
        private Color ColorConvertFromNativeColor(int argb)
        {
            var nativeColor = NativeColor.FromArgb(argb);
            return Color.FromArgb(nativeColor.A, nativeColor.R, nativeColor.G, nativeColor.B);
        }

    }
}
