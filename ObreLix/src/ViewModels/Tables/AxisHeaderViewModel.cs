using CommunityToolkit.Mvvm.ComponentModel;

namespace ObreLix.ViewModels.Tables;

/// <summary>
/// Axis header that supports inline bin editing.
/// </summary>
public partial class AxisHeaderViewModel : ObservableObject
{
    /// <summary>Bin index within the axis (0-based, increasing RPM/load).</summary>
    public int Index { get; init; }
    public AxisKind Kind { get; init; }
    /// <summary>
    /// Value raises no change notification. DisplayValue must be set separately to update the
    /// header.
    /// </summary>
    public int Value { get; set; }
    [ObservableProperty] private string _displayValue = "";
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editText = "";
}
