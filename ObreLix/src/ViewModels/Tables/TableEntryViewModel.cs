/*
 * Describes one table entry for the table list: descriptor fields fixed at construction, settable
 * slots for the loaded table data, and observable selection and loading flags that notify bound
 * views when they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelteVan.Core.Models;

namespace ObreLix.ViewModels.Tables;

public partial class TableEntryViewModel : ObservableObject
{
    public string Label { get; init; } = string.Empty;
    public TableEntryType EntryType { get; init; }
    public ushort Address { get; init; }
    public byte ReadLength { get; init; }
    public bool IsUserTable { get; init; }
    public TableEntryViewModel? SubTableEntry { get; init; }
    public bool IsAvailable { get; init; } = true;
    public TuningTable? TuningTable { get; set; }
    public AfrTable? AfrTable { get; set; }
    public SubTable? SubTable { get; set; }

    public bool IsPlaceholder => EntryType == TableEntryType.Placeholder;
    /// <summary>
    /// HasSubTable depends only on SubTableEntry being set, not on the SubTable data having been
    /// loaded.
    /// </summary>
    public bool HasSubTable => SubTableEntry != null;

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private bool _isLoading;
}
