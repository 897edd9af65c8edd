using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObreLix.ViewModels;

namespace ObreLix.Views.Dialogs
{
    /// <summary>
    /// Strip slot picker — opens when the user clicks <c>Edit…</c> on a channel slot in the
    /// Diagnostics Output Channels dialog. Tuner Studio uses a drop-down list of all
    /// available output channels; PC VelteVan matches that behaviour.
    /// </summary>
    public partial class ChannelPickerDialog : Window
    {
        public ChannelPickerDialog(DiagChannel current)
        {
            InitializeComponent();
            // Preset so a caller that reads SelectedChannel after Cancel gets the original channel
            // back.
            SelectedChannel = current;

            var items = DiagnosticsStripViewModel.AllChannels
                .Select(c => new ChannelItem(c))
                .ToList();
            ChannelList.ItemsSource = items;
            // If current is not in AllChannels, nothing is preselected.
            ChannelList.SelectedItem = items.FirstOrDefault(i => i.Channel == current);
        }

        public DiagChannel SelectedChannel { get; private set; }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // With no item chosen, Select keeps the dialog open and leaves SelectedChannel
            // unchanged.
            if (ChannelList.SelectedItem is ChannelItem item)
            {
                SelectedChannel = item.Channel;
                DialogResult = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }

    internal sealed class ChannelItem
    {
        public DiagChannel Channel { get; }
        public ChannelItem(DiagChannel c) => Channel = c;
        /// <summary>
        /// The list shows items through ToString, so each entry displays its channel's GetLabel
        /// text.
        /// </summary>
        public override string ToString() => Channel.GetLabel();
    }
}
