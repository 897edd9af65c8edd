namespace VelteVan.Core.Models;

/// <summary>
/// One 1D table. Wire format (24 bytes):
///   offset  0..7 :  8 axis breakpoints  (raw values, uint8 or int8)
///   offset  8..15:  8 conversion values (raw values, uint8 or int8)
///   offset 16    :  max raw
///   offset 17    :  min raw
///   offset 18    :  bRawSigned   (0 = unsigned/uint8, nonzero = signed/int8)
///   offset 19    :  bConvSigned  (0 = unsigned/uint8, nonzero = signed/int8)
///   offset 20    :  bRawMultiplier
///   offset 21    :  bConversionMultiplier
///   offset 22    :  bRoundToOne
///   offset 23    :  bConvOffset  (stored as unsigned byte, read as signed -128..127)
///
/// When rawSigned or convSigned = 0: values are 0..255.
/// When rawSigned or convSigned ≠ 0: values are -128..127.
/// Multipliers are stored unsigned; measured values: 0, 1, 2, 4, 5, 20, 25, 50.
/// bConvOffset is signed (stored as unsigned byte, interpret allowing ±128).
/// </summary>
public sealed class OneDimTable
{
    public const int PointCount = 8;
    public const int WireLength = 24;

    /// <summary>
    /// Get-only but mutable. Both arrays are always PointCount long, and FromWire and ToWirePayload
    /// index them up to 7.
    /// </summary>
    public int[] RawAxis { get; }
    public int[] ConvValues { get; }
    public int MaxRaw { get; set; }
    public int MinRaw { get; set; }

    public byte RawSignedFlag { get; set; }    // 0 = unsigned, !=0 = signed
    public byte ConvSignedFlag { get; set; }   // 0 = unsigned, !=0 = signed
    public byte RawMultiplier { get; set; }
    public byte ConvMultiplier { get; set; }
    public byte RawRounding { get; set; }
    public sbyte ConvOffset { get; set; }      // signed offset, -128..127

    /// <summary>
    /// Any nonzero flag byte counts as signed. The flag byte itself is written back unchanged.
    /// </summary>
    public bool IsRawSigned => RawSignedFlag > 0;
    public bool IsConvSigned => ConvSignedFlag > 0;

    public OneDimTable()
    {
        RawAxis = new int[PointCount];
        ConvValues = new int[PointCount];
    }

    public static OneDimTable FromWire(byte[] data, int offset = 0)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        // Needs 24 bytes starting at offset. Bytes past that are ignored.
        if (data.Length - offset < WireLength)
            throw new ArgumentException($"1D payload needs {WireLength} bytes from offset {offset}.", nameof(data));

        var t = new OneDimTable();
        t.RawSignedFlag = data[offset + 18];
        t.ConvSignedFlag = data[offset + 19];
        t.RawMultiplier = data[offset + 20];
        t.ConvMultiplier = data[offset + 21];
        t.RawRounding = data[offset + 22];
        // Reinterprets the byte, so 200 reads as -56. ToWirePayload casts it back to the same
        // byte.
        t.ConvOffset = (sbyte)data[offset + 23];

        // The flags must be read before the values, because they decide how each value byte
        // decodes.
        bool signedRaw = t.RawSignedFlag > 0;
        bool signedConv = t.ConvSignedFlag > 0;

        for (int i = 0; i < PointCount; i++)
        {
            t.RawAxis[i] = Decode(data[offset + i], signedRaw);
            t.ConvValues[i] = Decode(data[offset + 8 + i], signedConv);
        }
        // Max and min follow the raw flag, not the conversion flag.
        t.MaxRaw = Decode(data[offset + 16], signedRaw);
        t.MinRaw = Decode(data[offset + 17], signedRaw);
        return t;
    }

    public byte[] ToWirePayload()
    {
        byte[] b = new byte[WireLength];
        bool signedRaw = IsRawSigned;
        bool signedConv = IsConvSigned;
        for (int i = 0; i < PointCount; i++)
        {
            b[i] = Encode(RawAxis[i], signedRaw);
            b[8 + i] = Encode(ConvValues[i], signedConv);
        }
        b[16] = Encode(MaxRaw, signedRaw);
        b[17] = Encode(MinRaw, signedRaw);
        b[18] = RawSignedFlag;
        b[19] = ConvSignedFlag;
        b[20] = RawMultiplier;
        b[21] = ConvMultiplier;
        b[22] = RawRounding;
        b[23] = (byte)ConvOffset;
        return b;
    }

    public OneDimTable Clone()
    {
        var c = new OneDimTable
        {
            MaxRaw = MaxRaw, MinRaw = MinRaw,
            RawSignedFlag = RawSignedFlag, ConvSignedFlag = ConvSignedFlag,
            RawMultiplier = RawMultiplier, ConvMultiplier = ConvMultiplier,
            RawRounding = RawRounding, ConvOffset = ConvOffset,
        };
        // Copied rather than shared, so edits to the clone's arrays leave this table unchanged.
        Array.Copy(RawAxis, c.RawAxis, PointCount);
        Array.Copy(ConvValues, c.ConvValues, PointCount);
        return c;
    }

    /// <summary>
    /// Byte 255 decodes as -1 when signed and as 255 when unsigned.
    /// </summary>
    private static int Decode(byte b, bool signed) => signed ? (sbyte)b : b;
    /// <summary>
    /// Clamps instead of wrapping. Unsigned 300 is written as 255, and signed -200 is written as
    /// -128.
    /// </summary>
    private static byte Encode(int v, bool signed)
        => signed
            ? (byte)(sbyte)Math.Clamp(v, -128, 127)
            : (byte)Math.Clamp(v, 0, 255);

}
