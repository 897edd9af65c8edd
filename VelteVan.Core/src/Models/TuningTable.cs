namespace VelteVan.Core.Models;

/// <summary>24-col x 8-row tuning table with embedded axes.</summary>
public sealed record TuningTable
{
    public const int Cols = 24;
    public const int Rows = 8;
    public const int DataBytes = Cols * Rows;
    public const int SplitFirstLength = 127;
    /// <summary>
    /// 192 data + 8 load + 24 RPM + 4 trailer bytes = 228.
    /// </summary>
    public const int TotalPayloadBytes = DataBytes + Rows + Cols + 4; // 228

    public byte[] Data { get; init; } = new byte[DataBytes];
    public byte[] LoadAxis { get; init; } = new byte[Rows];
    public byte[] RpmAxis { get; init; } = new byte[Cols];
    public byte MaxRaw { get; init; }
    public byte MinRaw { get; init; }
    public byte Mult { get; init; }
    public byte Sign { get; init; }

    public bool IsSigned => Sign > 0;

    /// <summary>
    /// A non-zero Sign makes bytes two's complement, so 0xF6 reads as -10 rather than 246.
    /// </summary>
    public int MinDataVal => IsSigned ? (sbyte)MinRaw : MinRaw;
    public int MaxDataVal => IsSigned ? (sbyte)MaxRaw : MaxRaw;

    /// <summary>Returns the decoded signed/unsigned value at row (0=bottom) and col (0=left).</summary>
    public int GetCell(int row, int col)
    {
        // Row-major with 24 cells per row: row 2, col 5 is index 53.
        int raw = Data[row * Cols + col];
        return IsSigned ? (sbyte)raw : raw;
    }

    /// <summary>RPM labels for each column (= RpmAxis[col] * 100).</summary>
    public int[] RpmValues => RpmAxis.Select(r => r * 100).ToArray();

    /// <summary>Load % labels for each row = LoadAxis[row] directly (bottom-to-top order as stored).</summary>
    public int[] LoadValues => LoadAxis.Select(l => (int)l).ToArray();

    /// <summary>Eight breakpoints across the table's data range for cell colouring.</summary>
    public double[] ColorBandThresholds()
    {
        double[] t = new double[8];
        for (int i = 0; i < 8; i++)
            t[i] = MinDataVal + i * (MaxDataVal - MinDataVal) / 7.0;
        return t;
    }

    /// <summary>Serialise to wire payload: Data(192) + LoadAxis(8) + RpmAxis(24) + MaxRaw + MinRaw + Mult + Sign = 228 bytes.</summary>
    public byte[] ToWirePayload()
    {
        var result = new byte[TotalPayloadBytes];
        Buffer.BlockCopy(Data, 0, result, 0, DataBytes);
        Buffer.BlockCopy(LoadAxis, 0, result, DataBytes, Rows);
        Buffer.BlockCopy(RpmAxis, 0, result, DataBytes + Rows, Cols);
        int tail = DataBytes + Rows + Cols;
        result[tail + 0] = MaxRaw;
        result[tail + 1] = MinRaw;
        result[tail + 2] = Mult;
        result[tail + 3] = Sign;
        return result;
    }

    /// <summary>
    /// Part 1 holds bytes 0–127 and part 2 the remaining 100 bytes (128–227).
    /// </summary>
    public byte[] ToWirePayloadPart1() => ToWirePayload()[..128];
    public byte[] ToWirePayloadPart2() => ToWirePayload()[128..];

    /// <summary>Deserialise from a combined 228-byte wire payload.</summary>
    public static TuningTable FromWirePayload(byte[] combined)
    {
        // Longer input is accepted and bytes past 228 are ignored.
        if (combined.Length < TotalPayloadBytes)
            throw new ArgumentException($"Expected {TotalPayloadBytes} bytes, got {combined.Length}.", nameof(combined));
        var data = new byte[DataBytes];
        var loadAxis = new byte[Rows];
        var rpmAxis = new byte[Cols];
        Buffer.BlockCopy(combined, 0, data, 0, DataBytes);
        Buffer.BlockCopy(combined, DataBytes, loadAxis, 0, Rows);
        Buffer.BlockCopy(combined, DataBytes + Rows, rpmAxis, 0, Cols);
        int tail = DataBytes + Rows + Cols;
        return new TuningTable
        {
            Data = data,
            LoadAxis = loadAxis,
            RpmAxis = rpmAxis,
            MaxRaw = combined[tail],
            MinRaw = combined[tail + 1],
            Mult = combined[tail + 2],
            Sign = combined[tail + 3],
        };
    }

    /// <summary>Reconstruct from two table responses (128 + 100 raw bytes).</summary>
    public static TuningTable FromSplitResponses(byte[] part1Response, byte[] part2Response)
    {
        // Strip the 4-byte response header from both responses before assembling.
        const int RespHeader = 4;
        const int FirstLen = 128;
        const int HalfLen = TotalPayloadBytes - FirstLen; // 100
        var combined = new byte[TotalPayloadBytes];
        // Each response needs its 4 header bytes plus its share (132 and 104 bytes), or BlockCopy
        // throws.
        Buffer.BlockCopy(part1Response, RespHeader, combined, 0, FirstLen);
        Buffer.BlockCopy(part2Response, RespHeader, combined, FirstLen, HalfLen);
        return FromWirePayload(combined);
    }

    public TuningTable WithCellAdjusted(int row, int col, int delta)
    {
        // Clone because `with` copies only the reference, so the original table would change too.
        var data = (byte[])Data.Clone();
        int idx = row * Cols + col;
        int rawVal = IsSigned ? (sbyte)data[idx] : data[idx];
        // Math.Clamp throws when MinDataVal exceeds MaxDataVal. For limits of -20..20, a cell of
        // 18 with delta +5 stores 20.
        int next = Math.Clamp(rawVal + delta, MinDataVal, MaxDataVal);
        // Negative values go back as two's complement, so -3 becomes 0xFD.
        data[idx] = IsSigned ? (byte)(sbyte)next : (byte)next;
        return this with { Data = data };
    }
}
