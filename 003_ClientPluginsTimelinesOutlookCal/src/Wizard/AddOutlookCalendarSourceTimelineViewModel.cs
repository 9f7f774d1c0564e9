/*
 * Drives a single-page wizard that picks Outlook calendar folders for a calendar timeline and sets
 * its title and update interval in seconds. OnViewLoaded fills OutlookCalendars from the importer
 * and, when State.EditedTimeline is set, checks the folders already stored and copies its
 * settings. CanMoveToNextPage runs on the UI dispatcher and calls SaveTimeline. SaveTimeline
 * builds a new timeline or changes the edited one in place, runs a one-day event import, and only
 * then adds or updates it in State. OutlookCalendars must be filled by OnViewLoaded before saving.
 */
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Wizard;
using Finkit.ManicTime.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Kept as text for binding and parsed to whole seconds when saving.
        /// </summary>
        private string _updateInterval;
        private string _title;

        public string UpdateInterval
        {
            get
            {
                return _updateInterval;
            }
            set
            {
                if (_updateInterval == value)
                {
                    return;
                }
                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (_title == value)
                {
                    return;
                }
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// Rebuilt on every view load, so earlier check marks are not kept.
        /// </summary>
        private List<OutlookCalendarModelItem> _outlookCalendars;

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get { return _outlookCalendars; }
            set
            {
                if (_outlookCalendars == value) return;
                _outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        private bool _connectionStatusVisible;

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value) return;
                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        /// <summary>
        /// Holds the exception from the last failed save.
        /// </summary>
        private Exception _error;

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value) return;
                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// True only with two or more folders. It is computed, so OnViewLoaded raises its
        /// notification by hand.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

        /// <summary>
        /// Sets defaults: the translated name as title, an interval of "60" seconds, and categories
        /// on. OnViewLoaded overwrites them when editing.
        /// </summary>
        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;

            Name = Translation.Current["Name_OutlookCalendar"];
            Title = Translation.Current["Name_OutlookCalendar"];
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(g => new OutlookCalendarModelItem { OutlookCalendarFolder = g }).ToList();

            // A lone folder is checked automatically, so saving works without the user ticking it.
            if (OutlookCalendars.Count == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            // When editing, each listed folder whose Id matches a stored OutlookCalendarId is
            // checked. Stored calendars the importer no longer returns are not shown.
            if (State.EditedTimeline != null)
            {
                var outlookCalendarTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
                EnumerableHelper.Each(
                    OutlookCalendars.Where(item => outlookCalendarTimeline.OutlookCalendars.Any(existingOutlookCalendar => existingOutlookCalendar.OutlookCalendarId == item.OutlookCalendarFolder.Id)),
                    item => item.IsChecked = true);

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Name_OutlookCalendar"] : State.EditedTimeline.DisplayName;
                // Turns the stored TimeSpan into seconds text, e.g. 5 minutes gives "300".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            // Needed because MultipleCalendars depends on the list that was just replaced.
            OnPropertyChanged(nameof(MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The body runs through Dispatcher.Invoke because it sets bound properties and reads
            // the checked items on the UI thread.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty, non-numeric or out-of-range text is reset to "60", e.g. "abc" becomes
                // "60", so int.Parse in SaveTimeline gets a parsable value.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
                {
                    UpdateInterval = "60";
                }

                if (SaveTimeline())
                {
                    return true;
                }

                // On failure the page stays open and the connection status is shown.
                ConnectionStatusVisible = true;
                return false;
            }));
        }

        /// <summary>
        /// Keeps the stored color for a calendar already in the edited timeline and gives new
        /// calendars a fixed default. If two stored entries share one id, SingleOrDefault throws,
        /// and SaveTimeline's catch turns that into Error.
        /// </summary>
        private int GetColor(string outlookCalendarId)
        {
            if (State.EditedTimeline != null)
            {
                var existingOutlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == outlookCalendarId);

                if (existingOutlookCalendar != null)
                {
                    return existingOutlookCalendar.Color;
                }
            }

            return ColorHelper.RgbValuesToColor(0x5e, 0x81, 0xac);
        }

        private bool SaveTimeline()
        {
            try
            {
                // Only checked folders become OutlookCalendar entries, each with its name, id and
                // color.
                var outlookCalendarItems = OutlookCalendars.Where(a => a.IsChecked).Select(a => new OutlookCalendar
                {
                    Name = a.OutlookCalendarFolder.Name,
                    OutlookCalendarId = a.OutlookCalendarFolder.Id,
                    Color = GetColor(a.OutlookCalendarFolder.Id)
                }).ToList();

                // With nothing checked it returns false without setting Error.
                if (outlookCalendarItems.Count == 0)
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                // A new timeline comes from the factory with its source type set. When editing,
                // the same object is changed in place.
                if (State.EditedTimeline == null)
                {
                    timeline = (OutlookCalendarTimeline)_timelineFactory.Create(BuiltInTimelineNames.OutlookCalendarName, BuiltInTimelineNames.OutlookCalendarName);
                    timeline.SourceTypeName = BuiltInTimelineNames.OutlookCalendarName;
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Name_OutlookCalendar"];
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));

                timeline.OutlookCalendars = outlookCalendarItems;

                if (State.EditedTimeline == null)
                {
                    // Only new timelines get an empty source address; an edited one keeps its own.
                    timeline.SourceAddress = "";
                }

                // Imports events from today's midnight to tomorrow's midnight, applying the
                // configured day-start shift. The result is not used, but an exception here stops
                // the save before State changes.
                OutlookCalendarImporter.GetEvents(outlookCalendarItems, UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date, Clock.Now().AddDays(1).Date, _globalAppSettings.GetSnapshot().GetDayStartShift());

                timeline.UseCategories = UseCategories;
                
                // State.EditedTimeline decides between adding a new timeline and updating the
                // existing one.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from the import, is kept in Error, and the caller
                // then shows the connection status.
                Error = e;
                return false;
            }
        }

        /// <summary>
        /// There is no following page; together with IsLastPage this marks the page as the wizard's
        /// last.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}
