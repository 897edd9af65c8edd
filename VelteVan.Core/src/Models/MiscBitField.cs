using System.Collections.Generic;

namespace VelteVan.Core.Models;

/// <summary>
/// One bit within a packed-bit byte. <paramref name="Mask"/> is the raw bit
/// (1, 2, 4, 8, 16, 32, 64, 128), or the covered bit-range for multi-bit
/// fields like "Input selection (0-15)" whose mask is 0b11110000 = 240.
/// </summary>
public sealed record MiscBitField(
    string Label,
    int Mask,
    MiscEditorKind Kind = MiscEditorKind.Flag,
    string[]? Options = null);

/// <summary>
/// Specification of one packed-bit settings byte: where it lives, what its
/// bits are, and how they relate to each other. Built once
/// (<see cref="MiscBitSpecRegistry"/>), looked up at runtime by
/// the misc settings view model when rendering a bit-register row.
/// </summary>
/// <param name="Block">Which settings block this byte belongs to.</param>
/// <param name="FieldLabel">Exact ECUMisc label matching <see cref="MiscField.Label"/>.</param>
/// <param name="Fields">
/// Per-bit labels. Flag bits carry their real raw mask; multi-bit fields
/// (e.g. "Input selection (0-15)" = mask 240) also carry real masks and
/// use <see cref="MiscEditorKind.Number"/> or <see cref="MiscEditorKind.Enum"/>.
/// </param>
/// <param name="MutualExclusive">
/// Pairs of bit indices that are mutually exclusive — editing either clears
/// the other.  ISM_Settings1[1:0] is the only shipped user.
/// </param>
/// <param name="Linked">
/// Pairs of bits whose states must mirror — editing one sets the other to
/// the same value.  ShiftBoss_Enable[3:2] is the only shipped user.
/// </param>
public sealed record MiscByteSpec(
    MiscBlock Block,
    string FieldLabel,
    MiscBitField[] Fields,
    (int A, int B)[]? MutualExclusive = null,
    (int A, int B)[]? Linked = null);

/// <summary>
/// Static spec registry. One entry per wiki-documented bit register inside
/// ECUMisc[]. Values sourced from TunerPro 4R2 KNS user guide §18 (Core
/// Settings) and Extended Settings sections.
///
/// Values not specified in the wiki (e.g. MAP_Lo_Ref_Volt, Crank_Trigger_Type,
/// Trig_Skip_Init) are <b>not</b> infiltrated — they flow through
/// the misc settings page as plain uint rows rather than hardcoded decodes.
/// </summary>
public static class MiscBitSpecRegistry
{
    /// <summary>
    /// Single-bit on/off field. Kind stays at its Flag default and Options stays null.
    /// </summary>
    static MiscBitField Flag(string label, int mask) =>
        new(label, mask);

    /// <summary>
    /// Plain number over the masked bits, with no option list. Mask 127 gives 0-127, mask 63 gives
    /// 0-63, and mask 240 (0b1111_0000) gives 0-15 once the four low bits are set aside.
    /// </summary>
    static MiscBitField Num(string label, int mask) =>
        new(label, mask, MiscEditorKind.Number);

    /// <summary>
    /// Opts needs one entry per value the mask can hold, in value order starting at 0. Mask 1 needs
    /// 2 entries, mask 6 (bits 1-2) needs 4 and mask 240 needs 16, so a list of the wrong length
    /// leaves some values without a name. When an existing array is passed, params hands over that
    /// same instance, so the 0x7A and 0x7B entries share VrsBlanking and VrsMilliVolt. Because this
    /// method is named Enum, it hides System.Enum inside this class.
    /// </summary>
    static MiscBitField Enum(string label, int mask, params string[] opts) =>
        new(label, mask, MiscEditorKind.Enum, opts);

