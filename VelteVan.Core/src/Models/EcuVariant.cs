namespace VelteVan.Core.Models;

/// <summary>
/// ECU firmware cylinder variant.
/// </summary>
public enum EcuVariant
{
	/// <summary>
	/// Values are implicit, so inserting or reordering members shifts their numbers.
	/// </summary>
	SingleCylinder,
	TwoCylinder,
	TwoCylinderR15
}
