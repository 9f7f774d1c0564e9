/*
 * Code-behind for a XAML view control; its constructor only loads the markup layout through
 * InitializeComponent.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
/// </summary>
public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        // Builds the elements declared in the paired XAML.
        this.InitializeComponent();
    }
}
