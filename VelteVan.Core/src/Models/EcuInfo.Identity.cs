namespace VelteVan.Core.Models;

/// <summary>Identification data read from the ECU.</summary>
public sealed partial class EcuInfo
{
    /// <summary>ECU part number (8 ASCII characters).</summary>
    public string PartNumber { get; init; } = string.Empty;

    /// <summary>MODEL string sent in the OK response.</summary>
    public string? Model { get; init; }
}
