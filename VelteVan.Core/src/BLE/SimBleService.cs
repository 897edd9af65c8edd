/*
 * Implements IBleService with no radio. Connecting flips the state observable and starts a timer
 * loop that pushes synthetic diagnostics frames built from a sine sweep plus seeded noise. Table
 * reads return fixed payloads wrapped in the same four-byte success header. Write and flash calls
 * echo their input and change nothing later reads return. The diagnostics cancellation source is
 * the shared state: its presence marks the loop as running, and Start and Stop guard on it.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using VelteVan.Core.Models;
using VelteVan.Core.Protocol;

namespace VelteVan.Core.BLE;

/// <summary>
/// Simulation/preview service — zero Bluetooth hardware access. Synthesizes
/// plausible two-cylinder streaming data and canonical table/config/misc
/// payloads so the full UI can be exercised against a desk-bound machine.
/// Writes/flash succeed but do not change subsequent reads (a preview is a
/// snapshot, not an emulator).
/// </summary>
public sealed class SimBleService : IBleService
{
	/// <summary>
	/// BehaviorSubject replays the current value, so a new subscriber to ConnectionStateChanged
	/// immediately receives the present state.
	/// </summary>
	private readonly BehaviorSubject<BleConnectionState> _state = new(BleConnectionState.Disconnected);
	private readonly Subject<DiagnosticsFrame> _diag = new();
	/// <summary>
	/// The fixed seed makes the noise sequence repeat from run to run, for the same order of calls.
	/// </summary>
	private readonly Random _rng = new(1234);
	/// <summary>
	/// A non-null value means the diagnostics loop is running; DiagnosticsRunning is derived from
	/// this.
	/// </summary>
	private CancellationTokenSource? _diagCts;
	/// <summary>
	/// The frame sequence counter wraps from 255 back to 0.
	/// </summary>
	private byte _seq;
	public byte SimAppInfoVersion { get; set; } = 0x02;
	public byte SimFwVersion { get; set; } = 0xC1;
	public byte SimRpmMax { get; set; } = 130;
	/// <summary>
	/// SweepSeconds is read on every tick, so a change takes effect live. EmitHz is read only when
	/// the loop starts.
	/// </summary>
	public double SweepSeconds { get; set; } = 6.0;
	public int EmitHz { get; set; } = 20;

	public BleConnectionState ConnectionState => _state.Value;
	public bool IsConnected => _state.Value == BleConnectionState.Connected;
	public IObservable<BleConnectionState> ConnectionStateChanged => _state.AsObservable();

	/// <summary>
	/// Each subscription synchronously emits the same two devices and never completes. Disposing
	/// the subscription does nothing, and StopScan is empty to match.
	/// </summary>
	public IObservable<BleDeviceInfo> StartScan() =>
		Observable.Create<BleDeviceInfo>(o =>
		{
			o.OnNext(new BleDeviceInfo(0xAABBCCDDEEFF, "B_SIM-PG1", -42));
			o.OnNext(new BleDeviceInfo(0x011223344556, "B_SIM-R15", -57));
			return Disposable.Empty;
		});

	public void StopScan() { }

	/// <summary>
	/// The device argument is ignored. A cancellation during the 120 ms delay throws from
	/// Task.Delay before Connected is published.
	/// </summary>
	public async Task<bool> ConnectAsync(BleDeviceInfo device, CancellationToken ct = default)
	{
		_state.OnNext(BleConnectionState.Connecting);
		await Task.Delay(120, ct);
		_state.OnNext(BleConnectionState.Connected);
		await StartDiagnosticsAsync(ct);
		return true;
	}

	/// <summary>
	/// Diagnostics are stopped first, so no frame follows the Disconnected state. The two states
	/// are then published back to back.
	/// </summary>
	public async Task DisconnectAsync()
	{
		await StopDiagnosticsAsync();
		_state.OnNext(BleConnectionState.Disconnecting);
		_state.OnNext(BleConnectionState.Disconnected);
	}

	public Task<EcuInfo> ReadEcuInfoAsync(CancellationToken ct = default) => Task.FromResult(new EcuInfo
	{
		Username = "SIM-RIDER",
		UniqueId = "51A0-0000-0000-0001",
		AppInfoVersion = SimAppInfoVersion,
		FwVersion = SimFwVersion,
		HwVersion = 10,
		UpgradeRpmMax = SimRpmMax,
		BikeManufacturer = 1,
		UpgradeLogImmo = 15
	});

	public Task<CommandResult> UnlockAsync(string password, CancellationToken ct = default)
		=> Task.FromResult(CommandResult.Ok(Array.Empty<byte>()));

	public Task<CommandResult> UnlockTunerAsync(string password, CancellationToken ct = default)
		=> Task.FromResult(CommandResult.Ok(Array.Empty<byte>()));

	// ---------------------------------------------------------------------
	// Canonical canned data
	// ---------------------------------------------------------------------

	public Task<CommandResult> ReadTable2DAsync(ushort address, byte lengthBytes, bool userTable = false, CancellationToken ct = default)
	{
		var full = Canonical2D();
		// A requested length of 127 returns payload bytes 0–127, which is 128 bytes. Any other
		// length returns bytes 128–227. Slice throws if the canonical payload is shorter than 228
		// bytes.
		if (lengthBytes == 127)
			return OkFramed(Slice(full, 0, 128), Commands.APP_MEMRD_2D);
		return OkFramed(Slice(full, 128, 100), Commands.APP_MEMRD_2D);
	}

	public Task<CommandResult> WriteTable2DAsync(ushort address, byte[] data, bool userTable = false, CancellationToken ct = default)
		=> Task.FromResult(CommandResult.Ok(data));

	public Task<CommandResult> ReadTable1DAsync(ushort address, byte lengthBytes, CancellationToken ct = default)
		=> OkFramed(Canonical1D(), Commands.APP_MEMRD_1D);

	public Task<CommandResult> WriteTable1DAsync(ushort address, byte[] data, CancellationToken ct = default)
		=> Task.FromResult(CommandResult.Ok(data));

	public Task<CommandResult> ReadSubTableAsync(ushort address, CancellationToken ct = default)
		=> OkFramed(CanonicalSub(), Commands.APP_MEMRD_SUBT);

	public Task<CommandResult> WriteSubTableAsync(ushort address, byte[] data, CancellationToken ct = default)
		=> Task.FromResult(CommandResult.Ok(data));

	public Task<CommandResult> ReadMiscAsync(ushort address, byte lengthBytes, CancellationToken ct = default)
		=> OkFramed(CanonicalMisc(lengthBytes), Commands.APP_MEMRD_MISC);

	public Task<CommandResult> WriteMiscAsync(ushort address, byte[] data, CancellationToken ct = default)
		=> Task.FromResult(CommandResult.Ok(data));

	public Task<CommandResult> FlashWriteAsync(CancellationToken ct = default)
		=> Task.FromResult(CommandResult.Ok(Array.Empty<byte>()));

	public IObservable<DiagnosticsFrame> DiagnosticsFrames => _diag.AsObservable();
	public bool DiagnosticsRunning => _diagCts != null;

	/// <summary>
	/// Calling this again while the loop runs has no effect. RunDiagnosticsLoop is started without
	/// being awaited, so frames arrive from timer callbacks, not from this call.
	/// </summary>
	public Task StartDiagnosticsAsync(CancellationToken ct = default)
	{
		if (_diagCts != null) return Task.CompletedTask;
		_diagCts = new CancellationTokenSource();
		RunDiagnosticsLoop(_diagCts.Token);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Cancelling ends the loop's pending WaitForNextTickAsync with OperationCanceledException,
	/// which the loop swallows. Setting the field to null lets a later Start create a fresh loop.
	/// </summary>
	public Task StopDiagnosticsAsync(CancellationToken ct = default)
	{
		_diagCts?.Cancel();
		_diagCts?.Dispose();
		_diagCts = null;
		return Task.CompletedTask;
	}

	public void OnKeepaliveTimer() { }

	/// <summary>
	/// Returns a uniform value in [-amp, amp). For amp 2, NextDouble 0.75 gives (0.25)·2·2 = 1.0.
	/// </summary>
	private double Noise(double amp) => (_rng.NextDouble() - 0.5) * 2.0 * amp;

	private async Task RunDiagnosticsLoop(CancellationToken ct)
	{
		// EmitHz 20 gives a 50 ms period. The Math.Max guard turns a zero or negative rate into
		// one frame per second.
		var period = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, EmitHz));
		using var timer = new PeriodicTimer(period);
		var t0 = DateTime.UtcNow;

		try
		{
			while (await timer.WaitForNextTickAsync(ct))
			{
				var elapsed = (DateTime.UtcNow - t0).TotalSeconds;
				// With SweepSeconds 6, phase advances 2π every 6 s. The 0.5 floor keeps a zero or
				// tiny sweep time from dividing by zero.
				var phase = elapsed / Math.Max(0.5, SweepSeconds) * 2.0 * Math.PI;
				// Maps sin from [-1, 1] to sweep in [0, 1].
				var sweep = (Math.Sin(phase) + 1.0) / 2.0;
				// Cosine is non-negative while sine is increasing, so "rising" marks the upward
				// half of the sweep.
				var rising = Math.Cos(phase) >= 0.0;

				// rpmRaw spans 12–205. At sweep 0.5, 12 + 96.5 = 108.5, and Math.Round rounds half
				// to even, giving 108.
				var rpmRaw = (byte)Math.Round(12.0 + sweep * 193.0);
				var load = (byte)Math.Round(22.0 + sweep * 73.0 + Noise(2.0));
				var tps = (byte)Math.Clamp(Math.Round(sweep * 100.0 + Noise(2.0)), 0.0, 100.0);
				var map = (byte)Math.Clamp(load + Noise(2.0), 0.0, 255.0);
				// Temperature climbs 3 per second from 40 and holds at 92 after about 17.3 s,
				// based on total elapsed time rather than the sweep.
				var engineTemp = (byte)Math.Clamp(40.0 + elapsed * 3.0, 40.0, 92.0);
				var afr = (byte)Math.Clamp(Math.Round(145.0 + Noise(8.0)), 120.0, 170.0);

				// Fields derive from sweep, with some noise added. Battery voltage falls from 138
				// to 132 as sweep rises. ThrottleStateValue and RPMStateValue give Accel different
				// numbers (1 and 2). RPMState_Packed additionally sets bit 0x80.
				_diag.OnNext(new DiagnosticsFrame
				{
					SeqNum = _seq++,
					ReceivedAt = DateTime.UtcNow,
					Load = load,
					RPM_Raw = rpmRaw,
					TPS_Percent = tps,
					TPS_Raw = (byte)Math.Clamp(tps * 2, 0, 255),
					Baro_kPa = 101,
					Baro_Dynamic = 101,
					VBAT_deciV = (byte)(138 - (int)(sweep * 6.0)),
					ETEMP_DegC = engineTemp,
					IAT_DegC = 32,
					MAP_kPa = map,
					MAP_Lo_Avg = (byte)Math.Max(0, map - 4),
					MAP_Hi_Avg_Raw = (byte)Math.Clamp(sweep * 120.0, 0.0, 255.0),
					O2_AFR_x10 = afr,
					FuelStartAngle1_Raw = (byte)Math.Clamp(20.0 + sweep * 30.0, 0.0, 255.0),
					FuelStartAngle2_Raw = (byte)Math.Clamp(20.0 + sweep * 30.0, 0.0, 255.0),
					FuelPulseWidth1 = (int)(1500.0 + sweep * 6000.0),
					FuelEndAngle = (int)(sweep * 360.0),
					SparkAngle1 = (sbyte)Math.Clamp(5.0 + sweep * 30.0, -30.0, 60.0),
					SparkAngle2 = (sbyte)Math.Clamp(5.0 + sweep * 30.0, -30.0, 60.0),
					SparkPulseWidth = 25,
					CrankSyncLostCounter = 0,
					CrankState_Raw = 6,
					UMState_Packed = 0x33,
					ThrottleState_Packed = (byte)(rising ? ThrottleStateValue.Accel : ThrottleStateValue.Decel),
					RPMState_Packed = (byte)((byte)(rising ? RPMStateValue.Accel : RPMStateValue.Decel) | 0x80),
					ErrorsFatal = 0,
					AnalogError_Current = 0,
					AnalogError_Persistent = 0,
					OutputError_Current = 0,
					OutputError_Persistent = 0
				});
			}
		}
		catch (OperationCanceledException)
		{
		}
	}

	/// <summary>
	/// Builds an 8×24 grid with the value 30 + col·8 + row·3, which peaks at 30 + 184 + 21 = 235,
	/// so the clamp never cuts. The load axis runs 20–90 and the rpm axis runs 10–217. TuningTable
	/// then serializes them.
	/// </summary>
	private static byte[] Canonical2D()
	{
		var data = new byte[192];
		for (var row = 0; row < 8; row++)
		{
			for (var col = 0; col < 24; col++)
				data[row * 24 + col] = (byte)Math.Clamp(30 + col * 8 + row * 3, 0, 255);
		}

		var loadAxis = new byte[8];
		for (var i = 0; i < 8; i++)
			loadAxis[i] = (byte)(20 + i * 10);

		var rpmAxis = new byte[24];
		for (var i = 0; i < 24; i++)
			rpmAxis[i] = (byte)(10 + i * 9);

		var table = new TuningTable
		{
			Data = data,
			LoadAxis = loadAxis,
			RpmAxis = rpmAxis,
			MaxRaw = 255,
			MinRaw = 0,
			Mult = 1,
			Sign = 0
		};
		return table.ToWirePayload();
	}

	/// <summary>
	/// Fills eight points, with the raw axis at 0, 10 … 70 and converted values at 20, 26 … 62,
	/// before serializing.
	/// </summary>
	private static byte[] Canonical1D()
	{
		var table = new OneDimTable
		{
			MaxRaw = 255,
			MinRaw = 0,
			RawSignedFlag = 0,
			ConvSignedFlag = 0,
			RawMultiplier = 1,
			ConvMultiplier = 1,
			RawRounding = 0,
			ConvOffset = 0
		};
		for (var i = 0; i < 8; i++)
		{
			table.RawAxis[i] = i * 10;
			table.ConvValues[i] = 20 + i * 6;
		}
		return table.ToWirePayload();
	}

	/// <summary>
	/// Lays out 40 raw bytes: 24 cell values 40–63, then the first four DefaultLoadAxis bytes at
	/// offsets 24–27. Six pairs follow at 28–39: (15, 20), (35, 40) … (115, 120).
	/// </summary>
	private static byte[] CanonicalSub()
	{
		var payload = new byte[40];
		for (var i = 0; i < 24; i++)
			payload[i] = (byte)(40 + i);

		var loadAxis = SubTable.DefaultLoadAxis;
		for (var i = 0; i < 4; i++)
			payload[24 + i] = loadAxis[i];

		for (var i = 0; i < 6; i++)
		{
			payload[28 + i * 2] = (byte)(15 + i * 20);
			payload[28 + i * 2 + 1] = (byte)(20 + i * 20);
		}
		return payload;
	}

	/// <summary>
	/// Returns lengthBytes + 1 zero bytes; for example, 135 gives 136 bytes. Only requests of 136
	/// or more get the six fixed values, all at offsets below 89.
	/// </summary>
	private byte[] CanonicalMisc(byte lengthBytes)
	{
		var payload = new byte[lengthBytes + 1];
		if (lengthBytes >= 136)
		{
			payload[8] = 131;
			payload[25] = 5;
			payload[31] = 18;
			payload[33] = 1;
			payload[84] = 15;
			payload[88] = 35;
		}
		return payload;
	}

	/// <summary>
	/// Buffer.BlockCopy throws ArgumentException if start + count runs past the source.
	/// </summary>
	private static byte[] Slice(byte[] src, int start, int count)
	{
		var result = new byte[count];
		Buffer.BlockCopy(src, start, result, 0, count);
		return result;
	}

	/// <summary>
	/// Builds the header: success code, the echoed read command, payload length, then a zero byte.
	/// A 128-byte slice yields a 132-byte frame with 128 in byte 2. The length is cast to byte, so
	/// a 256-byte misc payload stores 0.
	/// </summary>
	private static Task<CommandResult> OkFramed(byte[] data, byte cmd)
	{
		var frame = new byte[4 + data.Length];
		frame[0] = Commands.APP_CMD_SUCCESS;
		frame[1] = cmd;
		frame[2] = (byte)data.Length;
		frame[3] = 0;
		Buffer.BlockCopy(data, 0, frame, 4, data.Length);
		return Task.FromResult(CommandResult.Ok(frame));
	}

	/// <summary>
	/// Cancels the loop before disposing the subjects it publishes to.
	/// </summary>
	public void Dispose()
	{
		_diagCts?.Cancel();
		_diagCts?.Dispose();
		_diag.Dispose();
		_state.Dispose();
	}
}
