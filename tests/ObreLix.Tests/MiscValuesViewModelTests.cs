/*
 * Drives the misc settings view model through read, edit, write and flash against a simulator
 * wrapper that records each misc write. Reading fills groups, sections and fields from the ECU
 * bytes. Editing a byte or its bit editors keeps both in step and applies rules such as linked and
 * mutually exclusive bits. Writing sends whole blocks in order and stops at the first failure.
 * Each test builds its own wrapper and session through ReadAsync, so no state is shared between
 * tests.
 */
using ObreLix.Services;
using ObreLix.ViewModels.Tables;
using VelteVan.Core.BLE;
using VelteVan.Core.Models;

namespace ObreLix.Tests;

/// <summary>The misc settings job (read, edit, write, flash) on the simulator.</summary>
public class MiscValuesViewModelTests
{
    [Fact]
    public async Task ReadOnSimulatorBuildsGroupsSectionsAndFields()
    {
        var (vm, _) = await ReadAsync(EcuVariant.SingleCylinder);

        Assert.Equal("Misc read OK", vm.StatusMessage);
        Assert.Equal(new[] { "Core", "Launch Fuel", "Launch Fuel 2", "Aux Out", "Extended" }, vm.Groups.Select(g => g.Label));
        // The first section is selected, and a field reads its byte from the core block.
        Assert.Equal("Crank", vm.SelectedSection.Label);
        Assert.True(vm.SelectedSection.IsSelected);
        var camSync = vm.SelectedSection.Fields.Single(f => f.Label == "Crank_CamSync_Config");
        // 131 is 0b1000_0011, so bits 0, 1 and 7 are checked.
        Assert.Equal(131, camSync.Value);
        Assert.Equal(new[] { true, true, false, false, false, false, false, true },
            camSync.Bits.Select(b => b.IsChecked));
        // The single-cylinder extended block holds 42 bytes, so ISM_Settings1 (index 42) is left out.
        Assert.DoesNotContain(Fields(vm), f => f.Label == "ISM_Settings1");
    }

    [Fact]
    public async Task LinkedBitEditChangesOnlyItsBitsOfTheByteThatWriteSends()
    {
        var (vm, ble) = await ReadAsync(EcuVariant.SingleCylinder);
        var shiftBoss = Fields(vm).Single(f => f.Label == "ShiftBoss_Enable");
        Assert.Equal(0b1111, shiftBoss.Value);

        // Bits 2 and 3 (the DIN inputs) mirror each other; bits 0 and 1 stay.
        shiftBoss.Bits[2].IsChecked = false;
        // Unchecking bit 2 also clears the linked bit 3, leaving 0b0011.
        Assert.Equal(0b0011, shiftBoss.Value);
        Assert.False(shiftBoss.Bits[3].IsChecked);

        await vm.WriteCommand.ExecuteAsync(null);
        Assert.Equal("Misc write OK — click Flash to make permanent", vm.StatusMessage);
        // The core block is sent whole from 0x0000. ShiftBoss_Enable sits at byte 84 and the
        // untouched Crank_CamSync_Config still reads 131 at byte 8.
        var core = ble.Writes.Single(w => w.Address == 0x0000).Data;
        Assert.Equal(136, core.Length);
        Assert.Equal(0b0011, core[84]);
        Assert.Equal(131, core[8]);

        // Flash runs after a successful write.
        await vm.FlashCommand.ExecuteAsync(null);
        Assert.Equal("Flash OK — settings saved to ECU", vm.StatusMessage);
    }

