/*
 * Drives a one-row lookup-table editor over a BLE link, using the layout of the active session.
 * RebuildNavTree turns the registry and the layout into grouped entries. Reading an entry decodes
 * its payload into a table, and PopulateGrid copies that table into a fixed row of cells plus axis
 * headers. All edits happen on the cells and headers only, and HarvestToModel copies them back
 * into the table just before WriteAsync sends it. Values are held raw and shown as raw × effective
 * multiplier, and every change raises CurveInvalidated so listeners can redraw.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteVan.Core.BLE;
using VelteVan.Core.Models;
using ObreLix.Services;

namespace ObreLix.ViewModels.Tables;

/// <summary>One-dimension (1×N) lookup tables with the spreadsheet editor.</summary>
public partial class OneDimTablesViewModel : ObservableObject, IDisposable
{
    private const int PointCount = OneDimTable.PointCount;

    private readonly IBleService _ble;
    private readonly ISessionService _session;

    /// <summary>
    /// Changing the entry also raises HasSelectedTable, through the generated property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedTable))]
    private OneDimEntryViewModel? _selectedEntry;

    [ObservableProperty] private TuningTableCellViewModel? _selectedCell;
    [ObservableProperty] private TuningTableCellViewModel? _editingCell;
    [ObservableProperty] private AxisHeaderViewModel? _editingHeader;
    [ObservableProperty] private bool _isReading;
    [ObservableProperty] private bool _isWriting;

    /// <summary>
    /// Raw values from the last copy, kept in this instance rather than the system clipboard;
    /// pasting them into a table of different signedness clamps them again.
    /// </summary>
    private double[]? _clipboard;

    public bool HasSelectedTable => SelectedEntry != null;

    /// <summary>
    /// Raised after any change to values, axis or selection, so a curve view can redraw.
    /// </summary>
    public event Action? CurveInvalidated;

    /// <summary>
    /// Frozen and static, so one brush is shared by every cell of every instance.
    /// </summary>
    private static readonly Brush CellBg = MakeFrozen(0x22, 0x26, 0x2B);

    public OneDimTablesViewModel(IBleService ble, ISessionService session)
    {
        _ble = ble;
        _session = session;
        // The cells are built once and reused for every table, so Cells[c].Col always equals c;
        // paste and harvest index Cells by column and rely on this.
        for (int c = 0; c < PointCount; c++) Cells.Add(new TuningTableCellViewModel { Row = 0, Col = c });
        RebuildNavTree();
    }

    // ── Nav tree ──────────────────────────────────────────────────────────────

    public ObservableCollection<OneDimGroupViewModel> Groups { get; } = new();

    public ObservableCollection<TuningTableCellViewModel> Cells { get; } = new();

    /// <summary>Rebuilds the table list from the loaded firmware layout, one group per family.</summary>
    public void RebuildNavTree()
    {
        Groups.Clear();
        // With no active session or no layout the tree stays empty.
        if (!_session.IsActive || _session.Layout is not { } layout) return;

        var all = new List<OneDimEntryViewModel>();
        foreach (var def in OneDimTableRegistry.All)
        {
            // Registry slots are 1-based: slot 1 reads layout index 0, and slots outside the
            // layout array are skipped.
            int idx = def.Slot - 1;
            if (idx < 0 || idx >= layout.OneDimTables.Length) continue;
            var region = layout.OneDimTables[idx];
            if (!region.IsAvailable) continue;   // unresolved pointer — never read garbage
            all.Add(new OneDimEntryViewModel
            {
                Slot = def.Slot,
                Label = def.Label,
                Group = def.Group,
                Address = region.Address,
                ReadLength = region.Length,
                IsAvailable = true,
                AxisUnit = def.AxisUnit,
                ValueUnit = def.ValueUnit,
            });
        }

        // Groups appear in GroupOrder order, and a group with no available entries gets no node;
        // entries whose group is not in GroupOrder are never shown.
        foreach (var group in OneDimTableRegistry.GroupOrder)
        {
            var entries = all.Where(e => e.Group == group).ToList();
            if (entries.Count == 0) continue;
            var g = new OneDimGroupViewModel { Label = OneDimTableRegistry.DisplayName(group) };
            g.Entries.AddRange(entries);
            Groups.Add(g);
        }
    }

    // ── Selection / loading ───────────────────────────────────────────────────

    [RelayCommand]
    public void SelectEntry(OneDimEntryViewModel entry)
    {
        // ClearSelection cancels rather than commits, so an unfinished cell edit is dropped when
        // switching tables.
        if (SelectedEntry != null) SelectedEntry.IsSelected = false;
        ClearSelection();
        SelectedEntry = entry;
        entry.IsSelected = true;
        if (entry.IsLoaded && entry.Table != null)
            PopulateGrid(entry.Table);
        else
        {
            ClearGrid();
            StatusMessage = "Click READ to load this table.";
        }
    }

    [RelayCommand]
    public async Task ReadAsync()
    {
        // An entry that fails to read leaves the grid as it is; ReadEntryAsync has already set the
        // failure status.
        if (SelectedEntry is not { } entry) return;
        IsReading = true;
        StatusMessage = "Reading…";
        try
        {
            if (await ReadEntryAsync(entry) && entry.Table != null)
            {
                PopulateGrid(entry.Table);
                StatusMessage = "Read OK";
            }
        }
        catch (Exception ex) { StatusMessage = $"Error: {ex.Message}"; }
        finally { IsReading = false; }
    }

    /// <summary>Reads every reachable table (e.g. on session start) so the nav panel is fully populated.</summary>
    public async Task InitializeAllAsync(IProgress<string>? progress = null)
    {
        IsReading = true;
        var all = Groups.SelectMany(g => g.Entries).ToList();
        int done = 0;
        foreach (var e in all)
        {
            // The counter is incremented before formatting, so the first report reads 1/N.
            progress?.Report($"Loading {e.Label}… ({++done}/{all.Count})");
            try { await ReadEntryAsync(e); }
            catch { /* leave this table unloaded; others still load */ }
        }
        IsReading = false;

        // Auto-select the first loaded table so the editor isn't empty on entry.
        var first = all.FirstOrDefault(e => e.IsLoaded);
        // Awaited reads may resume off the UI thread, so selection, which touches bound
        // collections, is marshalled through the dispatcher.
        if (first != null) System.Windows.Application.Current.Dispatcher.Invoke(() => SelectEntry(first));
    }

    private async Task<bool> ReadEntryAsync(OneDimEntryViewModel entry)
    {
        if (!entry.IsAvailable) return false;
        entry.IsLoading = true;
        try
        {
            var result = await _ble.ReadTable1DAsync(entry.Address, entry.ReadLength);
            if (!result.Success)
            {
                StatusMessage = $"Read failed: {result.ErrorMessage}";
                return false;
            }
            // Payloads shorter than 28 bytes are rejected before FromWire parses from offset 4.
            if (result.Payload.Length < 28)
            {
                StatusMessage = "Read returned a short payload.";
                return false;
            }
            entry.Table = OneDimTable.FromWire(result.Payload, 4);
            entry.IsLoaded = true;
            return true;
        }
        finally
        {
            entry.IsLoading = false;
        }
    }

    // ── Write / flash ─────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task WriteAsync()
    {
        if (SelectedEntry?.Table == null || !SelectedEntry.IsLoaded) return;
        IsWriting = true;
        StatusMessage = "Writing…";
        try
        {
            // The grid holds the edits, so they are copied into the table before it is serialised;
            // without this the write would resend the values as they were read.
            HarvestToModel(SelectedEntry);
            var res = await _ble.WriteTable1DAsync(SelectedEntry.Address, SelectedEntry.Table.ToWirePayload());
            // The status wording tells the user that a separate Flash step is needed to make the
            // write permanent.
            StatusMessage = res.Success ? "Write OK — click Flash to make permanent" : $"Write failed: {res.ErrorMessage}";
        }
        catch (Exception ex) { StatusMessage = $"Error: {ex.Message}"; }
        finally { IsWriting = false; }
    }

    [RelayCommand]
    private async Task FlashAsync()
    {
        IsWriting = true;
        StatusMessage = "Flashing to ECU…";
        try
        {
            var fr = await _ble.FlashWriteAsync();
            StatusMessage = fr.Success ? "Flash OK — settings saved to ECU" : $"Flash failed: {fr.ErrorMessage}";
        }
        catch (Exception ex) { StatusMessage = $"Error: {ex.Message}"; }
        finally { IsWriting = false; }
    }

    // ── Editing ───────────────────────────────────────────────────────────────

    [ObservableProperty] private string _setValueText = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _metaSummary = string.Empty;

    /// <summary>
    /// With no table loaded both multipliers fall back to EffectiveMultiplier(1).
    /// </summary>
    private int EffRawMult => OneDimDisplay.EffectiveMultiplier(SelectedEntry?.Table?.RawMultiplier ?? 1);
    private int EffConvMult => OneDimDisplay.EffectiveMultiplier(SelectedEntry?.Table?.ConvMultiplier ?? 1);

    /// <summary>
    /// The step is one raw unit, so with an effective value multiplier of 10 a press moves the
    /// display by 10.
    /// </summary>
    [RelayCommand] public void AdjustPlus1() => AdjustSelected(+1);
    [RelayCommand] public void AdjustMinus1() => AdjustSelected(-1);

    [RelayCommand]
    private void ApplySetValue()
    {
        if (double.TryParse(SetValueText, out double v)) ApplyDisplayToSelection(v);
    }

    private void AdjustSelected(int rawDelta)
    {
        if (SelectedEntry?.Table == null) return;
        foreach (var cell in BulkTargets())
            SetCellValue(cell, cell.RawValue + rawDelta);
        CurveInvalidated?.Invoke();
    }

    /// <summary>Applies a display-scale value to the selection, rejecting non-multiples.</summary>
    public void ApplyDisplayToSelection(double display)
    {
        if (SelectedEntry?.Table == null) return;
        int cm = EffConvMult;
        double raw = display / cm;
        // Display values must land on a whole raw unit: with a multiplier of 10, 35 gives raw 3.5
        // and is rejected, while 30 gives raw 3 and is stored as 3.
        if (Math.Abs(raw - Math.Round(raw)) > 1e-6)
        {
            StatusMessage = cm == 1 ? "Value must be a whole number" : $"Value must be a multiple of {cm}";
            return;
        }
        double snapped = Math.Round(raw);
        foreach (var cell in BulkTargets())
            SetCellValue(cell, snapped);
        CurveInvalidated?.Invoke();
    }

    private void SetCellValue(TuningTableCellViewModel cell, double raw)
    {
        // Display text is rebuilt from the clamped value, so a clamped cell shows the limit and
        // not what was typed.
        double clamped = ClampConv(raw);
        cell.RawValue = clamped;
        cell.DisplayValue = ((long)Math.Round(clamped * EffConvMult)).ToString();
    }

    private double ClampConv(double v)
    {
        var t = SelectedEntry?.Table;
        double r = Math.Round(v);
        if (t == null) return r;
        // Values are rounded, then kept to a signed byte (-128..127) or an unsigned byte (0..255):
        // 300 becomes 255 unsigned and -200 becomes -128 signed. With no table they are only
        // rounded.
        return t.IsConvSigned ? Math.Clamp(r, -128, 127) : Math.Clamp(r, 0, 255);
    }

    // ── Selection & edit state ────────────────────────────────────────────────

    private IEnumerable<TuningTableCellViewModel> SelectedCells => Cells.Where(c => c.IsSelected);

    public void BeginSelection(TuningTableCellViewModel cell)
    {
        // A pending edit is committed before the selection moves, so it applies to the cells it
        // was typed for.
        CommitEdit();
        foreach (var c in Cells) c.IsSelected = false;
        SelectedCell = cell;
        cell.IsSelected = true;
        UpdateSelectionBorders();
        CurveInvalidated?.Invoke();
    }

    public void ExtendSelection(TuningTableCellViewModel target)
    {
        // The anchor SelectedCell stays put; the selection becomes every column between it and the
        // target. With anchor 5 and target 2, columns 2 to 5 are selected.
        if (SelectedCell == null) { BeginSelection(target); return; }
        int lo = Math.Min(SelectedCell.Col, target.Col);
        int hi = Math.Max(SelectedCell.Col, target.Col);
        foreach (var c in Cells)
            c.IsSelected = c.Col >= lo && c.Col <= hi;
        UpdateSelectionBorders();
        CurveInvalidated?.Invoke();
    }

    /// <summary>
    /// Draws one outline around each contiguous run: with columns 2–4 selected, column 2 gets a
    /// left edge only, 3 gets none and 4 gets a right edge only.
    /// </summary>
    private void UpdateSelectionBorders()
    {
        var selected = SelectedCells.Select(c => c.Col).ToHashSet();
        foreach (var c in Cells)
        {
            if (!c.IsSelected) { c.SelectionBorder = new Thickness(0); continue; }
            double l = selected.Contains(c.Col - 1) ? 0 : 2.5;
            double r = selected.Contains(c.Col + 1) ? 0 : 2.5;
            c.SelectionBorder = new Thickness(l, 2.5, r, 2.5);
        }
    }

    private void ClearSelection()
    {
        CancelEdit();
        foreach (var c in Cells) c.IsSelected = false;
        SelectedCell = null;
        UpdateSelectionBorders();
    }

    /// <summary>
    /// With nothing marked selected, edits fall back to the anchor cell.
    /// </summary>
    private List<TuningTableCellViewModel> BulkTargets()
    {
        var list = SelectedCells.ToList();
        if (list.Count == 0 && SelectedCell != null) list.Add(SelectedCell);
        return list;
    }

    public void BeginEdit(string? seed = null)
    {
        if (SelectedCell == null || SelectedEntry?.Table == null) return;
        CancelEdit();
        EditingCell = SelectedCell;
        // A seed, such as the key that started the edit, replaces the current display text.
        SelectedCell.EditText = seed ?? SelectedCell.DisplayValue;
        SelectedCell.IsEditing = true;
    }

    public void CommitEdit()
    {
        // EditingCell is cleared before the value is applied, so a nested commit, such as one from
        // BeginSelection, finds no edit and returns.
        var cell = EditingCell;
        if (cell == null) return;
        cell.IsEditing = false;
        EditingCell = null;
        // The typed value goes to the whole selection, not just the edited cell. Text that does
        // not parse is silently dropped.
        if (double.TryParse(cell.EditText, out double v))
            ApplyDisplayToSelection(v);
    }

    public void CancelEdit()
    {
        if (EditingCell == null) return;
        EditingCell.IsEditing = false;
        EditingCell = null;
    }

    [RelayCommand]
    private void CopySelection()
    {
        // Copies in column order, whatever order the cells were selected in.
        var sel = SelectedCells.OrderBy(c => c.Col).ToList();
        if (sel.Count == 0) return;
        _clipboard = sel.Select(c => c.RawValue).ToArray();
        StatusMessage = $"Copied {_clipboard.Length} cells";
    }

    [RelayCommand]
    private void PasteToSelection()
    {
        if (_clipboard == null || SelectedEntry?.Table == null || SelectedCell == null) return;
        // Pasting starts at the anchor cell and ignores the selection's extent; values past the
        // last column are dropped. Five values pasted at column PointCount-2 write only two cells.
        int start = SelectedCell.Col;
        var pasted = new List<TuningTableCellViewModel>();
        for (int i = 0; i < _clipboard.Length; i++)
        {
            int col = start + i;
            if (col >= PointCount) break;
            SetCellValue(Cells[col], _clipboard[i]);
            pasted.Add(Cells[col]);
        }
        foreach (var c in Cells) c.IsSelected = false;
        foreach (var c in pasted) c.IsSelected = true;
        UpdateSelectionBorders();
        CurveInvalidated?.Invoke();
        StatusMessage = $"Pasted {pasted.Count} cells";
    }

    public void BeginAxisEdit(AxisHeaderViewModel h)
    {
        // A pending cell edit is committed first, and at most one header is left in edit mode.
        CommitEdit();
        foreach (var x in AxisHeaders) x.IsEditing = false;
        h.EditText = h.DisplayValue;
        h.IsEditing = true;
        EditingHeader = h;
    }

    public void CommitAxisEdit(AxisHeaderViewModel h)
    {
        if (!h.IsEditing) return;
        h.IsEditing = false;
        if (ReferenceEquals(EditingHeader, h)) EditingHeader = null;

        var t = SelectedEntry?.Table;
        if (t == null) return;
        // Unparsable axis text is discarded with no message.
        if (!double.TryParse(h.EditText, out double v)) return;

        int rm = EffRawMult;
        double raw = v / rm;
        if (Math.Abs(raw - Math.Round(raw)) > 1e-6)
        {
            StatusMessage = rm == 1 ? "Axis must be a whole number" : $"Axis must be a multiple of {rm}";
            return;
        }
        // The table's limits may arrive reversed, so they are ordered before clamping.
        int rMin = t.MinRaw, rMax = t.MaxRaw;
        if (rMax < rMin) (rMin, rMax) = (rMax, rMin);
        int clamped = Math.Clamp((int)Math.Round(raw), rMin, rMax);

        // Axis must stay monotonic across all cells.
        var vals = AxisHeaders.Select(x => x.Value).ToList();
        // The check runs on the clamped raw value against the neighbours' raw values.
        if (!IsInSequence(vals, h.Index, clamped))
        {
            StatusMessage = SequenceMessage(vals, h.Index, rm);
            return;
        }

        h.Value = clamped;
        h.DisplayValue = ((long)clamped * rm).ToString();
        StatusMessage = $"Axis[{h.Index}] = {(long)clamped * rm}{UnitSuffix(SelectedEntry?.AxisUnit)}";
        CurveInvalidated?.Invoke();
    }

    public void CancelAxisEdit(AxisHeaderViewModel h)
    {
        h.IsEditing = false;
        if (ReferenceEquals(EditingHeader, h)) EditingHeader = null;
    }

    /// <summary>
    /// Direction comes from the end points, and equal ends count as ascending. Neighbours are
    /// strict bounds: in [10,20,30] index 1 accepts 25 but rejects 10 or 30.
    /// </summary>
    private static bool IsInSequence(IReadOnlyList<int> vals, int index, int newVal)
    {
        bool ascending = vals.Count < 2 || vals[^1] >= vals[0];
        int? lower = index > 0 ? vals[index - 1] : null;
        int? upper = index < vals.Count - 1 ? vals[index + 1] : null;
        return ascending
            ? (lower == null || newVal > lower) && (upper == null || newVal < upper)
            : (lower == null || newVal < lower) && (upper == null || newVal > upper);
    }

    private static string SequenceMessage(IReadOnlyList<int> vals, int index, int mult)
    {
        bool ascending = vals.Count < 2 || vals[^1] >= vals[0];
        // For a descending axis the next element is the lower bound and the previous is the upper,
        // so the message names the limits in numeric order.
        int? lower = ascending ? (index > 0 ? vals[index - 1] : null) : (index < vals.Count - 1 ? vals[index + 1] : null);
        int? upper = ascending ? (index < vals.Count - 1 ? vals[index + 1] : null) : (index > 0 ? vals[index - 1] : null);
        // Bounds are shown in display scale, as raw × multiplier, widened to long.
        long? loBound = lower == null ? null : (long)lower.Value * mult;
        long? hiBound = upper == null ? null : (long)upper.Value * mult;
        if (loBound != null && hiBound != null) return $"Axis must be between {loBound} and {hiBound}";
        if (loBound != null) return $"Axis must be greater than {loBound}";
        if (hiBound != null) return $"Axis must be less than {hiBound}";
        return "Axis out of sequence";
    }

    private static string UnitSuffix(string? u) => string.IsNullOrWhiteSpace(u) ? "" : " " + u;

    // ── Grid population ───────────────────────────────────────────────────────

    [ObservableProperty] private ObservableCollection<AxisHeaderViewModel> _axisHeaders = [];

    private void PopulateGrid(OneDimTable t)
    {
        // Multipliers are computed from the table passed in rather than SelectedEntry, so the grid
        // matches that table's scale.
        int rm = OneDimDisplay.EffectiveMultiplier(t.RawMultiplier);
        int cm = OneDimDisplay.EffectiveMultiplier(t.ConvMultiplier);
        AxisHeaders.Clear();
        for (int c = 0; c < PointCount; c++)
            AxisHeaders.Add(new AxisHeaderViewModel
            {
                Index = c,
                Kind = AxisKind.Rpm,
                Value = t.RawAxis[c],
                DisplayValue = ((long)t.RawAxis[c] * rm).ToString(),
            });
        for (int c = 0; c < PointCount; c++)
        {
            var cell = Cells[c];
            cell.RawValue = t.ConvValues[c];
            cell.DisplayValue = ((long)t.ConvValues[c] * cm).ToString();
            // Colours and borders are reset because the same cells carry over from the previous
            // table.
            cell.Background = CellBg;
            cell.Foreground = Brushes.White;
            cell.IsSelected = false;
            cell.SelectionBorder = new Thickness(0);
        }
        MetaSummary = BuildMeta(t);
        CurveInvalidated?.Invoke();
    }

    private void ClearGrid()
    {
        // Cells stay in place with a raw value of 0 and an empty display; only the headers are
        // removed.
        AxisHeaders.Clear();
        foreach (var cell in Cells)
        {
            cell.RawValue = 0;
            cell.DisplayValue = string.Empty;
            cell.IsSelected = false;
            cell.SelectionBorder = new Thickness(0);
        }
        MetaSummary = string.Empty;
        CurveInvalidated?.Invoke();
    }

    private void HarvestToModel(OneDimEntryViewModel entry)
    {
        var t = entry.Table;
        if (t == null) return;
        // Raw cell values are rounded back to ints; any fraction was already removed by ClampConv.
        for (int c = 0; c < PointCount; c++)
            t.ConvValues[c] = (int)Math.Round(Cells[c].RawValue);
        // Axis values are copied only for existing headers.
        for (int c = 0; c < PointCount && c < AxisHeaders.Count; c++)
            t.RawAxis[c] = AxisHeaders[c].Value;
    }

    private static string BuildMeta(OneDimTable t)
    {
        int rm = OneDimDisplay.EffectiveMultiplier(t.RawMultiplier);
        int cm = OneDimDisplay.EffectiveMultiplier(t.ConvMultiplier);
        // The range is shown in display units; MinRaw and MaxRaw are not reordered here.
        var axRange = $"[{(long)t.MinRaw * rm}…{(long)t.MaxRaw * rm}]";
        return $"axis {(t.IsRawSigned ? "signed" : "unsigned")} {axRange} ×{rm}    " +
               $"value {(t.IsConvSigned ? "signed" : "unsigned")} ×{cm}    offset {t.ConvOffset}    " +
               $"(display = raw × multiplier)";
    }

    /// <summary>
    /// A frozen brush cannot change and can be used from any thread, which lets one static instance
    /// serve all cells.
    /// </summary>
    private static Brush MakeFrozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public void Dispose()
    {
    }
}
