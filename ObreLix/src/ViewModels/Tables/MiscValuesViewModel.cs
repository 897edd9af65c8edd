/*
 * Loads, edits and saves the ECU's misc values over BLE for the active session. A read fetches the
 * core block, which must succeed, then each optional block the session layout marks available,
 * builds a MiscValues from the payloads, and rebuilds groups, sections and field editors from the
 * field registry. The field editors write into the MiscValues arrays in place, so WriteAsync sends
 * those same arrays back block by block and stops at the first failure. FlashAsync is a separate
 * step that asks the ECU to store what was written. SelectSection keeps a single section selected
 * at a time.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteVan.Core.BLE;
using VelteVan.Core.Models;
using ObreLix.Services;

namespace ObreLix.ViewModels.Tables;

/// <summary>
/// Misc values workspace: groups the five misc byte blocks into sections so each
/// section card can show its own bit flags next to its fields.
/// </summary>
public partial class MiscValuesViewModel : ObservableObject, IDisposable
{
    private readonly IBleService _ble;
    private readonly ISessionService _session;
    /// <summary>
    /// Null until the first successful read; WriteAsync does nothing and RebuildSections builds no
    /// groups while it is null.
    /// </summary>
    private MiscValues _misc;

    public ObservableCollection<MiscBlockGroupViewModel> Groups { get; } = [];

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelection))]
    private MiscSectionViewModel _selectedSection;
    public bool HasSelection => SelectedSection is not null;

    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isReading;
    [ObservableProperty] private bool _isWriting;

    public MiscValuesViewModel(IBleService ble, ISessionService session)
    {
        _ble = ble;
        _session = session;
    }

    [RelayCommand]
    public void SelectSection(MiscSectionViewModel section)
    {
        // Deselects the previous section first, so at most one section card shows as selected.
        if (SelectedSection is not null) SelectedSection.IsSelected = false;
        SelectedSection = section;
        section.IsSelected = true;
    }

    /// <summary>
    /// Same read as the command, but it can report each block's step to a progress sink.
    /// </summary>
    public Task InitializeAllAsync(IProgress<string>? progress = null) => ReadAllAsync(progress);

    [RelayCommand]
    public Task ReadAsync() => ReadAllAsync(null);

    private async Task ReadAllAsync(IProgress<string>? progress)
    {
        // With no active session or layout there are no addresses to read, so it returns without
        // changing the status.
        if (!_session.IsActive || _session.Layout is null) return;
        var layout = _session.Layout;

        IsReading    = true;
        StatusMessage = "Reading misc values…";
        try
        {
            progress?.Report("Reading misc core…");
            var core = await _ble.ReadMiscAsync(layout.MiscCore.Address, layout.MiscCore.Length);
            // A failed core read returns before _misc is replaced, so the current sections stay as
            // they were.
            if (!core.Success) { StatusMessage = "Misc read failed: " + core.ErrorMessage; return; }

            // Read each additional block only if it is available — never synthesize zeros.
            var lf  = await ReadBlock(layout.MiscLaunchFuel,   progress, "launch fuel");
            // Blocks are read one after another; each read is awaited before the next request is
            // sent.
            var lf2 = await ReadBlock(layout.MiscLaunchFuel2,  progress, "launch fuel 2");
            var ao  = await ReadBlock(layout.MiscAuxOut,       progress, "aux out");
            var ext = await ReadBlock(layout.MiscExtended,     progress, "extended");

            // Optional blocks that were unavailable or failed to read reach FromPayloads as null.
            _misc = MiscValues.FromPayloads(core.Payload, lf, lf2, ao, ext);
            RebuildSections();
            StatusMessage = "Misc read OK";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsReading = false; }
    }

    private async Task<byte[]?> ReadBlock(MemoryRegion region, IProgress<string>? progress, string name)
    {
        if (!region.IsAvailable) return null;
        progress?.Report($"Reading misc {name}…");
        var result = await _ble.ReadMiscAsync(region.Address, region.Length);
        // A failed optional read returns null just like an unavailable block, and its error is not
        // shown in the status.
        return result.Success ? result.Payload : null;
    }

    [RelayCommand]
    public async Task WriteAsync()
    {
        if (_misc is null || _session.Layout is null) return;
        var layout = _session.Layout;
        IsWriting     = true;
        StatusMessage = "Writing misc values…";
        try
        {
            // Blocks go out in a fixed order, and the first failure stops the rest; blocks already
            // written stay written, and WriteBlock has put the error in StatusMessage.
            if (!await WriteBlock(layout.MiscCore,        _misc.Core        )) return;
            if (!await WriteBlock(layout.MiscLaunchFuel,  _misc.LaunchFuel  )) return;
            if (!await WriteBlock(layout.MiscLaunchFuel2, _misc.LaunchFuel2 )) return;
            if (!await WriteBlock(layout.MiscAuxOut,      _misc.AuxOut      )) return;
            if (!await WriteBlock(layout.MiscExtended,    _misc.Extended    )) return;
            StatusMessage = "Misc write OK — click Flash to make permanent";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsWriting = false; }
    }

    private async Task<bool> WriteBlock(MemoryRegion region, byte[] data)
    {
        // A skipped block counts as success, so an unavailable region or an empty array doesn't
        // stop the sequence.
        if (!region.IsAvailable || data.Length == 0) return true;
        var w = await _ble.WriteMiscAsync(region.Address, data);
        if (!w.Success) { StatusMessage = "Misc write failed: " + w.ErrorMessage; return false; }
        return true;
    }

    [RelayCommand]
    private async Task FlashAsync()
    {
        // Sets IsWriting, the same flag WriteAsync uses, so bindings to it treat flashing as a
        // write in progress.
        IsWriting     = true;
        StatusMessage = "Flashing to ECU…";
        try
        {
            var fr = await _ble.FlashWriteAsync();
            StatusMessage = fr.Success ? "Flash OK — settings saved to ECU"
                                       : "Flash failed: " + fr.ErrorMessage;
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsWriting = false; }
    }

    private void RebuildSections()
    {
        Groups.Clear();
        // Cleared before the rebuild so the selection never points at a section from the old
        // build.
        SelectedSection = null;
        if (_misc is null) return;

        var groupByBlock   = new Dictionary<MiscBlock, MiscBlockGroupViewModel>();
        var sectionBySlot  = new Dictionary<(MiscBlock, string), MiscSectionViewModel>();

        // Registry order sets the order of groups, sections and fields, because each group or
        // section is created when its first field appears.
        foreach (var field in MiscFieldRegistry.All)
        {
            var arr = BlockArray(field.Block);
            // Fields whose index lies beyond the block read are skipped, so a zero-length block
            // gets no group at all.
            if (field.Index >= arr.Length) continue;

            if (!groupByBlock.TryGetValue(field.Block, out var group))
            {
                group = new MiscBlockGroupViewModel { Label = BlockDisplay(field.Block) };
                groupByBlock[field.Block] = group;
                Groups.Add(group);
            }

            // Sections are keyed by block and name, so the same section name in two blocks yields
            // two separate sections.
            var slot = (field.Block, field.Section);
            if (!sectionBySlot.TryGetValue(slot, out var section))
            {
                section = new MiscSectionViewModel { Label = field.Section };
                sectionBySlot[slot] = section;
                group.Sections.Add(section);
            }

            // Byte semantics live in Core; the ViewModel only looks them up.
            var spec = MiscBitSpecRegistry.Find(field.Block, field.Label);
            // Each field gets the block array itself, so its edits land directly in _misc and are
            // what WriteAsync sends.
            section.Fields.Add(new MiscFieldViewModel(field, arr, spec));
        }

        // Selects the first section of the first group, if the rebuild produced any.
        if (Groups.SelectMany(g => g.Sections).FirstOrDefault() is { } first) SelectSection(first);
    }

    /// <summary>
    /// An unlisted block maps to an empty array, so all of its fields are skipped by the index
    /// check in RebuildSections.
    /// </summary>
    private byte[] BlockArray(MiscBlock b) => b switch
    {
        MiscBlock.Core        => _misc.Core,
        MiscBlock.LaunchFuel  => _misc.LaunchFuel,
        MiscBlock.LaunchFuel2 => _misc.LaunchFuel2,
        MiscBlock.AuxOut      => _misc.AuxOut,
        MiscBlock.Extended    => _misc.Extended,
        _                     => Array.Empty<byte>(),
    };

    private static string BlockDisplay(MiscBlock b) => b switch
    {
        MiscBlock.Core        => "Core",
        MiscBlock.LaunchFuel  => "Launch Fuel",
        MiscBlock.LaunchFuel2 => "Launch Fuel 2",
        MiscBlock.AuxOut      => "Aux Out",
        MiscBlock.Extended    => "Extended",
        _                     => b.ToString(),
    };

    /// <summary>
    /// No subscriptions or other resources are held here, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
