/*
 * Hosts the main window, which binds to the view model it is given and passes navigation clicks on
 * as the clicked element's string Tag. It also lets a diagnostics strip slot take a new channel
 * chosen in a picker dialog.
 */
using System.Windows;
using ObreLix.ViewModels;
using ObreLix.Views.Dialogs;

namespace ObreLix;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _vm;

    public MainWindow(MainWindowViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string page }) _vm.NavigateTo(page);
    }

    /// <summary>Picks another channel for the strip slot whose Edit… was clicked.</summary>
    private void EditSlot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: GaugeSlotViewModel slot }) return;
        var dialog = new ChannelPickerDialog(slot.Channel) { Owner = this };
        // A cancelled or closed dialog returns false or null, so the slot keeps its channel.
        // Otherwise the slot's position in Strip.Slots picks which slot gets the new channel.
        if (dialog.ShowDialog() == true)
            _vm.Strip.AssignSlot(_vm.Strip.Slots.IndexOf(slot), dialog.SelectedChannel);
    }
}
