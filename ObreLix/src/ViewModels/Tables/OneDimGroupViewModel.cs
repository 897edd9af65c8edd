/*
 * Groups one-dimensional table entries under a label for the sidebar tree; groups start expanded.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObreLix.ViewModels.Tables;

public partial class OneDimGroupViewModel : ObservableObject
{
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// A plain List raises no change notifications when entries are added.
    /// </summary>
    public List<OneDimEntryViewModel> Entries { get; } = new();

    [ObservableProperty] private bool _isExpanded = true;
}
