namespace VelteVan.Core.Models;

/// <summary>
/// Represents AFR Table 1D — the 24-column × 8-row map for one riding mode.
///
/// Wire payload layout (228 bytes):
///
///     [0..191]   192 bytes — AFR map data (the target AFR for each cell)
///     [192..199]   8 bytes — Load axis (Y-axis bin values, 8 rows)
///     [200..223]  24 bytes — RPM axis (X-axis bin values, 24 columns)
///     [224]        1 byte  — MapMeta.MR  (max AFR, ×10)
///     [225]        1 byte  — MapMeta.ML  (min AFR, ×10)
///     [226]        1 byte  — MapMeta.Mult
///     [227]        1 byte  — MapMeta.Sign
///
///   Value encoding: 1 byte = 1 unit = 0.1 AFR. AFR 14.7 = 147 (0x93).
///                   AFR 18.3 = 183 (0xB7).
/// </summary>
public sealed record AfrTable
{
    // --- Dimensions ---
    public const int Cols = 24;    // 24 AFR columns
    /// <summary>
    /// Cells are row-major: index = row × 24 + col, so row 2, col 5 is byte 53.
    /// </summary>
    public const int Rows = 8;     // 8 Load rows
    public const int DataBytes = Cols * Rows;   // 192 bytes of AFR map
    public const int SplitFirstLength = 127;

    // --- Wire payload sizes ---
    /// <summary>Full wire response length: 192 (data) + 8 (load) + 24 (rpm) + 4 (meta) = 228 bytes.</summary>
    public const int TotalPayloadBytes = 228;

    /// <summary>Read Length parameter sent in the 1D read command.</summary>
    public const byte ReadLength = 239;

    // =========================================================================
    //  Fields decoded from the 228-byte ECU payload
    // =========================================================================

    /// <summary>
    /// The 24×8 AFR map, row-major (Row 0=low load, Row 7=high load).
    /// This is what the rider sees and edits in the tune editor.
    /// </summary>
    public required byte[] Data { get; init; }  // exactly 192 bytes

    /// <summary>
    /// Y-axis load bins (8 bytes).
    /// </summary>
    public required byte[] LoadAxis { get; init; }  // 8 bytes

    /// <summary>
    /// X-axis RPM bins (24 bytes, unit = 100 RPM).
    /// </summary>
    public required byte[] RpmAxis { get; init; }  // 24 bytes

    // --- Metadata/scale block (bytes 224–227) ---

    /// <summary>Max AFR ceiling (MapMeta.MR). Raw = AFR × 10 (e.g. 147 = AFR 14.7).</summary>
    public required byte MaxRaw { get; init; }

    /// <summary>Min AFR floor (MapMeta.ML). Raw = AFR × 10.</summary>
    public required byte MinRaw { get; init; }

    /// <summary>
    /// AFR delta multiplier (MapMeta.Mult).
    /// </summary>
    public required byte Mult { get; init; }

    /// <summary>
    /// Sign encoding (MapMeta.Sign). 0=unsigned, non-zero=signed.
    /// Controls interpretation of Data bytes and MaxRaw/MinRaw.
    /// </summary>
    public required byte Sign { get; init; }

    /// <summary>True if data bytes are signed (Sign &gt; 0), false if unsigned (Sign = 0).</summary>
    public bool IsSigned => Sign > 0;

    /// <summary>
    /// AFR value of cell at [row, col].
    /// Unsigned: byte / 10  (14.7 → raw 147 → 14.7)
    /// Signed:   (sbyte)byte / 10  (−0.5 → raw 0xFB → −5 → −0.5)
    /// </summary>
    public double GetCell(int row, int col)
    {
        // Row and column are not range-checked separately. A column of 24 or more reads into the
        // next row, and only an index past 191 throws.
        byte raw = Data[row * Cols + col];
        // The same raw byte reads differently by Sign: 0xFB is 25.1 unsigned but −5 → −0.5 signed.
        return IsSigned ? (sbyte)raw / 10.0 : raw / 10.0;
    }

    /// <summary>Max AFR in display units (after applying Sign).</summary>
    public double MaxAfrDisplay => IsSigned ? (sbyte)MaxRaw / 10.0 : MaxRaw / 10.0;

    /// <summary>Min AFR in display units (after applying Sign).</summary>
    public double MinAfrDisplay => IsSigned ? (sbyte)MinRaw / 10.0 : MinRaw / 10.0;

    // --- Derived axis display values ---

    /// <summary>
    /// RPM values for the 24 X-axis bins.
    /// Wire unit = 100 RPM: rpm = rpmAxis[i] × 100.
    /// </summary>
    public int[] RpmValues => RpmAxis.Select(r => r * 100).ToArray();

    /// <summary>
    /// Load values for the 8 Y-axis rows (decoded from LoadAxis[0..7]).
    /// Wire unit = raw kPa (no multiplication): kpa = loadAxis[row].
    /// </summary>
    public int[] LoadValues => LoadAxis.Select(l => (int)l).ToArray();

    // =========================================================================
    //  Serialization
    // =========================================================================

