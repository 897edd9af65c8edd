/*
 * Builds a per-manufacturer set of model ids from XML and answers whether a manufacturer/model
 * pair is listed. Each factory parses the XML, then fills the map from four element tags, one per
 * manufacturer code.
 */
using System.Xml.Linq;

namespace VelteVan.Core.Models;

/// <summary>Loads model lists from XML and answers IsTwoCylinder queries.</summary>
public sealed class TwoCylinderRegistry
{
    // Manufacturer codes.
    public const byte Yamaha = 0x01;
    public const byte Honda = 0x02;
    public const byte Kawasaki = 0x03;
    public const byte Suzuki = 0x06;

    private readonly Dictionary<byte, HashSet<uint>> _models = new();

    private TwoCylinderRegistry() { }

    public static TwoCylinderRegistry Load(string xmlPath)
    {
        var doc = XDocument.Load(xmlPath);
        var reg = new TwoCylinderRegistry();
        reg.LoadTag(doc, "ym", Yamaha);
        reg.LoadTag(doc, "hn", Honda);
        reg.LoadTag(doc, "kw", Kawasaki);
        reg.LoadTag(doc, "su", Suzuki);
        return reg;
    }

    /// <summary>Factory for tests: loads from an in-memory XML string.</summary>
    public static TwoCylinderRegistry LoadFromString(string xml)
    {
        var doc = XDocument.Parse(xml);
        var reg = new TwoCylinderRegistry();
        reg.LoadTag(doc, "ym", Yamaha);
        reg.LoadTag(doc, "hn", Honda);
        reg.LoadTag(doc, "kw", Kawasaki);
        reg.LoadTag(doc, "su", Suzuki);
        return reg;
    }

    /// <summary>
    /// A manufacturer code with no loaded set returns false rather than throwing.
    /// </summary>
    public bool IsTwoCylinder(byte manufacturer, uint model)
        => _models.TryGetValue(manufacturer, out var set) && set.Contains(model);

    private void LoadTag(XDocument doc, string tag, byte manufacturerCode)
    {
        // Each element's trimmed text must parse as a uint; empty, non-numeric or out-of-range
        // text is skipped, and repeated ids collapse into one entry.
        var ids = doc.Descendants(tag)
            .Select(e => uint.TryParse(e.Value.Trim(), out uint v) ? v : (uint?)null)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .ToHashSet();
        // Assigning replaces any earlier set for this code.
        _models[manufacturerCode] = ids;
    }
}