    [Fact]
    public async Task MutuallyExclusiveBitsKeepOnlyTheLatestEdit()
    {
        var (vm, ble) = await ReadAsync(EcuVariant.TwoCylinder);
        var ism = Fields(vm).Single(f => f.Label == "ISM_Settings1");

        ism.Bits[0].IsChecked = true;   // Mode - Test
        ism.Bits[4].IsChecked = true;   // unrelated bit
        ism.Bits[1].IsChecked = true;   // Mode - Normal clears Test
        // Bits 1 and 4 remain set.
        Assert.Equal(0b0001_0010, ism.Value);
        Assert.False(ism.Bits[0].IsChecked);

        // Typing a value into the byte refreshes every bit editor.
        ism.Value = 0b0000_0001;
        Assert.True(ism.Bits[0].IsChecked);
        Assert.False(ism.Bits[4].IsChecked);

        await vm.WriteCommand.ExecuteAsync(null);
        // The extended block is written at 0x00AC with ISM_Settings1 at byte 42.
        var extended = ble.Writes.Single(w => w.Address == 0x00AC).Data;
        Assert.Equal(0b0000_0001, extended[42]);
    }

    [Fact]
    public async Task NumberAndEnumEditorsWriteOnlyTheirMaskedBits()
    {
        var (vm, _) = await ReadAsync(EcuVariant.SingleCylinder);
        var debounce = Fields(vm).Single(f => f.Label == "ShiftBoss_Input_Debounce_ms");
        // Only the top two bits are set, so the number editor's bits start at zero.
        debounce.Value = 0b1100_0000;

        var number = debounce.Bits.Single(b => b.IsNumber);
        Assert.Equal(63, number.Max);
        // The editor's maximum is 63, so 200 becomes 63. That sets the low six bits and keeps the
        // top two, giving 0xFF.
        number.Number = 200;             // clamped to the 6-bit field
        Assert.Equal(0b1111_1111, debounce.Value);

        var fuel2 = Fields(vm).Single(f => f.Label == "Fuel_Settings2");
        fuel2.Value = 0b1000_0001;
        fuel2.Bits.Single(b => b.IsEnum).SelectedIndex = 2;   // bits 1-2 = "Map Lo Avg"
        // Index 2 shifted into bits 1-2 adds 0b100, and bits 0 and 7 stay as they were.
        Assert.Equal(0b1000_0101, fuel2.Value);
    }

    [Fact]
    public async Task FailedWriteStopsAtThatBlockAndReportsIt()
    {
        var (vm, ble) = await ReadAsync(EcuVariant.SingleCylinder);
        ble.FailWriteAt = 0x0088;        // the launch fuel block, written second

        await vm.WriteCommand.ExecuteAsync(null);

        Assert.StartsWith("Misc write failed:", vm.StatusMessage);
        // The failing address is still recorded because the write is logged before the result is
        // chosen, and no block after it is sent.
        Assert.Equal(new ushort[] { 0x0000, 0x0088 }, ble.Writes.Select(w => w.Address));
    }

    /// <summary>
    /// The session must be established from the ECU info before the view model is built, and the
    /// read fills the view model before any test edits it.
    /// </summary>
    private static async Task<(MiscValuesViewModel Vm, RecordingBle Ble)> ReadAsync(EcuVariant variant)
    {
        var ble = new RecordingBle();
        var session = new SessionService();
        session.Establish(await ble.ReadEcuInfoAsync(), variant);
        var vm = new MiscValuesViewModel(ble, session);
        await vm.ReadCommand.ExecuteAsync(null);
        return (vm, ble);
    }

    /// <summary>
    /// Flattens every group's sections into one sequence of fields, so tests can find a field by
    /// label wherever it sits.
    /// </summary>
    private static IEnumerable<MiscFieldViewModel> Fields(MiscValuesViewModel vm)
        => vm.Groups.SelectMany(g => g.Sections).SelectMany(s => s.Fields);

    /// <summary>
    /// The simulator, with the misc writes it is sent recorded, one address made to fail and its
    /// connection states replaceable.
    /// </summary>
    internal sealed class RecordingBle : IBleService
    {
        /// <summary>
        /// Every member except WriteMiscAsync passes straight through to this simulator.
        /// </summary>
        private readonly SimBleService _sim = new();
        public List<(ushort Address, byte[] Data)> Writes { get; } = [];
        public ushort? FailWriteAt { get; set; }

