/*
 * Maps an ECU's generation, firmware version and variant to the address and length of each
 * calibration table and miscellaneous block. For picks a generation from the application-info
 * version, and a builder for that generation then fills an immutable record. Gen3 starts from the
 * Gen2 layout and overrides only a few regions. A region the ECU lacks is set to
 * MemoryRegion.Unavailable instead of being left out, and the 1D tables live in a fixed 37-slot
 * array. Available1DTables filters that array down to the usable slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelteVan.Core.Protocol;

namespace VelteVan.Core.Models;

/// <summary>
/// A record with init-only properties, so a layout is fixed once built and other layouts are
/// derived from it with with expressions.
/// </summary>
public sealed record MemoryLayout
{
    /// <summary>
    /// Table lengths in bytes. Many consecutive tables in the builders sit one byte further apart
    /// than their length. For example, a 2D table at 0x0000 is followed by the next at 0x00E4 (227
    /// + 1 = 228), and 23-byte 1D tables sit 0x18 = 24 apart.
    /// </summary>
    public const byte Len2DTable      = 0xE3;  // 227
    public const byte LenAFRTable     = 0xEF;  // 239
    public const byte Len1DTable      = 0x17;  // 23
    public const byte LenSubTable     = 0x17;  // 23
    public const byte LenMiscCore     = 0x88;  // 136
    public const byte LenMiscExt12    = 0x0B;  // 11
    public const byte LenRpmCheck     = 0x63;  // 99

    /// <summary>
    /// Every region defaults to Unavailable, so a builder only sets what its generation supports,
    /// and anything it omits reads as absent.
    /// </summary>
    public MemoryRegion Fuel_PulseWidth1            { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Spark_Angle1                { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion AFR_Target1                 { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Fuel_Angle2D                { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Secondary_Load_Conversion   { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Fuel_PulseWidth_Adjust1     { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Spark_Angle_Adjust1         { get; init; } = MemoryRegion.Unavailable;

    /// <summary>
    /// Each sub-table is 23 bytes. Gen1 places them between the larger adjust tables, while Gen2
    /// and Gen3 put them at small offsets from 0x0000, spaced 0x18 apart.
    /// </summary>
    public MemoryRegion AFR_Target1_SubTable        { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Fuel_PulseWidth_Adjust1_SubTable { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Spark_Angle_Adjust1_SubTable     { get; init; } = MemoryRegion.Unavailable;

    /// <summary>
    /// This is the second table set, which only Gen2 and Gen3 fill, and only when the variant is
    /// not the default one.
    /// </summary>
    public MemoryRegion Fuel_PulseWidth2            { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Spark_Angle2                { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion AFR_Target2                 { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Fuel_Angle2D_2              { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Fuel_PulseWidth_Adjust2     { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Spark_Angle_Adjust2         { get; init; } = MemoryRegion.Unavailable;

    public MemoryRegion AFR_Target2_SubTable        { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Fuel_PulseWidth_Adjust2_SubTable { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion Spark_Angle_Adjust2_SubTable     { get; init; } = MemoryRegion.Unavailable;

    /// <summary>
    /// Both builders return exactly 37 entries, so an index always names the same 1D table and
    /// unsupported slots hold Unavailable. Gen2 fills 18 slots always, 6 more from fw 80, 2 from
    /// 83, 8 from 90 and 3 from 130 (18+6+2+8+3 = 37). For example, fw 85 fills indices 0–25 and
    /// leaves 26–36 Unavailable.
    /// </summary>
    public MemoryRegion[] OneDimTables { get; init; } = new MemoryRegion[37];

    /// <summary>
    /// Gen1 sets only MiscCore and RpmLimitMisc. The other four need Gen2 or Gen3 with firmware 150
    /// or newer.
    /// </summary>
    public MemoryRegion MiscCore       { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion MiscLaunchFuel { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion MiscLaunchFuel2{ get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion MiscAuxOut     { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion MiscExtended   { get; init; } = MemoryRegion.Unavailable;
    public MemoryRegion RpmLimitMisc   { get; init; } = MemoryRegion.Unavailable;

    /// <summary>
    /// The generation comes from AppInfoVersion, while FwVersion only gates optional tables inside
    /// the builders. A generation outside the three known ones throws InvalidOperationException
    /// instead of returning a partial layout.
    /// </summary>
    public static MemoryLayout For(EcuInfo info, EcuVariant variant)
    {
        var gen = GenerationConfig.ResolveGeneration(info.AppInfoVersion);
        byte fw = info.FwVersion;

        return gen switch
        {
            GenerationType.Gen1 => BuildGen1(fw, variant),
            GenerationType.Gen2 => BuildGen2(fw, variant),
            GenerationType.Gen3 => BuildGen3(fw, variant),
            _ => throw new InvalidOperationException($"Unknown generation for AppInfoVersion {info.AppInfoVersion}")
        };
    }

    /// <summary>
    /// Gen1 has a single table set, so the properties ending in 2 and the four Misc extensions stay
    /// Unavailable, and only 18 of the 37 1D slots are filled.
    /// </summary>
    private static MemoryLayout BuildGen1(byte fw, EcuVariant variant)
    {
        return new MemoryLayout
        {
            Fuel_PulseWidth1          = R(0x0000, Len2DTable),
            Spark_Angle1              = R(0x00E4, Len2DTable),
            AFR_Target1               = R(0x01C8, LenAFRTable),
            Fuel_Angle2D              = R(0x02AC, Len2DTable),
            Secondary_Load_Conversion = R(0x0390, Len2DTable),
            Fuel_PulseWidth_Adjust1   = R(0x048C, Len2DTable),
            Spark_Angle_Adjust1       = R(0x0588, Len2DTable),
            AFR_Target1_SubTable      = R(0x0474, LenSubTable),
            Fuel_PulseWidth_Adjust1_SubTable = R(0x0570, LenSubTable),
            Spark_Angle_Adjust1_SubTable     = R(0x066C, LenSubTable),
            MiscCore       = R(0x0834, LenMiscCore),
            RpmLimitMisc   = R(0x0840, LenRpmCheck),
            MiscLaunchFuel  = MemoryRegion.Unavailable,
            MiscLaunchFuel2 = MemoryRegion.Unavailable,
            MiscAuxOut      = MemoryRegion.Unavailable,
            MiscExtended    = MemoryRegion.Unavailable,
            OneDimTables    = Build1DTables_Gen1(fw)
        };
    }

    private static MemoryLayout BuildGen2(byte fw, EcuVariant variant)
    {
        // Any variant other than the default one gets the properties ending in 2, and the default
        // variant leaves them all Unavailable.
        bool isHc12 = variant != default(EcuVariant);

        // Sub-tables, misc blocks and 1D tables all start again from 0x0000, so the same address
        // appears in several regions and only the property tells which block it belongs to. The
        // four Misc extensions need firmware 150 or newer, and MiscExtended's length varies by
        // variant through MiscValues.ExtendedLengthFor.
        return new MemoryLayout
        {
            Fuel_PulseWidth1          = R(0x0000, Len2DTable),
            Spark_Angle1              = R(0x00E4, Len2DTable),
            AFR_Target1               = R(0x01C8, LenAFRTable),
            Fuel_Angle2D              = R(0x02AC, Len2DTable),
            Secondary_Load_Conversion = R(0x0390, Len2DTable),
            Fuel_PulseWidth_Adjust1   = R(0x0474, Len2DTable),
            Spark_Angle_Adjust1       = R(0x0558, Len2DTable),
            AFR_Target1_SubTable      = R(0x0000, LenSubTable),
            Fuel_PulseWidth_Adjust1_SubTable = R(0x0018, LenSubTable),
            Spark_Angle_Adjust1_SubTable     = R(0x0030, LenSubTable),
            Fuel_PulseWidth2          = isHc12 ? R(0x063C, Len2DTable) : MemoryRegion.Unavailable,
            AFR_Target2               = isHc12 ? R(0x0720, LenAFRTable) : MemoryRegion.Unavailable,
            Fuel_Angle2D_2            = isHc12 ? R(0x0804, Len2DTable) : MemoryRegion.Unavailable,
            Spark_Angle2              = isHc12 ? R(0x08E8, Len2DTable) : MemoryRegion.Unavailable,
            Fuel_PulseWidth_Adjust2   = isHc12 ? R(0x09CC, Len2DTable) : MemoryRegion.Unavailable,
            Spark_Angle_Adjust2       = isHc12 ? R(0x0AB0, Len2DTable) : MemoryRegion.Unavailable,
            AFR_Target2_SubTable      = isHc12 ? R(0x0048, LenSubTable) : MemoryRegion.Unavailable,
            Fuel_PulseWidth_Adjust2_SubTable = isHc12 ? R(0x0060, LenSubTable) : MemoryRegion.Unavailable,
            Spark_Angle_Adjust2_SubTable     = isHc12 ? R(0x0078, LenSubTable) : MemoryRegion.Unavailable,
            MiscCore       = R(0x0000, LenMiscCore),
            RpmLimitMisc   = R(0x000C, LenRpmCheck),
            MiscLaunchFuel = fw >= 150 ? R(0x0088, LenMiscExt12) : MemoryRegion.Unavailable,
            MiscLaunchFuel2 = fw >= 150 ? R(0x0094, LenMiscExt12) : MemoryRegion.Unavailable,
            MiscAuxOut      = fw >= 150 ? R(0x00A0, LenMiscExt12) : MemoryRegion.Unavailable,
            MiscExtended    = fw >= 150 ? R(0x00AC, MiscValues.ExtendedLengthFor(variant)) : MemoryRegion.Unavailable,
            OneDimTables    = Build1DTables_Gen2(fw)
        };
    }

    private static MemoryLayout BuildGen3(byte fw, EcuVariant variant)
    {
        var gen2 = BuildGen2(fw, variant);
        // Gen3 differs from Gen2 only in the fuel/spark adjust base addresses.
        bool isHc12 = variant != default(EcuVariant);
        // The with expression copies every Gen2 property, including the OneDimTables array
        // reference, and replaces just these four regions. The second pair still depends on a
        // non-default variant, as in Gen2.
        return gen2 with
        {
            Fuel_PulseWidth_Adjust1 = R(0x0000, Len2DTable),
            Spark_Angle_Adjust1     = R(0x00E4, Len2DTable),

            Fuel_PulseWidth_Adjust2 = isHc12 ? R(0x01C8, Len2DTable) : MemoryRegion.Unavailable,
            Spark_Angle_Adjust2     = isHc12 ? R(0x02AC, Len2DTable) : MemoryRegion.Unavailable
        };
    }

    // Gen1 1D tables (indices 0-17 of 37)
    private static MemoryRegion[] Build1DTables_Gen1(byte fw) => [
        R(0x0684, Len1DTable), R(0x069C, Len1DTable), R(0x06B4, Len1DTable),
        R(0x06CC, Len1DTable), R(0x06E4, Len1DTable), R(0x06FC, Len1DTable),
        R(0x0714, Len1DTable), R(0x072C, Len1DTable), R(0x0744, Len1DTable),
        R(0x075C, Len1DTable), R(0x0774, Len1DTable), R(0x078C, Len1DTable),
        R(0x07A4, Len1DTable), R(0x07BC, Len1DTable), R(0x07D4, Len1DTable),
        R(0x07EC, Len1DTable), R(0x0804, Len1DTable), R(0x081C, Len1DTable),
        .. Enumerable.Repeat<MemoryRegion>(MemoryRegion.Unavailable, 19),
    ];

    // Gen2 1D tables (indices 0-36)
    private static MemoryRegion[] Build1DTables_Gen2(byte fw) => [
        R(0x0000, Len1DTable),
        R(0x0018, Len1DTable),
        R(0x0030, Len1DTable),
        R(0x0048, Len1DTable),
        R(0x0060, Len1DTable),
        R(0x0078, Len1DTable),
        R(0x0090, Len1DTable),
        R(0x00A8, Len1DTable),
        R(0x00C0, Len1DTable),
        R(0x00D8, Len1DTable),
        R(0x00F0, Len1DTable),
        R(0x0108, Len1DTable),
        R(0x0120, Len1DTable),
        R(0x0138, Len1DTable),
        R(0x0150, Len1DTable),
        R(0x0168, Len1DTable),
        R(0x0180, Len1DTable),
        R(0x0198, Len1DTable),
        .. fw >= 80  ? [R(0x01B0, Len1DTable), R(0x01C8, Len1DTable), R(0x01E0, Len1DTable),
                        R(0x01F8, Len1DTable), R(0x0210, Len1DTable), R(0x0228, Len1DTable)]
                         : Enumerable.Repeat<MemoryRegion>(MemoryRegion.Unavailable, 6),
        .. fw >= 83  ? [R(0x0240, Len1DTable), R(0x0258, Len1DTable)]
                         : Enumerable.Repeat<MemoryRegion>(MemoryRegion.Unavailable, 2),
        .. fw >= 90  ? [R(0x0270, Len1DTable), R(0x0288, Len1DTable), R(0x02A0, Len1DTable),
                        R(0x02B8, Len1DTable), R(0x02D0, Len1DTable), R(0x02E8, Len1DTable),
                        R(0x0300, Len1DTable), R(0x0318, Len1DTable)]
                         : Enumerable.Repeat<MemoryRegion>(MemoryRegion.Unavailable, 8),
        .. fw >= 130 ? [R(0x0330, Len1DTable), R(0x0348, Len1DTable), R(0x0360, Len1DTable)]
                         : Enumerable.Repeat<MemoryRegion>(MemoryRegion.Unavailable, 3),
    ];

    /// <summary>
    /// Each result keeps its position in OneDimTables, so callers get the real table index rather
    /// than a position in the filtered sequence. For example, with fw 80 the first added table
    /// comes back as index 18. The query runs again on every enumeration.
    /// </summary>
    public IEnumerable<(int Index, MemoryRegion Region)> Available1DTables =>
        OneDimTables.Select((r, i) => (i, r)).Where(x => x.r.IsAvailable);

    /// <summary>
    /// The address is a 16-bit offset and the length a single byte, so no region can be longer than
    /// 255 bytes.
    /// </summary>
    internal static MemoryRegion R(ushort addr, byte len) => new(addr, len);
}
