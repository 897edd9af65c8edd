using System;
using System.Linq;

namespace VelteVan.Core.Models;

/// <summary>
/// Parsed representation of a diagnostics response frame from the ECU.
/// Maps bytes 4–35 of the response payload to named fields.
/// </summary>
public sealed class DiagnosticsFrame
{
    /// <summary>
    /// Parse reads indexes 4 through 35, so 36 is the minimum length; bytes 0 to 3 are never read.
    /// </summary>
    public const int FrameBytes = 36;

    /// <summary>Sequence number echoed from the request.</summary>
    public byte SeqNum { get; init; }

    /// <summary>Timestamp when this frame was received by the host.</summary>
    public DateTime ReceivedAt { get; init; }

    // ── Raw fields ──────────────────────────────────────────────────────────

    public byte Load { get; init; }
    /// <summary>
    /// One count is 100 RPM, so 255 gives the maximum of 25500 RPM.
    /// </summary>
    public byte RPM_Raw { get; init; }    // ×100 for RPM
    public byte Baro_kPa { get; init; }
    public byte VBAT_deciV { get; init; } // raw ÷10 for V
    public byte FuelStartAngle1_Raw { get; init; }
    public byte FuelStartAngle2_Raw { get; init; }
    public int FuelPulseWidth1 { get; init; }
    public sbyte SparkAngle1 { get; init; }    // signed
    public sbyte SparkAngle2 { get; init; }    // signed
    public byte CrankSyncLostCounter { get; init; }
    public byte SparkPulseWidth { get; init; }
    public int FuelEndAngle { get; init; }
    public byte TPS_Raw { get; init; }
    public byte CrankState_Raw { get; init; }   // bit-packed: low nibble=state, high nibble=TC_Mode
    public byte ETEMP_DegC { get; init; }
    public byte IAT_DegC { get; init; }
    public byte TPS_Percent { get; init; }
    public byte MAP_kPa { get; init; }
    public byte O2_AFR_x10 { get; init; }  // raw ÷10 = AFR
    public byte MAP_Lo_Avg { get; init; }
    public byte MAP_Hi_Avg_Raw { get; init; }
    public byte Baro_Dynamic { get; init; }
    public byte ThrottleState_Packed { get; init; }
    public byte RPMState_Packed { get; init; }
    public byte UMState_Packed { get; init; }
    public byte ErrorsFatal { get; init; }
    public byte AnalogError_Current { get; init; }
    public byte AnalogError_Persistent { get; init; }
    public byte OutputError_Current { get; init; }
    public byte OutputError_Persistent { get; init; }

    // ── Computed properties ──────────────────────────────────────────────────

    /// <summary>Engine RPM = RPM_Raw × 100.</summary>
    public int RPM => RPM_Raw * 100;

    /// <summary>Fuel start angle 1 in degrees = raw × 3.</summary>
    public int FuelStartAngle1_Deg => FuelStartAngle1_Raw * 3;

    /// <summary>Fuel start angle 2 in degrees = raw × 3.</summary>
    public int FuelStartAngle2_Deg => FuelStartAngle2_Raw * 3;

    /// <summary>O2 / AFR ratio = O2_AFR_x10 ÷ 10.</summary>
    public double O2_AFR => O2_AFR_x10 / 10.0;

    /// <summary>Battery voltage in Volts = VBAT_deciV ÷ 10.</summary>
    public double VBAT_Volts => VBAT_deciV / 10.0;

    // ── Bit-field decoding ───────────────────────────────────────────────────

    /// <summary>Crank position state (low nibble of CrankState_Raw).</summary>
    public int CrankState => CrankState_Raw & 0x0F;

    /// <summary>TC mode (high nibble of CrankState_Raw).</summary>
    public int TC_Mode => (CrankState_Raw & 0xF0) >> 4;

    /// <summary>
    /// The enum cast does not check its input. A nibble with no matching member still converts and
    /// shows as a plain number.
    /// </summary>
    public ThrottleStateValue ThrottleState => (ThrottleStateValue)(ThrottleState_Packed & 0x0F);
    public bool FuelPW_LimitActive => (ThrottleState_Packed & 0x10) != 0;

    /// <summary>
    /// Only the low nibble is the state. Bits 4, 5 and 7 carry the separate flags below.
    /// </summary>
    public RPMStateValue RPMState => (RPMStateValue)(RPMState_Packed & 0x0F);

    /// <summary>Bit 7 of RPMState_Packed.</summary>
    public bool StayTunedRunning => (RPMState_Packed & 0x80) != 0;
    /// <summary>
    /// Bit 5 of RPMState_Packed.
    /// </summary>
    public bool ModeSelected => (RPMState_Packed & 0x20) != 0;

    // MeterSpeed = MAP_Hi_Avg_Raw plus 256 when bit 4 of RPMState_Packed is set.
    public bool SpeedExtraBit => (RPMState_Packed & 0x10) != 0;
    /// <summary>
    /// Raw 44 with the extra bit set gives 300. The range is 0 to 511.
    /// </summary>
    public int MeterSpeed => MAP_Hi_Avg_Raw + (SpeedExtraBit ? 256 : 0);