        public Task<CommandResult> WriteMiscAsync(ushort address, byte[] data, CancellationToken ct = default)
        {
            // The data is copied so later edits to the caller's buffer cannot change the record.
            Writes.Add((address, data.ToArray()));
            // The chosen address gets a failed result without reaching the simulator; every other
            // address is written by it.
            return address == FailWriteAt
                ? Task.FromResult(CommandResult.Fail(VelteVan.Core.Protocol.Commands.APP_CMD_FAIL, "Device returned 0x52"))
                : _sim.WriteMiscAsync(address, data, ct);
        }

        public BleConnectionState ConnectionState => _sim.ConnectionState;
        public bool IsConnected => _sim.IsConnected;
        public IObservable<BleConnectionState>? ConnectionStates { get; init; }
        /// <summary>
        /// A test can supply its own state stream through ConnectionStates; when none is given, the
        /// simulator's is used.
        /// </summary>
        public IObservable<BleConnectionState> ConnectionStateChanged => ConnectionStates ?? _sim.ConnectionStateChanged;
        public IObservable<BleDeviceInfo> StartScan() => _sim.StartScan();
        public void StopScan() => _sim.StopScan();
        public Task<bool> ConnectAsync(BleDeviceInfo device, CancellationToken ct = default) => _sim.ConnectAsync(device, ct);
        public Task DisconnectAsync() => _sim.DisconnectAsync();
        public Task<EcuInfo> ReadEcuInfoAsync(CancellationToken ct = default) => _sim.ReadEcuInfoAsync(ct);
        public Task<CommandResult> UnlockAsync(string password, CancellationToken ct = default) => _sim.UnlockAsync(password, ct);
        public Task<CommandResult> UnlockTunerAsync(string password, CancellationToken ct = default) => _sim.UnlockTunerAsync(password, ct);
        public Task<CommandResult> ReadTable2DAsync(ushort address, byte lengthBytes, bool userTable = false, CancellationToken ct = default) => _sim.ReadTable2DAsync(address, lengthBytes, userTable, ct);
        public Task<CommandResult> WriteTable2DAsync(ushort address, byte[] data, bool userTable = false, CancellationToken ct = default) => _sim.WriteTable2DAsync(address, data, userTable, ct);
        public Task<CommandResult> ReadTable1DAsync(ushort address, byte lengthBytes, CancellationToken ct = default) => _sim.ReadTable1DAsync(address, lengthBytes, ct);
        public Task<CommandResult> WriteTable1DAsync(ushort address, byte[] data, CancellationToken ct = default) => _sim.WriteTable1DAsync(address, data, ct);
        public Task<CommandResult> ReadSubTableAsync(ushort address, CancellationToken ct = default) => _sim.ReadSubTableAsync(address, ct);
        public Task<CommandResult> WriteSubTableAsync(ushort address, byte[] data, CancellationToken ct = default) => _sim.WriteSubTableAsync(address, data, ct);
        public Task<CommandResult> ReadMiscAsync(ushort address, byte lengthBytes, CancellationToken ct = default) => _sim.ReadMiscAsync(address, lengthBytes, ct);
        public Task<CommandResult> FlashWriteAsync(CancellationToken ct = default) => _sim.FlashWriteAsync(ct);
        public IObservable<DiagnosticsFrame> DiagnosticsFrames => _sim.DiagnosticsFrames;
        public bool DiagnosticsRunning => _sim.DiagnosticsRunning;
        public Task StartDiagnosticsAsync(CancellationToken ct = default) => _sim.StartDiagnosticsAsync(ct);
        public Task StopDiagnosticsAsync(CancellationToken ct = default) => _sim.StopDiagnosticsAsync(ct);
        public void OnKeepaliveTimer() => _sim.OnKeepaliveTimer();
        public void Dispose() => _sim.Dispose();
    }
}
