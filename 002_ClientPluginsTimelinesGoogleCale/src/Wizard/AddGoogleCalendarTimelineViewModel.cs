/*
 * Wizard page that connects a new Google Calendar timeline or edits an existing one, letting the
 * user pick which calendars it shows. For a new timeline, the authorize command fetches
 * credentials under a per-instance key, then loads the calendar list. When editing, the list is
 * loaded on view load with the timeline's own key, and its stored selection is checked. Moving on
 * runs the save on a worker task, which marshals back to the dispatcher to build or update the
 * timeline from the checked calendars. The credentials, the calendar list and the pending
 * authorization's cancellation source are shared across these steps.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Auth.OAuth2;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly GoogleCalendarService googleCalendarService;
		 public DelegateCommand AuthorizeCommand { get; private set; }
		
		private string title;
		 public string Title
		{
			get { return this.title; }
			set
			{
				if (this.title == value) return;
				this.title = value;
				this.OnPropertyChanged("Title");
			}
		}
		
		private bool connectionStatusVisible;
		 public bool ConnectionStatusVisible
		{
			get { return this.connectionStatusVisible; }
			set
			{
				if (this.connectionStatusVisible == value) return;
				this.connectionStatusVisible = value;
				// A change for ConnectionButtonVisible is raised too, so bindings on that name
				// refresh whenever the status flag flips.
				this.OnPropertyChanged("ConnectionButtonVisible");
				this.OnPropertyChanged("ConnectionStatusVisible");
			}
		}
		
		private Exception error;
		 public Exception Error
		{
			get { return this.error; }
			set
			{
				if (this.error == value) return;
				this.error = value;
				this.OnPropertyChanged("Error");
				// Each assignment of a different value also shows the error in the window host.
				ViewHelper.ShowError(this.WindowHost, this.error);
			}
		}
		
		private GoogleCalendarListItem[] calendarList;
		 public GoogleCalendarListItem[] CalendarList
		{
			get { return this.calendarList; }
			set
			{
				if (this.calendarList == value) return;
				this.calendarList = value;
				this.OnPropertyChanged("CalendarList");
			}
		}
		
		private bool calendarListVisible;
		 public bool CalendarListVisible
		{
			get { return this.calendarListVisible; }
			set
			{
				if (this.calendarListVisible == value) return;
				this.calendarListVisible = value;
				this.OnPropertyChanged("CalendarListVisible");
			}
		}
		
		/// <summary>
		/// Generated once per instance and used both to request credentials and to load calendars
		/// for a new timeline. It then becomes the new timeline's TimelineKey, tying the stored
		/// credentials to it.
		/// </summary>
		private readonly string customConfigurationId = Guid.NewGuid().ToString();
		
		private UserCredential? credentials;
		
		 public bool ConnectionSuccessful
		{
			// True only when editing or credentials were obtained, and no error is recorded.
			get { return this.State.EditedTimeline != null || this.credentials != null ? this.Error == null : false; }
		}

		/// <summary>
		/// Non-null only while an authorization is running, which is what OnCancel checks.
		/// </summary>
		private CancellationTokenSource? cancellationTokenSource;

		public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;
			this.Name = Translation.Current["google_timeline"];
			this.Title = Translation.Current["google_timeline"];
			this.HelpTopic = WebTopics.HelpAddGoogleTimeline;
			this.AuthorizeCommand = new DelegateCommand(this.OnAuthorize);
		}
		
		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			bool isEditingTimeline = this.State.EditedTimeline != null;
			if (isEditingTimeline)
			{
				this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current["google_timeline"] : this.State.EditedTimeline.DisplayName;
				try {
					await this.GetCalendarList();
				} catch (Exception err) {
					this.Error = err;
				}
			}
			// Authorization is disabled when editing, since the existing timeline's key is reused.
			this.AuthorizeCommand.CanExecute = !isEditingTimeline;
		}
		
		private bool TryToSave()
		{
			// CanMoveToNextPage calls this from a pool task, so the core runs synchronously on the
			// UI thread, where it touches bound properties, and its result is passed back.
			return Application.Current.Dispatcher.Invoke(() => this.TryToSaveCore());
		}
		
		private bool TryToSaveCore()
		{
			// Hidden before validation and shown again only when no calendar is checked.
			this.ConnectionStatusVisible = false;
			GoogleCalendarTimeline timeline;
			if (this.State.EditedTimeline == null)
			{
				// A new timeline cannot be saved until authorization produced credentials.
				if (this.credentials == null)
					return false;
				timeline = (GoogleCalendarTimeline)this.timelineFactory.Create(typeName: GoogleCalendarPlugin.TimelineTypeName);
				timeline.SourceTypeName = GoogleCalendarPlugin.TimelineTypeName;
				timeline.SourceAddress = "";
				timeline.TimelineKey = this.customConfigurationId;
			}
			else
				timeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
			timeline.DisplayName = !string.IsNullOrEmpty(this.Title) ? this.Title : Translation.Current["google_timeline"];
			timeline.UpdateInterval = TimeSpan.FromMinutes(60);
			// A list that was never loaded counts as empty, so it fails with the no-calendar
			// error.
			var calendars = (this.CalendarList ?? new GoogleCalendarListItem[0]).Where(x => x.IsChecked).ToArray();
			if (!calendars.Any())
			{
				this.Error = new ArgumentException(Translation.Current["no_calendar_selected"]);
				this.ConnectionStatusVisible = true;
				return false;
			}
			
			// Only the IDs of checked calendars are stored.
			timeline.CalendarsToShow = calendars.Select(x => x.Id).ToArray();
			if (this.State.EditedTimeline == null)
				this.State.AddTimeline(timeline);
			else
				this.State.UpdateTimeline(timeline);
			return true;
		}

		private async void OnAuthorize()
		{
			try {
				this.IsRefreshing = true;
				this.cancellationTokenSource = new CancellationTokenSource();
				this.ShowCancelButton = true;
				await this.GetCredentials(this.cancellationTokenSource.Token);
			} catch (OperationCanceledException) {
			} catch (Exception err) {
				this.credentials = null;
				this.Error = err;
			} finally {
				this.ShowCancelButton = false;
				this.IsRefreshing = false;
				// Cleared so that a later cancel no longer closes the dialog.
				this.cancellationTokenSource = null;
			}
			
			// The calendar list is fetched only after credentials arrive, and a failure there is
			// also reported through Error.
			if (this.credentials != null)
				try {
					await this.GetCalendarList();
				} catch (Exception err) {
					this.Error = err;
				}
	
			// ConnectionSuccessful is computed, so its change must be raised by hand.
			this.OnPropertyChanged("ConnectionSuccessful");
			this.ConnectionStatusVisible = true;
		}

		private async Task<bool> GetCredentials(CancellationToken cancellationToken)
		{
			this.credentials = await this.googleCalendarService.GetCredentialsAsync(this.customConfigurationId, cancellationToken);
			return this.credentials != null;
		}
		
		private async Task GetCalendarList()
		{
			var currentTimeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
			if (currentTimeline == null)
			{
				this.CalendarList = await this.googleCalendarService.GetCalendarList(this.customConfigurationId);
			}
			else
			{
				this.CalendarList = await this.googleCalendarService.GetCalendarList(currentTimeline.TimelineKey);
				// If no selection is stored, the check flags stay as the service returned them.
				if(currentTimeline.CalendarsToShow != null)
					this.CalendarList.Each(a => a.IsChecked = currentTimeline.CalendarsToShow.Contains(a.Id));
			}
			this.CalendarListVisible = true;
		}

		/// <summary>
		/// A single-page wizard: with no next page and IsLastPage true, advancing only runs the
		/// save.
		/// </summary>
		public override WizardModel<TimelineEditorWizardState>? GetNextPage()
		{
			return null;
		}

		public override bool IsLastPage
		{
			get { return true; }
		}

		protected override void OnCancel()
		{
			// Outside a pending authorization this override does nothing.
			if (this.cancellationTokenSource != null)
			{
				this.cancellationTokenSource.Cancel();
				this.OnCloseRequested(MessageButtons.Cancel);
			}
		}

		public override async Task<bool> CanMoveToNextPage()
		{
			// False when the save is rejected, which keeps the wizard on this page.
			return await Task.Factory.StartNew<bool>(TryToSave);
		}

	}
}
