/*
 * Runs a Bluetooth LE link to a single device through one GATT characteristic. It scans
 * advertisements, connects with retries, and exchanges framed request and reply commands alongside
 * a streamed diagnostics feed. Notifications go into a queue and are fed to the parser on a
 * background loop. The parser's callback either publishes a diagnostics frame or fills the single
 * response slot that SendAndWaitAsync is waiting on. ConnectAsync must succeed before commands do
 * anything. ReadEcuInfoAsync stores the generation config that picks the command bytes for later
 * unlock and memory commands. Memory commands pause a running diagnostics stream and resume it
 * once the reply or timeout arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using VelteVan.Core.Models;
using VelteVan.Core.Protocol;

namespace VelteVan.Core.BLE
{
    /// <summary>
    /// Three threads meet here: notification callbacks enqueue bytes, the loop task parses them and
    /// fills the slot or subjects, and callers or the keep-alive timer send commands through the
    /// command gate.
    /// </summary>
    public sealed class BleManager : IBleService, IDisposable
    {
        /// <summary>
        /// Each command waits at most this long for its reply before SendAndWaitAsync returns a
        /// timeout result.
        /// </summary>
        private const int CommandTimeoutMs = 3000;
        /// <summary>
        /// After a monitoring stop, the stream counts as quiet once no monitoring packet has
        /// arrived for this long. MaxSilenceWaitMs caps the whole wait.
        /// </summary>
        private const int SilenceWindowMs  = 300;
        private const int MaxSilenceWaitMs = 5000;
        /// <summary>
        /// The idle time since the last sent command after which OnKeepaliveTimer sends a ping.
        /// </summary>
        private const int KeepaliveIdleMs  = 15000;

        private BluetoothLEDevice? _device;
        private GattDeviceService? _nusService;
        private GattCharacteristic? _nusChar;

        /// <summary>
        /// Set by ReadEcuInfoAsync. While it is null, each command uses its fallback byte from
        /// Commands.
        /// </summary>
        private GenerationConfig? _genConfig;

        private static readonly Guid NusServiceUuid = new("0000f0f0-0000-1000-8000-00805f9b34fb");
        private static readonly Guid NusCharUuid    = new("0000f0f1-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Fed one byte at a time by the processing loop. It calls OnFullPacketReceived once for
        /// each complete packet.
        /// </summary>
        private readonly PacketParser _parser;
        private CancellationTokenSource? _loopCts;
        /// <summary>
        /// The response slot. OnFullPacketReceived writes it under _responseLock, and
        /// SendAndWaitAsync reads it after _responseReady is released.
        /// </summary>
        private volatile byte[]? _responsePayload;
        private volatile bool _diagnosticsRunning;
        /// <summary>
        /// True only between StopDiagnosticsIfRunningAsync stopping a running stream and
        /// RestartDiagnosticsIfStoppedAsync resuming it.
        /// </summary>
        private bool _diagnosticsPaused;

        private BluetoothLEAdvertisementWatcher? _watcher;

        /// <summary>
        /// UTC tick counts written and read through Interlocked, because the loop thread, callers
        /// and the timer all touch them.
        /// </summary>
        private long _lastDiagTickUtc;
        private long _lastCommandTickUtc;

        private BleConnectionState _connectionState = BleConnectionState.Disconnected;
        /// <summary>
        /// NextSeq keeps this in the range 1 to 255, so sequence number 0 is never sent.
        /// </summary>
        private byte _seqNum = 1;

        /// <summary>
        /// Notification chunks in arrival order. Each enqueue is matched by one _bleSignal release.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> _bleQueue = new();
        private readonly SemaphoreSlim _bleSignal = new(0);
        /// <summary>
        /// Released once for each non-monitoring packet. SendAndWaitAsync drains leftover counts
        /// before each send.
        /// </summary>
        private readonly SemaphoreSlim _responseReady = new(0);
        private readonly object _responseLock = new();
        /// <summary>
        /// Count 1, so only one command or ping is in flight at a time.
        /// </summary>
        private readonly SemaphoreSlim _commandGate = new(1, 1);

        private readonly Subject<DiagnosticsFrame>    _diagSubject  = new();
        /// <summary>
        /// Replays the latest state to each new subscriber, starting from Disconnected.
        /// </summary>
        private readonly BehaviorSubject<BleConnectionState> _connSubject = new(BleConnectionState.Disconnected);
        /// <summary>
        /// Shared by every scan, so each StartScan call returns the same stream. Earlier
        /// subscribers also see later scans' results.
        /// </summary>
        private readonly Subject<BleDeviceInfo>       _scanSubject  = new();

        public BleManager()
        {
            _parser = new PacketParser(OnFullPacketReceived);
        }

        public BleConnectionState ConnectionState => _connectionState;
        public bool IsConnected => _connectionState == BleConnectionState.Connected;

        public IObservable<BleConnectionState> ConnectionStateChanged => _connSubject.AsObservable();
        public IObservable<DiagnosticsFrame>   DiagnosticsFrames      => _diagSubject.AsObservable();

        public bool DiagnosticsRunning => _diagnosticsRunning;

        public IObservable<BleDeviceInfo> StartScan()
        {
            // Deduplicates within this scan by address. An address is emitted once, and once more
            // if it first appeared unnamed and later advertises a name.
            var seen = new System.Collections.Generic.Dictionary<ulong, string>();

            // Stops any earlier watcher first, so only one watcher is running at a time.
            StopScan();
            _watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };
            // -127 dBm is the lowest threshold, so even the weakest advertisements pass. A null
            // timeout means devices are never dropped as out of range.
            _watcher.SignalStrengthFilter.InRangeThresholdInDBm  = -127;
            _watcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = -127;
            _watcher.SignalStrengthFilter.OutOfRangeTimeout      = null;

            _watcher.Received += (_, args) =>
            {
                var addr    = args.BluetoothAddress;
                var rawName = args.Advertisement.LocalName?.Trim() ?? string.Empty;
                bool hasName = !string.IsNullOrWhiteSpace(rawName);

                // The handler runs on WinRT callback threads. The lock keeps the check and update
                // of seen together.
                lock (seen)
                {
                    if (!seen.ContainsKey(addr))
                    {
                        // For example, a device first heard without a name is emitted as "Unknown
                        // [...]" with its MAC address. When it later advertises a name, it is
                        // emitted again under that name and never again after that.
                        seen[addr] = hasName ? rawName : $"Unknown [{new BleDeviceInfo(addr, "", 0).MacAddress}]";
                        _scanSubject.OnNext(new BleDeviceInfo(addr, seen[addr], args.RawSignalStrengthInDBm));
                    }
                    else if (hasName && seen[addr].StartsWith("Unknown"))
                    {
                        seen[addr] = rawName;
                        _scanSubject.OnNext(new BleDeviceInfo(addr, rawName, args.RawSignalStrengthInDBm));
                    }
                }
            };

            _watcher.Start();
            return _scanSubject.AsObservable();
        }

        public void StopScan()
        {
            _watcher?.Stop();
            _watcher = null;
        }

        public async Task<bool> ConnectAsync(BleDeviceInfo device, CancellationToken ct = default)
        {
            // Published before the first await, so subscribers see Connecting at once.
            SetState(BleConnectionState.Connecting);

            try
            {
                _device = await BluetoothLEDevice.FromBluetoothAddressAsync(device.Address);
                // A null device goes through Fail like every other failure. Fail releases whatever
                // was acquired, reports Disconnected and returns false instead of throwing.
                if (_device is null)
                    return Fail("Could not resolve device from address.");

                // Attached early, but the handler acts only once the state is Connected.
                _device.ConnectionStatusChanged += OnDeviceConnectionStatusChanged;

                bool gattOpen = await OpenGattChannelAsync(ct);
                if (!gattOpen)
                    return Fail("Could not open GATT channel.");

                // A fixed pause after the GATT channel opens. Cancelling ct here throws into the
                // OperationCanceledException catch below.
                await Task.Delay(1500, ct);

                _nusService = await GetServiceAsync(NusServiceUuid, ct);
                if (_nusService is null)
                    return Fail("NUS service not found.");

                _nusChar = await GetCharacteristicAsync(_nusService, NusCharUuid, ct);
                if (_nusChar is null)
                    return Fail("NUS characteristic not found.");

                // The handler is attached before notifications are enabled, so the first
                // notification is not lost.
                _nusChar.ValueChanged += OnCharValueChanged;
                await _nusChar.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);

                // The loop must be running before Connected is published, because subscribers may
                // send commands at once and their replies are parsed only on this loop.
                StartProcessingLoop();
                SetState(BleConnectionState.Connected);
                return true;
            }
            catch (OperationCanceledException)
            {
                return Fail("Connection cancelled.");
            }
            catch (Exception ex)
            {
                return Fail($"Connection error: {ex.Message}");
            }
        }

        public async Task DisconnectAsync()
        {
            // Disconnecting makes IsConnected false, so OnDeviceConnectionStatusChanged ignores
            // the link drop this method causes.
            SetState(BleConnectionState.Disconnecting);

            // Stops monitoring while the characteristic is still available to carry the stop
            // request.
            if (_diagnosticsRunning)
                await StopDiagnosticsAsync();

            if (_nusChar is not null)
            {
                try
                {
                    // Turning notifications off can fail when the link is already gone. The error
                    // is ignored so the release below still runs.
                    await _nusChar.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.None);
                }
                catch {}
            }

            ReleaseLink();

            SetState(BleConnectionState.Disconnected);
        }

        public async Task<EcuInfo?> ReadEcuInfoAsync(CancellationToken ct = default)
        {
            var frame = PacketBuilder.BuildReadInfo(NextSeq());
            var result = await SendAndWaitAsync(frame, ct);
            // On a failure or timeout this returns null and leaves _genConfig as it was.
            if (!result.Success) return null;
            var info = EcuInfo.Parse(result.Payload);
            // AppInfoVersion selects the generation, whose command bytes the unlock and memory
            // methods then use.
            var gen  = GenerationConfig.ResolveGeneration(info.AppInfoVersion);
            _genConfig = GenerationConfig.For(gen);
            return info;
        }

        public async Task<CommandResult> UnlockAsync(string password, CancellationToken ct = default)
        {
            // Falls back to APP_UNLOCK when ReadEcuInfoAsync has not resolved a generation.
            var payload = BuildUnlockPayload(_genConfig?.UnlockCmd ?? Commands.APP_UNLOCK, password, false);
            var frame = PacketBuilder.Build(Commands.TL_NONPOSTED, NextSeq(), payload);
            return await SendAndWaitAsync(frame, ct);
        }

        public async Task<CommandResult> UnlockTunerAsync(string password, CancellationToken ct = default)
        {
            // Always uses the fixed tuner unlock command, whatever the generation.
            var payload = BuildUnlockPayload(Commands.APP_UNLOCK_TUNER, password, false);
            var frame = PacketBuilder.Build(Commands.TL_NONPOSTED, NextSeq(), payload);
            return await SendAndWaitAsync(frame, ct);
        }

        public async Task<CommandResult> ReadTable2DAsync(ushort address, byte lengthBytes,
            bool userTable = false, CancellationToken ct = default)
        {
            // userTable selects the user variants. Each falls back to Commands when no generation
            // has been resolved.
            byte cmd = userTable
                ? (_genConfig?.ReadCmd2DUser ?? Commands.APP_MEMRD_2D_USER)
                : (_genConfig?.ReadCmd2D ?? Commands.APP_MEMRD_2D);
            return await ReadTableAsync(cmd, address, lengthBytes, ct);
        }

        public async Task<CommandResult> WriteTable2DAsync(ushort address, byte[] data,
            bool userTable = false, CancellationToken ct = default)
        {
            byte cmd = userTable
                ? (_genConfig?.WriteCmd2DUser ?? Commands.APP_MEMWR_2D_USER)
                : (_genConfig?.WriteCmd2D ?? Commands.APP_MEMWR_2D);
            return await WriteTableAsync(cmd, address, data, ct);
        }

        public async Task<CommandResult> ReadTable1DAsync(ushort address, byte lengthBytes,
            CancellationToken ct = default)
        {
            byte cmd = _genConfig?.ReadCmd1D ?? Commands.APP_MEMRD_1D;
            return await ReadTableAsync(cmd, address, lengthBytes, ct);
        }

        public async Task<CommandResult> WriteTable1DAsync(ushort address, byte[] data,
            CancellationToken ct = default)
        {
            byte cmd = _genConfig?.WriteCmd1D ?? Commands.APP_MEMWR_1D;
            return await WriteTableAsync(cmd, address, data, ct);
        }

        public async Task<CommandResult> ReadSubTableAsync(ushort address,
            CancellationToken ct = default)
        {
            byte cmd = _genConfig?.ReadCmdSubT ?? Commands.APP_MEMRD_SUBT;
            // Sub-table reads always request 40 bytes.
            return await ReadTableAsync(cmd, address, 40, ct);
        }

        public async Task<CommandResult> WriteSubTableAsync(ushort address, byte[] data,
            CancellationToken ct = default)
        {
            byte cmd = _genConfig?.WriteCmdSubT ?? Commands.APP_MEMWR_SUBT;
            return await WriteTableAsync(cmd, address, data, ct);
        }

        public async Task<CommandResult> ReadMiscAsync(ushort address, byte lengthBytes,
            CancellationToken ct = default)
        {
            byte cmd = _genConfig?.ReadCmdMisc ?? Commands.APP_MEMRD_MISC;
            return await ReadTableAsync(cmd, address, lengthBytes, ct);
        }

        public async Task<CommandResult> WriteMiscAsync(ushort address, byte[] data,
            CancellationToken ct = default)
        {
            byte cmd = _genConfig?.WriteCmdMisc ?? Commands.APP_MEMWR_MISC;
            return await WriteTableAsync(cmd, address, data, ct);
        }

        private async Task<CommandResult> ReadTableAsync(byte cmd, ushort address, byte lengthBytes, CancellationToken ct)
        {
            // Diagnostics are stopped before the request and resumed after any result, including a
            // timeout.
            await StopDiagnosticsIfRunningAsync(ct);

            // BitConverter uses machine byte order. On a little-endian machine, address 0x1234
            // gives 0x34 then 0x12.
            byte[] addrBytes = BitConverter.GetBytes(address);
            // Payload layout: command, requested length, then the two address bytes in
            // BitConverter order.
            var payload = new[] { cmd, lengthBytes, addrBytes[0], addrBytes[1] };
            var frame   = PacketBuilder.Build(Commands.TL_NONPOSTED, NextSeq(), payload);

            // Drops partial packet bytes and queued chunks, so parsing of the reply starts at a
            // packet boundary.
            _parser.Reset();
            while (_bleQueue.TryDequeue(out _)) { }

            var result = await SendAndWaitAsync(frame, ct);
            await RestartDiagnosticsIfStoppedAsync(ct);
            return result;
        }

        private async Task<CommandResult> WriteTableAsync(byte cmd, ushort address, byte[] data, CancellationToken ct)
        {
            await StopDiagnosticsIfRunningAsync(ct);

            byte[] addrBytes = BitConverter.GetBytes(address);
            // A 4-byte header followed by the data. For example, 3 data bytes make a 7-byte
            // payload. A data length above 255 keeps only its low 8 bits in the length byte.
            var payload = new byte[4 + data.Length];
            payload[0] = cmd;
            payload[1] = (byte)data.Length;
            payload[2] = addrBytes[0];
            payload[3] = addrBytes[1];
            data.CopyTo(payload, 4);

            var frame = PacketBuilder.Build(Commands.TL_NONPOSTED, NextSeq(), payload);
            var result = await SendAndWaitAsync(frame, ct);
            await RestartDiagnosticsIfStoppedAsync(ct);
            return result;
        }

        public async Task<CommandResult> FlashWriteAsync(CancellationToken ct = default)
        {
            await StopDiagnosticsIfRunningAsync(ct);
            var now = DateTime.Now;
            // Command byte, three fixed bytes, then the local day, month and year modulo 100, and
            // a trailing zero.
            byte[] payload = [Commands.APP_FLASH_WR, 0x46, 0x53, 0x52, (byte)now.Day, (byte)now.Month, (byte)(now.Year % 100), 0x00];
            var frame = PacketBuilder.Build(Commands.TL_NONPOSTED, NextSeq(), payload);
            var result = await SendAndWaitAsync(frame, ct);
            await RestartDiagnosticsIfStoppedAsync(ct);
            return result;
        }

        public async Task StartDiagnosticsAsync(CancellationToken ct = default)
        {
            // A repeated call does nothing while the stream is already running.
            if (_diagnosticsRunning) return;
            _diagnosticsRunning = true;
            // A fresh tick, so a stop soon after starting measures silence from now.
            Interlocked.Exchange(ref _lastDiagTickUtc, DateTime.UtcNow.Ticks);
            // Sent raw, without the command gate or a reply wait. The frames it starts come back
            // as monitoring packets.
            await SendRawAsync(PacketBuilder.BuildMonStart());
        }

        public async Task StopDiagnosticsAsync(CancellationToken ct = default)
        {
            if (!_diagnosticsRunning) return;

            // Cleared before the stop is sent, so frames still arriving update the tick but are
            // not published.
            _diagnosticsRunning = false;
            await SendRawAsync(PacketBuilder.BuildMonStop());
            // Silence is measured from the stop request or from any later frame, whichever is
            // newer.
            Interlocked.Exchange(ref _lastDiagTickUtc, DateTime.UtcNow.Ticks);

            // Trace: stop at 0 ms and last frame at 120 ms. The checks at 100, 200, 300 and 400 ms
            // see under 300 ms of quiet, and the check at 500 ms (380 ms of quiet) breaks. A
            // steady stream runs the full 50 rounds.
            int waited = 0;
            while (waited < MaxSilenceWaitMs)
            {
                // Cancellation throws here and skips the reset and drain below.
                await Task.Delay(100, ct);
                waited += 100;
                long elapsed = (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastDiagTickUtc)) / TimeSpan.TicksPerMillisecond;
                if (elapsed >= SilenceWindowMs) break;
            }

            // Discards leftover bytes of the stream, so the next command's reply is parsed
            // cleanly.
            _parser.Reset();
            while (_bleQueue.TryDequeue(out _)) { }
        }

        public void OnKeepaliveTimer()
        {
            if (!IsConnected) return;
            // The ping takes its turn through SendAndWaitAsync like a command, so its reply never
            // reaches a command's wait. It is skipped while a command is in flight, and as it
            // updates _lastCommandTickUtc, pings repeat every 15000 ms while the link is idle.
            long idleMs = (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastCommandTickUtc)) / TimeSpan.TicksPerMillisecond;
            if (idleMs >= KeepaliveIdleMs && _commandGate.CurrentCount > 0)
                _ = SendAndWaitAsync(PacketBuilder.BuildReadInfo(NextSeq()), CancellationToken.None);
        }

        private async Task StopDiagnosticsIfRunningAsync(CancellationToken ct)
        {
            if (_diagnosticsRunning)
            {
                await StopDiagnosticsAsync(ct);
                // Set only when a stream was actually running, so a later restart resumes only
                // what the command stopped.
                _diagnosticsPaused = true;
            }
        }

        /// <summary>
        /// Resumes the stream only when StopDiagnosticsIfRunningAsync paused it for the command.
        /// </summary>
        private async Task RestartDiagnosticsIfStoppedAsync(CancellationToken ct)
        {
            if (!_diagnosticsPaused) return;
            _diagnosticsPaused = false;
            await StartDiagnosticsAsync(ct);
        }

        /// <summary>
        /// Only one command may be in flight, because there is a single response slot, so the gate
        /// holds the next command or ping until this one's reply or timeout. Stale releases are
        /// drained under the lock first, so a late reply to an earlier command cannot satisfy
        /// this wait.
        /// </summary>
        private async Task<CommandResult> SendAndWaitAsync(byte[] frame, CancellationToken ct)
        {
            // Commands and keep-alive pings take turns at the single response slot.
            await _commandGate.WaitAsync();
            try
            {
                lock (_responseLock)
                {
                    _responsePayload = null;
                    // Wait(0) takes one count without blocking. The loop ends when no counts are
                    // left.
                    while (_responseReady.CurrentCount > 0)
                        _responseReady.Wait(0);
                }

                await SendRawAsync(frame);
                // Marks the send time that OnKeepaliveTimer measures idle time from. Pings update
                // it too.
                Interlocked.Exchange(ref _lastCommandTickUtc, DateTime.UtcNow.Ticks);

                // The caller's token and the 3000 ms timeout are linked, so whichever fires first
                // ends the wait.
                using var timeout = new CancellationTokenSource(CommandTimeoutMs);
                using var linked  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);

                try
                {
                    await _responseReady.WaitAsync(linked.Token);
                }
                catch (OperationCanceledException)
                {
                    // If both the timeout and the caller's token have fired, the timeout result
                    // wins.
                    return timeout.IsCancellationRequested
                        ? CommandResult.Timeout()
                        : CommandResult.Fail(0, "Cancelled");
                }

                // If two replies arrived, this holds the later one, because each packet overwrites
                // the slot.
                var payload = _responsePayload;
                if (payload is null || payload.Length == 0)
                    return CommandResult.Fail(0, "Empty response");

                // Only a first payload byte of APP_CMD_SUCCESS counts as success. Any other first byte becomes
                // the failure code.
                return payload[0] == Commands.APP_CMD_SUCCESS
                    ? CommandResult.Ok(payload)
                    : CommandResult.Fail(payload[0], $"Device returned 0x{payload[0]:X2}");
            }
            finally { _commandGate.Release(); }
        }

        private async Task SendRawAsync(byte[] frame)
        {
            // With no characteristic, the frame is dropped without error, so SendAndWaitAsync then
            // times out after CommandTimeoutMs.
            if (_nusChar is null) return;

            var dw = new DataWriter();
            dw.WriteBytes(frame);

            // Uses write without response when the characteristic supports it, and write with
            // response otherwise.
            var writeOption = _nusChar.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)
                ? GattWriteOption.WriteWithoutResponse
                : GattWriteOption.WriteWithResponse;

            await _nusChar.WriteValueAsync(dw.DetachBuffer(), writeOption);
        }

        private void OnCharValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                var bytes = args.CharacteristicValue.ToArray();
                // Empty notifications are skipped, so they add neither a queue item nor a signal.
                if (bytes.Length == 0) return;
                _bleQueue.Enqueue(bytes);
                // One release per chunk. Because the loop drains every queued chunk on each wake,
                // some wakes find the queue empty.
                _bleSignal.Release();
            }
            catch {}
        }

        private void StartProcessingLoop()
        {
            _loopCts = new CancellationTokenSource();
            var token = _loopCts.Token;

            // Bytes reach the parser only on this loop, in arrival order.
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // WaitAsync throws when the token is cancelled, which ends the task. Its
                    // exception stays in the discarded task.
                    await _bleSignal.WaitAsync(token);
                    while (_bleQueue.TryDequeue(out var chunk))
                        foreach (byte b in chunk)
                            _parser.ProcessByte(b);
                }
            }, token);
        }

        private void StopProcessingLoop()
        {
            _loopCts?.Cancel();
            _loopCts?.Dispose();
            _loopCts = null;
        }

        /// <summary>
        /// Packets with TlResponse APP_MONITORING are diagnostic frames and never reach the command response
        /// slot. Every other packet overwrites the slot and wakes the waiting SendAndWaitAsync.
        /// </summary>
        private void OnFullPacketReceived(PacketParser.ParsedPacket packet)
        {
            // The tick is updated even when diagnostics are stopped, so StopDiagnosticsAsync
            // notices frames that arrive after its stop request.
            if (packet.TlResponse == Commands.APP_MONITORING)
            {
                System.Diagnostics.Debug.WriteLine($"[DIAG] Frame received, payload={packet.Payload.Length} bytes, running={_diagnosticsRunning}");
                Interlocked.Exchange(ref _lastDiagTickUtc, DateTime.UtcNow.Ticks);
                if (_diagnosticsRunning)
                {
                    // Exceptions from parsing or from subscribers are caught and logged, so one
                    // bad frame does not end the processing loop.
                    try
                    {
                        var frame = DiagnosticsFrame.Parse(packet.Payload, packet.SeqNum, DateTime.UtcNow);
                        _diagSubject.OnNext(frame);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("[DIAG] Parse error: " + ex.Message);
                    }
                }
                return;
            }

            lock (_responseLock)
            {
                _responsePayload = packet.Payload;
            }
            // Released after the slot is written and outside the lock, so the waiter reads the new
            // payload.
            _responseReady.Release();
        }

        private void OnDeviceConnectionStatusChanged(BluetoothLEDevice sender, object _)
        {
            // Acts only from Connected, so a link drop during Connecting or Disconnecting does not
            // change state here. The loop, device and characteristic are released, so a later
            // ConnectAsync starts from a clean link.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected && IsConnected)
            {
                _diagnosticsRunning = false;
                _diagnosticsPaused = false;
                ReleaseLink();
                // Clears any partial packet and queued chunks left from the lost link.
                _parser.Reset();
                while (_bleQueue.TryDequeue(out var _)) {}
                SetState(BleConnectionState.Disconnected);
            }
        }

        private void SetState(BleConnectionState state)
        {
            _connectionState = state;
            _connSubject.OnNext(state);
        }

        private bool Fail(string reason)
        {
            ReleaseLink();
            SetState(BleConnectionState.Disconnected);
            return false;
        }

        /// <summary>
        /// Stops the loop and drops the handlers, service and device of a link that was closed,
        /// went down or never came up.
        /// </summary>
        private void ReleaseLink()
        {
            StopProcessingLoop();
            if (_nusChar is not null) _nusChar.ValueChanged -= OnCharValueChanged;
            _nusChar = null;
            _nusService?.Dispose();
            _nusService = null;
            if (_device is not null)
            {
                _device.ConnectionStatusChanged -= OnDeviceConnectionStatusChanged;
                _device.Dispose();
                _device = null;
            }
        }

        /// <summary>
        /// The sequence runs 1, 2 and so on up to 254. When the counter reaches 255, it returns 1
        /// and stores 2, so 0 and 255 are never handed out.
        /// </summary>
        private byte NextSeq()
        {
            if (_seqNum == byte.MaxValue)
            {
                _seqNum = 2;
                return 1;
            }
            return _seqNum++;
        }

        private async Task<bool> OpenGattChannelAsync(CancellationToken ct, int maxAttempts = 6)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Uncached makes the query go to the device instead of the system cache.
                    var result = await _device!.GetGattServicesAsync(BluetoothCacheMode.Uncached);

                    if (result.Status == GattCommunicationStatus.Success)
                        return true;

                    // AccessDenied triggers a pairing attempt before the next try. Other statuses
                    // and any exception simply retry.
                    if (result.Status == GattCommunicationStatus.AccessDenied)
                        await TrySilentPairAsync();
                }
                catch {}

                // Up to 6 attempts with 2000 ms between them, which is about 10 seconds of pauses
                // at most. Cancellation throws from this delay out to ConnectAsync.
                if (attempt < maxAttempts)
                    await Task.Delay(2000, ct);
            }
            return false;
        }

        private async Task TrySilentPairAsync()
        {
            var pairingInfo = _device!.DeviceInformation.Pairing;

            // Pairs only unpaired devices that allow pairing, with no protection. The next GATT
            // attempt shows whether access was granted.
            if (!pairingInfo.IsPaired && pairingInfo.CanPair)
            {
                await pairingInfo.PairAsync(DevicePairingProtectionLevel.None);
                await Task.Delay(800);
            }
        }

        private async Task<GattDeviceService?> GetServiceAsync(Guid uuid, CancellationToken ct, int maxAttempts = 4)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Exceptions here are not caught and reach ConnectAsync's general catch. Up to 4
                // attempts, 1500 ms apart.
                var result = await _device!.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                if (result.Status == GattCommunicationStatus.Success)
                {
                    var svc = result.Services.FirstOrDefault(s => s.Uuid == uuid);
                    if (svc is not null) return svc;
                }

                if (attempt < maxAttempts)
                    await Task.Delay(1500, ct);
            }
            return null;
        }

        private async Task<GattCharacteristic?> GetCharacteristicAsync(GattDeviceService service, Guid uuid, CancellationToken ct, int maxAttempts = 3)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Returns the first matching characteristic. Up to 3 attempts, 1000 ms apart.
                var result = await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached);
                if (result.Status == GattCommunicationStatus.Success && result.Characteristics.Count > 0)
                    return result.Characteristics[0];

                if (attempt < maxAttempts)
                    await Task.Delay(1000, ct);
            }
            return null;
        }

        private static byte[] BuildUnlockPayload(byte unlockCmd, string password, bool isReset)
        {
            var now = DateTime.Now;
            // The password is trimmed and then ASCII-encoded.
            byte[] pwdBytes = Encoding.ASCII.GetBytes(password.Trim());

            var list = new System.Collections.Generic.List<byte>
            {
                unlockCmd, 0x00, 0x00, 0x00
            };

            // Always exactly 16 bytes. For example, "abc" gives 61 62 63 followed by 13 zeros, and
            // longer passwords are cut at 16 bytes.
            for (int i = 0; i < 16; i++)
                list.Add(i < pwdBytes.Length ? pwdBytes[i] : (byte)0x00);

            // Local day, month and year modulo 100, then a zero. With the four fixed bytes below,
            // the payload is always 28 bytes (4 + 16 + 4 + 4).
            list.Add((byte)now.Day);
            list.Add((byte)now.Month);
            list.Add((byte)(now.Year % 100));
            list.Add(0x00);

            list.AddRange([0xF3, 0xF3, 0xF3, 0xF3]);

            return [.. list];
        }

        /// <summary>
        /// Sends nothing to the device. Turning notifications off and stopping monitoring happen
        /// only in DisconnectAsync.
        /// </summary>
        public void Dispose()
        {
            StopProcessingLoop();
            _nusService?.Dispose();
            _device?.Dispose();
            _diagSubject.Dispose();
            _connSubject.Dispose();
            _responseReady.Dispose();
            _bleSignal.Dispose();
        }
    }
}