    /// <summary>
    /// Serializes to exact bytes that mimic the ECU's cmd 48 response (no frame header/checksum).
    /// </summary>
    public byte[] ToWirePayload()
    {
        // Offsets follow the layout: 192 = data length, 200 = 192 + 8 load bins, 224 = 200 + 24
        // RPM bins. Source arrays shorter than these counts make BlockCopy throw; longer ones are
        // cut.
        var payload = new byte[TotalPayloadBytes];
        Buffer.BlockCopy(Data, 0, payload, 0, DataBytes);
        Buffer.BlockCopy(LoadAxis, 0, payload, DataBytes, Rows);
        Buffer.BlockCopy(RpmAxis, 0, payload, 200, Cols);

        // Metadata order MR, ML, Mult, Sign must match FromWirePayload and ToModifierBytes.
        int metaOffset = 224;
        payload[metaOffset + 0] = MaxRaw;
        payload[metaOffset + 1] = MinRaw;
        payload[metaOffset + 2] = Mult;
        payload[metaOffset + 3] = Sign;

        return payload; // 228 bytes
    }

    /// <summary>Returns the first 128 bytes of the wire payload for 2-chunk TD uploads.</summary>
    public byte[] ToWirePayloadPart1() => ToWirePayload()[..128];

    /// <summary>
    /// Returns bytes 128–227 of the wire payload for 2-chunk TD uploads.
    /// </summary>
    public byte[] ToWirePayloadPart2() => ToWirePayload()[128..];

    /// <summary>
    /// Deserializes from an 228-byte payload response from cmd 48 (or equivalent).
    /// </summary>
    public static AfrTable FromWirePayload(byte[] combined)
    {
        // Longer input is accepted and bytes past 227 are ignored.
        if (combined.Length < TotalPayloadBytes)
            throw new ArgumentException($"Expected {TotalPayloadBytes} bytes, got {combined.Length}.", nameof(combined));

        // Fresh arrays mean the returned table never shares memory with the caller's buffer.
        var data    = new byte[DataBytes];
        var load    = new byte[Rows];
        var rpm     = new byte[Cols];

        Buffer.BlockCopy(combined, 0,          data, 0, DataBytes);
        Buffer.BlockCopy(combined, DataBytes,  load, 0, Rows);
        Buffer.BlockCopy(combined, 200,        rpm,  0, Cols);

        int o = 224;
        return new AfrTable
        {
            Data    = data,
            LoadAxis = load,   // 8 bytes
            RpmAxis = rpm,     // 24 bytes
            MaxRaw  = combined[o + 0],
            MinRaw  = combined[o + 1],
            Mult    = combined[o + 2],
            Sign    = combined[o + 3],
        };
    }

    /// <summary>
    /// Builds a table from two 2-chunk split responses.
    /// Part1 response: 4 hdr + 128 data
    /// Part2 response: 4 hdr + 100 data
    /// Combined = 228 bytes → FromWirePayload.
    /// </summary>
    public static AfrTable FromSplitResponses(byte[] part1Response, byte[] part2Response)
    {
        var combined = new byte[TotalPayloadBytes];
        // Each response starts with a 4-byte header that is skipped, so part1Response needs at
        // least 132 bytes.
        Buffer.BlockCopy(part1Response, 4, combined, 0, 128);

        // 228 − 128 = 100 bytes, so part2Response needs at least 104 bytes.
        int secLen   = TotalPayloadBytes - 128;
        Buffer.BlockCopy(part2Response, 4, combined, 128, secLen);

        return FromWirePayload(combined);
    }

    /// <summary>
    /// Returns a copy with one cell's value changed and display AFR rounded to 0.1.
    /// Stored byte may have tiny floating point error; rider sees clean values in viewer.
    /// Limits not given default to the table's own MinAfrDisplay and MaxAfrDisplay.
    /// </summary>
    public AfrTable WithCellAdjusted(int row, int col, double deltaAfr,
        double? minAfr = null, double? maxAfr = null)
    {
        // Cloned so the original record's Data stays untouched.
        var modified = (byte[])Data.Clone();
        int idx = row * Cols + col;

        double current = GetCell(row, col);
        // Math.Clamp throws if minAfr exceeds maxAfr. The range must fit the encoding: 0 to 25.5
        // unsigned, −12.8 to 12.7 signed; the unchecked casts below wrap outside it.
        double clamped = Math.Clamp(current + deltaAfr, minAfr ?? MinAfrDisplay, maxAfr ?? MaxAfrDisplay);

        // Rounds to the 0.1 AFR step the byte can hold, e.g. 14.73 → 14.7.
        double displayValue = Math.Round(clamped, 1, MidpointRounding.AwayFromZero);

        // The casts truncate toward zero rather than round. Signed tables pass through sbyte so
        // negatives keep two's-complement bytes, e.g. −0.5 → −5 → 0xFB.
        modified[idx] = IsSigned
            ? unchecked((byte)(sbyte)(displayValue * 10))
            : unchecked((byte)(displayValue * 10));

        // The with-copy is shallow: LoadAxis and RpmAxis arrays are shared with the original.
        return this with { Data = modified };
    }

    // =========================================================================
    //  Modifier-only upload format (4 bytes)
    // =========================================================================

    /// <summary>Extracts only the MapMeta scale bytes (MR, ML, Mult, Sign) for a modifier-only upload.</summary>
    public byte[] ToModifierBytes() => [MaxRaw, MinRaw, Mult, Sign];

    /// <summary>Constructs raw metadata bytes from decoded AFR values and modifier types.</summary>
    public static byte[] BuildModifierBytes(double maxAfr, double minAfr, byte mult = 1, byte sign = 0)
        => [(byte)(maxAfr * 10), (byte)(minAfr * 10), mult, sign];
}
