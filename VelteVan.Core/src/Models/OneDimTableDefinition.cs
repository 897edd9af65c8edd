/*
 * Sets out metadata for the 37 one-dimensional table slots and how they are grouped for display.
 * Each OneDimTableDefinition record pairs a slot number with a label, an OneDimGroup, a minimum
 * firmware number and axis and value unit strings. OneDimTableRegistry holds the fixed list of
 * definitions. DisplayName turns a group into its heading text, and GroupOrder gives the order in
 * which to walk the groups. Nothing here is mutable after type initialisation, so the registry
 * needs no setup calls.
 */
namespace VelteVan.Core.Models;

/// <summary>
/// Group classification for the 37 one-dimensional tables.
/// </summary>
public enum OneDimGroup
{
    /// <summary>
    /// First member, so it has value 0 and is what default(OneDimGroup) yields. Slots 2–6 and 16
    /// belong here.
    /// </summary>
    SensorCalibration,
    FuelCompensation,
    /// <summary>
    /// Slots 8, 12, 14, 26 and 36 use this group; all of their value units are degrees.
    /// </summary>
    SparkCompensation,
    IdleControl,
    TractionControl,
    Quickshifter,
    /// <summary>
    /// Smallest group, holding only slots 21 and 22.
    /// </summary>
    Nitrous,
    /// <summary>
    /// Largest group, with seven slots: 1, 10, 15, 19, 20, 24 and 34.
    /// </summary>
    OutputsAndHardware,
}

/// <summary>
/// Metadata for one 1D slot (slots 1..37).
/// </summary>
public sealed record OneDimTableDefinition(
    int Slot,
    string Label,
    OneDimGroup Group,
    int MinFirmware,    // 0/80/83/90/130
    string AxisUnit = "",
    string ValueUnit = "");

