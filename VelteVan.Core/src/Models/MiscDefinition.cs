namespace VelteVan.Core.Models;

/// <summary>
/// Values are implicit, so inserting or reordering members shifts their numbers.
/// </summary>
public enum MiscBlock
{
	Core,
	LaunchFuel,
	LaunchFuel2,
	AuxOut,
	Extended
}

/// <summary>
/// Editor kind for one MISC row.
/// </summary>
public enum MiscEditorKind
{
	/// <summary>
	/// Values are implicit, so reordering members changes their numeric values.
	/// </summary>
	Flag,
	Enum,
	Number
}
