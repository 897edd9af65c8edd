/*
 * Checks the simulated link's connect and disconnect cycle and its frame feed, and how
 * DiagnosticsFrame.Parse decodes raw bytes. This covers words, signed angles, nibbles, packed
 * state flags, error bits and the CSV row. Diag builds a zeroed frame with only the bytes under
 * test set, so each assertion traces back to a single byte.
 */
using VelteVan.Core.BLE;
using VelteVan.Core.Models;

namespace ObreLix.Tests;

public class LiveDataTests
{
    /// <summary>
    /// One fixed device record used for every connect call.
    /// </summary>
    private static readonly BleDeviceInfo Device = new(0xAABBCCDDEEFF, "B_SIM-PG1", -42);

    /// <summary>
    /// Subscribes at once and completes with the first frame that arrives.
    /// RunContinuationsAsynchronously keeps the awaiting test off the thread that publishes frames,
    /// and WaitAsync turns a silent feed into a TimeoutException after 3 seconds rather than a
    /// hang.
    /// </summary>
    private static async Task<DiagnosticsFrame> NextFrameAsync(IBleService ble)
    {
        var tcs = new TaskCompletionSource<DiagnosticsFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var sub = ble.DiagnosticsFrames.Subscribe(f => tcs.TrySetResult(f));
        return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(3));
    }

    [Fact]
    public async Task Sim_connect_streams_frames_and_disconnect_stops_them()
    {
        using var sim = new SimBleService();
        var states = new List<BleConnectionState>();
        int frames = 0;
        // State callbacks may arrive on another thread, so the list is only touched under its
        // lock.
        using var stateSub = sim.ConnectionStateChanged.Subscribe(s => { lock (states) states.Add(s); });
        using var frameSub = sim.DiagnosticsFrames.Subscribe(_ => Interlocked.Increment(ref frames));

        // Called before ConnectAsync so the subscription already exists when the first frame is
        // published.
        var first = NextFrameAsync(sim);
        Assert.True(await sim.ConnectAsync(Device));
        Assert.True(sim.IsConnected);
        await first;

        await sim.DisconnectAsync();
        Assert.Equal(BleConnectionState.Disconnected, sim.ConnectionState);
        Assert.False(sim.DiagnosticsRunning);
        await Task.Delay(100); // a tick already under way may still land
        // The count after the grace delay is the baseline; the longer wait that follows must add
        // nothing to it.
        int atStop = Volatile.Read(ref frames);
        await Task.Delay(400); // eight periods at 20 Hz
        Assert.Equal(atStop, Volatile.Read(ref frames));
        // The list opens with Disconnected, received before any connect call, then one full
        // connect and disconnect cycle.
        lock (states)
            Assert.Equal(new[]
            {
                BleConnectionState.Disconnected, BleConnectionState.Connecting, BleConnectionState.Connected,
                BleConnectionState.Disconnecting, BleConnectionState.Disconnected,
            }, states);
    }

    [Fact]
    public async Task Sim_feed_restarts_on_reconnect()
    {
        using var sim = new SimBleService();
        await sim.ConnectAsync(Device);
        await sim.DisconnectAsync();

        // Subscribing only after the first disconnect means just a frame from the second
        // connection can complete this task.
        var frame = NextFrameAsync(sim);
        await sim.ConnectAsync(Device);

        Assert.NotNull(await frame);
        await sim.DisconnectAsync();
    }

    /// <summary>
    /// rpmState goes into byte 29, the packed RPM state and flag byte.
    /// </summary>
    private static byte[] Diag(byte rpmState = 0)
    {
        var d = new byte[DiagnosticsFrame.FrameBytes];
        d[10] = 0x34; d[11] = 0x12;    // fuel pulse width 0x1234
        // 0xF6 must be read as signed, giving -10 degrees.
        d[12] = 0xF6; d[13] = 0x14;    // spark angles -10, 20
        // The high nibble is the TC mode (10) and the low nibble the crank state (6).
        d[19] = 0xA6;                  // TC mode 10, crank state 6
        d[26] = 44;                    // meter speed low byte
        d[28] = 0x12;                  // fuel PW limit + Decel
        d[30] = 0x53;                  // gear 5, Run
        d[29] = rpmState;
        return d;
    }

    [Fact]
    public void Parse_decodes_words_signed_angles_and_nibbles()
    {
        var f = DiagnosticsFrame.Parse(Diag(), seqNum: 9);

        Assert.Equal((0x1234, -10, 20), (f.FuelPulseWidth1, (int)f.SparkAngle1, (int)f.SparkAngle2));
        Assert.Equal((6, 10), (f.CrankState, f.TC_Mode));
        Assert.Equal((ThrottleStateValue.Decel, true), (f.ThrottleState, f.FuelPW_LimitActive));
        Assert.Equal((UMStateValue.Run, 5), (f.UMState, f.GearRatio));
        // A buffer one byte short of FrameBytes is refused.
        Assert.Throws<ArgumentException>(() => DiagnosticsFrame.Parse(new byte[DiagnosticsFrame.FrameBytes - 1], 0));
    }

    [Fact]
    public void Csv_row_writes_both_fuel_start_angles_and_the_end_angle_once()
    {
        var d = Diag();
        // Each raw start angle is tripled: 7 and 9 give 21 and 27.
        d[8] = 7; d[9] = 9;            // fuel start angles 21° and 27°
        d[16] = 0x21; d[17] = 0x01;    // fuel end angle 289

        var cols = DiagnosticsFrame.Parse(d, 0).ToCsvRow("t").Split(',');

        // After the timestamp come four zero columns, then 4660 (0x1234), the two start angles and
        // the two spark angles.
        Assert.Equal(new[] { "t", "0", "0", "0", "0", "4660", "21", "27", "-10", "20" }, cols[..10]);
        // The end angle, 0x0121 = 289, must appear in exactly one column.
        Assert.Single(cols, "289");
    }

    [Theory]
    [InlineData(0xB2, RPMStateValue.Accel, true, true, true, 300)]
    [InlineData(0x80, RPMStateValue.Steady, true, false, false, 44)]
    [InlineData(0x20, RPMStateValue.Steady, false, true, false, 44)]
    [InlineData(0x41, RPMStateValue.Decel, false, false, false, 44)] // bit 6 is no flag
    public void Rpm_state_byte_splits_into_state_and_flags(byte packed, RPMStateValue state, bool stayTuned, bool mode, bool extra, int speed)
    {
        // In these cases 0x80 is stay-tuned, 0x20 the mode flag and 0x10 the extra speed bit,
        // which adds 256 to the meter speed (44 → 300). The low nibble is the state: 0 Steady, 1
        // Decel, 2 Accel.
        var f = DiagnosticsFrame.Parse(Diag(packed), 0);

        Assert.Equal((state, stayTuned, mode, extra, speed),
            (f.RPMState, f.StayTunedRunning, f.ModeSelected, f.SpeedExtraBit, f.MeterSpeed));
    }

    /// <summary>
    /// TPS reads bit 0 of both error bytes, and a current error wins over a persistent one.
    /// </summary>
    [Theory]
    [InlineData(0x01, 0x00, ErrorStatus.Active)]
    [InlineData(0x01, 0x01, ErrorStatus.Active)]
    [InlineData(0x00, 0x01, ErrorStatus.Persistent)]
    [InlineData(0x02, 0x02, ErrorStatus.Clear)] // other bits do not leak into TPS
    public void Current_error_beats_persistent(byte current, byte persistent, ErrorStatus expected)
        => Assert.Equal(expected, new ErrorFlags { AnalogCurrent = current, AnalogPersistent = persistent }.TPS);

    [Fact]
    public void Frame_error_bytes_map_to_named_flags()
    {
        // Byte 32 holds current analog errors, byte 33 persistent analog errors and byte 35
        // persistent output errors.
        var d = Diag();
        d[32] = 0x80; // analog current: Aux
        d[33] = 0x02; // analog persistent: MAP
        d[35] = 0x20; // output persistent: spark ignition 2

        var e = DiagnosticsFrame.Parse(d, 0).Errors;

        Assert.Equal((ErrorStatus.Active, ErrorStatus.Persistent, ErrorStatus.Persistent), (e.Aux, e.MAP, e.SparkIgnition2));
        Assert.Equal(3, e.AllErrors().Count(x => x.Status != ErrorStatus.Clear));
        Assert.True(e.HasActiveError);
        d[32] = 0;
        // With the current byte cleared only persistent errors remain, and they do not count as
        // active.
        Assert.False(DiagnosticsFrame.Parse(d, 0).Errors.HasActiveError); // persistent only
    }
}
