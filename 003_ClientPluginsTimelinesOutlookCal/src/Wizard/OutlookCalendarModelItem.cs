/*
 * Holds a calendar folder and a checked flag, and reports changes to either through
 * PropertyChanged. Each setter stores the new value and then raises the event with the property's
 * name, so bound controls can refresh.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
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
            // Skipping equal values means re-assigning the same value raises no notification.
            if (this._isChecked != value)
            {
                this._isChecked = value;
                OnPropertyChanged(nameof(this.IsChecked));
            }
        }
    }

    private OutlookCalendarFolder _outlookCalendarFolder;
    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get
        {
            return this._outlookCalendarFolder;
        }
        set
        {
            if (this._outlookCalendarFolder != value)
            {
                this._outlookCalendarFolder = value;
                OnPropertyChanged(nameof(this.OutlookCalendarFolder));
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        // Does nothing when no handler is subscribed.
        this.PropertyChanged?.Invoke(this, new(propertyName));
    }
}
