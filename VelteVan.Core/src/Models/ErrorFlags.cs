/*
 * Turns four error bytes copied from a diagnostics frame into sixteen named flags, each with three
 * possible states. Every named property passes Get a current/persistent byte pair and a bit index,
 * and a current bit takes precedence over a persistent one. AllErrors lists the flags with display
 * names in bit order, analog bits first and then output bits. From builds an instance from a
 * DiagnosticsFrame, and Clear builds one whose bytes are all zero, so every flag reads Clear.
 */
using System.Collections.Generic;

namespace VelteVan.Core.Models;

/// <summary>
/// Decoded error bitfields from a diagnostics frame — 16 sensor/output error flags split
/// into "current" and "persistent" groups. Bit index 0 = LSB.
///
/// Sensors: TPS, MAP, IAT, VehDown, ETemp, O2, vBatt, Aux.
/// Outputs: Inj1, Inj2/IdleSol, FuelPump, Radiator, SparkIgnition1, SparkIgnition2, PSU5V, O2Heater.
/// </summary>
public sealed class ErrorFlags
{
    /// <summary>
    /// Each current byte pairs with its persistent byte, and the same bit index in both bytes
    /// describes the same device.
    /// </summary>
    public byte AnalogCurrent { get; init; }
    public byte AnalogPersistent { get; init; }
    public byte OutputCurrent { get; init; }
    public byte OutputPersistent { get; init; }

    // Analog sensors ──
    public ErrorStatus TPS => Get(AnalogCurrent, AnalogPersistent, 0);
    /// <summary>
    /// The bit index is the position in the byte: MAP is bit 1, so an AnalogCurrent of 0x02 makes
    /// MAP Active.
    /// </summary>
    public ErrorStatus MAP => Get(AnalogCurrent, AnalogPersistent, 1);
    public ErrorStatus IAT => Get(AnalogCurrent, AnalogPersistent, 2);
    public ErrorStatus VehicleDown => Get(AnalogCurrent, AnalogPersistent, 3);
    public ErrorStatus ETemp => Get(AnalogCurrent, AnalogPersistent, 4);
    public ErrorStatus OxygenSensor => Get(AnalogCurrent, AnalogPersistent, 5);
    public ErrorStatus BattVoltage => Get(AnalogCurrent, AnalogPersistent, 6);
    public ErrorStatus Aux => Get(AnalogCurrent, AnalogPersistent, 7);

    // Output devices ──
    public ErrorStatus Injector1 => Get(OutputCurrent, OutputPersistent, 0);
    /// <summary>
    /// Output flags reuse indices 0–7 on the output byte pair, so bit 0 here does not depend on
    /// analog bit 0.
    /// </summary>
    public ErrorStatus Injector2_IdleSol => Get(OutputCurrent, OutputPersistent, 1);
    public ErrorStatus FuelPump => Get(OutputCurrent, OutputPersistent, 2);
    public ErrorStatus RadiatorFan => Get(OutputCurrent, OutputPersistent, 3);
    public ErrorStatus SparkIgnition1 => Get(OutputCurrent, OutputPersistent, 4);
    public ErrorStatus SparkIgnition2 => Get(OutputCurrent, OutputPersistent, 5);
    public ErrorStatus PSU_5V => Get(OutputCurrent, OutputPersistent, 6);
    public ErrorStatus O2Heater => Get(OutputCurrent, OutputPersistent, 7);

    /// <summary>
    /// Only current bits count: an AnalogPersistent of 0xFF with both current bytes at zero still
    /// gives false.
    /// </summary>
    public bool HasActiveError => AnalogCurrent != 0 || OutputCurrent != 0;

    /// <summary>Yields all 16 named flags with their status, suitable for grid binding.</summary>
    public IEnumerable<(string Name, ErrorStatus Status)> AllErrors()
    {
        // The iterator runs lazily, so each enumeration reads the properties again when it is
        // walked.
        yield return ("Throttle Position Sensor", TPS);
        yield return ("Manifold Air Pressure Sensor", MAP);
        yield return ("Intake Air Temperature Sensor", IAT);
        yield return ("Vehicle Down Sensor", VehicleDown);
        yield return ("Engine Temperature Sensor", ETemp);
        yield return ("Oxygen Sensor", OxygenSensor);
        yield return ("Battery Voltage", BattVoltage);
        yield return ("Aux", Aux);
        yield return ("Injector 1", Injector1);
        yield return ("Injector 2 / Idle Solenoid", Injector2_IdleSol);
        yield return ("Fuel Pump", FuelPump);
        yield return ("Radiator Fan", RadiatorFan);
        yield return ("Spark Ignition 1", SparkIgnition1);
        yield return ("Spark Ignition 2", SparkIgnition2);
        yield return ("5V PSU", PSU_5V);
        yield return ("O2 Heater", O2Heater);
    }

    /// <summary>
    /// Copies only the four error bytes; ErrorsFatal is not carried over.
    /// </summary>
    public static ErrorFlags From(DiagnosticsFrame frame) => new()
    {
        AnalogCurrent = frame.AnalogError_Current,
        AnalogPersistent = frame.AnalogError_Persistent,
        OutputCurrent = frame.OutputError_Current,
        OutputPersistent = frame.OutputError_Persistent,
    };

    /// <summary>Empty error set.</summary>
    public static ErrorFlags Clear => new()
    {
        AnalogCurrent = 0, AnalogPersistent = 0, OutputCurrent = 0, OutputPersistent = 0
    };

    /// <summary>
    /// With current 0x04, persistent 0x04 and bit 2, the result is Active; a bit set only in
    /// persistent gives Persistent, and a bit set in neither gives Clear.
    /// </summary>
    private static ErrorStatus Get(byte current, byte persistent, int bit)
    {
        bool cur = (current & (1 << bit)) != 0;
        bool per = (persistent & (1 << bit)) != 0;
        if (cur) return ErrorStatus.Active;
        if (per) return ErrorStatus.Persistent;
        return ErrorStatus.Clear;
    }
}
