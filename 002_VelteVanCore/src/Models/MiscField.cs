namespace VelteVan.Core.Models;

/// <summary>
/// Which top-level settings block a <see cref="MiscField"/> belongs to.
/// </summary>
public enum MiscBlock
{
    /// <summary>
    /// Core is 0, so default(MiscBlock) is Core. Find keys on this value together with the label.
    /// </summary>
    Core,
    Extended,
}

/// <summary>
/// One labelled byte inside an ECUMisc sub-block: its section, label,
/// block and global byte offset.
/// </summary>
public sealed record MiscField(
    string Section,   // e.g. "Crank_CamSync_Config"
    string Label,     // e.g. "Crank : Trigger Type"
    MiscBlock Block,  // Core or Extended
    int Index);       // global ECUMisc[] byte offset
