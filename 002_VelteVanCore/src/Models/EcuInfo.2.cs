namespace VelteVan.Core.Models;

/// <summary>Identification data read from the ECU.</summary>
public sealed record EcuInfo
{
    /// <summary>ECU part number (8 ASCII characters).</summary>
    public required string PartNumber { get; init; }

    /// <summary>Firmware version number (e.g. 142).</summary>
    public int FwVersion { get; init; }

    /// <summary>MODEL string sent in the OK response.</summary>
    public string? Model { get; init; }
}
