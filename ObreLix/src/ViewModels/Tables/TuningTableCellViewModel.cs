using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObreLix.ViewModels.Tables;

/// <summary>View model for a single cell in the tuning table grid.</summary>
public partial class TuningTableCellViewModel : ObservableObject
{
    public int Row { get; init; }
    public int Col { get; init; }

    /// <summary>The underlying raw value (may need scale/offset conversion for display).</summary>
    public double RawValue { get; set; }

    [ObservableProperty] private string _displayValue = "0";
    [ObservableProperty] private Brush _background = Brushes.Transparent;
    /// <summary>
    /// White text suits the default transparent background until heatmap colours are applied.
    /// </summary>
    [ObservableProperty] private Brush _foreground = Brushes.White;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isTrackerHighlight;
    [ObservableProperty] private bool _isTrackerAdjacent;
    [ObservableProperty] private bool _isVisited;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editText = "";
    [ObservableProperty] private Thickness _selectionBorder;
}
