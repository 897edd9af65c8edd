/*
 * Groups entries under a label; only IsExpanded, which starts true, notifies bindings, while the
 * Entries list raises no change events.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObreLix.ViewModels.Tables;

public partial class TableGroupViewModel : ObservableObject
{
    public string Label { get; init; } = string.Empty;
    public List<TableEntryViewModel> Entries { get; } = new();
    [ObservableProperty] private bool _isExpanded = true;
}
