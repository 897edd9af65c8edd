namespace VelteVan.Core.Models;

/// <summary>
/// The smallest editable grid in the registry.
/// 4×6 table of signed cells, plus a 4-byte load axis and a 12-byte rpm axis.
/// </summary>
public sealed record SubTable
{
    /// <summary>24-byte data region (4 rows × 6 columns).</summary>
    public byte[] Data { get; init; } = new byte[DataBytes];

    /// <summary>4-byte load axis.</summary>
    public byte[] LoadAxis { get; init; } = DefaultLoadAxis.ToArray();

    /// <summary>12-byte rpm axis, a low/high byte pair per column. RPM = Raw × 100.</summary>
    public byte[] RpmAxis { get; init; } = new byte[RpmBytes];

    public static readonly byte[] DefaultLoadAxis = { 5, 15, 40, 70 };

    public const int Rows = 4;
    public const int Cols = 6;
    public const int DataBytes = Rows * Cols;  // 24
    public const int LoadBytes = Rows;  // 4
    public const int RpmBytes = 12;  // 12
    public const int TotalBytes = DataBytes + LoadBytes + RpmBytes;  // 40

    /// <summary>
    /// Row-major with 6 cells per row, so row 2, col 3 is byte 15. The byte is read as signed, so
    /// 240 reads as -16. A cell past shorter data-only Data reads as 0.
    /// </summary>
    public int GetCell(int row, int col) => row * Cols + col < Data.Length ? (sbyte)Data[row * Cols + col] : 0;

    /// <summary>RPM raw value × 100 gives actual RPM (firmware convention).</summary>
    public int GetRpmLo(int col) => RpmAxis[col * 2] * 100;
    /// <summary>
    /// Each column has a low byte then a high byte, each scaled by 100 on its own rather than
    /// combined into one 16-bit value. Raw 35 gives 3500.
    /// </summary>
    public int GetRpmHi(int col) => RpmAxis[col * 2 + 1] * 100;

    public int GetLoad(int row) => LoadAxis[row];

    /// <summary>Parse a wire payload. Expects at least 44 bytes
    /// (4-byte header, 24 data, 4 load axis, 12 rpm axis).</summary>
    public static SubTable FromPayload(byte[] payload)
    {
        int expected = 4 + DataBytes + LoadBytes + RpmBytes;
        if (payload.Length < expected)
            throw new ArgumentException($"Expected at least {expected} bytes, got {payload.Length}.", nameof(payload));

        // Skips the 4-byte header. Bytes past 43 are ignored.
        byte[] data = payload[4..28];   // 24 bytes
        byte[] load = payload[28..32];   // 4 bytes
        byte[] rpm = payload[32..44];   // 12 bytes

        return new SubTable
        {
            Data = data,
            LoadAxis = load,
            RpmAxis = rpm,
        };
    }

    /// <summary>Parse a data-only payload following a 4-byte header. Fills axes with defaults.</summary>
    public static SubTable FromDataOnlyPayload(byte[] payload, int dataLength)
    {
        if (payload.Length < 4 + dataLength)
            throw new ArgumentException($"Payload too short for {dataLength} data bytes.", nameof(payload));
        var data = new byte[dataLength];
        // Data takes dataLength bytes, which need not equal DataBytes.
        Buffer.BlockCopy(payload, 4, data, 0, dataLength);
        return new SubTable
        {
            Data = data,
            LoadAxis = (byte[])DefaultLoadAxis.Clone(),
            RpmAxis = new byte[RpmBytes],
        };
    }

    /// <summary>Serialise data back to a wire payload (data only — axes omitted).</summary>
    public byte[] ToWirePayload() => Data.ToArray();

    /// <summary>Serialise full 40-byte payload (data + axes).</summary>
    public byte[] ToFullPayload()
    {
        // No header here, unlike the input FromPayload reads. Data is at 0, load at 24 and rpm at
        // 28. Data shorter than 24 bytes leaves the remaining cells zero.
        var b = new byte[TotalBytes];
        Buffer.BlockCopy(Data, 0, b, 0, Math.Min(Data.Length, DataBytes));
        Buffer.BlockCopy(LoadAxis, 0, b, DataBytes, LoadBytes);
        Buffer.BlockCopy(RpmAxis, 0, b, DataBytes + LoadBytes, RpmBytes);
        return b;
    }

    // Mutators for the editor (produces a new record).
    public SubTable WithCellAdjusted(int row, int col, int delta, int minVal = -128, int maxVal = 127)
    {
        // Data is cloned so the original record is unchanged. The axis arrays are shared with the
        // new record, not copied.
        var d = (byte[])Data.Clone();
        int idx = row * Cols + col;
        int cur = (sbyte)d[idx];
        // Clamped before the cast, so with the default limits 120 + 20 stores 127 instead of
        // wrapping.
        int nv = Math.Clamp(cur + delta, minVal, maxVal);
        d[idx] = (byte)(sbyte)nv;
        return new SubTable
        {
            Data = d,
            LoadAxis = LoadAxis,
            RpmAxis = RpmAxis,
        };
    }
}
