/*
 * Holds the wizard's option for using categories as a flag that raises a change notification. The
 * constructor turns it on, OnViewLoaded copies it from an edited timeline, and SaveTimeline passes
 * it to the event import and stores it on the timeline.
 */
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Wizard;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineViewModel
    {
        private bool _useCategories;
        public bool UseCategories
        {
            get
            {
                return _useCategories;
            }
            set
            {
                // Assigning an equal value returns early, so no notification is raised.
                if (_useCategories == value)
                {
                    return;
                }
                _useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }
    }
}