    /// <summary>
    /// Registry lookup — returns the <see cref="MiscByteSpec"/> whose
    /// block+label matches, or <c>null</c> when the field has no wiki
    /// bit-note.  Those fields fall through to the plain hex-input
    /// path on the misc settings page.
    /// </summary>
    public static MiscByteSpec? Find(MiscBlock block, string label)
    {
        // This is a linear scan in registry order, which is cheap for seventeen entries. If two
        // specs ever share a block and label, the earlier one always wins and the later one is
        // never reached.
        foreach (var spec in All)
        {
            // Both parts must match. The label comparison is ordinal and case-sensitive, so a
            // label differing only in case or spacing is not found. A label registered under the
            // other block is not found either.
            if (spec.Block == block && spec.FieldLabel == label)
            {
                return spec;
            }
        }
        // Unknown labels, labels in the wrong block and an empty registry all end here. Callers
        // treat null as "no bit layout" and fall back to the plain hex-input row.
        return null;
    }

    // "Running miliVolt" — discrete option list comes straight from the
    // wiki decode. Mask 0b1111_0000 = 240.
    static readonly string[] VrsMilliVolt =
    {
        "10", "14", "20", "28", "40", "56", "80", "110",
        "150", "215", "300", "425", "600", "850", "1210", "1715",
    };

    // "Running blanking %" — discrete option list.
    // Mask 0b0000_1111 = 15.
    static readonly string[] VrsBlanking =
    {
        "0", "3.12", "6.25", "9.37", "12.5", "15.62", "18.75", "21.87",
        "25", "28.1", "31.3", "34.4", "37.5", "40.6", "43.8", "46.9",
    };

