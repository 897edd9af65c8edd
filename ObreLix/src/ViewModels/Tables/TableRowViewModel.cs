using CommunityToolkit.Mvvm.ComponentModel;

namespace ObreLix.ViewModels.Tables;

/// <summary>View model for a single row in the tuning table grid.</summary>
public sealed class TableRowViewModel
{
    /// <summary>Load (Y-axis) header cell for this row.</summary>
    public AxisHeaderViewModel LoadHeader { get; init; } = new();

    /// <summary>All visible cells for this row, index 0..visibleColumnCount-1.</summary>
    public TuningTableCellViewModel[] Cells { get; init; } = Array.Empty<TuningTableCellViewModel>();
}

/// <summary>View model for a single row in the sub-table grid.</summary>
public sealed class SubTableRowViewModel
{
    /// <summary>Load (Y-axis) header label for this row (e.g. load kPa or RPM).</summary>
    public string LoadHeader { get; init; } = string.Empty;

    /// <summary>RPM bin cells (index 0..SubTable.Cols-1).</summary>
    public TuningTableCellViewModel[] Cells { get; init; } = Array.Empty<TuningTableCellViewModel>();
}
