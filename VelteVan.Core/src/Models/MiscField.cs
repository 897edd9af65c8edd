namespace VelteVan.Core.Models;

/// <summary>
/// One labelled byte inside an ECUMisc sub-block: its section, label,
/// block and global byte offset.
/// </summary>
public sealed record MiscField(
    string Section,   // e.g. "Crank_CamSync_Config"
    string Label,     // e.g. "Crank : Trigger Type"
    MiscBlock Block,  // Core or Extended
    int Index);       // global ECUMisc[] byte offset
