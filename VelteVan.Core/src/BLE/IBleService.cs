/*
 * Describes one connection to an ECU. Callers can scan for devices, connect and disconnect, and
 * watch the connection state. They can also read the ECU info block, unlock with a password, and
 * read or write table, sub-table and misc memory by a 16-bit address. Further calls commit memory
 * with a flash write and start or stop a stream of diagnostics frames. Every memory operation
 * returns a Task of CommandResult and takes an optional CancellationToken.
 */
using VelteVan.Core.Models;

namespace VelteVan.Core.BLE;

public enum BleConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting
}

public interface IBleService : IDisposable
{
    /// <summary>
    /// IsConnected is true only for the Connected state. Connecting and Disconnecting both count as
    /// not connected.
    /// </summary>
    BleConnectionState ConnectionState { get; }
    bool IsConnected { get; }

    IObservable<BleConnectionState> ConnectionStateChanged { get; }

    /// <summary>
    /// Discovered devices arrive through the returned observable; StopScan is the separate call
    /// that ends a scan.
    /// </summary>
    IObservable<BleDeviceInfo> StartScan();

    void StopScan();

    Task<bool> ConnectAsync(BleDeviceInfo device, CancellationToken ct = default);

    Task DisconnectAsync();

    Task<EcuInfo> ReadEcuInfoAsync(CancellationToken ct = default);

    Task<CommandResult> UnlockAsync(string password, CancellationToken ct = default);
    Task<CommandResult> UnlockTunerAsync(string password, CancellationToken ct = default);

    /// <summary>
    /// The length is a byte, so a single read can request at most 255.
    /// </summary>
    Task<CommandResult> ReadTable2DAsync(ushort address, byte lengthBytes,
        bool userTable = false, CancellationToken ct = default);
    Task<CommandResult> WriteTable2DAsync(ushort address, byte[] data,
        bool userTable = false, CancellationToken ct = default);

    Task<CommandResult> ReadTable1DAsync(ushort address, byte lengthBytes,
        CancellationToken ct = default);
    Task<CommandResult> WriteTable1DAsync(ushort address, byte[] data,
        CancellationToken ct = default);

    Task<CommandResult> ReadSubTableAsync(ushort address, CancellationToken ct = default);
    Task<CommandResult> WriteSubTableAsync(ushort address, byte[] data,
        CancellationToken ct = default);

    Task<CommandResult> ReadMiscAsync(ushort address, byte lengthBytes,
        CancellationToken ct = default);
    Task<CommandResult> WriteMiscAsync(ushort address, byte[] data,
        CancellationToken ct = default);

    Task<CommandResult> FlashWriteAsync(CancellationToken ct = default);

    /// <summary>
    /// Frames are delivered only while DiagnosticsRunning is true, that is, between
    /// StartDiagnosticsAsync and StopDiagnosticsAsync.
    /// </summary>
    IObservable<DiagnosticsFrame> DiagnosticsFrames { get; }
    bool DiagnosticsRunning { get; }
    Task StartDiagnosticsAsync(CancellationToken ct = default);
    Task StopDiagnosticsAsync(CancellationToken ct = default);

    void OnKeepaliveTimer();
}
