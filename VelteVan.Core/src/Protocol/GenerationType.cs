namespace VelteVan.Core.Protocol;

/// <summary>
/// ECU firmware generations.
/// </summary>
public enum GenerationType
{
	/// <summary>
	/// The values are explicit and out of declaration order, so numeric comparison does not give
	/// generation order.
	/// </summary>
	Gen1 = 0xF5,
	Gen2 = 0x01,
	Gen3 = 0x02
}
