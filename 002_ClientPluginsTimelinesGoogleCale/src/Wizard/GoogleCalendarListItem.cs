/*
 * A bindable row of the account's calendar list. Only IsChecked raises PropertyChanged, so a view
 * can follow the user's check; Id, Summary, Description and BackgroundColor raise nothing when
 * set.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>A calendar of the account, which the user checks to show it on the timeline.</summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        public bool IsChecked
        {
            get
            {
                return this._isChecked;
            }
            set
            {
                // Assigning the value it already has raises no event, so a two-way binding that
                // writes the same value back does not trigger another round.
                if (this._isChecked != value)
                {
                    this._isChecked = value;
                    OnPropertyChanged(nameof(this.IsChecked));
                }
            }
        }

        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public Brush BackgroundColor { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new(propertyName));
        }
    }
}
