/*
 * Enumerate produces a single marker activity recording when the calendar data last changed,
 * rather than one activity per event. It creates a group, adjusts it, and uses its Timestamp to
 * turn the start and end day stamps into a From/To range. It applies the timeline's stored
 * credentials when present, then fetches the calendar events in that range. The activity's start
 * time is the newest LastModifiedDateTime among those events. The method is an iterator, so none
 * of this runs until the caller enumerates the result.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable NonLocalizedString

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	
	public partial class ExchangeCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;

		private readonly Office365Credentials _office365Credentials;

		private readonly Office365CalendarService _office365CalendarService;

		private readonly IPE _ipe;

		private readonly GlobalAppSettings _globalAppSettings;

		public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, 
			Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_office365Credentials = credentials;
			_office365CalendarService = office365CalendarService;
			_ipe = ipe;
			_globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
		{

			Group group = _timelineEntityFactory.Create<Group>(timeline);
			// Runs before group.Timestamp is read below, so both range conversions see whatever
			// this call sets on the group.
			GroupToDayStartShift(timeline, group);



			Activity lastModElement = _timelineEntityFactory.Create<Activity>(timeline);
			

			Limits limits = new Limits();
			limits.From = ConvertDayStampToDateTimeOffset(startDate, group.Timestamp);
			// Converting endDate + 1 makes the range reach the next day stamp, so endDate itself
			// is included; e.g. startDate 5 and endDate 7 give From from stamp 5 and To from stamp
			// 8.
			limits.To = ConvertDayStampToDateTimeOffset(endDate + 1, group.Timestamp);

			// A direct cast throws InvalidCastException for any other timeline type.
			var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
			if (exchangeTimeline.AccessToken != null) //only update credentials if they exist in the db
				_office365Credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

			var events = _office365CalendarService.GetCalendarEvents(getOutlookQuery(), limits.From, limits.To, _globalAppSettings);
			// Sorting descending by LastModifiedDateTime puts the most recently modified event
			// first; FirstOrDefault yields null when no events came back.
			var lastEvent = events.OrderByDescending(a => a.LastModifiedDateTime).FirstOrDefault();
			if (lastEvent == null)
				yield break;
			

			lastModElement.StartTime = lastEvent.LastModifiedDateTime;
			lastModElement.Title = "ExchangeCalendar";
			lastModElement.TagNames.Add("Calendar");
			lastModElement.TagNames.Add("Last update");

			// Only StartTime, Title and the two tags are set on the marker.
			yield return lastModElement;

			yield break;
		}
	}
}
