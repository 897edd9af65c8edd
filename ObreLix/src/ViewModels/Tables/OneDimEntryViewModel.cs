using CommunityToolkit.Mvvm.ComponentModel;
using VelteVan.Core.Models;

namespace ObreLix.ViewModels.Tables;

/// <summary>
/// One slot in the sidebar tree, parameterized by its group + address + read length so the same VM
/// works for every one-dimensional table group.
/// </summary>
public partial class OneDimEntryViewModel : ObservableObject
{
    public int          Slot      { get; init; }
    public string       Label     { get; init; } = string.Empty;
    public OneDimGroup  Group     { get; init; }
    public ushort       Address   { get; init; }
    /// <summary>
    /// A byte length caps a single read at 255 bytes.
    /// </summary>
    public byte         ReadLength{ get; init; }
    /// <summary>
    /// Entries count as available unless set otherwise when created.
    /// </summary>
    public bool         IsAvailable { get; init; } = true;

    [ObservableProperty] private string _axisUnit = string.Empty;
    [ObservableProperty] private string _valueUnit = string.Empty;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private bool _isLoading;

    public OneDimTable? Table { get; set; }
}
