/*
 * Turns the wizard's fields into an Exchange timeline. With no edited timeline, a new one comes
 * from the factory with the plug-in's source type; otherwise the edited one is changed in place.
 * The name, update interval, colour and the shared token are copied on, then the wizard state adds
 * or updates it, and any exception is kept in Error so the save reports false.
 */
using System;
using Finkit.ManicTime.Common.Localization;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>Adds the new timeline, or updates the edited one, with the signed-in account's token on it.</summary>
        private bool SaveTimeline()
        {
            // Without a successful sign-in there is no token to store, so nothing is created or
            // changed.
            if (!IsAuthSuccess)
                return false;

            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                    timeline.SourceAddress = "";
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                // An empty or null title falls back to the translated text for the key "Exchange".
                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Exchange"];
                // UpdateInterval is text in whole seconds: "300" gives 5 minutes. Text that is not
                // a number makes int.Parse throw, which the catch turns into a false result.
                timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
                timeline.Color = GetTimelineColor();
                _office365Credentials.SetTimelineOptions(timeline);

                // Repeats the check made above, so a timeline taken from the factory is added and
                // an edited one is updated.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);

                return true;
            }
            catch (Exception ex)
            {
                Error = ex;
                return false;
            }
        }
    }
}
