/*
 * Holds one gauge's channel, label, unit and formatted value. AssignChannel resets the label and
 * unit and restores the placeholder value when the channel changes, and UpdateFromFrame refreshes
 * the value from each diagnostics frame using the current channel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelteVan.Core.Models;

namespace ObreLix.ViewModels;

public partial class GaugeSlotViewModel : ObservableObject
{
    [ObservableProperty]
    private DiagChannel _channel;

    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private string _value = "—";

    [ObservableProperty]
    private string _unit = string.Empty;

    public GaugeSlotViewModel(DiagChannel channel) => AssignChannel(channel);

    public void AssignChannel(DiagChannel channel)
    {
        Channel = channel;
        Label   = channel.GetLabel();
        Unit    = channel.GetUnit();
        Value   = "—";
    }

    public void UpdateFromFrame(DiagnosticsFrame frame)
        => Value = Channel.GetValue(frame);
}
