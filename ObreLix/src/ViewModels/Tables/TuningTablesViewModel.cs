/*
 * Backs a WPF editor for engine tuning tables that are read from and written to an ECU over the
 * IBleService link. A navigation tree of table entries is built from the active session's memory
 * layout. Selecting an entry fills a fixed, row-major pool of cell view models and axis headers
 * from that entry's loaded model. READ, WRITE and FLASH commands move data between the model and
 * the device, and grid edits are harvested back into the model just before each write. Selection,
 * clipboard, in-place editing and axis header editing all act on the shared Cells pool and the
 * current entry, while diagnostics frames drive a live tracker overlay painted on the UI thread.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteVan.Core.BLE;
using VelteVan.Core.Models;
using ObreLix.Services;

namespace ObreLix.ViewModels.Tables;

public partial class TuningTablesViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Device link used for every table read, write and flash; its diagnostics stream is subscribed
    /// in the constructor.
    /// </summary>
    private readonly IBleService _ble;
    /// <summary>
    /// Holds the diagnostics subscription so Dispose can end the OnDiagFrame callbacks.
    /// </summary>
    private IDisposable? _diagSub;

    // ── Nav tree ───────────────────────────────────────────────────────────
    public ObservableCollection<TableGroupViewModel> Groups { get; } = [];

    /// <summary>
    /// The entry currently shown in the grid; the commands read it, and HasSelectedTable is
    /// re-raised whenever it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedTable))]
    private TableEntryViewModel? _selectedEntry;

    /// <summary>
    /// Anchor cell of the selection: ExtendSelection spans from it, PasteToSelection uses it as the
    /// top-left corner, and BeginEdit opens it for editing.
    /// </summary>
    [ObservableProperty] private TuningTableCellViewModel? _selectedCell;
    /// <summary>
    /// The single subtable cell that the SubAdjust commands change; the subtable has no multi-cell
    /// selection.
    /// </summary>
    [ObservableProperty] private TuningTableCellViewModel? _selectedSubCell;
    /// <summary>
    /// Cell whose text box is open, or null; BeginEdit, CommitEdit and CancelEdit keep at most one
    /// such cell.
    /// </summary>
    [ObservableProperty] private TuningTableCellViewModel? _editingCell;
    /// <summary>
    /// Axis header currently in edit mode, or null.
    /// </summary>
    [ObservableProperty] private AxisHeaderViewModel? _editingHeader;

    /// <summary>
    /// Placeholder entries carry no table, so they never count as a selection.
    /// </summary>
    public bool HasSelectedTable => SelectedEntry is not null && !SelectedEntry.IsPlaceholder;

    // ── Flat cell collections (drive the grid) ─────────────────────────────
    public ObservableCollection<TuningTableCellViewModel> Cells { get; } = [];
    /// <summary>
    /// Subtable cells, stored row-major like Cells with SubCols per row.
    /// </summary>
    public ObservableCollection<TuningTableCellViewModel> SubCells { get; } = [];

    /// <summary>
    /// These header collections are cleared and refilled for each table rather than replaced, so
    /// bindings keep the same collection instances.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AxisHeaderViewModel> _rpmHeaders = [];
    [ObservableProperty] private ObservableCollection<AxisHeaderViewModel> _loadHeaders = [];
    [ObservableProperty] private ObservableCollection<string> _subRpmHeaders = [];
    [ObservableProperty] private ObservableCollection<string> _subLoadHeaders = [];

    // Row view models for horizontal alignment (load header on left, cells on right)
    public ObservableCollection<TableRowViewModel>   Rows    { get; } = [];
    /// <summary>
    /// SubRows is cleared on every table switch and is rebuilt only when the subtable has been
    /// loaded.
    /// </summary>
    public ObservableCollection<SubTableRowViewModel> SubRows { get; } = [];

    /// <summary>
    /// The grid dimensions come from the model types, so the index r * Cols + c used throughout
    /// matches both the order InitCellGrids creates cells in and the order of the model's data
    /// bytes.
    /// </summary>
    private const int Cols        = TuningTable.Cols;
    private const int RowCount    = TuningTable.Rows;
    private const int SubCols     = SubTable.Cols;
    private const int SubRowCount = SubTable.Rows;

    // ── State ──────────────────────────────────────────────────────────────
    [ObservableProperty] private bool _isReading;
    [ObservableProperty] private bool _isWriting;
    /// <summary>
    /// Copied from the selected entry in SelectEntry.
    /// </summary>
    [ObservableProperty] private bool _hasSubTable;

    // ── Toolbar fields ─────────────────────────────────────────────────────
    private readonly ISessionService _sessionService;
    /// <summary>
    /// Rectangular block of raw values from the last CopySelection, or null before the first copy.
    /// It is not cleared on a table switch, so a block copied from one table can be pasted into
    /// another.
    /// </summary>
    private double[,]? _clipboard;

    /// <summary>
    /// Text of the toolbar value box, parsed by ApplySetValue.
    /// </summary>
    [ObservableProperty] private string _setValueText = string.Empty;
    /// <summary>
    /// Grid scale factor, where 1.0 is 100 %. The zoom commands keep it between MinZoom and
    /// MaxZoom.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZoomPercentText))]
    private double _zoomFactor = 1.0;
    private const double MinZoom  = 0.6;
    private const double ZoomStep = 0.1;
    [ObservableProperty] private string _statusMessage = string.Empty;

    // ── Tracker + history ──────────────────────────────────────────────────
    private int _trackerCol    = -1;
    /// <summary>
    /// Tracker position from the latest diagnostics frame: a primary column and row plus an
    /// adjacent column and row. The value -1 matches no cell, so nothing is highlighted before the
    /// first frame arrives.
    /// </summary>
    private int _trackerAdjCol = -1;
    private int _trackerRow    = -1;
    private int _trackerAdjRow = -1;
    /// <summary>
    /// While this is set, each cell that the tracker's primary position lands on is marked as
    /// visited in ApplyTracker.
    /// </summary>
    [ObservableProperty] private bool _isRecordingHistory;

    /// <summary>
    /// Rounded to whole percent, e.g. 0.6 gives "60%" and 1.3 gives "130%".
    /// </summary>
    public string ZoomPercentText => $"{ZoomFactor * 100:0}%";

    public TuningTablesViewModel(IBleService ble, ISessionService session)
    {
        _ble            = ble;
        _sessionService = session;
        // Cells are created once here and reused for every table; later code only overwrites their
        // values and colours.
        InitCellGrids();

        // Frames are handled by OnDiagFrame on whatever thread the stream delivers them; that
        // handler moves the UI work onto the dispatcher.
        _diagSub = ble.DiagnosticsFrames.Subscribe(OnDiagFrame);
    }

    // ── Nav tree builder ───────────────────────────────────────────────────

    public void RebuildNavTree()
    {
        // The old tree is dropped before the rebuild, so entries loaded earlier and their tables
        // are discarded.
        Groups.Clear();
        // A snapshot session is built only while the session service is active. Otherwise null is
        // passed, and every entry gets address 0, length 0 and IsAvailable false, which makes
        // ReadEntryAsync skip it.
        var session = _sessionService.IsActive
            ? new EcuSession { Info = _sessionService.Info, Layout = _sessionService.Layout, Variant = _sessionService.Variant }
            : null;
        BuildNavTree(session);
    }

    private void BuildNavTree(EcuSession? session)
    {
        // Second-cylinder entries are added only for two-cylinder sessions; with no session, only
        // the first entry of each pair appears.
        bool dual   = session?.IsTwoCylinder ?? false;
        var  layout = session?.Layout;

        var baseGroup = new TableGroupViewModel { Label = "BASE TABLES" };
        baseGroup.Entries.Add(MakeEntry("Base Fuel Pulse Width 1", layout?.Fuel_PulseWidth1, TableEntryType.TuningTable));
        if (dual) baseGroup.Entries.Add(MakeEntry("Base Fuel Pulse Width 2", layout?.Fuel_PulseWidth2, TableEntryType.TuningTable));
        baseGroup.Entries.Add(MakeEntry("Base Spark Angle 1",    layout?.Spark_Angle1,  TableEntryType.TuningTable));
        if (dual) baseGroup.Entries.Add(MakeEntry("Base Spark Angle 2",    layout?.Spark_Angle2,  TableEntryType.TuningTable));
        baseGroup.Entries.Add(MakeEntry("Base AFR Target 1",     layout?.AFR_Target1,   TableEntryType.AfrTable));
        if (dual) baseGroup.Entries.Add(MakeEntry("Base AFR Target 2",     layout?.AFR_Target2,   TableEntryType.AfrTable));
        // A placeholder entry is shown in the tree but ignored by SelectEntry and
        // InitializeAllAsync.
        baseGroup.Entries.Add(new TableEntryViewModel { Label = "Dual Injector", EntryType = TableEntryType.Placeholder });
        Groups.Add(baseGroup);

        var userGroup = new TableGroupViewModel { Label = "USER TABLES" };
        // User entries pass isUser: true, which ReadEntryAsync and WriteAsync forward as the
        // user-table flag. Each of these entries also carries its own subtable entry.
        userGroup.Entries.Add(MakeEntry("User Fuel Pulse Width 1",
            layout?.Fuel_PulseWidth_Adjust1,
            TableEntryType.TuningTable,
            MakeSubEntry("Fuel PW Subtable 1", layout?.Fuel_PulseWidth_Adjust1_SubTable),
            isUser: true));
        if (dual) userGroup.Entries.Add(MakeEntry("User Fuel Pulse Width 2",
            layout?.Fuel_PulseWidth_Adjust2,
            TableEntryType.TuningTable,
            MakeSubEntry("Fuel PW Subtable 2", layout?.Fuel_PulseWidth_Adjust2_SubTable),
            isUser: true));
        userGroup.Entries.Add(MakeEntry("User Spark Angle 1",
            layout?.Spark_Angle_Adjust1,
            TableEntryType.TuningTable,
            MakeSubEntry("Spark Angle Subtable 1", layout?.Spark_Angle_Adjust1_SubTable),
            isUser: true));
        if (dual) userGroup.Entries.Add(MakeEntry("User Spark Angle 2",
            layout?.Spark_Angle_Adjust2,
            TableEntryType.TuningTable,
            MakeSubEntry("Spark Angle Subtable 2", layout?.Spark_Angle_Adjust2_SubTable),
            isUser: true));
        // These entries sit in the user group but keep isUser false, so they go over the wire with
        // the base-table flag.
        userGroup.Entries.Add(MakeEntry("Base Fuel Injection Angle 1", layout?.Fuel_Angle2D,   TableEntryType.TuningTable));
        if (dual) userGroup.Entries.Add(MakeEntry("Base Fuel Injection Angle 2", layout?.Fuel_Angle2D_2, TableEntryType.TuningTable));
        userGroup.Entries.Add(MakeEntry("Base MAP Compensation",   layout?.Secondary_Load_Conversion, TableEntryType.TuningTable));
        Groups.Add(userGroup);
    }

    /// <summary>
    /// Copies a layout region into an entry; a null region yields address 0, length 0 and an
    /// unavailable entry.
    /// </summary>
    private static TableEntryViewModel MakeEntry(string label, MemoryRegion? region, TableEntryType type,
        TableEntryViewModel? subEntry = null, bool isUser = false) => new()
    {
        Label         = label,
        EntryType     = type,
        Address       = region?.Address  ?? 0,
        ReadLength    = region?.Length   ?? 0,
        IsAvailable   = region?.IsAvailable ?? false,
        IsUserTable   = isUser,
        SubTableEntry = subEntry
    };

    /// <summary>
    /// Builds the subtable entry attached to a user table; its availability is checked separately
    /// in ReadSubtableInto.
    /// </summary>
    private static TableEntryViewModel? MakeSubEntry(string label, MemoryRegion? region) => new()
    {
        Label       = label,
        EntryType   = TableEntryType.SubTable,
        Address     = region?.Address ?? 0,
        ReadLength  = region?.Length  ?? 0,
        IsAvailable = region?.IsAvailable ?? false,
    };

    // ── Grid init ──────────────────────────────────────────────────────────

    private void InitCellGrids()
    {
        // Cells are stored row-major: the cell at row r and column c sits at index r * Cols + c.
        // PasteToSelection, PopulateGridFromEntry and HarvestCellsToModel all rely on this layout.
        for (int r = 0; r < RowCount; r++)
            for (int c = 0; c < Cols; c++)
                Cells.Add(new TuningTableCellViewModel { Row = r, Col = c });

        // Subtable cells follow the same layout with SubCols per row.
        for (int r = 0; r < SubRowCount; r++)
            for (int c = 0; c < SubCols; c++)
                SubCells.Add(new TuningTableCellViewModel { Row = r, Col = c });
    }

    // ── Table selection ────────────────────────────────────────────────────

    [RelayCommand]
    public void SelectEntry(TableEntryViewModel entry)
    {
        // Placeholders cannot be selected, and the current selection is left as it is.
        if (entry.IsPlaceholder) return;

        // The old entry's tree flag is dropped so only one item shows as selected. Cell selection
        // is then cleared, which cancels rather than commits any open edit.
        if (SelectedEntry is not null) SelectedEntry.IsSelected = false;
        ClearCellSelection();
        SelectedEntry = entry;
        entry.IsSelected = true;

        HasSubTable = entry.HasSubTable;
        // Visited history belongs to a single table, so it is wiped on every switch.
        ClearVisited();

        // An unloaded entry leaves the previous table's values in the shared cells until READ
        // fills them.
        if (entry.IsLoaded)
            PopulateGridFromEntry(entry);
        else
            StatusMessage = "Click READ to load this table.";
    }

    // ── READ ───────────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task ReadAsync()
    {
        // Nothing happens without a selected entry.
        if (SelectedEntry is null) return;
        IsReading     = true;
        StatusMessage = "Reading…";
        try
        {
            // On false, the grid is left as it was and the status text is whatever ReadEntryAsync
            // set.
            bool ok = await ReadEntryAsync(SelectedEntry);
            if (ok)
            {
                PopulateGridFromEntry(SelectedEntry);
                StatusMessage = "Read OK";
            }
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsReading = false; }
    }

    // Reads all entries that haven't been loaded yet, in nav-tree order.
    public async Task InitializeAllAsync(IProgress<string>? progress = null)
    {
        IsReading = true;
        // Placeholders are excluded; the order follows the groups and entries as BuildNavTree
        // created them.
        var allEntries = Groups.SelectMany(g => g.Entries).Where(e => !e.IsPlaceholder).ToList();
        int done = 0;
        foreach (var entry in allEntries)
        {
            // ++done makes the count one-based, e.g. "(1/9)" for the first of nine entries.
            progress?.Report($"Loading {entry.Label}… ({++done}/{allEntries.Count})");
            try
            {
                // The subtable read runs even when the main read returned false, because
                // ReadSubtableInto checks only the subtable's own flags.
                await ReadEntryAsync(entry);         // loads IsLoaded
                await ReadSubtableInto(entry);       // also grabs the subtable if present
            }
            catch { /* swallow per-entry errors — best-effort initial load */ }
        }
        IsReading = false;

        // The first entry that actually loaded is selected. Dispatcher.Invoke runs SelectEntry on
        // the UI thread because it updates bound collections.
        var first = allEntries.FirstOrDefault(e => e.IsLoaded);
        if (first is not null)
            Application.Current.Dispatcher.Invoke(() => SelectEntry(first));
    }

    private async Task<bool> ReadEntryAsync(TableEntryViewModel entry)
    {
        // Unavailable entries return false without a device call and without touching
        // StatusMessage.
        if (!entry.IsAvailable) return false;

        // Only TuningTable and AfrTable entries are read here; any other type falls through and
        // returns true with nothing loaded.
        if (entry.EntryType == TableEntryType.TuningTable)
        {
            // The table is fetched in two chunks: the first SplitFirstLength bytes, then the rest.
            var r1 = await _ble.ReadTable2DAsync(entry.Address, TuningTable.SplitFirstLength, entry.IsUserTable);
            if (!r1.Success) { StatusMessage = "Read failed: " + r1.ErrorMessage; return false; }

            // Part 2 starts SplitFirstLength + 1 past the entry address, e.g. an address of 200
            // with a first length of 100 gives 301. The ushort cast wraps any result above 65535.
            var part2Addr = (ushort)(entry.Address + TuningTable.SplitFirstLength + 1);
            var r2 = await _ble.ReadTable2DAsync(part2Addr, 100, entry.IsUserTable);
            if (!r2.Success) { StatusMessage = "Read part 2 failed: " + r2.ErrorMessage; return false; }

            // IsLoaded is set only after both parts succeed and the model is built, so a failed
            // second part leaves the entry unloaded.
            entry.TuningTable = TuningTable.FromSplitResponses(r1.Payload, r2.Payload);
            entry.IsLoaded    = true;
        }
        else if (entry.EntryType == TableEntryType.AfrTable)
        {
            // AFR tables use the same chunked read, always from the base tables.
            var r1 = await _ble.ReadTable2DAsync(entry.Address, AfrTable.SplitFirstLength, userTable: false);
            if (!r1.Success) { StatusMessage = "Read failed: " + r1.ErrorMessage; return false; }

            // The second-part address follows the same offset rule as above, using the AFR split
            // length.
            var part2Addr = (ushort)(entry.Address + AfrTable.SplitFirstLength + 1);
            var r2 = await _ble.ReadTable2DAsync(part2Addr, 100, userTable: false);
            if (!r2.Success) { StatusMessage = "Read part 2 failed: " + r2.ErrorMessage; return false; }

            entry.AfrTable = AfrTable.FromSplitResponses(r1.Payload, r2.Payload);
            entry.IsLoaded = true;
        }

        return true;
    }

    private async Task<bool> ReadSubtableInto(TableEntryViewModel entry)
    {
        // Requires the parent to report a subtable, to hold a subtable entry, and for that entry
        // to be available; otherwise it returns false without a device call.
        if (!entry.HasSubTable || entry.SubTableEntry is null || !entry.SubTableEntry.IsAvailable) return false;
        var sub = entry.SubTableEntry;
        var sr  = await _ble.ReadSubTableAsync(sub.Address);
        // A failed read leaves the previous SubTable and IsLoaded untouched and sets no status
        // text here.
        if (!sr.Success) return false;
        sub.SubTable  = SubTable.FromPayload(sr.Payload);
        sub.IsLoaded  = true;
        return true;
    }

    // ── WRITE ──────────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task WriteAsync()
    {
        // Only a loaded entry can be written, because the harvest below builds on the entry's
        // existing model.
        if (SelectedEntry is null || !SelectedEntry.IsLoaded) return;
        IsWriting     = true;
        StatusMessage = "Writing…";
        try
        {
            var entry = SelectedEntry;
            // Cell values are folded into the model first, so the wire payloads below carry the
            // current grid edits.
            HarvestCellsToModel(entry);

            if (entry.EntryType == TableEntryType.TuningTable && entry.TuningTable is not null)
            {
                // The table is written in two parts, mirroring the chunked read.
                var p1 = entry.TuningTable.ToWirePayloadPart1();
                var p2 = entry.TuningTable.ToWirePayloadPart2();

                // If part 2 fails, part 1 has already been sent and is not undone.
                var w1 = await _ble.WriteTable2DAsync(entry.Address, p1, entry.IsUserTable);
                if (!w1.Success) { StatusMessage = "Write failed: " + w1.ErrorMessage; return; }

                var part2Addr = (ushort)(entry.Address + TuningTable.SplitFirstLength + 1);
                var w2 = await _ble.WriteTable2DAsync(part2Addr, p2, entry.IsUserTable);
                if (!w2.Success) { StatusMessage = "Write part 2 failed: " + w2.ErrorMessage; return; }
            }
            else if (entry.EntryType == TableEntryType.AfrTable && entry.AfrTable is not null)
            {
                var p1 = entry.AfrTable.ToWirePayloadPart1();
                var p2 = entry.AfrTable.ToWirePayloadPart2();

                var w1 = await _ble.WriteTable2DAsync(entry.Address, p1, userTable: false);
                if (!w1.Success) { StatusMessage = "Write failed: " + w1.ErrorMessage; return; }

                var part2Addr = (ushort)(entry.Address + AfrTable.SplitFirstLength + 1);
                var w2 = await _ble.WriteTable2DAsync(part2Addr, p2, userTable: false);
                if (!w2.Success) { StatusMessage = "Write part 2 failed: " + w2.ErrorMessage; return; }
            }

            // The status text tells the user that a Flash is still needed to keep the data.
            StatusMessage = "Write OK — click Flash to make permanent";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsWriting = false; }
    }

    // ── Subtable READ/WRITE ────────────────────────────────────────────────

    [RelayCommand]
    private async Task SubReadAsync()
    {
        // The entry is captured once, before the await.
        var entry = SelectedEntry;
        if (entry?.SubTableEntry is null) return;
        IsReading     = true;
        StatusMessage = "Reading subtable…";
        try
        {
            // ReadSubtableInto also requires entry.HasSubTable, so an entry with that flag off
            // reports failure here.
            if (await ReadSubtableInto(entry) && entry.SubTableEntry.SubTable is not null)
            {
                PopulateSubGrid(entry.SubTableEntry.SubTable);
                StatusMessage = "Subtable read OK";
            }
            else StatusMessage = "Subtable read failed";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsReading = false; }
    }

    /// <summary>
    /// Only a subtable that has already been read can be written.
    /// </summary>
    [RelayCommand]
    private async Task SubWriteAsync()
    {
        var entry = SelectedEntry;
        if (entry?.SubTableEntry?.SubTable is null) return;
        IsWriting     = true;
        StatusMessage = "Writing subtable…";
        try
        {
            // Subtable cells are harvested first so the payload holds the edited values.
            HarvestSubCellsToModel(entry.SubTableEntry!);
            var sw = await _ble.WriteSubTableAsync(entry.SubTableEntry!.Address, entry.SubTableEntry.SubTable!.ToWirePayload());
            StatusMessage = sw.Success ? "Subtable write OK — click Flash to make permanent" : "Subtable write failed: " + sw.ErrorMessage;
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsWriting = false; }
    }

    // ── FLASH ──────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task FlashAsync()
    {
        // Runs whatever is selected and shares the IsWriting flag with the write commands.
        IsWriting     = true;
        StatusMessage = "Flashing to ECU…";
        try
        {
            var fr = await _ble.FlashWriteAsync();
            StatusMessage = fr.Success ? "Flash OK — settings saved to ECU" : "Flash failed: " + fr.ErrorMessage;
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsWriting = false; }
    }

    // ── Cell editing ──────────────────────────────────────────────────────

    [RelayCommand] public void AdjustPlus5()   => AdjustSelected(+5);
    /// <summary>
    /// Each step command moves every cell in the selection, or the anchor alone, and clamps the
    /// result for the current entry.
    /// </summary>
    [RelayCommand] public void AdjustPlus1()   => AdjustSelected(+1);
    [RelayCommand] public void AdjustMinus1()  => AdjustSelected(-1);
    [RelayCommand] public void AdjustMinus5()  => AdjustSelected(-5);

    /// <summary>
    /// Subtable steps act on SelectedSubCell only and clamp to the signed byte range −128..127.
    /// </summary>
    [RelayCommand] public void SubAdjustPlus5()  => AdjustSubSelected(+5);
    [RelayCommand] public void SubAdjustPlus1()  => AdjustSubSelected(+1);
    [RelayCommand] public void SubAdjustMinus1() => AdjustSubSelected(-1);
    [RelayCommand] public void SubAdjustMinus5() => AdjustSubSelected(-5);

    // ── Selection ─────────────────────────────────────────────────────────
    private IEnumerable<TuningTableCellViewModel> SelectedCells => Cells.Where(c => c.IsSelected);

    /// <summary>
    /// Any open edit is committed first, so the typed value lands on the old selection before it is
    /// replaced. The clicked cell then becomes both the anchor and the only selected cell.
    /// </summary>
    public void BeginSelection(TuningTableCellViewModel cell)
    {
        CommitEdit();
        foreach (var c in Cells) c.IsSelected = false;
        SelectedCell = cell;
        cell.IsSelected = true;
        UpdateSelectionBorders();
    }

    /// <summary>
    /// Selects the rectangle between the anchor and the target. The anchor stays fixed, so repeated
    /// calls resize from the same corner; e.g. anchor (2,3) and target (0,5) select rows 0–2 and
    /// columns 3–5, nine cells. With no anchor, a new selection is started instead.
    /// </summary>
    public void ExtendSelection(TuningTableCellViewModel target)
    {
        if (SelectedCell is null) { BeginSelection(target); return; }
        int r1 = Math.Min(SelectedCell.Row, target.Row), r2 = Math.Max(SelectedCell.Row, target.Row);
        int c1 = Math.Min(SelectedCell.Col, target.Col), c2 = Math.Max(SelectedCell.Col, target.Col);
        foreach (var c in Cells) c.IsSelected = c.Row >= r1 && c.Row <= r2 && c.Col >= c1 && c.Col <= c2;
        UpdateSelectionBorders();
    }

    /// <summary>
    /// Cancels an open edit rather than committing it, then drops both the selection and the
    /// anchor.
    /// </summary>
    private void ClearCellSelection()
    {
        CancelEdit();
        foreach (var c in Cells) c.IsSelected = false;
        SelectedCell = null;
        UpdateSelectionBorders();
    }

    private void UpdateSelectionBorders()
    {
        // Excel-style outline: each side of a selected cell gets an accent
        // line only when the neighbour on that side is NOT selected.
        var selected = new HashSet<(int Row, int Col)>(SelectedCells.Select(c => (c.Row, c.Col)));
        const double thick = 2.5;
        foreach (var c in Cells)
        {
            if (!c.IsSelected) { c.SelectionBorder = new Thickness(0); continue; }
            // E.g. for a 1×2 selection of (0,0) and (0,1), the left cell gets (2.5, 2.5, 0, 2.5)
            // and the right cell gets (0, 2.5, 2.5, 2.5). Lookups past the grid edge find nothing,
            // so edge sides are drawn.
            double left   = selected.Contains((c.Row, c.Col - 1)) ? 0 : thick;
            double top    = selected.Contains((c.Row - 1, c.Col)) ? 0 : thick;
            double right  = selected.Contains((c.Row, c.Col + 1)) ? 0 : thick;
            double bottom = selected.Contains((c.Row + 1, c.Col)) ? 0 : thick;
            c.SelectionBorder = new Thickness(left, top, right, bottom);
        }
    }

    /// <summary>
    /// Returns the flagged cells, or the anchor alone when none are flagged; the list is empty when
    /// there is neither.
    /// </summary>
    private List<TuningTableCellViewModel> BulkTargets()
    {
        var t = SelectedCells.ToList();
        if (t.Count == 0 && SelectedCell is not null) t.Add(SelectedCell);
        return t;
    }

    /// <summary>
    /// AFR values are clamped to the table's display range, falling back to 0–15, and rounded to
    /// one decimal. Tuning values are clamped to MinDataVal–MaxDataVal and rounded to a whole
    /// number. E.g. 16.24 on an AFR entry with no model becomes 15, and 3.6 on a tuning table with
    /// range 0–255 becomes 4.
    /// </summary>
    private double ClampForEntry(double val)
    {
        if (SelectedEntry is null) return val;
        if (SelectedEntry.EntryType == TableEntryType.AfrTable)
            return Math.Round(Math.Clamp(val,
                SelectedEntry.AfrTable?.MinAfrDisplay ?? 0,
                SelectedEntry.AfrTable?.MaxAfrDisplay ?? 15), 1);
        if (SelectedEntry.TuningTable is not null)
            return Math.Round(Math.Clamp(val, SelectedEntry.TuningTable.MinDataVal, SelectedEntry.TuningTable.MaxDataVal));
        return val;
    }

    /// <summary>
    /// Every grid cell write goes through here, so the value, the text and the heatmap colour stay
    /// consistent.
    /// </summary>
    private void SetCellValue(TuningTableCellViewModel cell, double rawVal)
    {
        if (SelectedEntry is null) return;
        double clamped = ClampForEntry(rawVal);
        cell.RawValue      = clamped;
        cell.DisplayValue  = FormatValue(clamped, SelectedEntry.EntryType);
        RefreshCellColor(cell, SelectedEntry);
    }

    /// <summary>
    /// Each target moves from its own current value, e.g. cells at 10 and 20 with +5 become 15 and
    /// 25 before clamping.
    /// </summary>
    private void AdjustSelected(double delta)
    {
        if (SelectedEntry is null) return;
        foreach (var cell in BulkTargets())
            SetCellValue(cell, cell.RawValue + delta);
    }

    /// <summary>
    /// Writes the same value to every target; CommitEdit and ApplySetValue both end up here.
    /// </summary>
    public void ApplyValueToSelection(double val)
    {
        if (SelectedEntry is null) return;
        foreach (var cell in BulkTargets())
            SetCellValue(cell, val);
    }

    [RelayCommand]
    private void CopySelection()
    {
        // Only flagged cells are copied; with none flagged, the clipboard is left unchanged.
        var sel = SelectedCells.ToList();
        if (sel.Count == 0) return;
        int r1 = sel.Min(c => c.Row), r2 = sel.Max(c => c.Row);
        int c1 = sel.Min(c => c.Col), c2 = sel.Max(c => c.Col);
        // The block covers the bounding rectangle; e.g. rows 1–2 and columns 4–6 give a 2×3 block,
        // with cell (1,4) at [0,0].
        var block = new double[r2 - r1 + 1, c2 - c1 + 1];
        foreach (var cell in sel) block[cell.Row - r1, cell.Col - c1] = cell.RawValue;
        _clipboard = block;
        StatusMessage = $"Copied {block.GetLength(0)}×{block.GetLength(1)} region";
    }

    [RelayCommand]
    private void PasteToSelection()
    {
        // Pasting needs a clipboard, a table and an anchor; the anchor becomes the block's
        // top-left corner.
        if (_clipboard == null || SelectedEntry is null || SelectedCell is null) return;
        int rows = _clipboard.GetLength(0), cols = _clipboard.GetLength(1);
        int r0 = SelectedCell.Row, c0 = SelectedCell.Col;
        var pasted = new List<TuningTableCellViewModel>();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                int rr = r0 + r, cc = c0 + c;
                // Any part of the block that would fall past the last row or column is dropped,
                // e.g. a 3×3 block pasted at the bottom-right cell writes one cell.
                if (rr >= RowCount || cc >= Cols) continue;
                var cell = Cells[rr * Cols + cc];
                SetCellValue(cell, _clipboard[r, c]);
                pasted.Add(cell);
            }
        // The selection is replaced by exactly the cells that were written.
        foreach (var c in Cells) c.IsSelected = false;
        foreach (var p in pasted) p.IsSelected = true;
        UpdateSelectionBorders();
        StatusMessage = $"Pasted {pasted.Count} cells";
    }

    // Excel-style edit: BeginEdit puts the cell into editing state, the
    // TextBox seeds with whatever seed/current value is passed in; CommitEdit
    // reads the TextBox value, parses, and applies via ApplyValueToSelection
    // (which propagates to the whole multi-cell selection).
    public void BeginEdit(string? seed = null)
    {
        // Needs an anchor and a table. Another cell's open edit is cancelled, not committed,
        // before the anchor enters edit mode.
        if (SelectedCell is null || SelectedEntry is null) return;
        CancelEdit();
        EditingCell = SelectedCell;
        // A non-null seed replaces the shown value as the starting text; with null, the current
        // display text is used.
        SelectedCell.EditText  = seed ?? SelectedCell.DisplayValue;
        SelectedCell.IsEditing = true;
    }

    public void CommitEdit()
    {
        var cell = EditingCell;
        if (cell is null) return;
        // Edit state is cleared first. Text that does not parse as a double is discarded without a
        // message.
        cell.IsEditing = false;
        EditingCell    = null;
        if (double.TryParse(cell.EditText, out double v))
            ApplyValueToSelection(v);
    }

    public void CancelEdit()
    {
        if (EditingCell is null) return;
        EditingCell.IsEditing = false;
        EditingCell           = null;
    }

    // ── Axis header editing ────────────────────────────────────────────────

    public void BeginHeaderEdit(AxisHeaderViewModel h)
    {
        // An open cell edit is applied first, and every other header leaves edit mode, so at most
        // one header is edited at a time.
        CommitEdit();
        CancelAllHeaderEdits();
        h.EditText       = h.DisplayValue;
        h.IsEditing      = true;
        EditingHeader    = h;
    }

    public void CommitHeaderEdit(AxisHeaderViewModel h)
    {
        // A header that is not in edit mode is ignored, so a second commit for the same edit does
        // nothing.
        if (!h.IsEditing) return;
        h.IsEditing   = false;
        if (EditingHeader == h) EditingHeader = null;
        if (SelectedEntry is null) return;
        // With no table or with unparseable text, the edit simply closes and the value and model
        // stay as they were.
        if (!double.TryParse(h.EditText, out double entered)) return;

        if (h.Kind == AxisKind.Rpm)
            ApplyRpmEdit(h, entered);
        else
            ApplyLoadEdit(h, entered);
    }

    public void CancelHeaderEdit(AxisHeaderViewModel h)
    {
        h.IsEditing = false;
        if (EditingHeader == h) EditingHeader = null;
    }

    private void CancelAllHeaderEdits()
    {
        foreach (var h in RpmHeaders)  h.IsEditing = false;
        foreach (var h in LoadHeaders) h.IsEditing = false;
        EditingHeader = null;
    }

    private void ApplyRpmEdit(AxisHeaderViewModel h, double entered)
    {
        // Firmware uses a single byte per RPM slot, displayed at ×100 resolution.
        int byteVal   = Math.Clamp((int)Math.Round(entered / 100), 0, 255);
        // E.g. 2449 gives 24.49, which rounds to 24 and shows as 2400. Math.Round rounds halves to
        // even, so 2450 also gives 24 and 2400, and any entry above 25500 clamps to 25500.
        int newRpm    = byteVal * 100;

        var values = RpmHeaders.Select(x => x.Value).ToList();
        // Only the neighbours matter: the new value must lie strictly between them in the axis's
        // direction, so a value equal to a neighbour is rejected. On failure, only the status text
        // changes.
        if (!IsInSequence(values, h.Index, newRpm))
        {
            StatusMessage = SequenceMessage(values, h.Index, "RPM");
            return;
        }

        // The model is updated before the header, so the header only shows a value the model now
        // holds.
        SetAxisByte(AxisKind.Rpm, h.Index, (byte)byteVal);
        h.Value        = newRpm;
        h.DisplayValue = newRpm.ToString();
        StatusMessage  = $"RPM[{h.Index}] = {newRpm}";
    }

    private void ApplyLoadEdit(AxisHeaderViewModel h, double entered)
    {
        // Load values are stored as raw integers.
        int newLoad = Math.Clamp((int)Math.Round(entered), 0, 110);

        // E.g. 47.6 rounds to 48; the result is clamped to 0–110 before the sequence check.
        var values = LoadHeaders.Select(x => x.Value).ToList();
        if (!IsInSequence(values, h.Index, newLoad))
        {
            StatusMessage = SequenceMessage(values, h.Index, "Load");
            return;
        }

        SetAxisByte(AxisKind.Load, h.Index, (byte)newLoad);
        h.Value        = newLoad;
        h.DisplayValue = newLoad.ToString();
        StatusMessage  = $"Load[{h.Index}] = {newLoad}";
    }

    /// <summary>
    /// An axis counts as descending when its last value is below its first; an axis with fewer than
    /// two values counts as ascending. E.g. ascending [10, 20, 30] at index 1 accepts 11–29 but not
    /// 10 or 30. End slots are bounded on one side only.
    /// </summary>
    private static bool IsInSequence(IReadOnlyList<int> vals, int index, int newVal)
    {
        bool descending = vals.Count >= 2 && vals[^1] < vals[0];
        int? prev = index > 0          ? vals[index - 1] : null;
        int? next = index < vals.Count - 1 ? vals[index + 1] : null;
        return descending
            ? (prev   is null || newVal < prev.Value) && (next is null || newVal > next.Value)
            : (prev   is null || newVal > prev.Value) && (next is null || newVal < next.Value);
    }

    /// <summary>
    /// Builds the rejection text from the same neighbours IsInSequence uses; on a descending axis,
    /// the next value becomes the lower bound. E.g. ascending [10, 20, 30] at index 1 gives "RPM
    /// must be between 10 and 30".
    /// </summary>
    private static string SequenceMessage(IReadOnlyList<int> vals, int index, string label)
    {
        bool descending = vals.Count >= 2 && vals[^1] < vals[0];
        int? prev = index > 0          ? vals[index - 1] : null;
        int? next = index < vals.Count - 1 ? vals[index + 1] : null;
        int? lower = descending ? next : prev;
        int? upper = descending ? prev : next;
        if (lower.HasValue && upper.HasValue) return $"{label} must be between {lower} and {upper}";
        if (lower.HasValue)                    return $"{label} must be greater than {lower}";
        if (upper.HasValue)                    return $"{label} must be less than {upper}";
        return label + " out of sequence";
    }

    /// <summary>
    /// The axis array is cloned and the table replaced through a with expression, so the previous
    /// table instance keeps its original array. AFR entries are checked first, and an entry with
    /// neither model is left alone.
    /// </summary>
    private void SetAxisByte(AxisKind kind, int index, byte raw)
    {
        if (SelectedEntry is null) return;
        if (SelectedEntry.EntryType == TableEntryType.AfrTable && SelectedEntry.AfrTable is not null)
        {
            if (kind == AxisKind.Rpm)
            {
                var rpm = (byte[])SelectedEntry.AfrTable.RpmAxis.Clone();
                rpm[index] = raw;
                SelectedEntry.AfrTable = SelectedEntry.AfrTable with { RpmAxis = rpm };
            }
            else
            {
                var load = (byte[])SelectedEntry.AfrTable.LoadAxis.Clone();
                load[index] = raw;
                SelectedEntry.AfrTable = SelectedEntry.AfrTable with { LoadAxis = load };
            }
        }
        else if (SelectedEntry.TuningTable is not null)
        {
            if (kind == AxisKind.Rpm)
            {
                var rpm = (byte[])SelectedEntry.TuningTable.RpmAxis.Clone();
                rpm[index] = raw;
                SelectedEntry.TuningTable = SelectedEntry.TuningTable with { RpmAxis = rpm };
            }
            else
            {
                var load = (byte[])SelectedEntry.TuningTable.LoadAxis.Clone();
                load[index] = raw;
                SelectedEntry.TuningTable = SelectedEntry.TuningTable with { LoadAxis = load };
            }
        }
    }

    [RelayCommand]
    private void ApplySetValue()
    {
        // Unparseable text is ignored without a message.
        if (!double.TryParse(SetValueText, out double v)) return;
        ApplyValueToSelection(v);
    }

    // Upper zoom limit, settable by the host view.
    private double _maxZoom = 3.0;
    public double MaxZoom
    {
        get => _maxZoom;
        set
        {
            // E.g. setting 0.8 stores 1.0, and a current zoom of 1.5 then drops to 1.0.
            _maxZoom = value < 1.0 ? 1.0 : value;   // never less than "100 %"
            // Pull the current zoom back inside the ceiling if it was lowered.
            if (ZoomFactor > _maxZoom) ZoomFactor = _maxZoom;
        }
    }

    /// <summary>
    /// Sums are rounded to two decimals so repeated 0.1 steps land on values such as 1.2 instead of
    /// carrying binary rounding error. Results are capped at MaxZoom and floored at MinZoom.
    /// </summary>
    [RelayCommand] private void ZoomIn()  => ZoomFactor = Math.Min(MaxZoom, Math.Round(ZoomFactor + ZoomStep, 2));
    [RelayCommand] private void ZoomOut() => ZoomFactor = Math.Max(MinZoom, Math.Round(ZoomFactor - ZoomStep, 2));

    private void AdjustSubSelected(double delta)
    {
        // Only the single selected subtable cell changes, and it is not recoloured; e.g. 125 + 5
        // clamps to 127.
        if (SelectedSubCell is null) return;
        double v = Math.Clamp(SelectedSubCell.RawValue + delta, -128, 127);
        SelectedSubCell.RawValue     = v;
        SelectedSubCell.DisplayValue = ((int)v).ToString();
    }

    // ── Populate grids ─────────────────────────────────────────────────────

    private void PopulateGridFromEntry(TableEntryViewModel entry)
    {
        // Clear all per-entry collections first so headers built for the
        // previous table don't stack up.
        RpmHeaders.Clear();
        LoadHeaders.Clear();
        Rows.Clear();
        SubRows.Clear();

        // Cells are overwritten in place and recoloured against the entry's range. An entry
        // without its model leaves the previous table's cell values, with headers and rows
        // cleared.
        if (entry.EntryType == TableEntryType.TuningTable && entry.TuningTable is not null)
        {
            var t = entry.TuningTable;
            BuildAxisHeaders(t.RpmValues, t.LoadValues);
            for (int r = 0; r < RowCount; r++)
                for (int c = 0; c < Cols; c++)
                {
                    var cell          = Cells[r * Cols + c];
                    cell.RawValue     = t.GetCell(r, c);
                    cell.DisplayValue = cell.RawValue.ToString();
                    RefreshCellColor(cell, entry);
                }
            // Build row view models so each grid row is [LoadHeader | cells]
            for (int r = 0; r < RowCount; r++)
            {
                var cells = Enumerable.Range(0, Cols).Select(c => Cells[r * Cols + c]).ToArray();
                // Each row pairs LoadHeaders[r] with its slice of Cells, so the load axis must
                // supply at least RowCount values.
                Rows.Add(new TableRowViewModel { LoadHeader = LoadHeaders[r], Cells = cells });
            }
        }
        else if (entry.EntryType == TableEntryType.AfrTable && entry.AfrTable is not null)
        {
            var t = entry.AfrTable;
            BuildAxisHeaders(t.RpmValues, t.LoadValues);
            for (int r = 0; r < RowCount; r++)
                for (int c = 0; c < Cols; c++)
                {
                    var cell          = Cells[r * Cols + c];
                    cell.RawValue     = t.GetCell(r, c);
                    // AFR cells show one decimal, while tuning cells show the raw value's default
                    // text.
                    cell.DisplayValue = cell.RawValue.ToString("F1");
                    RefreshCellColor(cell, entry);
                }
            for (int r = 0; r < RowCount; r++)
            {
                var cells = Enumerable.Range(0, Cols).Select(c => Cells[r * Cols + c]).ToArray();
                Rows.Add(new TableRowViewModel { LoadHeader = LoadHeaders[r], Cells = cells });
            }
        }

        // The subtable grid is rebuilt only when the subtable is already loaded; otherwise SubRows
        // stays empty after the clear above.
        if (entry.HasSubTable && entry.SubTableEntry?.SubTable is not null)
            PopulateSubGrid(entry.SubTableEntry.SubTable);

        // The tracker is re-applied last, because the colour pass above would otherwise hide the
        // current tracker position until the next frame.
        ApplyTracker();
    }

    /// <summary>
    /// A header's Index is its position in the axis, which SetAxisByte and the sequence check use
    /// later.
    /// </summary>
    private void BuildAxisHeaders(int[] rpmValues, int[] loadValues)
    {
        for (int c = 0; c < rpmValues.Length; c++)
            RpmHeaders.Add(new AxisHeaderViewModel { Index = c, Kind = AxisKind.Rpm,
                                                     Value = rpmValues[c], DisplayValue = rpmValues[c].ToString() });
        for (int r = 0; r < loadValues.Length; r++)
            LoadHeaders.Add(new AxisHeaderViewModel { Index = r, Kind = AxisKind.Load,
                                                      Value = loadValues[r], DisplayValue = loadValues[r].ToString() });
    }

    private void PopulateSubGrid(SubTable sub)
    {
        SubRpmHeaders.Clear(); SubLoadHeaders.Clear(); SubRows.Clear();
        // Each subtable column spans four primary RPM columns; when the primary
        // table isn't loaded, the subtable's own RPM bounds are shown instead.
        var primary = SelectedEntry?.TuningTable?.RpmValues;
        for (int c = 0; c < SubCols; c++)
        {
            int lo, hi;
            // E.g. subtable column 2 spans primary columns 8 to 11 and is labelled with the RPM of
            // column 8 over that of column 11. Primary values are used only when they cover a full
            // row of Cols.
            if (primary is not null && primary.Length >= Cols)
            {
                lo = primary[c * 4];
                hi = primary[c * 4 + 3];
            }
            else
            {
                lo = sub.GetRpmLo(c);
                hi = sub.GetRpmHi(c);
            }
            SubRpmHeaders.Add($"{lo}\n{hi}");
        }
        // Load labels always come from SubTable.DefaultLoadAxis, not from the subtable data.
        for (int r = 0; r < SubRowCount; r++) SubLoadHeaders.Add(SubTable.DefaultLoadAxis[r].ToString());

        for (int r = 0; r < SubRowCount; r++)
            for (int c = 0; c < SubCols; c++)
            {
                var cell          = SubCells[r * SubCols + c];
                cell.RawValue     = sub.GetCell(r, c);
                cell.DisplayValue = ((int)cell.RawValue).ToString();
                // Subtable cells use a fixed dark background and white text instead of the
                // heatmap.
                cell.Background   = new SolidColorBrush(Color.FromRgb(34, 38, 43));
                cell.Foreground   = Brushes.White;
            }
        for (int r = 0; r < SubRowCount; r++)
        {
            var cells = Enumerable.Range(0, SubCols).Select(c => SubCells[r * SubCols + c]).ToArray();
            SubRows.Add(new SubTableRowViewModel { LoadHeader = SubTable.DefaultLoadAxis[r].ToString(), Cells = cells });
        }
    }

    /// <summary>
    /// The colour range follows the entry type: the AFR display range, the tuning
    /// MinDataVal–MaxDataVal, or else 0–255. HeatmapHelper then maps the value within that range.
    /// </summary>
    private void RefreshCellColor(TuningTableCellViewModel cell, TableEntryViewModel entry)
    {
        double min, max;
        if (entry.EntryType == TableEntryType.AfrTable && entry.AfrTable is not null)
        {
            min = entry.AfrTable.MinAfrDisplay; max = entry.AfrTable.MaxAfrDisplay;
        }
        else if (entry.TuningTable is not null)
        {
            min = entry.TuningTable.MinDataVal; max = entry.TuningTable.MaxDataVal;
        }
        else { min = 0; max = 255; }
        var (bg, fg) = HeatmapHelper.GetCellColors(cell.RawValue, min, max);
        cell.Background = bg;
        cell.Foreground = fg;
    }

    /// <summary>
    /// AFR values show one decimal; other types are truncated to an integer, e.g. 12.9 shows as
    /// "12".
    /// </summary>
    private static string FormatValue(double val, TableEntryType type) =>
        type == TableEntryType.AfrTable ? val.ToString("F1") : ((int)val).ToString();

    // ── Harvest (grids → model) ────────────────────────────────────────────

    private void HarvestCellsToModel(TableEntryViewModel entry)
    {
        // Cells are written back in index order, so data[i] holds row i / Cols, column i % Cols.
        // Signed tables store two's complement, e.g. −5 becomes 251. The model is replaced through
        // a with expression, so axes and other fields carry over.
        if (entry.EntryType == TableEntryType.TuningTable && entry.TuningTable is not null)
        {
            var data   = new byte[TuningTable.DataBytes];
            bool signed = entry.TuningTable.IsSigned;
            for (int i = 0; i < Cells.Count; i++)
            {
                int v    = (int)Cells[i].RawValue;
                data[i] = signed ? unchecked((byte)(sbyte)v) : (byte)v;
            }
            entry.TuningTable = entry.TuningTable with { Data = data };
        }
        else if (entry.EntryType == TableEntryType.AfrTable && entry.AfrTable is not null)
        {
            // AFR values are stored as tenths in one byte, e.g. 13.5 becomes 135.
            var m = new byte[AfrTable.DataBytes];
            for (int i = 0; i < Cells.Count; i++)
                m[i] = (byte)(Cells[i].RawValue * 10.0);
            entry.AfrTable = entry.AfrTable with { Data = m };
        }
    }

    /// <summary>
    /// Subtable values are always stored as signed bytes, e.g. −3 becomes 253.
    /// </summary>
    private void HarvestSubCellsToModel(TableEntryViewModel subEntry)
    {
        if (subEntry.SubTable is null) return;
        var data = new byte[SubTable.DataBytes];
        for (int i = 0; i < SubCells.Count; i++)
            data[i] = unchecked((byte)(sbyte)(int)SubCells[i].RawValue);
        subEntry.SubTable = subEntry.SubTable with { Data = data };
    }

    // ── Diagnostics tracker ────────────────────────────────────────────────

    private void OnDiagFrame(DiagnosticsFrame frame)
    {
        // Frames are ignored until a loaded table is selected.
        if (SelectedEntry is null || !SelectedEntry.IsLoaded) return;

        // Axes come from the tuning model if present, otherwise from the AFR model; with neither,
        // the frame is dropped.
        byte[] rpmAxis  = SelectedEntry.TuningTable?.RpmAxis  ?? SelectedEntry.AfrTable?.RpmAxis  ?? [];
        byte[] loadAxis = SelectedEntry.TuningTable?.LoadAxis ?? SelectedEntry.AfrTable?.LoadAxis ?? [];
        if (rpmAxis.Length == 0) return;

        // Entries whose label begins with "User" look up load by frame.TPS_Percent; all others use
        // frame.Load.
        bool isUser    = SelectedEntry.Label.StartsWith("User");
        byte loadIndex = isUser ? frame.TPS_Percent : frame.Load;

        var result = TableTracker.Calculate(rpmAxis, loadAxis, frame.RPM_Raw, loadIndex);

        // These fields are written on the thread that delivers the frame and are read by
        // ApplyTracker once it runs on the UI thread.
        _trackerCol    = result.ColHighlight;
        _trackerAdjCol = result.ColLowlight;
        _trackerRow    = result.RowHighlight;
        _trackerAdjRow = result.RowLowlight;

        // Invoke blocks the frame's thread until the UI thread has applied the tracker.
        Application.Current.Dispatcher.Invoke(ApplyTracker);
    }

    [RelayCommand]
    private void StartTrackerHistory()
    {
        IsRecordingHistory = true;
        StatusMessage      = "Tracker history: recording";
    }

    [RelayCommand]
    private void StopTrackerHistory()
    {
        IsRecordingHistory = false;
        StatusMessage      = "Tracker history: stopped";
    }

    [RelayCommand]
    private void ClearTrackerHistory()
    {
        // Clears only the visited flags; the recording state is unchanged.
        foreach (var c in Cells) c.IsVisited = false;
        StatusMessage = "Tracker history: cleared";
    }

    private void ClearVisited()
    {
        foreach (var c in Cells) c.IsVisited = false;
    }

    private void ApplyTracker()
    {
        // Every cell is visited, so cells the tracker has left fall back to their heatmap colours.
        foreach (var c in Cells)
        {
            bool isPrimary = c.Col == _trackerCol && c.Row == _trackerRow;
            // The adjacent cells are the other three corners of the 2×2 block formed by the
            // primary and adjacent column and row. E.g. primary (row 3, col 5) with adjacent row 4
            // and column 6 marks (3,6), (4,5) and (4,6).
            bool isAdjacent = (c.Col == _trackerAdjCol && c.Row == _trackerRow)
                           || (c.Col == _trackerCol    && c.Row == _trackerAdjRow)
                           || (c.Col == _trackerAdjCol && c.Row == _trackerAdjRow);
            c.IsTrackerHighlight = isPrimary;
            c.IsTrackerAdjacent  = isAdjacent;

            if (isPrimary)
            {
                // History marks only the primary cell, and only while recording.
                if (IsRecordingHistory) c.IsVisited = true;
                c.Background = HeatmapHelper.TrackerHighlight;
                c.Foreground = new SolidColorBrush(Color.FromRgb(32, 32, 32));
            }
            else if (isAdjacent)
            {
                c.Background = HeatmapHelper.TrackerAdjacent;
                c.Foreground = Brushes.White;
            }
            else if (SelectedEntry is not null)
            {
                // Non-tracker cells are recoloured from the heatmap; with no selected entry, they
                // keep their current colours.
                RefreshCellColor(c, SelectedEntry);
            }
        }
    }

    public void Dispose()
    {
        // Ends the diagnostics subscription taken in the constructor.
        _diagSub?.Dispose();
    }
}
