/*
 * Lists the diagnostic channels; members get implicit values counting from 0 in declared order.
 */
namespace ObreLix.ViewModels;

/// <summary>Enum of all available diagnostic channels.</summary>
public enum DiagChannel
{
    TPS, RPM, EngineTemp, MAP, SparkAngle1, SparkAngle2, Load, IAT, VBAT, AFR,
    FuelPulseWidth, FuelStartAngle1, FuelEndAngle,
    CrankState, ThrottleState, RPMState, UMState,
    MeterSpeed, MapLoAvg, BaroDynamic
}
