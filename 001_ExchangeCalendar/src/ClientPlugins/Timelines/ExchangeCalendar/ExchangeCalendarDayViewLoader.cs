/*
 * BeginLoad loads calendar events for several timelines inside a queued work item and hands the
 * results to onLoadComplete. For each timeline key it applies stored credentials, then fetches
 * events between fromLocalTime and toLocalTime. It maps each event to a "Calendar"-tagged activity
 * with the event's start, end and subject. Values in timelinesWithTimestamps are never read. Any
 * exception discards all results: the callback then receives every timeline mapped to null,
 * together with the exception.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	
	public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;

		private readonly Office365Credentials _office365Credentials;

		private readonly Office365CalendarService _office365CalendarService;

		private readonly IPE _ipe;

		private readonly GlobalAppSettings _globalAppSettings;
		public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, 
			Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_office365Credentials = credentials;
			_office365CalendarService = office365CalendarService;
			_ipe = ipe;
			_globalAppSettings = globalAppSettings;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					Dictionary<Timeline, DayViewLoadResult> returnValue = new Dictionary<Timeline, DayViewLoadResult>();
					// Only the keys of this null-valued dictionary are used, so iteration visits
					// each timeline once.
					foreach (var dayViewLoadResult in timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null))
					{
						var timeline = dayViewLoadResult.Key;

						var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
						// A null AccessToken leaves whatever global credentials were set earlier
						// in place, possibly from a previous timeline in this loop.
						if (exchangeTimeline.AccessToken != null) //only update credentials if they exist in the db
							_office365Credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

						var g = _timelineEntityFactory.Create<Group>(timeline);
						var events = _office365CalendarService.GetCalendarEvents(getOutlookQuery(), fromLocalTime,
							toLocalTime, _globalAppSettings);
						// The array index follows the service's event order, so activities come
						// back in the same order as the events.
						Activity[] activities = new Activity[events.Count];
						for (var i = 0; i < events.Count; i++)
						{
							var activity = _timelineEntityFactory.Create<Activity>(timeline);
							activity.TagNames.Add("Calendar");
							var curr = events[i];
							activity.StartTime = curr.Start;
							activity.EndTime = curr.End;
							activity.Title = curr.Subject;
							activities[i] = activity;
						}

						// Each result carries no folders and null as its third argument.
						returnValue[timeline] = new DayViewLoadResult(activities, new Folder[0], null);
					}

					// An exception thrown by onLoadComplete itself is also caught below, so the
					// callback is then called a second time, this time with null results.
					onLoadComplete(returnValue, null);
				}
				catch (Exception exception)
				{
					// A failure on any timeline, even after earlier ones succeeded, replaces all
					// results with nulls.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, m => (DayViewLoadResult)null), exception);
				}
			});
		}
	}
}