    /// <summary>
    /// This field must stay below VrsMilliVolt and VrsBlanking, because static fields initialise in
    /// textual order. If All were moved above them, the 0x7A and 0x7B entries would be built with
    /// null option lists. Inside each spec, MutualExclusive and Linked hold bit indices, not masks:
    /// (2, 3) means masks 4 and 8, and (0, 1) means masks 1 and 2. Each Fields array covers its
    /// byte with non-overlapping masks, which add up to 255 wherever all eight bits are listed.
    /// ShiftBoss_Input_Active_High names only bit 0, and its other seven bits have no field.
    /// </summary>
    public static readonly IReadOnlyList<MiscByteSpec> All = new[]
    {
        // ── Core_Settings: Crank_CamSync_Config (0x01) ──────────────
        // Wiki: 0x01 Crank_CamSync_Config[7:0] "0=MAP sync (disable TrigStall)  1=Run sync (enable TrigStall) ,2=Start sync"
        // Bit 0 (mask=1) = MAP sync enable. Bit 1 (mask=2) = Rotation whole compare.
        new MiscByteSpec(
            MiscBlock.Core,
            "Crank_CamSync_Config",
            new[]
            {
                Flag("MAP Sync - Enable",                  1),
                Flag("Rotation Sync - whole rotation compare", 2),
                Flag("Rotation Sync - No min RPM",         4),
                Flag("Rotation Sync - Disable",            8),
                Flag("MAP Sync - sync TPS < 50pct",       16),
                Flag("MAP Sync - disable min RPM",        32),
                Flag("Unused [2025/03/06]",               64),
                Flag("Startup Fixed Spark Trigger Tooth", 128),
            }),

        // ── Core_Settings: O2_Autotune_Enable (0x08) ────────────────
        // Wiki lists only bit 0 (mask=1) explicitly; the rest are mode bits per
        // the Core_Settings section 6.2.8. Keep bits 1-7 as flags.
        new MiscByteSpec(
            MiscBlock.Core,
            "O2_Autotune_Enable",
            new[]
            {
                Flag("Enable Autotune",                    1),
                Flag("Average with current table value",   2),
                Flag("Write to Fuel Table",                4),
                Flag("Read initial value from Fuel Table", 8),
                Flag("Ignore TPS State",                 16),
                Flag("Ignore RPM State",                 32),
                Flag("Unused [2025/04/24]",              64),
                Flag("Enable Autotune in all conditions",128),
            }),

        // ── Core_Settings: ShiftBoss_Enable (0x0C) ──────────────────
        // Wiki: 0x0C ShiftBoss_Enable — bits 3:2 linked (DIN input source),
        // bit 4 AutoTrigger RPM, bit 5/6 Cut source, bit 7 Retard source.
        new MiscByteSpec(
            MiscBlock.Core,
            "ShiftBoss_Enable",
            new[]
            {
                Flag("Enable ShiftBoss",                   1),
                Flag("Unused [2025/04/25]",                2),
                Flag("Enable DIN (uncheck for Analog)",    4),
                Flag("Enable DIN (uncheck for Analog)",    8),
                Flag("Enable AutoTrigger RPM",            16),
                Flag("Use Fuel Cut 1D Table",             32),
                Flag("Use Spark Cut 1D Table",            64),
                Flag("Use Spark Retard 1D Table",        128),
            },
            Linked: new[] { (2, 3) }),                    // DIN bits mirror each other

        // ── Core_Settings: ShiftBoss_Spark_Retard_deg (0x39) ────────
        // Wiki: 0x39 Spark_Retard(-127 to 127)
        new MiscByteSpec(
            MiscBlock.Core,
            "ShiftBoss_Spark_Retard_deg",
            new[]
            {
                Num("Retard Degrees (0-127)",   127),
                Flag("Retard reference = Current Spark Angle", 128),
            }),

        // ── Core_Settings: ShiftBoss_Input_Active_High (0x3A) ───────
        // Wiki: bit0 = Input Active High
        new MiscByteSpec(
            MiscBlock.Core,
            "ShiftBoss_Input_Active_High",
            new[]
            {
                Flag("Input Active High", 1),
            }),

        // ── Core_Settings: ShiftBoss_Input_Debounce_ms (0x3B) ───────
        // Wiki: [5:0] = Debounce ms (0-63), bit7 = Overheat Light, bit6 = Engine Light
        new MiscByteSpec(
            MiscBlock.Core,
            "ShiftBoss_Input_Debounce_ms",
            new[]
            {
                Num("Debounce ms (0-63)",         63),
                Flag("Input Display - Engine Light",     64),
                Flag("Input Display - Overheat Light",  128),
            }),

        // ── Core_Settings: MAP_Settings (0x46) ──────────────────────
        // Wiki lists only Auto Temperature Correction. Remaining bits are
        // firmware flags inspected from the stock image.
        new MiscByteSpec(
            MiscBlock.Core,
            "MAP_Settings",
            new[]
            {
                Flag("Auto Temperature Correction",       1),
                Flag("Baro Compensation Static",          2),
                Flag("Static Error Detect",               4),
                Flag("UNUSED",                            8),
                Flag("CamSync on MAP Hi->Lo transition", 16),
                Flag("Cam sync use MAP tooth average",   32),
                Flag("MAP Avg use tooth average",        64),
                Flag("Unsync use Lowest MAP_Lo_Avg reading across 2 cycles", 128),
            }),

        // ── Core_Settings: TPS_Accel_Type (0x4F) ────────────────────
        // [0]=TPS source (Raw vs %), [1]=1D Table Raw value (Start vs Diff),
        // [2]=unused 2025/05/16, [3]=1D Table Conv (Absolute PW vs % Table), [7:4]=unused
        new MiscByteSpec(
            MiscBlock.Core,
            "TPS_Accel_Type",
            new[]
            {
                Enum("TPS source",        1, "TPS Raw", "TPS Percent"),
                Enum("1D Table Raw",      2, "Start_Value", "Diff"),
                Flag("Unused [2025/05/16]", 4),
                Enum("1D Table Conv",     8, "Absolute PW", "% Table"),
                Flag("Unused [2025/05/16] (0x10)", 16),
                Flag("Unused [2025/05/16] (0x20)", 32),
                Flag("Unused [2025/05/16] (0x40)", 64),
                Flag("Unused [2025/05/16] (0x80)", 128),
            }),

        // ── Core_Settings: Fuel_Settings (0x049) ─────────────────────────
        // Wiki: 0x49 Fuel_Settings[7:0] with:
        //   [0] Reference Angle End/Start
        //   [1] 2nd Injector Enable (see 0x80)
        //   [2] 1D Fuel Idle Table - Enable
        //   [3] Unused [2025/07/04]
        //   [4] Combined Base Tables
        //   [5] Combined Adjust Tables
        //   [6] Combined Angle Tables
        //   [7] AFR Table change to 2nd Injector Table (see 0x02)
        new MiscByteSpec(
            MiscBlock.Core,
            "Fuel_Settings",
            new[]
            {
                Enum("Reference Angle",    1, "End Angle", "Start Angle"),
                Flag("2nd Injector Enable (see 0x80)", 2),
                Flag("1D Fuel Idle Table - Enable",   4),
                Flag("Unused [2025/07/04]",            8),
                Flag("Combine Fuel Base Tables",       16),
                Flag("Combine Fuel Adjustment Tables", 32),
                Flag("Combine Fuel Angle Tables",      64),
                Flag("AFR Table change to 2nd Injector Table (see 0x02)", 128),
            }),

        // ── Core_Settings: Fuel_Settings2 (0x04A) ─────────────────────────
        // Wiki pages show:
        //   [0] "1D idle table MAP scaling factor(see 0x02)"
        //   [2:1] "idle MAP source:, 0: MAP Avg; 1: Baro Static; 2: Map Lo Avg; 3 (reserved)"
        //   [7] "Enable Baro/Map scaling for 1D idle table"
        new MiscByteSpec(
            MiscBlock.Core,
            "Fuel_Settings2",
            new[]
            {
                Flag("1D idle table MAP scaling factor (see 0x02)", 1),
                Enum("Idle MAP source", 6, "MAP Avg", "Baro Static", "Map Lo Avg", "(reserved)"),
                Flag("Unused [2025/07/04] (0x08)",    8),
                Flag("Unused [2025/07/04] (0x10)",   16),
                Flag("Unused [2025/07/04] (0x20)",   32),
                Flag("Unused [2025/07/04] (0x40)",   64),
                Flag("Enable Baro/Map scaling for 1D idle table",    128),
            }),

        // ── Core_Settings: Spark_Settings (0x051) ───────────────────
        // Wiki: 0x51 Spark_Settings[7:0] with:
        //   [0] Spark cut when fuel cut
        //   [1] Max dwell time clamping - Enable
        //   [2] OverCurrent dwell AutoClamp - Enable
        //   [3] Spark end time recalc - Enable
        //   [4] Combine Spark Base Tables
        //   [5] Combine Spark Adjust Tables
        //   [6] VBAT Table axis - RPM/RawVal
        //   [7] Spark Table units (0=Degrees, 1=Timer ticks)
        new MiscByteSpec(
            MiscBlock.Core,
            "Spark_Settings",
            new[]
            {
                Flag("Spark cut when fuel cut",                    1),
                Flag("Max dwell time clamping - Enable",            2),
                Flag("OverCurrent dwell AutoClamp - Enable",       4),
                Flag("Spark end time recalc - Enable",             8),
                Flag("Combine Spark Base Tables",                  16),
                Flag("Combine Spark Adjust Tables",                32),
                Enum("VBAT Table axis",                            64, "RPM", "RawVal"),
                Enum("Spark Table units",                          128, "Degrees", "Timer ticks"),
            }),

        // ── Core_Settings: MC33814_VRS_Misc_Params (0x078) ──────────
        // Bits 0-3 VRS config flags, bit 4 blanking calc reference,
        // bit 5 reserved, bits 6-7 VRS enable mode.
        new MiscByteSpec(
            MiscBlock.Core,
            "MC33814_VRS_Misc_Params",
            new[]
            {
                // bits 0-3: VRS config flags
                Flag("Disable 2.5V reference",      1),
                Flag("Swap VRSN & VRSP",            2),
                Flag("Single ended mode (VRSN=GND)",4),
                Flag("De-glitch enable",            8),
                // bits 4-5: Running blanking calc reference
                Enum("Blanking time calc ref",      16, "High PW", "Low PW"),
                Flag("reserved",                    32),
                // bits 6-7: VRS enable mode
                Flag("Disable VRS",                 64),
                Flag("Automatic Mode VRS",          128),
            }),

        // ── Core_Settings: MC33814_Cfg_VRS_Manual_Control (0x07A) ────
        // Wiki: 0x7A uint8, "[7:4] mV option, [3:0] Blanking option"
        // Bits 4-7: mV selection — 16 discrete thresholds
        // Bits 0-3: blanking percentage — 16 discrete steps
        new MiscByteSpec(
            MiscBlock.Core,
            "MC33814_Cfg_VRS_Manual_Control",
            new[]
            {
                Enum("Running blanking %", 15, VrsBlanking),
                Enum("Running miliVolt",   240, VrsMilliVolt),
            }),

        // ── Core_Settings: MC33814_Ctrl_VRS_Conditioner (0x07B) ──────
        // Wiki: 0x7B uint8, same layout as 0x7A (run vs cranking variants)
        new MiscByteSpec(
            MiscBlock.Core,
            "MC33814_Ctrl_VRS_Conditioner",
            new[]
            {
                Enum("Cranking blanking %", 15, VrsBlanking),
                Enum("Cranking miliVolt",   240, VrsMilliVolt),
            }),

        // ── Extended_Settings: ISM_Settings1 (0x0100) ───────────────
        // Wiki: bit0 vs bit1 mutually exclusive (Mode Test vs Mode Normal). bits 4-7 ISM enables.
        new MiscByteSpec(
            MiscBlock.Extended,
            "ISM_Settings1",
            new[]
            {
                Flag("Mode - Test",                  1),
                Flag("Mode - Normal",                2),
                Flag("Mode - Unused [2025/03/19]",   4),
                Flag("Mode - Unused [2025/03/19]",   8),
                Flag("Off Throttle ISM - Enable",   16),
                Flag("OffThrottle ISM - Ignore TPS", 32),
                Flag("Fixed position for Engine Start",  64),
                Flag("ISM Auto target RPM",         128),
            },
            MutualExclusive: new[] { (0, 1) }), // Test vs Normal

        // ── Extended_Settings: ISM_PID_Config (0x0101) ──────────────
        // Wiki: pure PID conditional flags, all bits independent.
        new MiscByteSpec(
            MiscBlock.Extended,
            "ISM_PID_Config",
            new[]
            {
                Flag("Init use stored target step",  1),
                Flag("Clutch Input for stored tgt step", 2),
                Flag("Speed Input for stored tgt step", 4),
                Flag("Always enable stored tgt step", 8),
                Flag("RPM ramp down detect",        16),
                Flag("Reduce tgt step when > table val", 32),
                Flag("Increase tgt step when < table val", 64),
                Flag("Unused",                      128),
            }),

        // ── Extended_Settings: Mode_Switch_Settings (0x0132) ────────
        // Wiki: bit0=enable, bit1=invert, bit[3:2] unused, bits[7:4] input selection 0-15.
        new MiscByteSpec(
            MiscBlock.Extended,
            "Mode_Switch_Settings",
            new[]
            {
                Flag("Enable Mode Switch",           1),
                Flag("Invert Input",                 2),
                Flag("Unused (0x04)",                4),
                Flag("Unused (0x08)",                8),
                Num ("Input selection (0-15)",    240),
            }),
    };
}