/// <summary>
/// Static registry of all 37 one-dimensional tables.
/// </summary>
public static class OneDimTableRegistry
{
    /// <summary>
    /// Entries run in slot order, so All[i].Slot == i + 1 and slot 37 is All[36]. MinFirmware never
    /// decreases down the list: 0 for slots 1–18, 80 for 19–24, 83 for 25–26, 90 for 27–34 and 130
    /// for 35–37. Every group gets at least one slot, and the group counts add up to 37.
    /// </summary>
    public static readonly IReadOnlyList<OneDimTableDefinition> All = new[]
    {
        new OneDimTableDefinition(1, "Spark Dwell Time", OneDimGroup.OutputsAndHardware, 0, "V", "ms"),
        new OneDimTableDefinition(2, "O2 Sensor", OneDimGroup.SensorCalibration, 0, "mV", "AFR"),
        new OneDimTableDefinition(3, "Intake Air Temperature", OneDimGroup.SensorCalibration, 0, "raw", "°C"),
        new OneDimTableDefinition(4, "Engine Temperature", OneDimGroup.SensorCalibration, 0, "raw", "°C"),
        new OneDimTableDefinition(5, "Manifold Air Pressure", OneDimGroup.SensorCalibration, 0, "raw", "kPa"),
        new OneDimTableDefinition(6, "Throttle Position", OneDimGroup.SensorCalibration, 0, "raw", "%"),
        new OneDimTableDefinition(7, "Fuel · Engine Temp", OneDimGroup.FuelCompensation, 0, "°C", "%"),
        new OneDimTableDefinition(8, "Spark · Engine Temp", OneDimGroup.SparkCompensation, 0, "°C", "°"),
        new OneDimTableDefinition(9, "Fuel · Barometer", OneDimGroup.FuelCompensation, 0, "kPa", "%"),
        new OneDimTableDefinition(10, "AUX Conversion", OneDimGroup.OutputsAndHardware, 0, "raw", "raw"),
        new OneDimTableDefinition(11, "Fuel · Intake Air Temp", OneDimGroup.FuelCompensation, 0, "°C", "%"),
        new OneDimTableDefinition(12, "Spark · Intake Air Temp", OneDimGroup.SparkCompensation, 0, "°C", "°"),
        new OneDimTableDefinition(13, "Fuel · TPS Accel", OneDimGroup.FuelCompensation, 0, "%", "%"),
        new OneDimTableDefinition(14, "Spark · TPS Accel", OneDimGroup.SparkCompensation, 0, "%", "°"),
        new OneDimTableDefinition(15, "Battery V / Injector Opening", OneDimGroup.OutputsAndHardware, 0, "V", "µs"),
        new OneDimTableDefinition(16, "TPS / MAP Percentage", OneDimGroup.SensorCalibration, 0, "raw", "%"),
        new OneDimTableDefinition(17, "Idle Solenoid Ctrl Pct", OneDimGroup.IdleControl, 0, "RPM", "%"),
        new OneDimTableDefinition(18, "Startup Fuel Comp", OneDimGroup.FuelCompensation, 0, "°C", "%"),
        new OneDimTableDefinition(19, "Injector 2 Pct", OneDimGroup.OutputsAndHardware, 80, "RPM", "%"),
        new OneDimTableDefinition(20, "RadFan PWM", OneDimGroup.OutputsAndHardware, 80, "°C", "%"),
        new OneDimTableDefinition(21, "NOS Fuel Comp", OneDimGroup.Nitrous, 80, "RPM", "%"),
        new OneDimTableDefinition(22, "NOS Spark Comp", OneDimGroup.Nitrous, 80, "RPM", "°"),
        new OneDimTableDefinition(23, "Idle Fuel Pulse Width", OneDimGroup.IdleControl, 80, "°C", "µs"),
        new OneDimTableDefinition(24, "Off-Throttle Isol Control", OneDimGroup.OutputsAndHardware, 80, "RPM", "%"),
        new OneDimTableDefinition(25, "Speed Fuel Comp", OneDimGroup.FuelCompensation, 83, "km/h", "%"),
        new OneDimTableDefinition(26, "Speed Spark Comp", OneDimGroup.SparkCompensation, 83, "km/h", "°"),
        new OneDimTableDefinition(27, "ShiftBoss Fuel Cut", OneDimGroup.Quickshifter, 90, "RPM", "%"),
        new OneDimTableDefinition(28, "ShiftBoss Spark Cut", OneDimGroup.Quickshifter, 90, "RPM", "%"),
        new OneDimTableDefinition(29, "ShiftBoss Spark Retard", OneDimGroup.Quickshifter, 90, "RPM", "°"),
        new OneDimTableDefinition(30, "TC Sensitivity", OneDimGroup.TractionControl, 90, "RPM", "%"),
        new OneDimTableDefinition(31, "TC Spark Retard Degrees", OneDimGroup.TractionControl, 90, "%", "°"),
        new OneDimTableDefinition(32, "TC Spark Retard Duration", OneDimGroup.TractionControl, 90, "%", "ms"),
        new OneDimTableDefinition(33, "Gear Ratio Detection", OneDimGroup.TractionControl, 90, "gear", "ratio"),
        new OneDimTableDefinition(34, "AUX PWM", OneDimGroup.OutputsAndHardware, 90, "raw", "%"),
        new OneDimTableDefinition(35, "Idle Solenoid Control Steps", OneDimGroup.IdleControl, 130, "°C", "steps"),
        new OneDimTableDefinition(36, "BARO Spark Comp", OneDimGroup.SparkCompensation, 130, "kPa", "°"),
        new OneDimTableDefinition(37, "Idle Spark Compensation", OneDimGroup.IdleControl, 130, "RPM", "°"),
    };

    /// <summary>
    /// Each of the eight declared groups maps to fixed text. The discard arm handles any other
    /// value cast into the enum, e.g. (OneDimGroup)9 returns "9" through ToString.
    /// </summary>
    public static string DisplayName(OneDimGroup g) => g switch
    {
        OneDimGroup.SensorCalibration => "Sensor Calibration",
        OneDimGroup.FuelCompensation => "Fuel Compensation",
        OneDimGroup.SparkCompensation => "Spark Compensation",
        OneDimGroup.IdleControl => "Idle Control",
        OneDimGroup.TractionControl => "Traction Control",
        OneDimGroup.Quickshifter => "Quickshifter",
        OneDimGroup.Nitrous => "Nitrous",
        OneDimGroup.OutputsAndHardware => "Outputs & Hardware",
        _ => g.ToString(),
    };

    /// <summary>
    /// Lists all eight groups exactly once, in the same order as the enum declaration. A group
    /// added to the enum must also be added here and to DisplayName, or it falls outside this
    /// ordering.
    /// </summary>
    public static readonly IReadOnlyList<OneDimGroup> GroupOrder = new[]
    {
        OneDimGroup.SensorCalibration,
        OneDimGroup.FuelCompensation,
        OneDimGroup.SparkCompensation,
        OneDimGroup.IdleControl,
        OneDimGroup.TractionControl,
        OneDimGroup.Quickshifter,
        OneDimGroup.Nitrous,
        OneDimGroup.OutputsAndHardware,
    };
}