    public UMStateValue UMState => (UMStateValue)(UMState_Packed & 0x0F);
    /// <summary>
    /// Upper nibble, so the value is 0 to 15.
    /// </summary>
    public int GearRatio => (UMState_Packed & 0xF0) >> 4;

    // Bit arrays: index 0 = LSB (bit 0), index 7 = MSB (bit 7)
    public bool[] AnalogErrors_Current => UnpackBits(AnalogError_Current);
    /// <summary>
    /// Each read allocates a new eight-element array. Cache it when using it in a loop.
    /// </summary>
    public bool[] OutputErrors_Current => UnpackBits(OutputError_Current);
    public bool[] AnalogErrors_Persistent => UnpackBits(AnalogError_Persistent);
    public bool[] OutputErrors_Persistent => UnpackBits(OutputError_Persistent);

    /// <summary>
    /// Only the current bytes count. A fault that is latched but no longer present leaves this
    /// false.
    /// </summary>
    public bool HasActiveError => AnalogError_Current != 0 || OutputError_Current != 0;

    // Named-flag access to the current and persistent error bytes.
    public ErrorFlags Errors => ErrorFlags.From(this);

    // ── Factory ───────────────────────────────────────────────────────────────

    /// <summary>Parse bytes[4..35] of a diagnostics response payload plus sequence number.</summary>
    public static DiagnosticsFrame Parse(byte[] data, byte seqNum, DateTime? receivedAt = null)
    {
        // Longer arrays are accepted, and anything past index 35 is ignored.
        if (data.Length < FrameBytes)
            throw new ArgumentException($"Expected at least {FrameBytes} bytes, got {data.Length}.", nameof(data));

        // When no receive time is supplied, the parse time in UTC is used. That can differ from
        // the actual arrival time.
        return new DiagnosticsFrame
        {
            SeqNum = seqNum,
            ReceivedAt = receivedAt ?? DateTime.UtcNow,

            Load = data[4],
            RPM_Raw = data[5],
            Baro_kPa = data[6],
            VBAT_deciV = data[7],
            FuelStartAngle1_Raw = data[8],
            FuelStartAngle2_Raw = data[9],
            FuelPulseWidth1 = (data[10] | (data[11] << 8)),
            SparkAngle1 = unchecked((sbyte)data[12]),
            SparkAngle2 = unchecked((sbyte)data[13]),
            CrankSyncLostCounter = data[14],
            SparkPulseWidth = data[15],
            FuelEndAngle = data[16] | (data[17] << 8),
            TPS_Raw = data[18],
            CrankState_Raw = data[19],
            ETEMP_DegC = data[20],
            IAT_DegC = data[21],
            TPS_Percent = data[22],
            MAP_kPa = data[23],
            O2_AFR_x10 = data[24],
            MAP_Lo_Avg = data[25],
            MAP_Hi_Avg_Raw = data[26],
            Baro_Dynamic = data[27],
            ThrottleState_Packed = data[28],
            RPMState_Packed = data[29],
            UMState_Packed = data[30],
            ErrorsFatal = data[31],
            AnalogError_Current = data[32],
            AnalogError_Persistent = data[33],
            OutputError_Current = data[34],
            OutputError_Persistent = data[35],
        };
    }

    // ── CSV ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// Format this frame as a CSV row with a leading timestamp column.
    /// </summary>
    public string ToCsvRow(string timestamp) =>
        $"{timestamp}," +
        $"{Load}," +
        $"{RPM}," +
        $"{Baro_kPa}," +
        $"{VBAT_deciV}," +
        $"{FuelPulseWidth1}," +
        $"{FuelStartAngle1_Deg}," +
        $"{FuelStartAngle2_Deg}," +
        $"{SparkAngle1}," +
        $"{SparkAngle2}," +
        $"{CrankSyncLostCounter}," +
        $"{SparkPulseWidth}," +
        $"{FuelEndAngle}," +
        $"{TPS_Raw}," +
        $"{CrankState_Raw}," +
        $"{ETEMP_DegC}," +
        $"{IAT_DegC}," +
        $"{TPS_Percent}," +
        $"{MAP_kPa}," +
        $"{O2_AFR_x10}," +
        $"{MAP_Lo_Avg}," +
        $"{MAP_Hi_Avg_Raw}," +
        $"{Baro_Dynamic}," +
        $"{ThrottleState_Packed}," +
        $"{RPMState_Packed}," +
        $"{UMState_Packed}," +
        $"{AnalogError_Current}," +
        $"{OutputError_Current}," +
        $"{AnalogError_Persistent}," +
        $"{OutputError_Persistent},";

    // ── Private helpers ───────────────────────────────────────────────────────

    private static bool[] UnpackBits(byte b) =>
        Enumerable.Range(0, 8).Select(i => (b & (1 << i)) != 0).ToArray();
}
