namespace VelteVan.Core.Models;

/// <summary>
/// Known one dimensional table groups in application list.
/// </summary>
public enum OneDimGroup
{
	/// <summary>
	/// Values are implicit, so inserting or reordering groups shifts their numbers.
	/// </summary>
	SensorCalibration,
	FuelCompensation,
	SparkCompensation,
	IdleControl,
	TractionControl,
	Quickshifter,
	Nitrous,
	OutputsAndHardware
}
