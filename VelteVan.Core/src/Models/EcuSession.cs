namespace VelteVan.Core.Models;

/// <summary>
/// Complete snapshot of one ECU's memory — all tables loaded at once into C# RAM.
/// </summary>
public sealed record EcuSession
{
    /// <summary>ECU identification (part number, FW version).</summary>
    public required EcuInfo Info { get; init; }

    /// <summary>Memory layout used (base + addresses sized to this FW).</summary>
    public required MemoryLayout Layout { get; init; }

    /// <summary>Hardware variant — determines which tables apply and how they're displayed.</summary>
    public EcuVariant Variant { get; init; }

    // ── 2D tuning tables ─────────────────────────────────────────────────

    /// <summary>Fuel Pulse Width table 1 (kPa × RPM 2D).</summary>
    public TuningTable? Fuel_PulseWidth1 { get; init; }

    /// <summary>Spark Angle table 1 (kPa × RPM 2D).</summary>
    public TuningTable? Spark_Angle1 { get; init; }

    /// <summary>Fuel Angle 2D table — can affect power adders (RPM × adder).</summary>
    public TuningTable? Fuel_Angle2D { get; init; }

    /// <summary>Secondary Load conversion (TPS% → Secondary Load kPa) — used by 4cyl.</summary>
    public TuningTable? Secondary_Load_Conversion { get; init; }

    /// <summary>WOT pulse width adjustment % table 1 (kPa × RPM 2D).</summary>
    public TuningTable? Fuel_PulseWidth_Adjust1 { get; init; }

    /// <summary>WOT spark angle adjustment table 1 (kPa × RPM 2D).</summary>
    public TuningTable? Spark_Angle_Adjust1 { get; init; }

    // ── AFR target ────────────────────────────────────────────────────────

    /// <summary>AFR target table type 1 (RPM × TPS, 64 cells).</summary>
    public AfrTable? AFR_Target1 { get; init; }

    /// <summary>1D Sub-Table for AFR target 1 (plotted against Fuel Secondary Load kPa).</summary>
    public SubTable? AFR_Target1_SubTable { get; init; }

    /// <summary>1D Sub-Table for pulse width adjust 1 (plotted against Secondary Load kPa).</summary>
    public SubTable? Fuel_PulseWidth_Adjust1_SubTable { get; init; }

    /// <summary>1D Sub-Table for spark angle adjust 1 (plotted against Secondary Load kPa).</summary>
    public SubTable? Spark_Angle_Adjust1_SubTable { get; init; }

    // ── Second set ────────────────────────────────────────────────────────

    /// <summary>Fuel Pulse Width table 2 (RPM × kPa 2D).</summary>
    public TuningTable? Fuel_PulseWidth2 { get; init; }

    /// <summary>Spark Angle table 2 (RPM × kPa 2D).</summary>
    public TuningTable? Spark_Angle2 { get; init; }

    /// <summary>Fuel Angle 2D table 2 (RPM × kPa 2D).</summary>
    public TuningTable? Fuel_Angle2D_2 { get; init; }

    /// <summary>WOT pulse width adjustment table 2 (kPa × RPM 2D).</summary>
    public TuningTable? Fuel_PulseWidth_Adjust2 { get; init; }

    /// <summary>WOT spark angle adjustment table 2 (kPa × RPM 2D).</summary>
    public TuningTable? Spark_Angle_Adjust2 { get; init; }

    // ── AFR target 2 + sub-tables ─────────────────────────────────────────

    /// <summary>AFR target type 2.</summary>
    public AfrTable? AFR_Target2 { get; init; }

    /// <summary>1D Sub-Table for AFR target 2 (plotted against MAP kPa).</summary>
    public SubTable? AFR_Target2_SubTable { get; init; }

    /// <summary>1D Sub-Table for pulse width adjust 2 (plotted against MAP kPa).</summary>
    public SubTable? Fuel_PulseWidth_Adjust2_SubTable { get; init; }

    /// <summary>1D Sub-Table for spark angle adjust 2 (plotted against MAP kPa).</summary>
    public SubTable? Spark_Angle_Adjust2_SubTable { get; init; }

    // ── 1D tables ─────────────────────────────────────────────────────────

    /// <summary>All 1D lookup tables (indices 0–36 = Tables 1–37).</summary>
    public OneDimTable[] OneDimTables { get; init; } = new OneDimTable[37];

    // ── Misc data ─────────────────────────────────────────────────────────

    /// <summary>
    /// Miscellaneous A and B data (flashy lights, TPS/MAP calibration, speedo, LE-jetronic,
    /// bungs, igniter, knock sensor, enabled tables, etc.).
    /// </summary>
    public MiscValues Misc { get; init; } = null!;

    // ── Derived helpers ───────────────────────────────────────────────────

    /// <summary>True for any variant other than the default one.</summary>
    public bool IsTwoCylinder => Variant != default;

    /// <summary>True when the extended Misc A fields (FW ≥ 150) are present.</summary>
    public bool HasExtendedMisc => Info.FwVersion >= 150;

    // ── Tracking ─────────────────────────────────────────────────────────

    /// <summary>
    /// True once all required tables for this variant have been fetched and the session
    /// is complete enough to save or flash.
    /// </summary>
    public bool IsFullyLoaded { get; init; }

    // ── Convenience mutators ─────────────────────────────────────────────

    /// <summary>Returns a copy with Fuel_PulseWidth1 replaced.</summary>
    public EcuSession WithFuel1(TuningTable t) => this with { Fuel_PulseWidth1 = t };

    /// <summary>Returns a copy with Spark_Angle1 replaced.</summary>
    public EcuSession WithSpark1(TuningTable t) => this with { Spark_Angle1 = t };

    /// <summary>Returns a copy with Fuel_PulseWidth_Adjust1 replaced.</summary>
    public EcuSession WithFuelAdjust1(TuningTable t) => this with { Fuel_PulseWidth_Adjust1 = t };

    /// <summary>Returns a copy with Spark_Angle_Adjust1 replaced.</summary>
    public EcuSession WithSparkAdjust1(TuningTable t) => this with { Spark_Angle_Adjust1 = t };

    /// <summary>Returns a copy with Fuel_Angle2D replaced.</summary>
    public EcuSession WithFuelAngle(TuningTable t) => this with { Fuel_Angle2D = t };

    /// <summary>Returns a copy with AFR_Target1 replaced.</summary>
    public EcuSession WithAfr1(AfrTable t) => this with { AFR_Target1 = t };

    /// <summary>Returns a copy with Misc replaced.</summary>
    public EcuSession WithMisc(MiscValues m) => this with { Misc = m };

    /// <summary>Returns a copy with OneDimTables[index] replaced.</summary>
    public EcuSession WithOneDimTable(int index, OneDimTable t)
    {
        // The record's `with` copy shares the same array reference, so writing straight into
        // OneDimTables would also change every earlier snapshot that holds it. Clone gives a new
        // array for this copy only. The copy is shallow: the OneDimTable elements themselves are
        // still shared between the old and new sessions.
        var arr = (OneDimTable[])OneDimTables.Clone();
        // Index is zero-based (index 0 is Table 1 in a 37-entry array). It must fall within the
        // array's length, otherwise this throws IndexOutOfRangeException and no new session is
        // returned.
        arr[index] = t;
        // All other members are carried over unchanged. The original session keeps its own array
        // and its previous table at this index.
        return this with { OneDimTables = arr };
    }
}
