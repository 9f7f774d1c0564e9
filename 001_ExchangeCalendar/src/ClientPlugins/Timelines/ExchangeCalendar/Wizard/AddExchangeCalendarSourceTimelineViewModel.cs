/*
 * Wizard page model for creating or editing an Exchange calendar timeline that authenticates
 * through Office 365. The constructor sets default title, interval and command state. When an
 * existing timeline is being edited, OnViewLoaded copies its name, interval and stored tokens into
 * the shared credentials, then runs a connection test. TestConnection refreshes the token silently
 * and fetches today's calendar items, and reports the outcome through IsAuthSuccess, Error and
 * ConnectionStatusVisible. This is the last page: CanMoveToNextPage normalizes the interval and
 * allows finishing only if SaveTimeline succeeds.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        #region Fields
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Authentication _office365Authentication;
        private readonly Office365Credentials _office365Credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        /// <summary>
        /// Stays false for a new timeline and is set true only in OnViewLoaded when editing. Its
        /// negation is what TestConnection passes to RefreshTokenSilentlyAsync.
        /// </summary>
        private bool _optionUseWindowsDefaultBrowser;

        private DelegateCommand _testConnectionCommand;
        public DelegateCommand TestConnectionCommand
        {
            get { return _testConnectionCommand; }
            set { _testConnectionCommand = value; }
        }

        #endregion
        #region Constructor
        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _office365Credentials = credentials;
            _office365Authentication = authentication;
            _office365CalendarService = office365CalendarService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
            Name = Translation.Current["Exchange"];

            Title = Translation.Current["Exchange"];

            // CanMoveToNextPage falls back to this same "15" when the user's input does not parse
            // as an integer.
            UpdateInterval = "15";

            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            // Starts false so the page shows the account as not authenticated until a test
            // succeeds.
            IsAuthSuccess = false;

            // CanExecute is always true. TestConnection is async void, so it catches its own
            // exceptions rather than passing them to the command.
            TestConnectionCommand = new DelegateCommand(TestConnection) {CanExecute = true};
        }
        #endregion

        #region Properties

        private string _updateInterval;
        public String UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                if (_updateInterval == value)
                    return;
                _updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        private string _title;

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                    return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        private bool _connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                    return;
                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        private bool _isAuthSuccess;
        public bool IsAuthSuccess
        {
            get { return _isAuthSuccess; }
            set
            {
                if (_isAuthSuccess == value)
                    return;
                _isAuthSuccess = value;
                OnPropertyChanged("IsAuthSuccess");
            }
        }

        private Exception _error;

        public Exception Error
        {
            get { return _error; }
            set
            {
                // Exception does not override Equals, so this compares references, and assigning
                // the same instance again raises no notification.
                if (Equals(_error, value)) return;
                _error = value;
                OnPropertyChanged("Error");
            }
        }

        #endregion

        #region Public methods
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Creating a new timeline has nothing to load, so no automatic connection test runs.
            if (State.EditedTimeline == null)
                return;

            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                ? Translation.Current["Edit exchange"]
                : State.EditedTimeline.DisplayName;

            // TotalSeconds is a double, so an interval of 15 minutes becomes "900".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

            // The cast throws InvalidCastException if the edited timeline is of any other type.
            ExchangeCalendarTimeline timeline = (ExchangeCalendarTimeline) State.EditedTimeline;
            if (timeline.AccessToken != null) //only update credentials if they exist in the db
                _office365Credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

            // Must be set before TestConnection, so that the refresh call receives false.
            _optionUseWindowsDefaultBrowser = true;

            TestConnection();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Either awaited call can throw. The catch records the exception, marks authentication as
        /// failed, shows the status area and logs the error.
        /// </summary>
        private async void TestConnection()
        {
            try
            {
                Error = null;
                ConnectionStatusVisible = false;

                // With ConfigureAwait(false), the rest of the method may run on a thread-pool
                // thread, so the property setters that follow may raise PropertyChanged off the UI
                // thread.
                await _office365Authentication.RefreshTokenSilentlyAsync(!_optionUseWindowsDefaultBrowser).ConfigureAwait(false);

                // Fetching items for today's date acts as the check that the refreshed token
                // really works; the items themselves are discarded.
                await _office365CalendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);

                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                IsAuthSuccess = false;
                ConnectionStatusVisible = true;
                ApplicationLog.WriteError(ex);
            }
        }

        /// <inheritdoc />
        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run moves the wait off the caller's thread, and Dispatcher.Invoke runs the body
            // synchronously on the UI thread so bound properties are updated there.
            return Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Input such as "" or "abc" becomes "15", while "30" or "-5" passes the check
                    // unchanged.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    {
                        UpdateInterval = "15";
                    }

                    // A failed save shows the status area and keeps the wizard on this page.
                    if (!SaveTimeline())
                    {
                        ConnectionStatusVisible = true;
                        return false;
                    }

                    return true;
                });
            });
        }

        private int GetTimelineColor()
        {
            // An edited timeline keeps its stored color. A new one gets the colour built by
            // ColorHelper from the RGB values 166, 139 and 245.
            return State.EditedTimeline != null
                ? ((ExchangeCalendarTimeline) State.EditedTimeline).Color
                : ColorHelper.RgbValuesToColor(166, 139, 245);
        }

        #endregion

        #region Navigation

        /// <inheritdoc />
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        /// <inheritdoc />
        public override bool IsLastPage => true;

        #endregion
    }
}
